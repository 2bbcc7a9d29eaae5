/*
 * Checks the history log: entries come back newest first with their fields, and undo is offered
 * only for the latest apply of a tweak whose backup still exists. Each test deletes
 * History.FilePath first, so it starts from an empty log.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalteLix.Core;
using Xunit;

namespace GalteLix.Tests
{
    public class HistoryTests
    {
        [Fact]
        public void NewestEntryComesFirst()
        {
            File.Delete(History.FilePath);
            History.Add("clean", true, "First", "الأول");
            History.Add("boost", false, "Second", "الثاني", "detail");
            var list = History.Load();
            Assert.Equal(new[] { "Second", "First" }, list.Select(e => e.TitleEn));
            Assert.False(list[0].Ok);
            Assert.Equal("detail", list[0].Detail);
            // Load(1) gives a single entry, so the argument caps how many entries come back.
            Assert.Single(History.Load(1));
        }

        [Fact]
        public async Task OnlyTheLatestApplyWithABackupCanBeUndone()
        {
            // LoadEngine returns at once after its first call, so only the first test to need the
            // engine pays for loading it.
            await TestEnv.LoadEngine();
            File.Delete(History.FilePath);
            var clean = Reg.Dump();
            var ext = TweakEngine.Find("ui.ext");
            try
            {
                // Applying the ops directly leaves a backup for ui.ext, and that backup is what
                // lets the newer of the two apply entries offer undo.
                foreach (var op in ext.Ops) op.Apply();
                History.Add("apply", true, ext.TitleEn, ext.TitleAr, null, ext.Id);
                History.Add("apply", true, ext.TitleEn, ext.TitleAr, null, ext.Id);
                var entries = History.Load();
                Assert.True(entries[0].CanUndo);
                // The older apply has the same backup behind it, yet it is no longer the latest
                // apply, so it offers no undo.
                Assert.False(entries[1].CanUndo);
                Assert.True(History.IsLatestApply(entries[0]));
                Assert.False(History.IsLatestApply(entries[1]));

                // Another tweak's entry does not change which apply is the latest.
                History.Add("revert", true, "Other", "آخر", null, "perf.edge");
                Assert.True(History.Load().Single(e => e.EntryId == entries[0].EntryId).CanUndo);

                // A revert of the same tweak ends the earlier apply's standing as the latest.
                History.Add("revert", true, ext.TitleEn, ext.TitleAr, null, ext.Id);
                Assert.False(History.IsLatestApply(entries[0]));

                // A latest apply whose backup is gone offers no undo either.
                History.Add("apply", true, ext.TitleEn, ext.TitleAr, null, ext.Id);
                // Reverting the ops removes the backup while the history entry stays, so the entry
                // is still the latest apply but CanUndo is false.
                foreach (var op in ext.Ops) op.Revert();
                var latest = History.Load()[0];
                Assert.True(History.IsLatestApply(latest));
                Assert.False(latest.CanUndo);
            }
            finally
            {
                foreach (var op in ext.Ops) op.Revert();
                Reg.RemoveAdded(clean);
            }
        }
    }
}
