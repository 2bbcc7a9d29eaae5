/*
 * Tests the backup store and the keys it files its entries under: each backup key must rebuild an
 * op that gives back the same key, backups of ops that no known tweak owns must be found and
 * reverted, old GPU preference backups must move to the newer dx keys, and a backup file that
 * can't be read must block every write. The tests share the real registry and backup store, so the
 * ones that change them take a Reg.Dump snapshot or save what they need first, and undo their
 * changes in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalteLix.Core;
using Microsoft.Win32;
using Xunit;

namespace GalteLix.Tests
{
    public class BackupTests
    {
        [Fact]
        public void BackupKeysRebuildTheirOps()
        {
            // There is one key for each kind: registry value, registry key, service, scheduled
            // task, QoS policy and DirectX entry. The op rebuilt from each key must give back
            // exactly the same string.
            foreach (string key in new[] { @"reg|CurrentUser\Software\A|Value", @"key|LocalMachine\SOFTWARE\B", "svc|DiagTrack",
                @"task|\Microsoft\Windows\Autochk\Proxy", "qos|game.exe", @"dx|C:\Games\a|b.exe|GpuPreference" })
                Assert.Equal(key, TweakOp.FromBackupKey(key).Key);
            // The prefix before the first bar picks the op type that is rebuilt.
            Assert.IsType<TaskOp>(TweakOp.FromBackupKey(@"task|\A\B"));
            Assert.IsType<QosPolicyOp>(TweakOp.FromBackupKey("qos|a.exe"));
            // An unknown hive, a value name before the path, and an unknown kind are not ops.
            Assert.Null(TweakOp.FromBackupKey(@"reg|Nowhere\Software|X"));
            Assert.Null(TweakOp.FromBackupKey(@"reg|CurrentUser|X\Y"));
            Assert.Null(TweakOp.FromBackupKey("state|boost"));
        }

        [Fact]
        public async Task LeftoverBackupsAreFoundAndReverted()
        {
            // The engine has to be loaded before TweakEngine.Find and Orphans can see the real
            // tweaks.
            await TestEnv.LoadEngine();
            // This snapshot lets Reg.RemoveAdded in the finally block delete only the keys this
            // test created.
            var clean = Reg.Dump();
            var owned = TweakEngine.Find("ui.ext").Ops[0];
            // The stray op belongs to no tweak. The extra tweak is passed to Orphans as a known
            // tweak, so its op must not be counted as an orphan.
            var stray = new RegOp(RegistryHive.CurrentUser, @"Software\GalteLixTests\Old", "Setting", 1, RegistryValueKind.DWord, null);
            var extra = new Tweak("old", Category.Interface, "o", "o", "o", "o", new TweakOp[] { new RegOp(RegistryHive.CurrentUser, @"Software\GalteLixTests\Extra", "X", 1, RegistryValueKind.DWord, null) });
            try
            {
                // A string value is set first, so the stray op's backup holds "before" and
                // reverting it must bring that value back.
                Reg.Set(RegistryHive.CurrentUser, @"Software\GalteLixTests\Old", "Setting", "before", RegistryValueKind.String);
                owned.Apply(); stray.Apply(); extra.Ops[0].Apply();
                // A state entry rebuilds no op, so Orphans has to skip it rather than report it.
                BackupStore.Set("state|test", "1");

                var orphans = TweakEngine.Orphans(new[] { extra }).Select(o => o.Key).ToList();
                Assert.Equal(new[] { stray.Key }, orphans);

                // RevertOrphans returns how many ops it reverted. Here that is the stray op alone.
                Assert.Equal(1, TweakEngine.RevertOrphans(new[] { extra }));
                Assert.Equal("before", Reg.Get(RegistryHive.CurrentUser, @"Software\GalteLixTests\Old", "Setting"));
                Assert.False(BackupStore.TryGet(stray.Key, out _));
                // The owned op must still be applied after the orphans are reverted.
                Assert.True(owned.IsApplied());
            }
            finally
            {
                owned.Revert(); extra.Ops[0].Revert();
                BackupStore.Remove("state|test");
                Reg.RemoveAdded(clean);
            }
        }

        [Fact]
        public void LegacyGpuBackupsBecomeEntryBackups()
        {
            // This is the old layout: a registry value backup under UserGpuPreferences, with the
            // value name after the last bar.
            const string legacy = @"reg|CurrentUser\Software\Microsoft\DirectX\UserGpuPreferences|";
            // The global settings backup holds several name=value pairs. Migration must turn them
            // into dx keys for each setting, so SwapEffectUpgradeEnable comes out as "0".
            BackupStore.Set(legacy + "DirectXUserGlobalSettings", "SZ:VRROptimizeEnable=1;SwapEffectUpgradeEnable=0;");
            // A backup for a single program becomes dx|path|GpuPreference and keeps its "absent"
            // marker.
            BackupStore.Set(legacy + @"C:\Games\g.exe", "absent");
            try
            {
                TweakEngine.MigrateBackups();
                Assert.True(BackupStore.TryGet("dx|DirectXUserGlobalSettings|SwapEffectUpgradeEnable", out string swap));
                Assert.Equal("0", swap);
                Assert.True(BackupStore.TryGet(@"dx|C:\Games\g.exe|GpuPreference", out string gpu));
                Assert.Equal("absent", gpu);
                Assert.DoesNotContain(BackupStore.Keys(), k => k.StartsWith(legacy, StringComparison.Ordinal));
            }
            finally
            {
                // Only the new keys are removed here, because migration has already deleted the
                // legacy ones.
                BackupStore.Remove("dx|DirectXUserGlobalSettings|SwapEffectUpgradeEnable");
                BackupStore.Remove(@"dx|C:\Games\g.exe|GpuPreference");
            }
        }

        [Fact]
        public void UnreadableBackupFileStopsEveryWrite()
        {
            string path = BackupStore.FilePath;
            // Writing an entry makes sure the file exists with valid content. Its bytes are kept
            // so the finally block can restore them.
            BackupStore.Set("state|test", "1");
            byte[] good = File.ReadAllBytes(path);
            var op = new RegOp(RegistryHive.CurrentUser, @"Software\GalteLixTests\Guarded", "Value", 1, RegistryValueKind.DWord, null);
            var clean = Reg.Dump();
            try
            {
                // The JSON is cut off, so it can't be parsed.
                File.WriteAllText(path, "{ \"not\": ");
                // The store is reloaded so that it reads the broken file.
                TestEnv.ReloadBackups();
                Assert.False(BackupStore.StorageSafe);
                Assert.Throws<InvalidOperationException>(() => BackupStore.SaveOriginal("reg|x", () => "absent"));
                // Applying the op must throw before it touches the registry, so it doesn't show as
                // applied afterwards.
                Assert.Throws<InvalidOperationException>(() => op.Apply());
                Assert.False(op.IsApplied());
                // The unreadable file is kept as it was, with a copy beside it.
                Assert.Equal("{ \"not\": ", File.ReadAllText(path));
                Assert.True(File.Exists(path + ".corrupt"));
            }
            finally
            {
                File.Delete(path + ".corrupt");
                File.WriteAllBytes(path, good);
                TestEnv.ReloadBackups();
                BackupStore.Remove("state|test");
                Reg.RemoveAdded(clean);
            }
            // Once the good file is written back and reloaded, writes are allowed again.
            Assert.True(BackupStore.StorageSafe);
        }
    }
}
