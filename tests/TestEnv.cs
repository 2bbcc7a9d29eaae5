using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalteLix.Core;
using Microsoft.Win32;

// Registry, BackupStore and History are process-wide, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace GalteLix.Tests
{
    /// <summary>Runs before any test: the program's data folder (backups, history) goes to a fresh
    /// temporary folder, so the tests never touch a real one.</summary>
    internal static class TestEnv
    {
        [ModuleInitializer]
        internal static void Init()
        {
            string dir = Path.Combine(Path.GetTempPath(), "galtelix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        }

        static bool _loaded;

        /// <summary>Builds the catalog and reads every tweak's state, as the program does at start-up.</summary>
        internal static async Task LoadEngine(bool again = false)
        {
            if (_loaded && !again) return;
            await TweakEngine.LoadAsync();
            _loaded = true;
        }

        /// <summary>Forgets the loaded backup file, so the next use reads backup.json again.</summary>
        internal static void ReloadBackups()
        {
            typeof(BackupStore).GetField("_data", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(BackupStore).GetField("_loadFailed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }
    }

    /// <summary>Reads whole registry trees, so a test can compare before and after exactly.</summary>
    internal static class Reg
    {
        internal static RegistryKey Base(RegistryHive hive) => RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);

        /// <summary>Every key (as "hive\path") and value (as "hive\path|name" = kind and data) below both hives,
        /// leaving out this program's own settings.</summary>
        internal static SortedDictionary<string, string> Dump()
        {
            var all = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                using (var b = Base(hive)) Walk(b, hive + "\\", all);
            return all;
        }

        static void Walk(RegistryKey key, string prefix, SortedDictionary<string, string> all)
        {
            if (prefix.StartsWith(@"CurrentUser\Software\GalteLix\", StringComparison.OrdinalIgnoreCase)) return;
            all[prefix] = "";
            foreach (string name in key.GetValueNames()) all[prefix + "|" + name] = RegOp.CaptureValue(key, name);
            foreach (string sub in key.GetSubKeyNames())
                using (var k = key.OpenSubKey(sub)) if (k != null) Walk(k, prefix + sub + "\\", all);
        }

        /// <summary>Only the values of a dump: on Windows the parent keys the tweaks write under already exist.</summary>
        internal static SortedDictionary<string, string> Values() =>
            new SortedDictionary<string, string>(Dump().Where(e => e.Key.Contains("|")).ToDictionary(e => e.Key, e => e.Value), StringComparer.OrdinalIgnoreCase);

        internal static bool Exists(RegistryHive hive, string path)
        {
            using (var b = Base(hive)) using (var k = b.OpenSubKey(path)) return k != null;
        }

        /// <summary>Hive, path and value name of a "reg|Hive\Path|Value" backup key.</summary>
        internal static (RegistryHive hive, string path, string name) Parse(string regKey)
        {
            string q = regKey.Substring(4);
            int bar = q.LastIndexOf('|'), bs = q.IndexOf('\\');
            return ((RegistryHive)Enum.Parse(typeof(RegistryHive), q.Substring(0, bs)), q.Substring(bs + 1, bar - bs - 1), q.Substring(bar + 1));
        }

        internal static void Set(RegistryHive hive, string path, string name, object value, RegistryValueKind kind)
        {
            using (var b = Base(hive)) using (var k = b.CreateSubKey(path)) k.SetValue(name, value, kind);
        }

        internal static object Get(RegistryHive hive, string path, string name)
        {
            using (var b = Base(hive)) using (var k = b.OpenSubKey(path)) return k?.GetValue(name);
        }

        /// <summary>Removes what a test wrote: the keys in the dump after it that were not there before, deepest
        /// first, so Mono's registry drops each key it still caches.</summary>
        internal static void RemoveAdded(SortedDictionary<string, string> before)
        {
            var added = Dump().Keys.Where(p => !before.ContainsKey(p) && p.EndsWith("\\")).OrderByDescending(p => p.Length).ToList();
            foreach (string p in added)
            {
                var hive = (RegistryHive)Enum.Parse(typeof(RegistryHive), p.Substring(0, p.IndexOf('\\')));
                string path = p.Substring(p.IndexOf('\\') + 1).TrimEnd('\\');
                using (var b = Base(hive))
                {
                    // Mono writes a changed key back a few seconds later, even when it was deleted
                    // meanwhile; flushing it first leaves nothing to write back.
                    using (var k = b.OpenSubKey(path)) k?.Flush();
                    b.DeleteSubKeyTree(path, false);
                }
            }
        }
    }
    /// <summary>Class fixture for tests that change the program's own settings: puts
    /// HKCU\Software\GalteLix back exactly as it was.</summary>
    public sealed class SettingsGuard : IDisposable
    {
        const string Path = @"Software\GalteLix";
        readonly Dictionary<string, string> _before;

        public SettingsGuard()
        {
            using (var b = Reg.Base(RegistryHive.CurrentUser))
            using (var k = b.OpenSubKey(Path))
                _before = k?.GetValueNames().ToDictionary(n => n, n => RegOp.CaptureValue(k, n));
        }

        public void Dispose()
        {
            using (var b = Reg.Base(RegistryHive.CurrentUser))
            {
                if (_before == null)
                {
                    using (var k = b.OpenSubKey(Path)) k?.Flush();
                    b.DeleteSubKeyTree(Path, false);
                    return;
                }
                using (var k = b.CreateSubKey(Path))
                    foreach (string name in k.GetValueNames().Where(n => !_before.ContainsKey(n))) k.DeleteValue(name);
                foreach (var value in _before) RegOp.RestoreValue(b, Path, value.Key, value.Value);
            }
        }
    }
}
