/*
 * Ensures that a registry key exists with an empty REG_SZ as its Default value, using the 64-bit
 * registry view. Apply saves the prior state through BackupStore before creating the key. That
 * state is either "key-v2|missing" or "key-v2|present|" followed by the Base64 of the Default
 * value in RegOp.CaptureValue's format. Revert restores that Default value through
 * RegOp.RestoreValue. When the key was missing, Revert removes only what Apply wrote, and then the
 * key if it is left empty.
 */
using System;
using Microsoft.Win32;

namespace GalteLix.Core;

/// <summary>
/// Make sure an empty registry key exists.
/// </summary>
public sealed class RegKeyOp : TweakOp
{
    private readonly RegistryHive _hive;
    private readonly string _path;
    public RegKeyOp(RegistryHive hive, string path) { _hive = hive; _path = path; }
    public override string Key => $"key|{_hive}\\{_path}";

    public override string Describe() =>
        Loc.Pick("Create key ", "إنشاء المفتاح ") + $"{HiveShort(_hive)}\\{_path}";

    public override bool IsApplied()
    {
        using var b = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
        using var k = b.OpenSubKey(_path);
        // A Default value that is missing, non-empty or of another kind counts as not applied.
        return k?.GetValue("") is string text && text.Length == 0 &&
            k.GetValueKind("") == RegistryValueKind.String;
    }
    public override void Apply()
    {
        BackupStore.SaveOriginal(Key, CaptureOriginal);
        using var b = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
        using var k = b.CreateSubKey(_path, true) ?? throw new System.IO.IOException("The registry key could not be created.");
        k.SetValue("", "", RegistryValueKind.String);
    }
    private string CaptureOriginal()
    {
        using var baseKey = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(_path);
        if (key is null) return "key-v2|missing";
        string defaultValue = RegOp.CaptureValue(key, "");
        // Base64 keeps the captured text, which may contain any characters, apart from the '|'
        // separators; a key with no Default value gives "key-v2|present|" plus the Base64 of
        // "absent".
        return "key-v2|present|" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(defaultValue));
    }
    public override void Revert()
    {
        if (!BackupStore.TryGet(Key, out var original)) return;
        using var baseKey = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
        // "absent" is handled like a missing key and "present" leaves the registry untouched. Any
        // other text throws before BackupStore.Remove, so the backup stays.
        if (original!.StartsWith("key-v2|present|", StringComparison.Ordinal))
        {
            string encoded = original.Substring("key-v2|present|".Length);
            string defaultValue = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            RegOp.RestoreValue(baseKey, _path, "", defaultValue);
        }
        else if (original == "key-v2|missing" || original == "absent")
            RemoveCreatedDefaultAndEmptyKey(baseKey);
        else if (original != "present")
            throw new System.IO.InvalidDataException("The saved registry key state is invalid.");
        BackupStore.Remove(Key);
    }
    private void RemoveCreatedDefaultAndEmptyKey(RegistryKey baseKey)
    {
        // Remove only the empty Default value that Apply writes. Never remove a key with
        // values or subkeys, because another component might own them.
        using (var key = baseKey.OpenSubKey(_path, true))
        {
            if (key is null) return;
            if (key.GetValue("") is string text && text.Length == 0 && key.GetValueKind("") == RegistryValueKind.String)
                key.DeleteValue("", false);
            if (key.ValueCount > 0 || key.SubKeyCount > 0) return;
        }
        // This line is reached only when the key has no values or subkeys left. The handle is
        // closed first, and DeleteSubKey neither recurses nor throws when the key is already gone.
        baseKey.DeleteSubKey(_path, false);
    }
}
