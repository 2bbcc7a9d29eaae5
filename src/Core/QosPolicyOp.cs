using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace GalteLix.Core;

/// <summary>
/// A policy-based QoS policy that marks one program's network traffic with DSCP 46 (expedited
/// forwarding), so routers that honour DSCP send it first.
/// </summary>
public sealed class QosPolicyOp : TweakOp
{
    private const string Root = @"SOFTWARE\Policies\Microsoft\Windows\QoS";
    private readonly string _exe;

    public QosPolicyOp(string exeName) { _exe = exeName; }
    public override string Key => "qos|" + _exe;
    private string PolicyPath => Root + @"\GalteLix " + _exe;

    /// <summary>The values Windows writes for a QoS policy; "*" means any.</summary>
    private (string Name, string Value)[] Values() =>
    [
        ("Version", "1.0"),
        ("Application Name", _exe),
        ("Protocol", "*"),
        ("Local Port", "*"),
        ("Local IP", "*"),
        ("Local IP Prefix Length", "*"),
        ("Remote Port", "*"),
        ("Remote IP", "*"),
        ("Remote IP Prefix Length", "*"),
        ("DSCP Value", "46"),
        ("Throttle Rate", "-1"),
    ];

    public override string Describe() =>
        Loc.Pick("QoS policy ", "سياسة QoS ") + $"HKLM\\{PolicyPath}  ›  {_exe} → DSCP 46";

    private static RegistryKey Base() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    public override bool IsApplied()
    {
        using var b = Base();
        using var k = b.OpenSubKey(PolicyPath);
        return k != null && Values().All(v =>
            k.GetValue(v.Name) is string s && string.Equals(s, v.Value, StringComparison.OrdinalIgnoreCase));
    }

    public override void Apply()
    {
        BackupStore.SaveOriginal(Key, Capture);
        using var b = Base();
        using var k = b.CreateSubKey(PolicyPath, true) ?? throw new System.IO.IOException("The registry key could not be created.");
        foreach (var (name, value) in Values()) k.SetValue(name, value, RegistryValueKind.String);
    }

    /// <summary>
    /// Format is "qos-v1|" + whether the QoS key and the policy key existed (two digits, 1 = yes)
    /// + "|" + one entry per value, "base64(name):base64(RegOp capture)", joined by '.'. Neither
    /// separator occurs in Base64.
    /// </summary>
    private string Capture()
    {
        using var b = Base();
        using var root = b.OpenSubKey(Root);
        using var k = b.OpenSubKey(PolicyPath);
        var entries = Values().Select(v => ToBase64(v.Name) + ":" + ToBase64(RegOp.CaptureValue(k, v.Name)));
        return "qos-v1|" + (root != null ? "1" : "0") + (k != null ? "1" : "0") + "|" + string.Join(".", entries);
    }

    public override void Revert()
    {
        // A missing backup counts as nothing having been there: the values are removed, and the
        // keys too once empty. The policy name carries this program's name, so nothing else owns it.
        bool rootExisted = false, keyExisted = false;
        var originals = new Dictionary<string, string>(StringComparer.Ordinal);
        if (BackupStore.TryGet(Key, out var saved))
        {
            var parts = saved!.Split('|');
            if (parts.Length != 3 || parts[0] != "qos-v1" || parts[1].Length != 2)
                throw new System.IO.InvalidDataException("The saved QoS policy is invalid.");
            rootExisted = parts[1][0] == '1';
            keyExisted = parts[1][1] == '1';
            foreach (var entry in parts[2].Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = entry.IndexOf(':');
                if (colon <= 0) throw new System.IO.InvalidDataException("The saved QoS policy is invalid.");
                originals[FromBase64(entry.Substring(0, colon))] = FromBase64(entry.Substring(colon + 1));
            }
        }

        using var b = Base();
        foreach (var (name, _) in Values())
            RegOp.RestoreValue(b, PolicyPath, name, originals.TryGetValue(name, out var original) ? original : "absent");
        // Only keys this op created are removed, and only when nothing else is left in them.
        if (!keyExisted) DeleteIfEmpty(b, PolicyPath);
        if (!rootExisted) DeleteIfEmpty(b, Root);
        BackupStore.Remove(Key);
    }

    private static void DeleteIfEmpty(RegistryKey b, string path)
    {
        using (var k = b.OpenSubKey(path))
            if (k is null || k.ValueCount > 0 || k.SubKeyCount > 0) return;
        b.DeleteSubKey(path, false);
    }

    private static string ToBase64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    private static string FromBase64(string text) => Encoding.UTF8.GetString(Convert.FromBase64String(text));
}
