/*
 * Reports facts about the running machine drawn from the CurrentVersion and CPU registry keys
 * under HKLM, WMI queries, and .NET and Win32 calls. Admin rights, build number, CPU name, GPU
 * names and battery presence are computed on first use through Lazy and then kept. Product name,
 * build string, display version, memory and drive figures are read again on every access. Every
 * reader catches its own failures and returns an empty string, empty array, zero or false instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;

namespace GalteLix.Core
{
    /// <summary>What this machine is: rights, Windows version and the hardware facts the Overview shows.
    /// Each fact is read once; a fact that cannot be read is empty rather than an error.</summary>
    public static class OsInfo
    {
        const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// True only when the current process's identity is in the Administrators role; any failure
        /// reads as no rights.
        /// </summary>
        static readonly Lazy<bool> Admin = new Lazy<bool>(() =>
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        });
        /// <summary>
        /// Prefers the registry build number. If that text is missing or not a number, falls back
        /// to Environment.OSVersion.
        /// </summary>
        static readonly Lazy<int> Build = new Lazy<int>(() =>
            int.TryParse(Version("CurrentBuildNumber"), out int b) ? b : Environment.OSVersion.Version.Build);
        static readonly Lazy<string> CpuName = new Lazy<string>(() =>
        {
            try
            {
                // Only processor 0's name is read; an absent key or value gives "".
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    return (k?.GetValue("ProcessorNameString") as string ?? "").Trim();
            }
            catch { return ""; }
        });
        /// <summary>
        /// Duplicate adapter names are merged before joining: two adapters named A and one named B
        /// give "A · B". No adapters, or a failed query, give "".
        /// </summary>
        static readonly Lazy<string> GpuName = new Lazy<string>(() =>
            string.Join(" · ", Query("SELECT Name FROM Win32_VideoController", "Name").Distinct()));
        /// <summary>
        /// Any battery row with a non-empty DeviceID counts; a failed query counts as none.
        /// </summary>
        static readonly Lazy<bool> Battery = new Lazy<bool>(() =>
            Query("SELECT DeviceID FROM Win32_Battery", "DeviceID").Any());

        public static bool IsAdmin => Admin.Value;

        /// <summary>Windows 11 from build 22000 on; everything older counts as Windows 10.</summary>
        public static OsTarget Target => Build.Value >= 22000 ? OsTarget.Win11 : OsTarget.Win10;
        public static string OsShort => Target == OsTarget.Win11 ? "Windows 11" : "Windows 10";

        /// <summary>Build and update revision, e.g. "22631.4460".</summary>
        public static string BuildString
        {
            get
            {
                string ubr = Version("UBR");
                // When UBR is missing only the build number shows, e.g. "22631".
                return string.IsNullOrEmpty(ubr) ? Build.Value.ToString() : Build.Value + "." + ubr;
            }
        }

        public static string MachineName => Environment.MachineName;
        public static int CpuThreads => Environment.ProcessorCount;

        /// <summary>Windows 11 still stores "Windows 10" in ProductName, so the name follows the build.</summary>
        public static string ProductName
        {
            get
            {
                string name = Version("ProductName");
                if (string.IsNullOrEmpty(name)) return OsShort;
                // The rename applies only when the build says Windows 11, so a genuine Windows 10
                // name is left as it is.
                return Target == OsTarget.Win11 ? name.Replace("Windows 10", "Windows 11") : name;
            }
        }

        /// <summary>"23H2" and the like; older builds only have ReleaseId.</summary>
        public static string DisplayVersion
        {
            get
            {
                string v = Version("DisplayVersion");
                return string.IsNullOrEmpty(v) ? Version("ReleaseId") : v;
            }
        }

        public static string Cpu => CpuName.Value;
        public static string Gpu => GpuName.Value;

        public static ulong TotalRamBytes
        {
            get
            {
                try
                {
                    Native.MEMORYSTATUSEX mem = new Native.MEMORYSTATUSEX();
                    // 0 when the call fails, so callers must treat 0 as unknown.
                    return Native.GlobalMemoryStatusEx(mem) ? mem.ullTotalPhys : 0;
                }
                catch { return 0; }
            }
        }

        /// <summary>Free and total bytes of the drive Windows is on.</summary>
        public static (long free, long total) SystemDrive()
        {
            try
            {
                // The root of the system directory, e.g. C:\ for C:\Windows\system32; any failure
                // gives (0, 0).
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                return (drive.AvailableFreeSpace, drive.TotalSize);
            }
            catch { return (0, 0); }
        }

        public static bool HasBattery => Battery.Value;

        static string Version(string name)
        {
            try
            {
                // Convert.ToString turns a DWORD such as UBR into decimal text, and a missing key
                // or value into "".
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(CurrentVersion))
                    return Convert.ToString(k?.GetValue(name))?.Trim() ?? "";
            }
            catch { return ""; }
        }

        static string[] Query(string wql, string property)
        {
            try
            {
                // ToArray runs before the searcher and collection are disposed, so the results are
                // read in full while both are still open. Each object is disposed as it is read,
                // and null or empty values are dropped.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wql))
                using (ManagementObjectCollection items = searcher.Get())
                    return items.Cast<ManagementObject>()
                        .Select(o => { using (o) return Convert.ToString(o[property])?.Trim(); })
                        .Where(s => !string.IsNullOrEmpty(s)).ToArray();
            }
            catch { return new string[0]; }
        }
    }
}
