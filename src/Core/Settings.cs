using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace GalteLix.Core
{
    /// <summary>
    /// The program's own choices, kept under HKCU\Software\GalteLix next to the custom game list.
    /// Nothing stored means the default.
    /// </summary>
    public static class Settings
    {
        const string KeyPath = @"Software\GalteLix";

        /// <summary>Every value a current setting reads; RemoveObsolete drops the rest. Boost
        /// choices live under the same key with the "Boost." prefix.</summary>
        static readonly string[] Known = { "Language", "AutoRestorePoint", "KeepInTray", "StartWithWindows", "WeeklyClean", "LastUpdateCheck", "UpdateFeed" };

        public static string DataDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteLix");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>"ar" or "en".</summary>
        public static string Language { get => Read("Language", "en"); set => Write("Language", value); }
        public static bool AutoRestorePoint { get => Read("AutoRestorePoint", true); set => Write("AutoRestorePoint", value); }
        public static bool KeepInTray { get => Read("KeepInTray", false); set => Write("KeepInTray", value); }
        public static bool StartWithWindows { get => Read("StartWithWindows", false); set => Write("StartWithWindows", value); }
        public static bool WeeklyClean { get => Read("WeeklyClean", false); set => Write("WeeklyClean", value); }
        /// <summary>Local time of the last update check as shown to the user, empty when never checked.</summary>
        public static string LastUpdateCheck { get => Read("LastUpdateCheck", ""); set => Write("LastUpdateCheck", value); }
        /// <summary>Address of the update feed; empty (the default) keeps the update card hidden.</summary>
        public static string UpdateFeed { get => Read("UpdateFeed", ""); set => Write("UpdateFeed", value); }

        /// <summary>Removes stored values that no current setting reads (left by older versions).</summary>
        public static void RemoveObsolete()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath, true))
                {
                    if (k == null) return;
                    foreach (string name in k.GetValueNames())
                        if (!Known.Contains(name) && !name.StartsWith("Boost.", StringComparison.Ordinal))
                            k.DeleteValue(name, false);
                }
            }
            catch { }
        }

        internal static string Read(string name, string def)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath))
                    return k?.GetValue(name) as string ?? def;
            }
            catch { return def; }
        }

        internal static bool Read(string name, bool def)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath))
                    return k?.GetValue(name) is int i ? i != 0 : def;
            }
            catch { return def; }
        }

        internal static void Write(string name, string value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath))
                k.SetValue(name, value ?? "", RegistryValueKind.String);
        }

        internal static void Write(string name, bool value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath))
                k.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
        }
    }
}
