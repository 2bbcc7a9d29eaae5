/*
 * Checks profile export and import. Profiles.Capture records the applied tweaks and every
 * game-booster choice, Save and Read carry that through a JSON file, and ApplyBoostChoices sets
 * the choices back. Read must refuse a file with the wrong format, a bad name, text that is not
 * JSON, or an oversized entry. SettingsGuard puts the program's settings key back after the class.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalteLix.Core;
using Xunit;

namespace GalteLix.Tests
{
    public class ProfileTests : IClassFixture<SettingsGuard>
    {
        [Fact]
        public async Task ExportedProfileImportsWithItsChoices()
        {
            var clean = Reg.Dump();
            // A freshly built catalog is used here, so its ops can be applied before the engine
            // reads any state.
            var ext = TweakCatalog.Build().Single(t => t.Id == "ui.ext");
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            var action = GameBooster.Actions[0];
            bool wasChecked = action.IsChecked;
            try
            {
                foreach (var op in ext.Ops) op.Apply();
                // again: true makes the engine read every tweak's state anew, so Capture sees
                // ui.ext as applied even when an earlier test already loaded the engine.
                await TestEnv.LoadEngine(again: true);

                // What the Settings page's Export and Import do.
                ProfileFile captured = Profiles.Capture("desk");
                Profiles.Save(captured, file);
                ProfileFile read = Profiles.Read(file);

                Assert.Equal("desk", read.Name);
                Assert.Contains("ui.ext", read.Tweaks);
                Assert.Equal(captured.Tweaks, read.Tweaks);
                // Boost must hold exactly one key per booster action, compared after sorting so
                // order does not matter.
                Assert.Equal(GameBooster.Actions.Select(a => a.Id).OrderBy(i => i), read.Boost.Keys.OrderBy(i => i));

                read.Boost[action.Id] = !wasChecked;
                // An id that no action has must be skipped by ApplyBoostChoices without an
                // exception.
                read.Boost["no.such.action"] = true;
                Profiles.ApplyBoostChoices(read);
                Assert.Equal(!wasChecked, action.IsChecked);
                // ReadChoice is given wasChecked as its default, so getting !wasChecked back
                // proves the choice was stored and not just set in memory.
                Assert.Equal(!wasChecked, GameBooster.ReadChoice(action.Id, wasChecked));
            }
            finally
            {
                action.IsChecked = wasChecked;
                // The ops are reverted in reverse order of the apply, so the last change is undone
                // first.
                foreach (var op in ext.Ops.AsEnumerable().Reverse()) op.Revert();
                File.Delete(file);
                Reg.RemoveAdded(clean);
            }
        }

        [Fact]
        public void ReadRefusesWhatIsNotAProfile()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            try
            {
                File.WriteAllText(file, "{\"Format\":\"other\",\"Version\":1,\"Tweaks\":[\"ui.ext\"]}");
                Assert.Throws<InvalidDataException>(() => Profiles.Read(file));
                // The format and version are right, but the name holds a control character, which
                // alone must make Read refuse the file.
                File.WriteAllText(file, "{\"Format\":\"galtelix-profile\",\"Version\":1,\"Name\":\"a\u0007b\",\"Tweaks\":[]}");
                Assert.Throws<InvalidDataException>(() => Profiles.Read(file));
                // Text that is not JSON must also come out as InvalidDataException and not as a
                // parser exception.
                File.WriteAllText(file, "not json");
                Assert.Throws<InvalidDataException>(() => Profiles.Read(file));
                // One tweak id of 1,048,576 characters must be refused, so Read enforces some
                // bound on size.
                File.WriteAllText(file, "{\"Format\":\"galtelix-profile\",\"Version\":1,\"Tweaks\":[\"" + new string('a', 1048576) + "\"]}");
                Assert.Throws<InvalidDataException>(() => Profiles.Read(file));
            }
            finally { File.Delete(file); }
        }
    }
}
