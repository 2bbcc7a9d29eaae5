/*
 * Collects firmware details for display: BIOS maker, version and release date, baseboard maker and
 * model, whether the machine booted in UEFI or legacy mode, and the Secure Boot state. Read fills
 * a FirmwareSnapshot with empty strings first, then overwrites them from the first Win32_BIOS and
 * Win32_BaseBoard WMI rows. Each query fails on its own without affecting the other. Mode comes
 * from GetFirmwareType and Secure Boot from the registry, and failures leave Unknown or null
 * instead of throwing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace GalteLix.Core
{
    public sealed class FirmwareSnapshot
    {
        public string BiosVendor { get; set; }
        public string BiosVersion { get; set; }
        public string BiosDate { get; set; }
        public string Board { get; set; }
        public FirmwareMode Mode { get; set; }
        /// <summary>
        /// Null means the state could not be read, as distinct from false.
        /// </summary>
        public bool? SecureBootEnabled { get; set; }
    }

    public static class FirmwareAdvisor
    {
        public static FirmwareSnapshot Read()
        {
            var snapshot = new FirmwareSnapshot
            {
                BiosVendor = "",
                BiosVersion = "",
                BiosDate = "",
                Board = "",
                Mode = ReadMode(),
                SecureBootEnabled = ReadSecureBoot(),
            };
            try
            {
                // Only the first row is used; the break stops after it.
                using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
                using (var items = searcher.Get())
                {
                    foreach (ManagementObject item in items)
                    using (item)
                    {
                        snapshot.BiosVendor = Text(item["Manufacturer"]);
                        snapshot.BiosVersion = Text(item["SMBIOSBIOSVersion"]);
                        var release = Text(item["ReleaseDate"]);
                        if (!string.IsNullOrWhiteSpace(release))
                        {
                            // ReleaseDate is a CIM datetime string whose first eight digits are the
                            // date, read as written with no time-zone shift; if it cannot be
                            // converted, the raw text is kept instead of leaving the date empty.
                            try { snapshot.BiosDate = DateTime.ParseExact(release.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd"); }
                            catch { snapshot.BiosDate = release; }
                        }
                        break;
                    }
                }
            }
            catch { }
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
                using (var items = searcher.Get())
                {
                    foreach (ManagementObject item in items)
                    using (item)
                    {
                        var manufacturer = Text(item["Manufacturer"]);
                        var product = Text(item["Product"]);
                        // Blank parts are dropped: only a manufacturer gives just that name, and
                        // neither gives an empty string.
                        snapshot.Board = string.Join(" ", new[] { manufacturer, product }.Where(value => !string.IsNullOrWhiteSpace(value)));
                        break;
                    }
                }
            }
            catch { }
            return snapshot;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFirmwareType(out uint firmwareType);

        private static FirmwareMode ReadMode()
        {
            // GetFirmwareType reports 1 for legacy BIOS and 2 for UEFI. Other values, a failed
            // call or an import that cannot be found all give Unknown.
            try { return GetFirmwareType(out var value) ? (value == 2 ? FirmwareMode.Uefi : value == 1 ? FirmwareMode.Legacy : FirmwareMode.Unknown) : FirmwareMode.Unknown; }
            catch { return FirmwareMode.Unknown; }
        }

        private static bool? ReadSecureBoot()
        {
            try
            {
                // A missing key or value, or a value that is neither DWORD (int) nor QWORD (long),
                // gives null.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
                {
                    var value = key?.GetValue("UEFISecureBootEnabled");
                    if (value is int number) return number != 0;
                    if (value is long longNumber) return longNumber != 0;
                }
            }
            catch { }
            return null;
        }

        private static string Text(object value)
        {
            // Null becomes an empty string, and surrounding spaces are removed.
            return Convert.ToString(value)?.Trim() ?? "";
        }
    }
}
