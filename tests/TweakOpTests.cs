/*
 * Checks the registry ops that tweaks are built from. Each op must apply, read as applied and
 * leave a backup; on revert it must put every value back with its kind and data and leave no
 * backup, whether the values were absent or held other kinds before. Further tests cover the first
 * saved original winning over later applies, Windows defaults written when a backup is lost,
 * DirectX setting strings shared with other entries, QoS policies, keys made by RegKeyOp, catalog
 * filtering, and the change preview. Each test dumps the registry first and calls Reg.RemoveAdded
 * in finally to drop the keys it made.
 */
using System;
using System.Linq;
using GalteLix.Core;
using Microsoft.Win32;
using Xunit;

namespace GalteLix.Tests
{
    public class TweakOpTests : IClassFixture<SettingsGuard>
    {
        /// <summary>
        /// The Count check matters because All is true on an empty list, and a tweak with no ops
        /// would pass the compare without testing anything.
        /// </summary>
        static bool RegistryOnly(Tweak t) =>
            t.Ops.Count > 0 && t.Ops.All(o => o is RegOp || o is RegKeyOp || o is DxSettingOp || o is QosPolicyOp);

        /// <summary>Applies and reverts one tweak op by op, as TweakEngine.Run does, and checks the registry is
        /// exactly as before with no backup left.</summary>
        static void ApplyAndRevert(Tweak t)
        {
            // The snapshot takes every value's name, kind and data, so the Assert.Equal after the
            // revert catches any value left behind, missing, or changed in kind.
            var before = Reg.Values();
            foreach (var op in t.Ops) op.Apply();
            Assert.True(t.Ops.All(o => o.IsApplied()), t.Id + " reads as not applied");
            Assert.True(t.ReadState(), t.Id);
            Assert.True(TweakEngine.HasBackup(t), t.Id);
            // Reverting in reverse order means that when two ops touch the same value, the op
            // applied first is reverted last and restores what was there before either.
            foreach (var op in t.Ops.AsEnumerable().Reverse()) op.Revert();
            Assert.Equal(before, Reg.Values());
            Assert.False(TweakEngine.HasBackup(t), t.Id + " kept a backup");
            Assert.False(t.ReadState(), t.Id);
        }

        [Fact]
        public void CatalogTweaksApplyAndRevertExactly()
        {
            var registryTweaks = TweakCatalog.Build().Where(RegistryOnly).ToList();
            // Guards against the filter quietly matching too few tweaks, which would make the
            // loops below prove little.
            Assert.True(registryTweaks.Count > 25);
            var clean = Reg.Dump();
            try
            {
                // First with nothing there: every value the apply wrote goes again, and the keys it made.
                foreach (var t in registryTweaks) ApplyAndRevert(t);

                // Then with other values of every kind already there: each comes back with its kind.
                var seeds = new (object, RegistryValueKind)[]
                {
                    ("seed", RegistryValueKind.String), ("%TEMP%\\seed", RegistryValueKind.ExpandString),
                    (12345, RegistryValueKind.DWord), (1L << 40, RegistryValueKind.QWord),
                    (new byte[] { 1, 2, 255 }, RegistryValueKind.Binary), (new[] { "a", "", "b:c" }, RegistryValueKind.MultiString),
                };
                int i = 0;
                // i cycles through the six seeds, so op 0 gets a String, op 5 a MultiString and op
                // 6 a String again, which puts every kind under some op's value before the apply.
                foreach (var op in registryTweaks.SelectMany(t => t.Ops).OfType<RegOp>())
                {
                    var (hive, path, name) = Reg.Parse(op.Key);
                    var (value, kind) = seeds[i++ % seeds.Length];
                    Reg.Set(hive, path, name, value, kind);
                }
                // Here the backups must record the seeded kind and data, and the revert must write
                // them back exactly for the compare to pass.
                foreach (var t in registryTweaks) ApplyAndRevert(t);

                // A multi-string with other entries is not the value the op writes.
                var multi = new RegOp(RegistryHive.CurrentUser, @"Software\GalteLixTest", "Multi", new[] { "a", "b" }, RegistryValueKind.MultiString, null, 1);
                Reg.Set(RegistryHive.CurrentUser, @"Software\GalteLixTest", "Multi", new[] { "c" }, RegistryValueKind.MultiString);
                // The whole array counts: {"c"} is not {"a","b"}, so the op reads as not applied.
                Assert.False(multi.IsApplied());
                multi.Apply();
                Assert.True(multi.IsApplied());
                multi.Revert();
                // The revert restores the earlier multi-string exactly, not the op's own value.
                Assert.Equal(new[] { "c" }, Reg.Get(RegistryHive.CurrentUser, @"Software\GalteLixTest", "Multi"));
            }
            finally { Reg.RemoveAdded(clean); }
        }

