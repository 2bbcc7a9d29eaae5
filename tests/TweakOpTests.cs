using System;
using System.Linq;
using GalteLix.Core;
using Microsoft.Win32;
using Xunit;

namespace GalteLix.Tests
{
    public class TweakOpTests
    {
        static bool RegistryOnly(Tweak t) =>
            t.Ops.Count > 0 && t.Ops.All(o => o is RegOp || o is RegKeyOp || o is DxSettingOp || o is QosPolicyOp);

        /// <summary>Applies and reverts one tweak op by op, as TweakEngine.Run does, and checks the registry is
        /// exactly as before with no backup left.</summary>
        static void ApplyAndRevert(Tweak t)
        {
            var before = Reg.Values();
            foreach (var op in t.Ops) op.Apply();
            Assert.True(t.Ops.All(o => o.IsApplied()), t.Id + " reads as not applied");
            Assert.True(t.ReadState(), t.Id);
            Assert.True(TweakEngine.HasBackup(t), t.Id);
            foreach (var op in t.Ops.AsEnumerable().Reverse()) op.Revert();
            Assert.Equal(before, Reg.Values());
            Assert.False(TweakEngine.HasBackup(t), t.Id + " kept a backup");
            Assert.False(t.ReadState(), t.Id);
        }

        [Fact]
        public void CatalogTweaksApplyAndRevertExactly()
        {
            var registryTweaks = TweakCatalog.Build().Where(RegistryOnly).ToList();
            Assert.True(registryTweaks.Count > 25);
            var clean = Reg.Dump();
            try
            {
                // First with nothing there: every value the apply wrote goes again, and the keys it made.
                foreach (var t in registryTweaks) ApplyAndRevert(t);

                // Then with other values already there: each comes back with its kind.
                foreach (var op in registryTweaks.SelectMany(t => t.Ops).OfType<RegOp>())
                {
                    var (hive, path, name) = Reg.Parse(op.Key);
                    Reg.Set(hive, path, name, "seed-" + name, RegistryValueKind.ExpandString);
                }
                foreach (var t in registryTweaks) ApplyAndRevert(t);
                var op0 = Reg.Parse(registryTweaks.SelectMany(t => t.Ops).OfType<RegOp>().First().Key);
                Assert.Equal("EXPAND:seed-" + op0.name, RegOp.CaptureValue(Reg.Base(op0.hive).OpenSubKey(op0.path), op0.name));
            }
            finally { Reg.RemoveAdded(clean); }
        }

        [Fact]
        public void DxSettingLeavesTheOtherEntriesAlone()
        {
            var windowed = TweakCatalog.Build().Single(t => t.Id == "game.windowed");
            var op = windowed.Ops.OfType<DxSettingOp>().Single();
            var clean = Reg.Dump();
            try
            {
                Reg.Set(RegistryHive.CurrentUser, DxSettingOp.RegPath, DxSettingOp.GlobalValue, "VRROptimizeEnable=0;SwapEffectUpgradeEnable=0;", RegistryValueKind.String);
                op.Apply();
                Assert.Equal("VRROptimizeEnable=0;SwapEffectUpgradeEnable=1;", Reg.Get(RegistryHive.CurrentUser, DxSettingOp.RegPath, DxSettingOp.GlobalValue));
                // The driver changes another entry meanwhile; the revert keeps that change.
                Reg.Set(RegistryHive.CurrentUser, DxSettingOp.RegPath, DxSettingOp.GlobalValue, "SwapEffectUpgradeEnable=1;VRROptimizeEnable=1;", RegistryValueKind.String);
                op.Revert();
                Assert.Equal("VRROptimizeEnable=1;SwapEffectUpgradeEnable=0;", Reg.Get(RegistryHive.CurrentUser, DxSettingOp.RegPath, DxSettingOp.GlobalValue));
                Assert.False(BackupStore.TryGet(op.Key, out _));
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
                ApplyAndRevert(new Tweak("qos", Category.Gaming, "q", "q", "q", "q", new TweakOp[] { op }));
                Assert.False(Reg.Exists(RegistryHive.LocalMachine, policy));

                Reg.Set(RegistryHive.LocalMachine, policy, "DSCP Value", 10, RegistryValueKind.DWord);
                Reg.Set(RegistryHive.LocalMachine, policy, "Note", "kept", RegistryValueKind.String);
                var before = Reg.Values();
                op.Apply();
                Assert.Equal("46", Reg.Get(RegistryHive.LocalMachine, policy, "DSCP Value"));
                op.Revert();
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
                Assert.Equal("mine", Reg.Get(RegistryHive.CurrentUser, path, ""));
                Assert.False(BackupStore.TryGet(op.Key, out _));
            }
            finally { Reg.RemoveAdded(clean); }
        }

        [Fact]
        public void PreviewNamesEachChangeAndTheRestorePoint()
        {
            var tweaks = TweakCatalog.Build().Where(t => t.Id == "perf.svchost" || t.Id == "ui.ext").ToList();
            bool auto = Settings.AutoRestorePoint;
            try
            {
                Settings.AutoRestorePoint = true;
                string apply = PreviewBuilder.Build(tweaks, applying: true);
                string revert = PreviewBuilder.Build(tweaks);
                foreach (var t in tweaks) Assert.Contains(t.Title, apply);
                Assert.Contains(Loc.Get("Tw.Restart"), apply);
                Assert.Contains("restore point", apply);
                Assert.DoesNotContain("restore point", revert);
            }
            finally { Settings.AutoRestorePoint = auto; }
        }
    }
}
