/*
 * Ensures that one registry value holds a given value and kind in the 64-bit registry view, and
 * puts the prior value back on revert. Apply saves the prior value through BackupStore as a
 * "TYPE:text" string built by CaptureValue, then writes. Revert decodes that string with
 * RestoreValue. With no backup, Revert writes the constructor's default or deletes the value.
 * Deleting can also remove up to _cleanupLevels empty parent keys. RegKeyOp shares CaptureValue
 * and RestoreValue.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace GalteLix.Core;

/// <summary>
/// Make sure a registry value has a specific value.
/// </summary>
public sealed class RegOp : TweakOp
{
    private readonly RegistryHive _hive;
    private readonly string _path;
    private readonly string _name;
    private readonly object _value;
    private readonly object? _default;
    private readonly RegistryValueKind _kind;
    /// <summary>Number of empty parent keys that may be deleted after reverting this value.</summary>
    private readonly int _cleanupLevels;

    public RegOp(RegistryHive hive, string path, string name, object value, RegistryValueKind kind, object? def, int cleanupLevels = 0)
    {
        _hive = hive; _path = path; _name = name; _value = value; _kind = kind; _default = def;
        _cleanupLevels = cleanupLevels;
    }

    public override string Key => $"reg|{_hive}\\{_path}|{_name}";

    public override string Describe()
    {
        string val = _value switch
        {
            null => "—",
            byte[] b => BitConverter.ToString(b).Replace("-", " "),
            int i => i < 0 || i > 0xFFFF ? "0x" + i.ToString("X8") : i.ToString(),
            _ => $"\"{_value}\"",
        };
        return $"{HiveShort(_hive)}\\{_path}  ›  {(_name.Length == 0 ? "(Default)" : _name)} = {val}";
    }

    private RegistryKey Base() => RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);

    public override bool IsApplied()
    {
        using var b = Base();
        using var k = b.OpenSubKey(_path);
        // DoNotExpandEnvironmentNames: we must read the raw value, not an expanded copy of it.
        return ValuesEqual(k?.GetValue(_name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), _value);
    }
    private static bool ValuesEqual(object? a, object b)
    {
        if (a is null || b is null) return a is null && b is null;
        if (a is byte[] x && b is byte[] y) return x.SequenceEqual(y);
        if (a is int ia && b is int ib) return ia == ib;
        if (a is long la && b is long lb) return la == lb;
        // Multi-strings compare entry by entry, as text without case like single strings.
        if (a is string[] ma && b is string[] mb) return ma.SequenceEqual(mb, StringComparer.OrdinalIgnoreCase);
        // Arrays and numbers of the same type match exactly. Other pairs, including mixed types,
        // fall back to text compared without case, so a stored string "1" matches an int 1.
        return string.Equals(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public override void Apply()
    {
        BackupStore.SaveOriginal(Key, Capture);
        using var b = Base();
        using var k = b.CreateSubKey(_path, true)!;
        k.SetValue(_name, _value, _kind);
    }

    public override void Revert()
    {
        using var b = Base();
        // Without a backup, a null default deletes the value (with parent cleanup), and a non-null
        // default is written with this op's kind. In each path that does not throw, the backup
        // entry is then dropped.
        if (BackupStore.TryGet(Key, out var original))
            Restore(b, original!);
        else if (_default is null)
            Delete(b);
        else
        {
            using var k = b.CreateSubKey(_path, true)!;
            k.SetValue(_name, _default, _kind);
        }
        BackupStore.Remove(Key);
    }

    private void Delete(RegistryKey b)
    {
        using (var k = b.OpenSubKey(_path, true)) k?.DeleteValue(_name, false);
        var current = _path;
        // Walks upward one key per level. With path A\B\C and two levels, C is deleted if empty,
        // then A\B if empty; a one-segment path stops after its own deletion.
        for (int i = 0; i < _cleanupLevels; i++)
        {
            // Never recursive, and we stop at the first key that is not empty.
            using (var k = b.OpenSubKey(current))
                if (k is null || k.ValueCount > 0 || k.SubKeyCount > 0) break;
            // A failed delete ends the walk instead of failing the revert.
            try { b.DeleteSubKey(current, false); } catch { break; }
            int slash = current.LastIndexOf('\\');
            if (slash < 0) break;
            current = current.Substring(0, slash);
        }
    }

    private string Capture()
    {
        using var b = Base();
        using var k = b.OpenSubKey(_path);
        return CaptureValue(k, _name);
    }
    private void Restore(RegistryKey b, string original)
    {
        if (original == "absent") { Delete(b); return; }
        RestoreValue(b, _path, _name, original);
    }
    internal static string CaptureValue(RegistryKey? key, string name)
    {
        object? value = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value is null) return "absent";
        RegistryValueKind kind = key!.GetValueKind(name);
        // Each kind gets a prefix so RestoreValue can write it back with the same kind: DWORD 5
        // becomes "DWORD:5" and binary {1,10} becomes "BIN:010A". String and any other kind are
        // kept as "SZ:" plus the text.
        return kind switch
        {
            RegistryValueKind.DWord => "DWORD:" + ((int)value).ToString(CultureInfo.InvariantCulture),
            RegistryValueKind.QWord => "QWORD:" + ((long)value).ToString(CultureInfo.InvariantCulture),
            RegistryValueKind.Binary => "BIN:" + BitConverter.ToString((byte[])value).Replace("-", ""),
            RegistryValueKind.ExpandString => "EXPAND:" + value,
            RegistryValueKind.MultiString => "MULTI64:" + ((string[])value).Length.ToString(CultureInfo.InvariantCulture) + ":" +
                string.Join(".", ((string[])value).Select(static item =>
                    Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(item ?? "")))),
            _ => "SZ:" + value,
        };
    }
    internal static void RestoreValue(RegistryKey baseKey, string path, string name, string? original)
    {
        if (original == "absent")
        {
            using (var absent = baseKey.OpenSubKey(path, true)) absent?.DeleteValue(name, false);
            return;
        }
        // Only the first ':' is a separator, so the stored text may itself contain colons.
        int sep = original!.IndexOf(':');
        if (sep <= 0) throw new System.IO.InvalidDataException("The saved registry value is invalid.");
        string type = original.Substring(0, sep), text = original.Substring(sep + 1);
        // CreateSubKey recreates the path if it was deleted after the capture.
        using var k = baseKey.CreateSubKey(path, true) ?? throw new System.IO.IOException("The registry key could not be opened for restore.");
        switch (type)
        {
            case "DWORD": k.SetValue(name, int.Parse(text, CultureInfo.InvariantCulture), RegistryValueKind.DWord); break;
            case "QWORD": k.SetValue(name, long.Parse(text, CultureInfo.InvariantCulture), RegistryValueKind.QWord); break;
            case "BIN": k.SetValue(name, HexToBytes(text), RegistryValueKind.Binary); break;
            case "EXPAND": k.SetValue(name, text, RegistryValueKind.ExpandString); break;
            case "MULTI":
                // Items are split on the unit separator character U+001F.
                k.SetValue(name, text.Split('\u001F'), RegistryValueKind.MultiString); break;
            case "MULTI64":
                int multiSep = text.IndexOf(':');
                // NumberStyles.None rejects signs and spaces, and counts above 4096 are rejected
                // before any split.
                if (multiSep <= 0 || !int.TryParse(text.Substring(0, multiSep), System.Globalization.NumberStyles.None,
                        CultureInfo.InvariantCulture, out int count) || count is < 0 or > 4096)
                    throw new System.IO.InvalidDataException("The saved multi-string registry value is invalid.");
                string multiPayload = text.Substring(multiSep + 1);
                // Splitting an empty payload would give one item, so a zero count with an empty
                // payload maps to an empty array; any count mismatch throws.
                string[] multiValues = count == 0 && multiPayload.Length == 0 ? [] : multiPayload.Split('.');
                if (multiValues.Length != count)
                    throw new System.IO.InvalidDataException("The saved multi-string registry value is invalid.");
                k.SetValue(name, multiValues.Select(static item =>
                    System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(item))).ToArray(),
                    RegistryValueKind.MultiString); break;
            case "SZ": k.SetValue(name, text, RegistryValueKind.String); break;
            default: throw new System.IO.InvalidDataException("The saved registry value type is unsupported.");
        }
    }

    public static byte[] HexToBytes(string hex)
    {
        // Two hex digits make one byte, so "010A" becomes {0x01, 0x0A}. An odd length throws here,
        // and a non-hex pair throws from Convert.ToByte.
        if (hex is null || hex.Length % 2 != 0) throw new System.IO.InvalidDataException("The saved binary registry value is invalid.");
        var b = new byte[hex.Length / 2]; for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return b;
    }
}
