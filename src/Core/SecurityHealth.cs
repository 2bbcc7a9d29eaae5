using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace GalteLix.Core
{
    /// <summary>One row of the security health page. State is "ok" or "warn".</summary>
    public sealed class HealthCheck
    {
        public string Title { get; set; }
        public string Detail { get; set; }
        public string State { get; set; }
    }

    /// <summary>
    /// A short look at the system's protection and at this program's safety nets. The texts are
    /// built in the current language; the page scans again when the language changes.
    /// </summary>
    public static class SecurityHealth
    {
        public static List<HealthCheck> Scan()
        {
            return new List<HealthCheck>
            {
                Uac(),
                Firewall(),
                Defender(),
                SmartScreen(),
                SecureBoot(),
                AutoRestorePoints(),
                Rollback(),
            };
        }

        static HealthCheck Uac()
        {
            // EnableLUA missing means the default, which is on.
            var on = ReadInt(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA") != 0;
            return on
                ? Ok(Loc.Pick("User Account Control is on", "التحكم في حساب المستخدم مفعّل"),
                     Loc.Pick("Programs must ask before making changes to the system.", "يجب أن تستأذن البرامج قبل إجراء تغييرات على النظام."))
                : Warn(Loc.Pick("User Account Control is off", "التحكم في حساب المستخدم متوقف"),
                       Loc.Pick("Any program can change the system without asking. Turn UAC back on.", "يمكن لأي برنامج تغيير النظام دون استئذان. أعد تفعيل التحكم في حساب المستخدم."));
        }

        static HealthCheck Firewall()
        {
            var profiles = new[]
            {
                ("DomainProfile", Loc.Pick("Domain", "المجال")),
                ("StandardProfile", Loc.Pick("Private", "الخاصة")),
                ("PublicProfile", Loc.Pick("Public", "العامة")),
            };
            var off = new List<string>();
            foreach (var (key, label) in profiles)
            {
                // A group policy value wins over the local one; a missing value means on.
                var policy = ReadInt(@"SOFTWARE\Policies\Microsoft\WindowsFirewall\" + key, "EnableFirewall");
                var value = policy ?? ReadInt(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + key, "EnableFirewall");
                if (value == 0) off.Add(label);
            }
            return off.Count == 0
                ? Ok(Loc.Pick("Windows Firewall is on", "جدار حماية ويندوز مفعّل"),
                     Loc.Pick("All network profiles are protected.", "جميع ملفات الشبكة محمية."))
                : Warn(Loc.Pick("Windows Firewall is off", "جدار حماية ويندوز متوقف"),
                       Loc.Pick("Off for the profiles: ", "متوقف لملفات الشبكة: ") + string.Join(Loc.Pick(", ", "، "), off) + ".");
        }

        static HealthCheck Defender()
        {
            var realTime = DefenderRealTime();
            if (realTime == true)
                return Ok(Loc.Pick("Real-time protection is on", "الحماية في الوقت الحقيقي مفعّلة"),
                          Loc.Pick("Microsoft Defender scans files as they are used.", "يفحص Microsoft Defender الملفات عند استخدامها."));

            // Defender steps back when another antivirus is active; that counts as protected.
            var other = OtherAntivirus();
            if (other != null)
                return Ok(Loc.Pick("Antivirus protection is on", "الحماية من الفيروسات مفعّلة"),
                          Loc.Pick("Protected by ", "محمي بواسطة ") + other + ".");

            return realTime == false
                ? Warn(Loc.Pick("Real-time protection is off", "الحماية في الوقت الحقيقي متوقفة"),
                       Loc.Pick("Files are not scanned as they are used. Turn it on in Windows Security.", "لا تُفحص الملفات عند استخدامها. فعّلها من أمن ويندوز."))
                : Warn(Loc.Pick("Real-time protection is unknown", "حالة الحماية في الوقت الحقيقي غير معروفة"),
                       Loc.Pick("Its state could not be read. Check it in Windows Security.", "تعذّرت قراءة حالتها. تحقّق منها في أمن ويندوز."));
        }

        /// <summary>True or false when known, null when neither WMI nor the registry tell.</summary>
        static bool? DefenderRealTime()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
                    "SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus"))
                using (var items = searcher.Get())
                {
                    foreach (ManagementObject item in items)
                    using (item)
                    {
                        if (item["RealTimeProtectionEnabled"] is bool on) return on;
                    }
                }
            }
            catch { }

            const string Policies = @"SOFTWARE\Policies\Microsoft\Windows Defender";
            if (ReadInt(Policies, "DisableAntiSpyware") == 1
                || ReadInt(Policies + @"\Real-Time Protection", "DisableRealtimeMonitoring") == 1
                || ReadInt(@"SOFTWARE\Microsoft\Windows Defender\Real-Time Protection", "DisableRealtimeMonitoring") == 1)
                return false;
            return null;
        }

        /// <summary>The name of an enabled antivirus other than Defender, from Security Center.</summary>
        static string OtherAntivirus()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2",
                    "SELECT displayName, productState FROM AntiVirusProduct"))
                using (var items = searcher.Get())
                {
                    foreach (ManagementObject item in items)
                    using (item)
                    {
                        var name = Convert.ToString(item["displayName"]) ?? "";
                        var state = Convert.ToInt64(item["productState"]);
                        // Bits 12-15 of productState are 1 while the product is enabled.
                        if (((state >> 12) & 0xF) == 1 && name.IndexOf("Defender", StringComparison.OrdinalIgnoreCase) < 0)
                            return name;
                    }
                }
            }
            catch { }
            return null;
        }

        static HealthCheck SmartScreen()
        {
            // The policy (0 = off) wins; otherwise Explorer's setting, where only "Off" is off.
            var policy = ReadInt(@"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen");
            bool on = policy.HasValue
                ? policy.Value != 0
                : !string.Equals(ReadString(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled"), "Off", StringComparison.OrdinalIgnoreCase);
            return on
                ? Ok(Loc.Pick("SmartScreen is on", "SmartScreen مفعّل"),
                     Loc.Pick("Unknown apps and downloads are checked before they run.", "تُفحص التطبيقات والتنزيلات غير المعروفة قبل تشغيلها."))
                : Warn(Loc.Pick("SmartScreen is off", "SmartScreen متوقف"),
                       Loc.Pick("Unknown apps and downloads run without a check. Turn it on in Windows Security.", "تعمل التطبيقات والتنزيلات غير المعروفة دون فحص. فعّله من أمن ويندوز."));
        }

        static HealthCheck SecureBoot()
        {
            var firmware = FirmwareAdvisor.Read();
            var title = Loc.Pick("Secure Boot", "الإقلاع الآمن");
            if (firmware.SecureBootEnabled == true)
                return Ok(title, Loc.Pick("On: only signed boot loaders can start.", "مفعّل: لا يبدأ إلا محمّل إقلاع موقَّع."));
            if (firmware.SecureBootEnabled == false)
                return Warn(title, Loc.Pick("Off. Turn it on in the UEFI firmware settings.", "متوقف. فعّله من إعدادات UEFI."));
            if (firmware.Mode == FirmwareMode.Legacy)
                return Warn(title, Loc.Pick("Not available: the PC starts in legacy BIOS mode.", "غير متاح: يبدأ الجهاز بوضع BIOS القديم."));
            return Warn(title, Loc.Pick("Its state could not be read.", "تعذّرت قراءة حالته."));
        }

        static HealthCheck AutoRestorePoints()
        {
            return Settings.AutoRestorePoint
                ? Ok(Loc.Pick("Automatic restore points are on", "نقاط الاستعادة التلقائية مفعّلة"),
                     Loc.Pick("A restore point is made before tweaks are applied.", "تُنشأ نقطة استعادة قبل تطبيق التعديلات."))
                : Warn(Loc.Pick("Automatic restore points are off", "نقاط الاستعادة التلقائية متوقفة"),
                       Loc.Pick("Tweaks are applied without a restore point first. Turn it on in Settings.", "تُطبَّق التعديلات دون نقطة استعادة مسبقة. فعّلها من الإعدادات."));
        }

        static HealthCheck Rollback()
        {
            return BackupStore.StorageSafe
                ? Ok(Loc.Pick("Rollback data is safe", "بيانات التراجع سليمة"),
                     Loc.Pick("The original values of changed settings can be restored.", "يمكن استعادة القيم الأصلية للإعدادات المعدّلة."))
                : Warn(Loc.Pick("Rollback data is not safe", "بيانات التراجع غير سليمة"),
                       Loc.Pick("The rollback file is damaged or replaced; new changes are blocked. Check the data folder.", "ملف التراجع تالف أو مستبدل، والتغييرات الجديدة محظورة. تحقّق من مجلد البيانات."));
        }

        static HealthCheck Ok(string title, string detail) => new HealthCheck { Title = title, Detail = detail, State = "ok" };
        static HealthCheck Warn(string title, string detail) => new HealthCheck { Title = title, Detail = detail, State = "warn" };

        static int? ReadInt(string path, string name)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(path))
                    return key?.GetValue(name) is int value ? value : null;
            }
            catch { return null; }
        }

        static string ReadString(string path, string name)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(path))
                    return key?.GetValue(name) as string;
            }
            catch { return null; }
        }
    }
}
