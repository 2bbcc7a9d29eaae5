/*
 * Checks StartupManager against the per-user Run key and its StartupApproved record. An entry with
 * no record reads as enabled, and one whose record starts with 7 reads as disabled. Switching
 * IsEnabled raises Changed and writes a 12-byte record whose first byte is 3 when off and 2 when
 * on, and the next Load reads it back.
 */
using System.Linq;
using GalteLix.Core;
using Microsoft.Win32;
using Xunit;

namespace GalteLix.Tests
{
    public class StartupTests
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

        [Fact]
        public void SwitchingAnEntryWritesItsApprovedRecord()
        {
            var clean = Reg.Dump();
            try
            {
                // The command is a quoted path followed by an argument, and no file exists there,
                // so Load does not require the program to exist.
                Reg.Set(RegistryHive.CurrentUser, Run, "GalteLixTestApp", "\"/opt/none/app.exe\" --minimized", RegistryValueKind.String);
                Reg.Set(RegistryHive.CurrentUser, Run, "GalteLixTestOff", "/opt/none/off.exe", RegistryValueKind.String);
                Reg.Set(RegistryHive.CurrentUser, Approved, "GalteLixTestOff", new byte[] { 7, 0, 0, 0 }, RegistryValueKind.Binary);

                var list = StartupManager.Load(false);
                var app = list.Single(e => e.Name == "GalteLixTestApp");
                Assert.True(app.IsEnabled);
                Assert.Equal(StartupScope.User, app.Scope);
                Assert.False(list.Single(e => e.Name == "GalteLixTestOff").IsEnabled);

                bool told = false;
                StartupManager.Changed += (_, __) => told = true;
                app.IsEnabled = false;
                Assert.True(told);
                var record = (byte[])Reg.Get(RegistryHive.CurrentUser, Approved, "GalteLixTestApp");
                // A 12-byte record with a first byte of 3 is what the disabled state is written
                // as.
                Assert.Equal(12, record.Length);
                Assert.Equal(3, record[0]);
                Assert.False(StartupManager.Load(false).Single(e => e.Name == "GalteLixTestApp").IsEnabled);

                app.IsEnabled = true;
                Assert.Equal(2, ((byte[])Reg.Get(RegistryHive.CurrentUser, Approved, "GalteLixTestApp"))[0]);
                Assert.True(StartupManager.Load(false).Single(e => e.Name == "GalteLixTestApp").IsEnabled);
            }
            finally
            {
                // RemoveAdded drops only the keys a test added, not values placed in keys that
                // were already there, so the test values are deleted by name. The false argument
                // means no exception is thrown when a value is absent.
                using (var b = Reg.Base(RegistryHive.CurrentUser))
                {
                    using (var k = b.OpenSubKey(Run, true)) { k.DeleteValue("GalteLixTestApp", false); k.DeleteValue("GalteLixTestOff", false); }
                    using (var k = b.OpenSubKey(Approved, true)) { k.DeleteValue("GalteLixTestApp", false); k.DeleteValue("GalteLixTestOff", false); }
                }
                Reg.RemoveAdded(clean);
            }
        }
    }
}
