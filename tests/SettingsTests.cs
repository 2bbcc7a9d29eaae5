/*
 * Checks the program's own settings under HKCU\Software\GalteLix and the language switch in Loc.
 * The first test deletes the key to see the defaults, writes and reads values back, then checks
 * that RemoveObsolete drops a value no setting uses while current settings and booster choices
 * stay. The second checks that a language change notifies the event handlers and the subscribers
 * once per real change. SettingsGuard restores the key after the class.
 */
using System;
using GalteLix.Core;
using Microsoft.Win32;
using Xunit;

namespace GalteLix.Tests
{
    public class SettingsTests : IClassFixture<SettingsGuard>
    {
        /// <summary>
        /// Counts OnLanguageChanged calls, so the test can tell how often subscribers were told.
        /// </summary>
        sealed class Row : ILocalized
        {
            public int Told;
            public void OnLanguageChanged() => Told++;
        }

        [Fact]
        public void ValuesSurviveAReReadAndObsoleteOnesGo()
        {
            // The whole key is deleted, with no exception if it is absent, so the reads that
            // follow must return the built-in defaults.
            using (var b = Reg.Base(RegistryHive.CurrentUser)) b.DeleteSubKeyTree(@"Software\GalteLix", false);
                Assert.True(Settings.AutoRestorePoint);
                Assert.False(Settings.KeepInTray);
                Assert.Equal("", Settings.LastUpdateCheck);

                Settings.KeepInTray = true;
                Settings.LastUpdateCheck = "2026-12-01 10:00";
                Assert.True(Settings.KeepInTray);
                Assert.Equal("2026-12-01 10:00", Settings.LastUpdateCheck);

                // OldTheme is a value that no current setting reads, so RemoveObsolete should
                // delete it.
                Reg.Set(RegistryHive.CurrentUser, @"Software\GalteLix", "OldTheme", 1, RegistryValueKind.DWord);
                GameBooster.SaveChoice("timer", true);
                Settings.RemoveObsolete();
                Assert.Null(Reg.Get(RegistryHive.CurrentUser, @"Software\GalteLix", "OldTheme"));
                Assert.True(Settings.KeepInTray);
                // A saved booster choice counts as current and must survive RemoveObsolete.
                Assert.True(GameBooster.ReadChoice("timer", false));
        }

        [Fact]
        public void SwitchingLanguageTellsEveryone()
        {
            var row = new Row();
            Loc.I.Subscribe(row);
            int raised = 0;
            EventHandler handler = (_, __) => raised++;
            Loc.I.LanguageChanged += handler;
            try
            {
                Loc.I.IsArabic = true;
                Assert.Equal(1, raised);
                Assert.Equal(1, row.Told);
                Assert.Equal("ar", Settings.Language);
                Assert.Equal("موافق", Loc.Get("Common.Ok"));
                Assert.Equal("ب", Loc.Pick("b", "ب"));
                // With no Arabic text given, Pick falls back to the English one.
                Assert.Equal("b", Loc.Pick("b", null));

                // Setting the same language again must raise nothing.
                Loc.I.IsArabic = true;
                Assert.Equal(1, raised);

                Loc.I.IsArabic = false;
                Assert.Equal(2, raised);
                Assert.Equal("en", Settings.Language);
                Assert.Equal("OK", Loc.Get("Common.Ok"));
                // Format fills the string's placeholders in order, here with 3 and 5.
                Assert.Equal("3 of 5 active", Loc.Format("Tw.Active", 3, 5));

                // At start-up the saved language is set without restyling the window.
                Loc.I.SetLanguage(true, applyFont: false);
                Assert.Equal(2, raised);
                Assert.Equal(3, row.Told);
            }
            finally
            {
                Loc.I.LanguageChanged -= handler;
                // The handler is removed first, so switching back to English here is not counted
                // by it.
                Loc.I.IsArabic = false;
            }
        }
    }
}
