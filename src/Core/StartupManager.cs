/*
 * Lists the programs that start at sign-in from the per-user and machine Run keys (both the native
 * and the WOW6432Node path) and from the per-user and common Startup folders. It turns each one on
 * or off by writing its StartupApproved record, so the entry itself stays in place. Load builds
 * StartupEntry objects through ReadRun and ReadFolder, reads each state with IsApproved, then
 * calls Ready so that later IsEnabled changes are written back. The IsEnabled setter calls
 * SetEnabled and then NotifyChanged, which raises Changed. If the write fails, the setter restores
 * the old state and shows an error toast.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace GalteLix.Core
{
    /// <summary>
    /// Bindable row for one startup item. ApprovedHive, ApprovedSubKey and ApprovedValue locate its
    /// StartupApproved record and are filled in by ReadRun or ReadFolder.
    /// </summary>
    public sealed class StartupEntry : Observable
    {
        bool _enabled;
        /// <summary>
        /// _loading starts true, so the IsEnabled assignment made while reading the registry only
        /// stores the flag. Ready clears it once Load has built every entry.
        /// </summary>
        bool _loading = true;

        public string Name { get; set; }
        public string Command { get; set; }
        public string Publisher { get; set; }
        public StartupScope Scope { get; set; }
        public ImageSource Icon { get; set; }

        // Where the Enabled/Disabled flag lives (StartupApproved)
        internal RegistryHive ApprovedHive { get; set; }
        internal string ApprovedSubKey { get; set; }
        internal string ApprovedValue { get; set; }

        public string ScopeText => Loc.Get(Scope == StartupScope.User ? "St.User"
            : Scope == StartupScope.Machine ? "St.Machine" : "St.Folder");

        /// <summary>
        /// Upper-cased first letter of Name, or "?" when Name is null or empty; for example "steam"
        /// gives "S".
        /// </summary>
        public string Initial => string.IsNullOrEmpty(Name) ? "?" : Name.Substring(0, 1).ToUpperInvariant();
        public bool HasIcon => Icon != null;

        public bool IsEnabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                var prev = _enabled;
                _enabled = value;
                // The change is raised before the registry write so the bound control updates at
                // once. If SetEnabled throws, the previous value is put back and raised again so
                // the control flips back.
                Raise();
                if (_loading) return;
                try
                {
                    StartupManager.SetEnabled(this, value);
                    StartupManager.NotifyChanged();
                }
                catch (Exception ex)
                {
                    _enabled = prev;
                    Raise();
                    Ui.Toast(ex.Message, ToastKind.Error);
                }
            }
        }

        internal void Ready() => _loading = false;
    }

    public static class StartupManager
    {
        /// <summary>
        /// Run is read in both hives. Run32 names the 32-bit path explicitly because every key is
        /// opened through the 64-bit registry view.
        /// </summary>
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The trailing backslash lets callers append Run, Run32 or StartupFolder. Each of these
        /// subkeys holds one binary value per entry.
        /// </summary>
        const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        public static event EventHandler Changed;

        internal static void NotifyChanged() => Changed?.Invoke(null, EventArgs.Empty);

        // Disabled state is an odd first byte in the StartupApproved value (even = enabled).
        public static List<StartupEntry> Load(bool details = true)
        {
            var list = new List<StartupEntry>();
            // With details false, FileVersionInfo and icon reads are skipped: Name stays the raw
            // value or file name, and Icon and Publisher stay null.
            ReadRun(list, RegistryHive.CurrentUser, Run, "Run", StartupScope.User, details);
            ReadRun(list, RegistryHive.LocalMachine, Run, "Run", StartupScope.Machine, details);
            ReadRun(list, RegistryHive.LocalMachine, Run32, "Run32", StartupScope.Machine, details);
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser, details);
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine, details);
            // Ready runs only after every source is read, so the IsEnabled assignments made while
            // reading never write to the registry.
            foreach (var e in list) e.Ready();
            return list.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        static void ReadRun(List<StartupEntry> list, RegistryHive hive, string path,
            string approvedKey, StartupScope scope, bool details)
        {
            // Any exception, such as denied access, silently ends reading this source. Entries
            // already added stay in the list.
            try
            {
                // Registry64 keeps a 32-bit process from being redirected, so Run and Run32 open
                // distinct keys.
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var k = baseKey.OpenSubKey(path))
                {
                    if (k == null) return;
                    // The default value (empty name) is skipped. A value that is not a string
                    // becomes null through the as cast and is skipped too.
                    foreach (var valueName in k.GetValueNames())
                    {
                        if (string.IsNullOrEmpty(valueName)) continue;
                        var cmd = k.GetValue(valueName) as string;
                        if (string.IsNullOrWhiteSpace(cmd)) continue;
                        var exe = ExePath(cmd);
                        var entry = new StartupEntry
                        {
                            Name = details ? FriendlyName(valueName, exe) : valueName,
                            Command = cmd,
                            Scope = scope,
                            ApprovedHive = hive,
                            ApprovedSubKey = Approved + approvedKey,
                            ApprovedValue = valueName,
                            Icon = details ? IconFor(exe) : null,
                            Publisher = details ? PublisherFor(exe) : null
                        };
                        // The approved record uses the same value name; for example, Run value
                        // "App" in HKCU is looked up as "App" under StartupApproved\Run in HKCU.
                        entry.IsEnabled = IsApproved(hive, Approved + approvedKey, valueName);
                        list.Add(entry);
                    }
                }
            }
            catch { }
        }

        static void ReadFolder(List<StartupEntry> list, string folder, RegistryHive hive, bool details)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                // Every file except desktop.ini becomes an entry. The full file name is the
                // StartupApproved value name, and the name without extension is shown. Folder
                // entries never get a Publisher.
                foreach (var file in Directory.GetFiles(folder))
                {
                    var fn = Path.GetFileName(file);
                    if (fn.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    var entry = new StartupEntry
                    {
                        Name = Path.GetFileNameWithoutExtension(file),
                        Command = file,
                        Scope = StartupScope.Folder,
                        ApprovedHive = hive,
                        ApprovedSubKey = Approved + "StartupFolder",
                        ApprovedValue = fn,
                        Icon = details ? IconFor(file) : null
                    };
                    entry.IsEnabled = IsApproved(hive, Approved + "StartupFolder", fn);
                    list.Add(entry);
                }
            }
            catch { }
        }

        // Enabled when there is no record, an empty value, or an even first byte.
        static bool IsApproved(RegistryHive hive, string key, string value)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (var k = baseKey.OpenSubKey(key))
            {
                // k?. and the as cast turn a missing key or a non-binary value into null. For
                // example, a record starting 0x03 gives 3 & 1 = 1, which reads as disabled.
                var bytes = k?.GetValue(value) as byte[];
                return bytes == null || bytes.Length == 0 || (bytes[0] & 1) == 0;
            }
        }

        internal static void SetEnabled(StartupEntry e, bool enabled)
        {
            // 12-byte StartupApproved record: first byte 2 = enabled, 3 = disabled.
            const byte ApprovedByte = 0x02;
            const byte UnapprovedByte = 0x03;
            // The record is rebuilt from scratch, replacing whatever was stored. An enabled record
            // is all zeros after its first byte.
            var data = new byte[12];
            data[0] = enabled ? ApprovedByte : UnapprovedByte;
            if (!enabled)
            {
                // Disabling stores the current time as a Windows file time from ToFileTime, in
                // BitConverter byte order, in bytes 4 to 11. Bytes 1 to 3 stay zero.
                var stamp = BitConverter.GetBytes(DateTime.Now.ToFileTime());
                Array.Copy(stamp, 0, data, 4, 8);
            }
            // CreateSubKey opens the key writable and creates it if absent. Any registry error
            // propagates to the IsEnabled setter, which rolls the toggle back.
            using (var baseKey = RegistryKey.OpenBaseKey(e.ApprovedHive, RegistryView.Registry64))
            using (var k = baseKey.CreateSubKey(e.ApprovedSubKey, true))
                k.SetValue(e.ApprovedValue, data, RegistryValueKind.Binary);
        }

        static string ExePath(string cmd)
        {
            // Extracts the executable path after expanding environment variables.
            // "\"C:\Apps\a.exe\" -min" gives C:\Apps\a.exe, "C:\Apps\b.exe /s" is cut right after
            // ".exe", and "rundll32 x.dll,Y" gives the first token "rundll32". A leading quote
            // with no closing quote, or two quotes in a row, gives null.
            cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
            if (cmd.StartsWith("\""))
            {
                var end = cmd.IndexOf('"', 1);
                return end > 1 ? cmd.Substring(1, end - 1) : null;
            }
            var exe = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe > 0 ? cmd.Substring(0, exe + 4) : cmd.Split(' ')[0];
        }

        static string FriendlyName(string valueName, string exe)
        {
            try
            {
                if (exe != null && File.Exists(exe))
                {
                    var desc = FileVersionInfo.GetVersionInfo(exe).FileDescription;
                    // A blank description, or one of 60 characters or more, falls back to the
                    // registry value name.
                    if (!string.IsNullOrWhiteSpace(desc) && desc.Length < 60)
                        return desc.Trim();
                }
            }
            catch { }
            return valueName;
        }

        static string PublisherFor(string exe)
        {
            try
            {
                // Returns null when exe is null, missing or unreadable, or has no company name.
                if (exe != null && File.Exists(exe))
                    return FileVersionInfo.GetVersionInfo(exe).CompanyName?.Trim();
            }
            catch { }
            return null;
        }

        static ImageSource IconFor(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                // ExtractAssociatedIcon returns the file's own icon or its handler's icon, so
                // shortcuts and documents in a Startup folder get one too.
                using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(path))
                {
                    if (icon == null) return null;
                    // Frozen so the image can be used from another thread.
                    var src = Imaging.CreateBitmapSourceFromHIcon(
                        icon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    src.Freeze();
                    return src;
                }
            }
            catch { return null; }
        }
    }
}