        [Fact]
        public void FirstOriginalWinsAndDefaultsStandInForALostBackup()
        {
            var edge = TweakCatalog.Build().Single(t => t.Id == "perf.edge");
            var op = (RegOp)edge.Ops[0];
            var (hive, path, name) = Reg.Parse(op.Key);
            var clean = Reg.Dump();
            try
            {
                // As on Windows, the policies key is there; the tweak's own key is not.
                using (var b = Reg.Base(hive)) b.CreateSubKey(@"SOFTWARE\Policies\Microsoft").Dispose();
                op.Apply();
                Reg.Set(hive, path, name, 7, RegistryValueKind.DWord);
                // The second apply, made over the changed value 7, must keep the first backup: the
                // original state, where the value was absent, wins. The revert therefore deletes
                // both the value and the key that the first apply made.
                op.Apply();
                op.Revert();
                Assert.Null(Reg.Get(hive, path, name));
                Assert.False(Reg.Exists(hive, path));
                // The parent key existed before the apply, so the revert must leave it in place.
                Assert.True(Reg.Exists(hive, @"SOFTWARE\Policies\Microsoft"));

                // A key that holds something else stays.
                Reg.Set(hive, path, "Other", 1, RegistryValueKind.DWord);
                op.Apply();
                op.Revert();
                // The key now holds a value of its own, so the revert removes only the op's value
                // and keeps the key.
                Assert.Equal(1, Reg.Get(hive, path, "Other"));

                // With its backup gone, a revert writes the Windows default, or deletes when there is none.
                var priority = (RegOp)TweakCatalog.Build().Single(t => t.Id == "perf.priority").Ops[0];
                var p = Reg.Parse(priority.Key);
                Reg.Set(p.hive, p.path, p.name, 0x26, RegistryValueKind.DWord);
                priority.Revert();
                // No backup exists for this op, so the revert writes the default of 2 over 0x26.
                Assert.Equal(2, Reg.Get(p.hive, p.path, p.name));
                Reg.Set(hive, path, name, 0, RegistryValueKind.DWord);
                op.Revert();
                // The perf.edge op has no default to write, so a revert without a backup deletes
                // the value instead.
                Assert.Null(Reg.Get(hive, path, name));
            }
            finally { Reg.RemoveAdded(clean); }
        }

        [Fact]
        public void DxSettingLeavesTheOtherEntriesAlone()
        {
            // game.windowed's op: the tweak is for Windows 11, which Mono never counts as.
            var op = new DxSettingOp(DxSettingOp.GlobalValue, "SwapEffectUpgradeEnable", "1");
            var clean = Reg.Dump();
            try
            {
                // The seeded string holds two entries, each ended by a semicolon.
                Reg.Set(RegistryHive.CurrentUser, DxSettingOp.RegPath, DxSettingOp.GlobalValue, "VRROptimizeEnable=0;SwapEffectUpgradeEnable=0;", RegistryValueKind.String);
                op.Apply();
                // The apply changes only its own entry from 0 to 1 and keeps the other entry and
                // the order.
                Assert.Equal("VRROptimizeEnable=0;SwapEffectUpgradeEnable=1;", Reg.Get(RegistryHive.CurrentUser, DxSettingOp.RegPath, DxSettingOp.GlobalValue));
                // The driver changes another entry meanwhile; the revert keeps that change.
                Reg.Set(RegistryHive.CurrentUser, DxSettingOp.RegPath, DxSettingOp.GlobalValue, "SwapEffectUpgradeEnable=1;VRROptimizeEnable=1;", RegistryValueKind.String);
                op.Revert();
                // The revert sets only SwapEffectUpgradeEnable back to 0 and keeps
                // VRROptimizeEnable=1 as the driver left it; the expected text is compared
                // exactly.
                Assert.Equal("VRROptimizeEnable=1;SwapEffectUpgradeEnable=0;", Reg.Get(RegistryHive.CurrentUser, DxSettingOp.RegPath, DxSettingOp.GlobalValue));
                // No backup may be left for this op after the revert.
                Assert.False(BackupStore.TryGet(op.Key, out _));
            }
            finally { Reg.RemoveAdded(clean); }
        }

