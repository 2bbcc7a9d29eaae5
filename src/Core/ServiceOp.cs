/*
 * Sets a service's startup type, stops the service when disabling it, and restores the startup
 * type, delayed-start flag and running state on revert. A service counts as installed when a Start
 * value exists under its registry key. When that value is absent, Apply does nothing, Revert only
 * drops the backup and IsApplied reports true. Apply saves "start:delayed:running:dependents"
 * through BackupStore before changing anything. Revert resets the startup type through sc.exe or
 * the registry, and starts the service and its recorded running dependents when it was running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace GalteLix.Core;

/// <summary>
/// Set the startup type of a Windows service, if the service is installed.
/// </summary>
public sealed class ServiceOp : TweakOp
{
    private const int MaxCapturedDependents = 256;
    private readonly string _name;
    private readonly StartMode _target;
    private readonly StartMode _default;

    public ServiceOp(string name, StartMode target, StartMode def) { _name = name; _target = target; _default = def; }
    public override string Key => "svc|" + _name;
    private string RegPath => @"SYSTEM\CurrentControlSet\Services\" + _name;

    public override string Describe() =>
        Loc.Pick("Service ", "الخدمة ") + _name + Loc.Pick(": startup type → ", ": نوع التشغيل ← ") + (_target == StartMode.Disabled ? Loc.Pick("Disabled", "معطّلة") : Loc.Pick("Manual", "يدوي"));

    /// <summary>False when the service is not installed, so the tweak is skipped instead of failing.</summary>
    public override bool IsApplicable
    {
        get { using var k = Registry.LocalMachine.OpenSubKey(RegPath); return k?.GetValue("Start") != null; }
    }

    private (int start, int delayed) Current()
    {
        using var k = Registry.LocalMachine.OpenSubKey(RegPath);
        // -1 stands for a missing or non-integer Start value; a missing DelayedAutostart counts as
        // 0.
        int start = k?.GetValue("Start") is int i ? i : -1;
        int delayed = k?.GetValue("DelayedAutostart") is int d ? d : 0;
        return (start, delayed);
    }

    /// <summary>
    /// Only the Start number is compared; the DelayedAutostart flag is not considered.
    /// </summary>
    internal static bool StartupTypeMatches(int current, StartMode target) => current == (int)target;

    public override bool IsApplied() => !IsApplicable || StartupTypeMatches(Current().start, _target);

    public override void Apply()
    {
        if (!IsApplicable) return;                       // absent service: nothing to do
        BackupStore.SaveOriginal(Key, CaptureOriginal);
        SetStart((int)_target, false);
        if (_target == StartMode.Disabled) Stop();
    }

    private string CaptureOriginal()
    {
        var (start, delayed) = Current();
        using var controller = new ServiceController(_name);
        bool wasRunning = controller.Status == ServiceControllerStatus.Running;
        var dependents = wasRunning ? RunningDependents(_name) : [];
        string encodedDependents = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", dependents)));
        // For example, an automatic, delayed, running service with no running dependents gives
        // "2:1:1:". Base64 holds the names because its alphabet has no ':'.
        return $"{start}:{delayed}:{(wasRunning ? 1 : 0)}:{encodedDependents}";
    }

    private static List<string> RunningDependents(string serviceName)
    {
        var result = new List<string>();
        // The service itself is seeded into seen, so a cycle back to it is skipped. Each dependent
        // is listed once, before its own dependents.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { serviceName };
        AddRunningDependents(serviceName, seen, result, 0);
        return result;
    }

    private static void AddRunningDependents(string serviceName, HashSet<string> seen, List<string> result, int depth)
    {
        // Both depth and total count are capped at MaxCapturedDependents; going past either throws
        // rather than saving a shortened list.
        if (depth > MaxCapturedDependents || result.Count > MaxCapturedDependents)
            throw new System.IO.InvalidDataException("The service dependency tree is too large to save safely.");
        using var controller = new ServiceController(serviceName);
        foreach (var dependent in controller.DependentServices)
        {
            using (dependent)
            {
                if (dependent.Status != ServiceControllerStatus.Running || !seen.Add(dependent.ServiceName)) continue;
                result.Add(dependent.ServiceName);
                if (result.Count > MaxCapturedDependents)
                    throw new System.IO.InvalidDataException("The service dependency tree is too large to save safely.");
                AddRunningDependents(dependent.ServiceName, seen, result, depth + 1);
            }
        }
    }

    public override void Revert()
    {
        if (!IsApplicable) { BackupStore.Remove(Key); return; }
        // These defaults apply when there is no backup or a field cannot be read. A start outside
        // 0..4 or a delay other than 0 or 1 is ignored.
        int start = (int)_default; int delayed = 0; bool? wasRunning = null;
        if (BackupStore.TryGet(Key, out var saved))
        {
            string[] p = saved!.Split(':');
            if (p.Length > 0 && int.TryParse(p[0], out int oldStart) && oldStart is >= 0 and <= 4)
                start = oldStart;
            if (p.Length > 1 && int.TryParse(p[1], out int oldDelay) && oldDelay is 0 or 1)
                delayed = oldDelay;
            // With fewer than three fields the running state stays unknown, and the service is
            // then started only if its restored startup type is Automatic.
            if (p.Length > 2 && p[2] == "1") wasRunning = true;
            else if (p.Length > 2) wasRunning = false;
        }
        SetStart(start, delayed == 1);
        if (wasRunning == true || (wasRunning is null && start == (int)StartMode.Automatic)) // auto services start again
        {
            if (!StartService(_name))
                throw new InvalidOperationException($"Service {_name} could not be returned to its original running state.");
            // Older backups did not save dependencies. When dependency state is unknown, never start one blindly.
            if (BackupStore.TryGet(Key, out var captured) && captured!.Split(':').Length > 3)
            {
                string encoded = captured.Split(':')[3];
                string[] dependents = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded))
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string dependent in dependents)
                {
                    // Names are checked before they go into a registry path. A dependent that is
                    // no longer installed is skipped, and the rest start in captured order, each
                    // after the service through which it was found.
                    if (!IsSafeServiceName(dependent))
                        throw new System.IO.InvalidDataException("The saved dependent-service name is invalid.");
                    using var dependentKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + dependent);
                    if (dependentKey is null) continue;
                    if (!StartService(dependent))
                        throw new InvalidOperationException($"Dependent service {dependent} could not be returned to its original running state.");
                }
            }
        }
        BackupStore.Remove(Key);
    }

    private static bool IsSafeServiceName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.Length <= 256 &&
        name.All(c => char.IsLetterOrDigit(c) || "_.$-".Contains(c));

    // sc.exe handles every startup mode, including delayed automatic start. If it fails, the Start value
    // is written to the registry directly.
    private void SetStart(int start, bool delayed)
    {
        // Start values map to sc.exe modes: 0 is boot, 1 is system, 2 is auto or delayed-auto, 4
        // is disabled, and 3 or any other value is demand.
        string mode = start switch { 0 => "boot", 1 => "system", 2 => delayed ? "delayed-auto" : "auto", 4 => "disabled", _ => "demand" };
        // The name check keeps the quoted argument intact, and sc.exe requires the space after
        // "start=". Any nonzero exit falls through to the registry write.
        if (IsSafeServiceName(_name) &&
            Shell.Run(Shell.Sys("sc.exe"), "config \"" + _name + "\" start= " + mode, 20000).Code == 0) return;

        using var k = Registry.LocalMachine.OpenSubKey(RegPath, true) ?? throw new InvalidOperationException($"Service {_name} not found");
        k.SetValue("Start", start, RegistryValueKind.DWord);
        // DelayedAutostart is written only for automatic start; for other modes the registry path
        // leaves it unchanged.
        if (start == (int)StartMode.Automatic) k.SetValue("DelayedAutostart", delayed ? 1 : 0, RegistryValueKind.DWord);
    }

    private void Stop()
    {
        try
        {
            using var sc = new ServiceController(_name);
            // Waits up to eight seconds; a timeout or any other error is swallowed, so Apply still
            // completes.
            if (sc.Status != ServiceControllerStatus.Stopped && sc.CanStop)
            { sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(8)); }
        }
        catch { /* best effort */ }
    }

    private static bool StartService(string name)
    {
        try
        {
            using var sc = new ServiceController(name);
            // A service that is already starting is not started again, only waited on for up to
            // ten seconds; a timeout throws and is reported as false.
            if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch { return false; }
    }
}
