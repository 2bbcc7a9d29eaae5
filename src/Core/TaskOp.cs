using System;
using System.Text.RegularExpressions;

namespace GalteLix.Core;

/// <summary>
/// Disable a scheduled task, if the task exists.
/// </summary>
public sealed class TaskOp : TweakOp
{
    // schtasks prints its messages in the system language, so the state is read from the task's
    // XML, whose element names never change. Only the Settings element's Enabled is the task's own;
    // triggers carry an Enabled of their own.
    private static readonly Regex SettingsElement = new(@"<Settings\b[^>]*>(.*?)</Settings>", RegexOptions.Singleline);
    private static readonly Regex EnabledElement = new(@"<Enabled>\s*(\w+)\s*</Enabled>");
    private readonly string _path;

    public TaskOp(string path) { _path = path; }
    public override string Key => "task|" + _path;

    public override string Describe() =>
        Loc.Pick("Scheduled task ", "المهمة المجدولة ") + _path + Loc.Pick(" → Disabled", " ← معطّلة");

    /// <summary>False when the task is not on this system, so the tweak skips it.</summary>
    public override bool IsApplicable => ReadEnabled() != null;

    public override bool IsApplied() => ReadEnabled() == false;

    /// <summary>
    /// Null when the task does not exist (the query fails). Enabled is left out of the XML when it
    /// is true.
    /// </summary>
    private bool? ReadEnabled()
    {
        var (code, output) = Shell.Run(Shell.Sys("schtasks.exe"), "/Query /TN \"" + _path + "\" /XML", 20000);
        if (code != 0) return null;
        var settings = SettingsElement.Match(output);
        var enabled = settings.Success ? EnabledElement.Match(settings.Groups[1].Value) : Match.Empty;
        return !enabled.Success || !enabled.Groups[1].Value.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    public override void Apply()
    {
        BackupStore.SaveOriginal(Key, () => ReadEnabled() switch
        {
            true => "enabled",
            false => "disabled",
            null => throw new InvalidOperationException($"Scheduled task {_path} not found"),
        });
        Change(false);
    }

    public override void Revert()
    {
        // If the task was removed since Apply, the backup is discarded because there is nothing
        // left to restore.
        if (ReadEnabled() is null) { BackupStore.Remove(Key); return; }
        // Without a backup the task is enabled again, which is how Windows ships these tasks.
        Change(!BackupStore.TryGet(Key, out var saved) || saved != "disabled");
        BackupStore.Remove(Key);
    }

    private void Change(bool enable) =>
        Shell.RunChecked(Shell.Sys("schtasks.exe"), "/Change /TN \"" + _path + "\" " + (enable ? "/ENABLE" : "/DISABLE"), 20000);
}
