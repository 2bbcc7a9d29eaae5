/*
 * Shows recent system restore points and the change history, and lets the user undo one history
 * entry, create a restore point or revert every backed-up change at once. The constructor
 * subscribes to language, engine and history change events. The engine and history handlers return
 * to the UI thread through the Dispatcher and reload history only while the page is visible.
 * OnShown fills the name box, the saved count and the history, then loads restore points off the
 * UI thread. History paging is driven by _historyShown, which OnMoreHistory grows and LoadHistory
 * reads.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalteLix.Core;
using static GalteLix.Core.Ui;

namespace GalteLix.Views
{
    public partial class RestoreView : UserControl, IPage
    {
        public RestoreView()
        {
            InitializeComponent();
            Loc.I.LanguageChanged += (_, __) =>
            {
                UpdateCount();            // historic "Saved" count re-renders
                HistoryList.Items.Refresh();
            };
            TweakEngine.Changed += (_, __) => Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateCount();            // so the "Saved" count updates without navigating away
                if (IsVisible) LoadHistory();
            }));
            History.Changed += (_, __) => Dispatcher.BeginInvoke(new Action(() => { if (IsVisible) LoadHistory(); }));
        }

        public async void OnShown()
        {
            if (string.IsNullOrWhiteSpace(PointName.Text)) PointName.Text = Loc.Get("Rp.DefaultName");
            UpdateCount();
            LoadHistory();
            // Restore points are enumerated on a worker thread. Only the first 8 are bound to the
            // list, but NoPoints tests the full count.
            var points = await Task.Run(RestorePoints.List);
            Points.ItemsSource = points.Take(8).ToList();
            NoPoints.Visibility = points.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void LoadHistory()
        {
            // With _historyShown at 15, up to 16 entries are loaded. Getting 16 means 16 > 15, so
            // MoreHistory is shown; getting 15 or fewer hides it.
            var all = History.Load(_historyShown + 1);              // +1 tells us if there's more
            HistoryList.ItemsSource = all.Take(_historyShown).ToList();
            NoHistory.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            MoreHistory.Visibility = all.Count > _historyShown ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Starts at 15 and grows by 50 on each click (15, 65, 115). Nothing here resets it.
        /// </summary>
        int _historyShown = 15;
        void OnMoreHistory(object sender, RoutedEventArgs e) { _historyShown += 50; LoadHistory(); }

        async void OnUndoHistory(object sender, RoutedEventArgs e)
        {
            var entry = (sender as FrameworkElement)?.DataContext as HistoryEntry;
            var tweak = entry == null ? null : TweakEngine.Find(entry.OperationId);
            if (tweak == null || !TweakEngine.HasBackup(tweak)) { LoadHistory(); return; }   // backup gone; nothing to undo

            var preview = PreviewBuilder.Build(new[] { tweak }) + "\n\n" + Loc.Get("History.UndoBody");
            if (!await Confirm.Invoke(Loc.Get("History.UndoTitle"), preview, Loc.Get("History.Undo"))) return;
            // The failure warning appears only when running as admin, so a failed undo without
            // admin rights shows no toast here.
            if (!await TweakEngine.RevertOperationAsync(tweak.Id, entry.EntryId) && OsInfo.IsAdmin)
                Toast.Invoke(Loc.Get("History.UndoFailed"), ToastKind.Warning);
            LoadHistory();
        }

        void UpdateCount() => SavedCount.Text = Loc.Format("Rp.Saved", BackupStore.OriginalCount);

        async void OnCreate(object sender, RoutedEventArgs e)
        {
            // Creating a restore point needs admin rights. Without them, a warning toast is shown
            // and nothing is created.
            if (!OsInfo.IsAdmin) { Toast.Invoke(Loc.Get("Common.LimitedHint"), ToastKind.Warning); return; }
            await TweakEngine.CreateRestorePointAsync(string.IsNullOrWhiteSpace(PointName.Text) ? Loc.Get("Rp.DefaultName") : PointName.Text.Trim());
            // Calling OnShown again refreshes the count, the history and the restore point list,
            // so the new point is listed.
            OnShown();
        }

        void OnOpenRestore(object sender, RoutedEventArgs e) => Shell.Launch(Shell.Sys("rstrui.exe"));
        void OnOpenFolder(object sender, RoutedEventArgs e) => Shell.Launch(Settings.DataDir);

        async void OnRevertAll(object sender, RoutedEventArgs e)
        {
            if (!TweakEngine.Loaded) return;
            if (!OsInfo.IsAdmin) { Toast.Invoke(Loc.Get("Common.LimitedHint"), ToastKind.Warning); return; }
            // Game tweaks join the engine's own tweaks, and only those with a backup count as
            // changed.
            var games = await Task.Run(() => GameLibrary.Load().Select(g => g.Tweak).ToList());      // off the UI thread
            var changed = TweakEngine.All.Concat(games).Where(TweakEngine.HasBackup).ToList();
            // Orphans are counted against the same games list that is later passed to
            // RevertOrphans.
            var orphans = TweakEngine.Orphans(games).Count;
            // When there is nothing to revert, an info toast with a count of 0 is shown and no
            // confirmation dialog opens.
            if (changed.Count == 0 && orphans == 0) { Toast.Invoke(Loc.Format("Tw.BatchReverted", 0), ToastKind.Info); return; }

            var preview = (changed.Count > 0 ? PreviewBuilder.Build(changed) : "") +
                          (orphans > 0 ? "\n\n" + Loc.Format("Rp.Orphans", orphans) : "") +
                          "\n\n" + Loc.Get("Rp.RevertConfirm");
            if (!await Confirm.Invoke(Loc.Get("Rp.RevertConfirmTitle"), preview, Loc.Get("Rp.RevertAll"))) return;
            // Backed-up tweaks are reverted first through the batch runner. Orphans follow under a
            // busy overlay on a worker thread.
            if (changed.Count > 0) await TweakEngine.RunBatchAsync(changed, false, true);
            if (orphans > 0)
            {
                int n;
                using (Busy.Invoke(Loc.Get("Rp.Reverting"), null))
                    n = await Task.Run(() => TweakEngine.RevertOrphans(games));
                // The history entry records the restored count in two languages.
                History.Add("revert", true, $"{n} leftover settings from older versions restored", $"تمت إعادة {n} إعداداً متبقياً من إصدارات سابقة");
                // This success toast with n appears only when no batch ran.
                if (changed.Count == 0) Toast.Invoke(Loc.Format("Tw.BatchReverted", n), ToastKind.Success);
            }
            UpdateCount();
        }
    }
}
