using System;
using Microsoft.Win32;

namespace GalteLix.Core
{
    /// <summary>One reversible action (a registry key, a service, a powercfg setting…).
    /// Reversibility is the whole point: every <see cref="Apply"/> first saves the original value
    /// and <see cref="Revert"/> puts it back.
    /// Backup keys: "reg|Root\Path|Value", "key|Root\Path" (created), "svc|Name",
    /// "task|\Path\Name", "qos|Name", and for DX settings two-part
    /// values "dx|Setting|Entry".</summary>
    public abstract class TweakOp
    {
        /// <summary>Stable backup key (survives restarts since it's persisted).</summary>
        public abstract string Key { get; }
        public abstract bool IsApplied();
        public abstract void Apply();
        public abstract void Revert();

        /// <summary>Short human label for logs/history.</summary>
        public abstract string Describe();

        /// <summary>False when the op (a power setting) doesn't exist on this machine — skipped silently.</summary>
        public virtual bool IsApplicable => true;

        /// <summary>Rebuilds an op from a persisted backup key so orphaned backups (saved by a
        /// previous recipe of a tweak that no longer exists in the build) can still be reverted.
        /// Registry ops take the hive and path straight from the key; service, task, qos and
        /// DX ops are rebuilt from the names in the key. Null when the key can't be parsed.</summary>
        public static TweakOp FromBackupKey(string key)
        {
            try
            {
                if (key.StartsWith("reg|", StringComparison.Ordinal)) // reg|Root\Path|Value
                {
                    var q = key.Substring(4);
                    // The value name is taken after the last bar, and the hive before the first
                    // backslash; a key where the backslash comes after the last bar is rejected.
                    int lastBar = q.LastIndexOf('|'), bs = q.IndexOf('\\');
                    if (lastBar < 0 || bs < 0 || bs > lastBar) return null;
                    // Enum.Parse throws on an unknown hive name; the catch below turns that into
                    // null.
                    var hive = (RegistryHive)Enum.Parse(typeof(RegistryHive), q.Substring(0, bs));
                    // The op has no target value, kind Unknown and zero, because a revert only
                    // needs the saved original.
                    return new RegOp(hive, q.Substring(bs + 1, lastBar - bs - 1), q.Substring(lastBar + 1), null, RegistryValueKind.Unknown, null, 0);
                }
                if (key.StartsWith("key|", StringComparison.Ordinal)) // key|Root\Path
                {
                    var q = key.Substring(4);
                    int bs = q.IndexOf('\\');
                    if (bs < 0) return null;
                    return new RegKeyOp((RegistryHive)Enum.Parse(typeof(RegistryHive), q.Substring(0, bs)), q.Substring(bs + 1));
                }
                // Both start modes are placeholders here; only Revert is used on orphans, and it
                // restores the saved mode.
                if (key.StartsWith("svc|", StringComparison.Ordinal)) return new ServiceOp(key.Substring(4), StartMode.Disabled, StartMode.Manual);
                if (key.StartsWith("task|", StringComparison.Ordinal)) return new TaskOp(key.Substring(5));
                if (key.StartsWith("qos|", StringComparison.Ordinal)) return new QosPolicyOp(key.Substring(4));
                if (key.StartsWith("dx|", StringComparison.Ordinal)) // dx|Setting|Entry
                {
                    var q = key.Substring(3);
                    // The last bar splits setting from entry, so a setting name that contains a
                    // bar still keeps its bars.
                    int bar = q.LastIndexOf('|');
                    if (bar < 0) return null;
                    return new DxSettingOp(q.Substring(0, bar), q.Substring(bar + 1), null);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only LocalMachine and CurrentUser get short forms; other hives use the enum name.
        /// </summary>
        internal static string HiveShort(RegistryHive h) => h == RegistryHive.LocalMachine ? "HKLM" : (h == RegistryHive.CurrentUser ? "HKCU" : h.ToString());
    }
}
