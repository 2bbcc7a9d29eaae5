using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GalteLix.Core;

/// <summary>
/// Set one power setting (plugged in and on battery) on the active power plan through powercfg.
/// </summary>
public sealed class PowerValueOp : TweakOp
{
    // powercfg prints its labels in the system language; the indexes are the only 0x numbers in a
    // query (GUIDs never start with 0x), and the current AC and DC indexes come last.
    private static readonly Regex HexNumber = new(@"\b0x([0-9a-fA-F]+)\b");
    private readonly string _subgroup;
    private readonly string _setting;
    private readonly int _ac;
    private readonly int _dc;

    public PowerValueOp(string subgroup, string setting, int ac, int dc)
    {
        _subgroup = subgroup; _setting = setting; _ac = ac; _dc = dc;
    }

    public override string Key => $"pwr|{_subgroup}|{_setting}";

    public override string Describe() =>
        Loc.Pick("Power setting ", "إعداد الطاقة ") + $"{_subgroup} › {_setting}: " +
        Loc.Pick($"plugged in = {_ac}, on battery = {_dc}", $"على الشاحن = {_ac}، على البطارية = {_dc}");

    private static string Exe => Shell.Sys("powercfg.exe");

    /// <summary>False when this machine has no such setting (the query fails).</summary>
    public override bool IsApplicable => Read() != null;

    public override bool IsApplied() => Read() is { } now && now.Ac == _ac && now.Dc == _dc;

    private (long Ac, long Dc)? Read() => Query("SCHEME_CURRENT", _subgroup, _setting);

    /// <summary>The current AC and DC indexes of a setting in a plan, or null when the query fails.</summary>
    internal static (long Ac, long Dc)? Query(string scheme, string subgroup, string setting)
    {
        var (code, output) = Shell.Run(Exe, $"/query {scheme} {subgroup} {setting}", 20000);
        if (code != 0) return null;
        var hex = HexNumber.Matches(output);
        if (hex.Count < 2) return null;
        return (Convert.ToInt64(hex[hex.Count - 2].Groups[1].Value, 16), Convert.ToInt64(hex[hex.Count - 1].Groups[1].Value, 16));
    }

    public override void Apply()
    {
        // Format is "ac:dc", e.g. "1:1".
        BackupStore.SaveOriginal(Key, () => Read() is { } now
            ? now.Ac.ToString(CultureInfo.InvariantCulture) + ":" + now.Dc.ToString(CultureInfo.InvariantCulture)
            : throw new InvalidOperationException($"Power setting {_setting} not found"));
        Set(_ac, _dc);
    }

    public override void Revert()
    {
        // Each plan has its own default, so without a backup there is nothing known to restore.
        if (!BackupStore.TryGet(Key, out var saved)) return;
        var p = saved!.Split(':');
        if (p.Length != 2 || !long.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out long ac)
            || !long.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out long dc))
            throw new System.IO.InvalidDataException("The saved power setting is invalid.");
        Set(ac, dc);
        BackupStore.Remove(Key);
    }

    private void Set(long ac, long dc)
    {
        Shell.RunChecked(Exe, $"/setacvalueindex SCHEME_CURRENT {_subgroup} {_setting} {ac.ToString(CultureInfo.InvariantCulture)}", 20000);
        Shell.RunChecked(Exe, $"/setdcvalueindex SCHEME_CURRENT {_subgroup} {_setting} {dc.ToString(CultureInfo.InvariantCulture)}", 20000);
        // Changes to the active plan take effect only once it is set active again.
        Shell.RunChecked(Exe, "/setactive SCHEME_CURRENT", 20000);
    }
}
