using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace GalteLix.Core
{
    /// <summary>System Restore through WMI (root\default SystemRestore).</summary>
    public static class RestorePoints
    {
        const string Scope = @"\\.\root\default";
        const string FrequencyKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
        const string FrequencyValue = "SystemRestorePointCreationFrequency";
        /// <summary>The frequency value found before Create lifted it: a number, or "absent".</summary>
        const string PendingKey = "state|restore-frequency";
        const string Absent = "absent";

        const int ModifySettings = 12;
        const int BeginSystemChange = 100;
        const uint ErrorServiceDisabled = 1058;

        /// <summary>
        /// Windows skips a new point when one was made in the last 24 hours, so the limit is set to
        /// 0 while creating and put back afterwards.
        /// </summary>
        public static void Create(string description)
        {
            LiftFrequency();
            try
            {
                uint result;
                try
                {
                    using (var restore = new ManagementClass(new ManagementScope(Scope), new ManagementPath("SystemRestore"), null))
                    using (var input = restore.GetMethodParameters("CreateRestorePoint"))
                    {
                        input["Description"] = description;
                        input["RestorePointType"] = ModifySettings;
                        input["EventType"] = BeginSystemChange;
                        using (var output = restore.InvokeMethod("CreateRestorePoint", input, null))
                            result = Convert.ToUInt32(output["ReturnValue"], CultureInfo.InvariantCulture);
                    }
                }
                catch (ManagementException ex)
                {
                    throw new InvalidOperationException(
                        Loc.Pick("System Restore is not available: ", "استعادة النظام غير متاحة: ") + ex.Message, ex);
                }
                if (result == ErrorServiceDisabled)
                    throw new InvalidOperationException(Loc.Pick(
                        "System Restore is turned off. Turn on System Protection for the system drive and try again.",
                        "استعادة النظام متوقفة. فعّل حماية النظام لقرص النظام ثم حاول مجدداً."));
                if (result != 0)
                    throw new InvalidOperationException(Loc.Pick(
                        $"Windows could not create the restore point (error {result}).",
                        $"تعذّر على ويندوز إنشاء نقطة الاستعادة (الخطأ {result})."));
            }
            finally
            {
                // A failure here leaves the pending value, which start-up puts back.
                try { PutBackFrequency(); }
                catch { }
            }
        }

        /// <summary>Puts back a frequency value left lifted by a run that ended before Create finished.</summary>
        public static void RecoverPendingFrequency()
        {
            PutBackFrequency();
        }

        /// <summary>Newest first; an unreadable list is an empty list.</summary>
        public static List<RestorePointInfo> List()
        {
            var list = new List<RestorePointInfo>();
            try
            {
                var query = new ObjectQuery("SELECT Description, CreationTime, SequenceNumber FROM SystemRestore");
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(Scope), query))
                using (var items = searcher.Get())
                {
                    foreach (ManagementObject item in items)
                    using (item)
                    {
                        list.Add(new RestorePointInfo
                        {
                            Description = Convert.ToString(item["Description"], CultureInfo.InvariantCulture) ?? "",
                            Created = ManagementDateTimeConverter.ToDateTime(Convert.ToString(item["CreationTime"], CultureInfo.InvariantCulture)),
                            Sequence = Convert.ToUInt32(item["SequenceNumber"], CultureInfo.InvariantCulture),
                        });
                    }
                }
            }
            catch
            {
                return new List<RestorePointInfo>();
            }
            return list.OrderByDescending(p => p.Created).ThenByDescending(p => p.Sequence).ToList();
        }

        static void LiftFrequency()
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.CreateSubKey(FrequencyKey, true))
            {
                // A value still pending from an earlier run is the real original; the current one
                // is the 0 written then.
                if (!BackupStore.TryGet(PendingKey, out _))
                {
                    var old = key.GetValue(FrequencyValue);
                    BackupStore.Set(PendingKey, old is int number ? number.ToString(CultureInfo.InvariantCulture) : Absent);
                }
                key.SetValue(FrequencyValue, 0, RegistryValueKind.DWord);
            }
        }

        static void PutBackFrequency()
        {
            if (!BackupStore.TryGet(PendingKey, out var old)) return;
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.CreateSubKey(FrequencyKey, true))
            {
                if (int.TryParse(old, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                    key.SetValue(FrequencyValue, number, RegistryValueKind.DWord);
                else
                    key.DeleteValue(FrequencyValue, false);
            }
            BackupStore.Remove(PendingKey);
        }
    }
}
