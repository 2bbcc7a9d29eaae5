/*
 * Keeps one name=value entry inside a semicolon-separated string value under the current user's
 * DirectX GPU preferences key, and leaves the other entries in that string as they are. Parse and
 * Join convert between the stored text and an ordered list of pairs. Current reads one entry, and
 * Write rebuilds the whole string with that entry replaced or removed. Apply saves the entry's
 * prior value, or "absent", through BackupStore before writing, and Revert writes that saved value
 * back or removes the entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace GalteLix.Core;

/// <summary>
/// Edit the DirectX graphics token string under HKCU\Software\Microsoft\DirectX\UserGpuPreferences.
/// </summary>
public sealed class DxSettingOp : TweakOp
{
    public const string RegPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    public const string GlobalValue = "DirectXUserGlobalSettings";

    private readonly string _valueName;
    private readonly string _entry;
    private readonly string _value;

    public DxSettingOp(string valueName, string entry, string value)
    {
        _valueName = valueName; _entry = entry; _value = value;
    }

    public override string Key => $"dx|{_valueName}|{_entry}";

    public override string Describe() =>
        $"HKCU\\{RegPath}  ›  {_valueName}  ›  {_entry}={_value}";

    internal static List<KeyValuePair<string, string>> Parse(string? s)
    {
        var list = new List<KeyValuePair<string, string>>();
        // Empty pieces are dropped, and a piece is kept only when its '=' comes after at least one
        // character, so "a=1;;=x;c" yields just a→1.
        var parts = (s ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in parts)
        {
            int i = p.IndexOf('=');
            if (i > 0) list.Add(new KeyValuePair<string, string>(p.Substring(0, i).Trim(), p.Substring(i + 1).Trim()));
        }
        return list;
    }

    /// <summary>
    /// Every entry gets a trailing ';', so [a→1, b→2] becomes "a=1;b=2;".
    /// </summary>
    internal static string Join(List<KeyValuePair<string, string>> entries) =>
        string.Concat(entries.Select(e => e.Key + "=" + e.Value + ";"));

    private string? ReadRaw() { using var k = Registry.CurrentUser.OpenSubKey(RegPath); return k?.GetValue(_valueName) as string; }

    private string? Current() =>
        Parse(ReadRaw()).FirstOrDefault(p => p.Key.Equals(_entry, StringComparison.OrdinalIgnoreCase)) is { Key: not null } f ? f.Value : null;

    // null = remove this entry, but leave everything else alone, so we do not trample a setting the game or the driver changed elsewhere.
    private void Write(string? newValue)
    {
        var entries = Parse(ReadRaw());
        entries.RemoveAll(p => p.Key.Equals(_entry, StringComparison.OrdinalIgnoreCase));
        // Matching ignores case and every duplicate is removed first, so the written entry appears
        // once, at the end of the string.
        if (newValue != null) entries.Add(new KeyValuePair<string, string>(_entry, newValue));
        using var k = Registry.CurrentUser.CreateSubKey(RegPath, true)!;
        // An empty list removes the whole value instead of storing an empty string; the false
        // argument means a missing value does not throw.
        if (entries.Count == 0) k.DeleteValue(_valueName, false);
        else k.SetValue(_valueName, Join(entries), RegistryValueKind.String);
    }

    public override bool IsApplied() =>
        string.Equals(Current(), _value, StringComparison.OrdinalIgnoreCase);

    public override void Apply()
    {
        BackupStore.SaveOriginal(Key, () => Current() ?? "absent");
        Write(_value);
    }

    public override void Revert()
    {
        string? saved = BackupStore.TryGet(Key, out var v) ? v : "absent";
        Write(saved == "absent" ? null : saved);
        BackupStore.Remove(Key);
    }
}
