using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalteLix.Core
{
    /// <summary>UI hooks for tweak operations. The defaults do nothing (confirmation always
    /// succeeds); a UI assigns its own hooks so the same operation code runs under it.</summary>
    public static class Ui
    {
        public static Func<string, string, string, Task<bool>> Confirm =
            (t, b, ok) => Task.FromResult(true);

        public static Action<string, ToastKind> Toast = delegate { };

        public static Func<string, string, IDisposable> Busy =
            (t, s) => new Noop();

        private sealed class Noop : IDisposable { public void Dispose() { } }
    }

    /// <summary>Orchestrates apply/revert for all <see cref="Tweak"/>s: runs them off the UI
    /// thread with backups, keeps their switch state in sync, manages restore points, and
    /// raises <see cref="Changed"/> so the UI can refresh.</summary>
    public static class TweakEngine
    {
        public static List<Tweak> All { get; private set; } = new List<Tweak>();
        public static bool Loaded { get; private set; }

        /// <summary>Raised (on the UI thread) after any tweak changes state or backup presence.</summary>
        public static event EventHandler Changed;

        /// <summary>Raised once per launch, right after the first tweak scan — lets pages retry
        /// applying settings that depend on tweak state or on live machine data.</summary>
        public static event EventHandler LoadedEvent;

        /// <summary>Raised (possibly off the UI thread) after a restore point is created.</summary>
        public static event EventHandler RestorePointCreated;

        private static bool _restorePointThisSession;

        public static async Task LoadAsync()
        {
            // Catalog building and reading every tweak's state touch the registry and services, so
            // they run on a pool thread; only the results come back to the UI thread.
            var pair = await Task.Run(() =>
            {
                // A migration failure must not block startup, so it is swallowed and the legacy
                // backups stay as they were.
                try { MigrateBackups(); } catch { }
                var list = TweakCatalog.Build();
                var states = list.Select(t => t.ReadState()).ToList();
                return (list, states);
            });
            var all = pair.list;
            // States are matched to tweaks by index, which holds because both lists come from the
            // same catalog in the same order.
            for (int i = 0; i < all.Count; i++) all[i].SetState(pair.states[i]);
            All = all;
            Loaded = true;
            // LoadedEvent fires before Changed so pages can retry settings that depend on tweak
            // state before they refresh.
            LoadedEvent?.Invoke(null, EventArgs.Empty);
            Changed?.Invoke(null, EventArgs.Empty);
        }

        public static IEnumerable<Tweak> In(Category c) => All.Where(t => t.Category == c && t.ShouldShow(HasBackup(t)));
        /// <summary>Tweaks that count toward a category's applied total — excludes the legacy ones,
        /// which are off by design and rarely worth applying.</summary>
        public static IEnumerable<Tweak> Counted(Category c) => All.Where(t => t.Category == c && !t.IsLegacy);
        public static IEnumerable<Tweak> Recommended => All.Where(t => t.Recommended && !t.IsLegacy);
        public static Tweak Find(string id) => All.FirstOrDefault(t => t.Id == id);

        /// <summary>Applies or reverts one tweak. Called when the user flips a switch (async, off UI).</summary>
        public static async void Toggle(Tweak t, bool on)
        {
            if (t == null) return;
            // Restores the switch to its previous position, because the UI has already flipped it
            // before this runs.
            if (t.IsBusy || _batchRunning) { t.SetState(!on); return; } // busy or a batch is running
            if (!OsInfo.IsAdmin)
            {
                t.SetState(!on);
                Ui.Toast(Loc.Get("Common.LimitedHint"), ToastKind.Warning); return;
            }
            if (!BackupStore.StorageSafe)
            {
                t.SetState(!on);
                Ui.Toast(Loc.Get("Common.BackupUnsafe"), ToastKind.Error); return;
            }

            t.IsBusy = true;
            bool operationStarted = false;
            try
            {
                // Only applying an Advanced tweak asks for confirmation; reverting never does.
                if (on && t.Risk == Risk.Advanced &&
                    !await Ui.Confirm(Loc.Get("Tw.ConfirmAdvancedTitle"), Loc.Format("Tw.ConfirmAdvanced", t.Title), Loc.Get("Common.Continue")))
                { t.SetState(false); return; }

                if (on && !await EnsureRestorePointAsync()) { t.SetState(false); return; }

                // From here on the attempt counts as an operation, so the catch writes a failed
                // History entry only after this point.
                operationStarted = true;
                // Dependents are captured before Run, because afterwards the plan has changed and
                // their IsOn state may already have been re-read.
                var carry = PlanDependents(t);
                string error = await Task.Run(() => Run(t, on));

                // The switch reflects the state re-read from the machine, not the requested one,
                // so a partial failure shows its real outcome.
                t.SetState(await Task.Run(() => t.ReadState()));
                await ReapplyAsync(carry);
                History.Add(on ? "apply" : "revert", error == null, t.TitleEn, t.TitleAr, error, t.Id);

                if (error != null)
                    Ui.Toast(Loc.Format("Tw.Failed", t.Title, error), ToastKind.Error);
                else if (t.Reboot == Reboot.Restart)
                    Ui.Toast(Loc.Format(on ? "Tw.Applied" : "Tw.Reverted", t.Title) + " — " + Loc.Get("Common.RestartNeeded"), ToastKind.Success);
                else
                    Ui.Toast(Loc.Format(on ? "Tw.Applied" : "Tw.Reverted", t.Title), ToastKind.Success);
                Changed?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                App.Log(ex);
                // If even the re-read throws, the switch falls back to off instead of staying in
                // the requested position.
                try { t.SetState(await Task.Run(() => t.ReadState())); } catch { t.SetState(false); }
                if (operationStarted) History.Add(on ? "apply" : "revert", false, t.TitleEn, t.TitleAr, ex.Message, t.Id);
                Ui.Toast(Loc.Format("Tw.Failed", t.Title, ex.Message), ToastKind.Error);
                Changed?.Invoke(null, EventArgs.Empty);
            }
            finally { t.IsBusy = false; }
        }

        /// <summary>True while a batch runs — single switches are refused meanwhile.</summary>
        private static bool _batchRunning;

        /// <summary>Applies or reverts many tweaks (category / recommended / selection), returns # succeeded.</summary>
        public static async Task<int> RunBatchAsync(IList<Tweak> tweaks, bool on, bool askedForPoint = true)
        {
            if (!OsInfo.IsAdmin) { Ui.Toast(Loc.Get("Common.LimitedHint"), ToastKind.Warning); return 0; }
            if (!BackupStore.StorageSafe) { Ui.Toast(Loc.Get("Common.BackupUnsafe"), ToastKind.Error); return 0; }
            // Revert also picks tweaks that read as off but still hold a backup, so leftovers from
            // a partial apply can be undone.
            var todo = tweaks.Where(t => !t.IsBusy && (on ? !t.IsOn : (t.IsOn || HasBackup(t)))).ToList();
            if (todo.Count == 0) return 0;

            // plan-switching tweaks first — otherwise dependents in the same batch would be
            // re-applied while the balanced plan is still active and take no effect
            todo = todo.OrderBy(t => SwitchesPlan(t) == on ? 0 : 1).ToList();

            // RevertOperationAsync passes false, and reverts never reach this call, so neither
            // asks for a restore point.
            if (on && askedForPoint && !await EnsureRestorePointAsync()) return 0;

            // The flag is cleared in finally, so an exception in the loop cannot leave single
            // switches locked.
            _batchRunning = true;
            var errors = new List<string>();
            bool restart = false;
            try
            {
                using (Ui.Busy(Loc.Get(on ? "Common.Working" : "Rp.Reverting"), ""))
                {
                    foreach (var t in todo)
                    {
                        t.IsBusy = true;
                        string err = null;
                        try
                        {
                            var carry = PlanDependents(t);
                            err = await Task.Run(() => Run(t, on));
                            t.SetState(await Task.Run(() => t.ReadState()));
                            await ReapplyAsync(carry);
                        }
                        catch (Exception ex) { err = ex.Message; App.Log(ex); try { t.SetState(await Task.Run(() => t.ReadState())); } catch { t.SetState(false); } }
                        finally { t.IsBusy = false; }
                        History.Add(on ? "apply" : "revert", err == null, t.TitleEn, t.TitleAr, err, t.Id);
                        if (err != null) errors.Add(t.Title + ": " + err);
                        // A restart note is added for every processed Restart tweak, including
                        // ones that failed.
                        if (t.Reboot == Reboot.Restart) restart = true;
                    }
                }
            }
            finally { _batchRunning = false; }

            // Example: 5 tweaks to do with 2 failures gives ok = 3; only the first 3 error lines
            // are shown in the toast.
            int ok = todo.Count - errors.Count;
            string msg = Loc.Format(on ? "Tw.BatchDone" : "Tw.BatchReverted", ok);
            if (restart) msg += " " + Loc.Get("Common.RestartNeeded");
            if (errors.Count > 0) Ui.Toast(msg + "\n" + string.Join("\n", errors.Take(3)), ToastKind.Warning);
            else Ui.Toast(msg, ToastKind.Success);
            Changed?.Invoke(null, EventArgs.Empty);
            return ok;
        }

        /// <summary>True when <paramref name="t"/> has a saved backup (i.e., it is currently applied).</summary>
        public static bool HasBackup(Tweak t) => t.Ops.Any(o => BackupStore.TryGet(o.Key, out _));

        /// <summary>Reverts one applied tweak from the History page, provided the entry is still
        /// its latest apply and a backup exists. True when the tweak no longer has a backup.</summary>
        public static async Task<bool> RevertOperationAsync(string operationId, string entryId)
        {
            if (!Loaded) return false;
            // A stub entry is built only to ask History whether this id pair is still the newest
            // apply; an older entry is refused.
            if (!History.IsLatestApply(new HistoryEntry { OperationId = operationId, EntryId = entryId, Kind = "apply" })) return false;
            if (!OsInfo.IsAdmin) { Ui.Toast(Loc.Get("Common.LimitedHint"), ToastKind.Warning); return false; }
            var tweak = Find(operationId);
            if (tweak == null || !HasBackup(tweak)) return false;
            // Success means at least one tweak was reverted and the backup is really gone
            // afterwards.
            return await RunBatchAsync(new[] { tweak }, false, false) > 0 && !HasBackup(tweak);
        }

        /// <summary>True when <paramref name="t"/> is applied by switching the active power plan.</summary>
        private static bool SwitchesPlan(Tweak t) => t.Ops.Any(o => o is PowerPlanOp);

        /// <summary>True when <paramref name="t"/> uses power options (which live on the balanced plan).</summary>
        private static bool UsesPlan(Tweak t) => t.Ops.Any(o => o is PowerValueOp);

        /// <summary>Other applied power tweaks, when <paramref name="t"/> is about to switch the
        /// plan: powercfg applies values to the balanced plan, so after a switch they are no
        /// longer active until reapplied.</summary>
        private static List<Tweak> PlanDependents(Tweak t)
        {
            if (!SwitchesPlan(t)) return new List<Tweak>();
            // Only tweaks that are on and use power values are collected, so off ones are never
            // applied as a side effect.
            return All.Where(x => x != t && x.IsOn && UsesPlan(x)).ToList();
        }

        private static async Task ReapplyAsync(List<Tweak> tweaks)
        {
            foreach (var x in tweaks)
            {
                // Dependents are re-applied one by one, each followed by a state re-read; an
                // exception here goes to the caller's catch.
                await Task.Run(() => Run(x, true));
                x.SetState(await Task.Run(() => x.ReadState()));
            }
        }

        /// <summary>Re-applies every active power-options value:
        /// powercfg values can silently live on a different base plan ("ghost" settings — shown
        /// toggled on but inactive), so a plan selected earlier in the run would miss them.</summary>
        public static void ReapplyPlanValues()
        {
            foreach (var t in All.Where(x => x.IsOn && UsesPlan(x)).ToList())
                foreach (var op in t.Ops.OfType<PowerValueOp>())
                    try { op.Apply(); } catch { }
        }

        private static string Run(Tweak t, bool on)
        {
            string firstErr = null;
            // Revert walks the ops in reverse order, so later ops are undone before the ones they
            // may depend on.
            var ops = on ? t.Ops : t.Ops.AsEnumerable().Reverse().ToList();
            foreach (var op in ops)
            {
                // Ops that are not applicable are skipped without an error; the remaining ops
                // still run after any failure, and only the first message is kept.
                try { if (!op.IsApplicable) continue; if (on) op.Apply(); else op.Revert(); }
                catch (Exception ex) { firstErr = firstErr ?? ex.Message; }
            }
            // optional per-tweak follow-up after its ops ran (see Tweak.AfterChange)
            try { t.AfterChange?.Invoke(); } catch { }
            // Broadcast after every run, even a failed one, so partial changes are picked up.
            Native.BroadcastSettingChange();
            return firstErr;
        }

        /// <summary>Backups that belong to no current recipe — left behind when a tweak's ops
        /// changed: reverting them restores the original value. extra = candidates the
        /// current list no longer contains; "state|" markers are never orphans.</summary>
        public static List<TweakOp> Orphans(IEnumerable<Tweak> extra = null)
        {
            // The extra tweaks count as owners too, so their backups are not treated as orphans.
            var owned = new HashSet<string>(All.Concat(extra ?? Enumerable.Empty<Tweak>()).SelectMany(t => t.Ops).Select(o => o.Key));
            return BackupStore.Keys()
                .Where(k => !owned.Contains(k) && !k.StartsWith("state|", StringComparison.Ordinal))
                .Select(TweakOp.FromBackupKey).Where(o => o != null).ToList();
        }

        public static int RevertOrphans(IEnumerable<Tweak> extra = null)
        {
            int done = 0;
            // The count includes only reverts that did not throw; failed ones keep their backup
            // and show up again on the next call.
            foreach (var o in Orphans(extra)) { try { o.Revert(); done++; } catch { } }
            if (done > 0) Native.BroadcastSettingChange();
            return done;
        }

        /// <summary>One-time conversion of backups recorded before DxSettingOp existed:
        /// the raw UserGpuPreferences strings were saved whole, so whole-key revert would wipe
        /// unrelated GPU settings saved afterwards. Each legacy key becomes the entry's original
        /// SZ value (absent key / entry => absent) and the old key is removed.</summary>
        internal static void MigrateBackups()
        {
            const string pref = @"CurrentUser\Software\Microsoft\DirectX\UserGpuPreferences";
            foreach (var key in BackupStore.Keys().Where(k => k.StartsWith("reg|" + pref + "|", StringComparison.Ordinal)))
            {
                var valueName = key.Substring(("reg|" + pref + "|").Length);
                // the global settings value carries the swap-effect entry, per-app values the GPU preference
                string entry = valueName == "DirectXUserGlobalSettings" ? "SwapEffectUpgradeEnable" : "GpuPreference";
                // A missing key leaves s null, which ends up recorded as "absent".
                BackupStore.TryGet(key, out var s);
                string entryOriginal = "absent";
                if (s != null && s.StartsWith("SZ:", StringComparison.Ordinal))
                {
                    // The entry name is matched case-insensitively; if no entry is found the
                    // original stays "absent".
                    var pair = DxSettingOp.Parse(s.Substring(3)).FirstOrDefault(p => p.Key.Equals(entry, StringComparison.OrdinalIgnoreCase));
                    if (pair.Key != null) entryOriginal = pair.Value;
                }
                // saving before removing: a crash between the two steps must leave data recoverable
                BackupStore.SaveOriginal("dx|" + valueName + "|" + entry, () => entryOriginal);
                // Removal comes last, so a crash between the two steps leaves the old key in place
                // and the loop can run on it again.
                BackupStore.Remove(key);
            }
        }

        /// <summary>Applies the given tweak ids (lite-installer preset), skipping legacy tweaks.</summary>
        public static Task<int> ApplyIdsAsync(IEnumerable<string> ids)
        {
            var set = new HashSet<string>(ids);
            return RunBatchAsync(All.Where(t => set.Contains(t.Id) && !t.IsLegacy).ToList(), true);
        }

        public static async Task<bool> EnsureRestorePointAsync()
        {
            // Only one point per session: after a success, or after the user chose to continue, no
            // further points are requested.
            if (_restorePointThisSession || !Settings.AutoRestorePoint) return true;
            var (ok, err) = await CreateRestorePointAsync("GalteLix — before optimization", quiet: true);
            if (ok) { _restorePointThisSession = true; return true; }
            // When creation fails the user decides; declining cancels the operation and asks again
            // next time.
            bool cont = await Ui.Confirm(Loc.Get("Rp.Points"), Loc.Format("Rp.FailedContinue", err), Loc.Get("Common.Continue"));
            if (cont) _restorePointThisSession = true;
            return cont;
        }

        public static async Task<(bool ok, string error)> CreateRestorePointAsync(string description, bool quiet = false)
        {
            try
            {
                using (Ui.Busy(Loc.Get("Rp.Creating"), Loc.Get("Rp.CreatingSub")))
                    await Task.Run(() => RestorePoints.Create(description));
                // Any manual creation also counts as this session's point, so later applies skip
                // the automatic one.
                _restorePointThisSession = true;
                Ui.Toast(Loc.Get("Rp.Created"), ToastKind.Success);
                RestorePointCreated?.Invoke(null, EventArgs.Empty);
                return (true, null);
            }
            catch (Exception ex)
            {
                if (!quiet) Ui.Toast(Loc.Format("Rp.Failed", ex.Message), ToastKind.Error);
                return (false, ex.Message);
            }
        }

        /// <summary>Notify listeners (e.g. History page) that something outside an apply/revert
        /// changed, e.g. a restore point was created.</summary>
        public static void NotifyChanged() => Changed?.Invoke(null, EventArgs.Empty);
    }
}