        [Fact]
        public void CatalogHoldsOnlyTheTweaksThatApplyHere()
        {
            bool win11 = OsInfo.Target == OsTarget.Win11;
            var ids = TweakCatalog.Build().Select(t => t.Id).ToList();
            // Exactly one of the two is expected, chosen by the OS target detected at run time.
            Assert.Contains(win11 ? "ui.widgets" : "ui.news", ids);
            Assert.DoesNotContain(win11 ? "ui.news" : "ui.widgets", ids);
            Assert.DoesNotContain("game.memcompress", ids);

            var clean = Reg.Dump();
            try
            {
                // Once the SysMain service is installed, its tweak is listed.
                Reg.Set(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\SysMain", "Start", 2, RegistryValueKind.DWord);
                Assert.Contains("game.memcompress", TweakCatalog.Build().Select(t => t.Id));
            }
            finally { Reg.RemoveAdded(clean); }
        }

        [Fact]
        public void QosPolicyPutsBackWhatWasThere()
        {
            const string policy = @"SOFTWARE\Policies\Microsoft\Windows\QoS\GalteLix game.exe";
            var op = new QosPolicyOp("game.exe");
            var clean = Reg.Dump();
            try
            {
                // The op is wrapped in a throwaway tweak so ApplyAndRevert can check it; its
                // category and texts do not matter.
                ApplyAndRevert(new Tweak("qos", Category.Gaming, "q", "q", "q", "q", new TweakOp[] { op }));
                Assert.False(Reg.Exists(RegistryHive.LocalMachine, policy));

                Reg.Set(RegistryHive.LocalMachine, policy, "DSCP Value", 10, RegistryValueKind.DWord);
                Reg.Set(RegistryHive.LocalMachine, policy, "Note", "kept", RegistryValueKind.String);
                var before = Reg.Values();
                op.Apply();
                // The apply writes the DSCP value as the string "46" over the DWord 10, so the
                // revert has to restore the kind as well as the data.
                Assert.Equal("46", Reg.Get(RegistryHive.LocalMachine, policy, "DSCP Value"));
                op.Revert();
                // Values records kind and data, so this proves the DWord 10 and the extra Note
                // value both came back.
                Assert.Equal(before, Reg.Values());
            }
            finally { Reg.RemoveAdded(clean); }
        }

        [Fact]
        public void RegKeyRemovesOnlyTheKeyItMade()
        {
            const string path = @"Software\GalteLixTests\Handler";
            var op = new RegKeyOp(RegistryHive.CurrentUser, path);
            var clean = Reg.Dump();
            try
            {
                ApplyAndRevert(new Tweak("key", Category.Interface, "k", "k", "k", "k", new TweakOp[] { op }));
                Assert.False(Reg.Exists(RegistryHive.CurrentUser, path));

                // An existing key with its own default value keeps both.
                Reg.Set(RegistryHive.CurrentUser, path, "", "mine", RegistryValueKind.String);
                op.Apply();
                Assert.True(op.IsApplied());
                op.Revert();
                // The op did not make this key, so the revert keeps it along with its default
                // value.
                Assert.Equal("mine", Reg.Get(RegistryHive.CurrentUser, path, ""));
                Assert.False(BackupStore.TryGet(op.Key, out _));
            }
            finally { Reg.RemoveAdded(clean); }
        }

        [Fact]
        public void PreviewNamesEachChangeAndTheRestorePoint()
        {
            var tweaks = TweakCatalog.Build().Where(t => t.Id == "perf.svchost" || t.Id == "ui.ext").ToList();
            Settings.AutoRestorePoint = true;
            // Without applying: true the builder describes a revert.
            string apply = PreviewBuilder.Build(tweaks, applying: true);
            string revert = PreviewBuilder.Build(tweaks);
            foreach (var t in tweaks) Assert.Contains(t.Title, apply);
            // The restart note must appear in the apply preview for these two tweaks.
            Assert.Contains(Loc.Get("Tw.Restart"), apply);
            Assert.Contains("restore point", apply);
            // The restore point is mentioned only when applying and only while AutoRestorePoint is
            // on.
            Assert.DoesNotContain("restore point", revert);
            Settings.AutoRestorePoint = false;
            Assert.DoesNotContain("restore point", PreviewBuilder.Build(tweaks, applying: true));
        }
    }
}
