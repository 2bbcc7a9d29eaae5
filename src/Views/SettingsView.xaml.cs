/*
 * Backs the settings page: it copies stored preferences into the toggles when the page is shown,
 * and the toggle handlers write them back. It also applies presets and imported profiles after a
 * confirmation dialog, exports the current state to JSON, and checks for updates. While _init is
 * true, code is setting a toggle itself, and every toggle handler returns early so it does not
 * treat that as a user change. Toggles that change the system go through ChangeTask, which needs
 * admin rights, runs the apply on a worker thread and flips the toggle back if it fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GalteLix.Core;
using static GalteLix.Core.Ui;

namespace GalteLix.Views
{
    public partial class SettingsView : UserControl, IPage
    {
        /// <summary>
        /// true only while code sets toggle states, so the handlers fired by those assignments skip
        /// saving or applying them.
        /// </summary>
        private bool _init;
        /// <summary>
        /// download link of a newer release once a check has found one; while it is set, the update
        /// button opens the link instead of checking again.
        /// </summary>
        private string? _updateUrl;

        public SettingsView()
        {
            InitializeComponent();
            // a language change rebuilds the localized about rows and preset list and resets the
            // update line to its default text, dropping any status message being shown.
            Loc.I.LanguageChanged += (_, _) => { FillAbout(); FillPresets(); UpdateUpdateText(null); };
            UpdatesCard.Visibility = Updates.IsConfigured ? Visibility.Visible : Visibility.Collapsed;
            FillPresets();
        }

        public void OnShown()
        {
            // guard on so filling the toggles doesn't re-enter the handlers, which would save the
            // same values again or start scheduler work through ChangeTask.
            _init = true;
            LangAr.IsChecked = Loc.I.IsArabic;
            LangEn.IsChecked = !Loc.I.IsArabic;
            AutoPoint.IsChecked = Settings.AutoRestorePoint;
            KeepInTray.IsChecked = Settings.KeepInTray;
            StartWithWindows.IsChecked = Settings.StartWithWindows;
            WeeklyClean.IsChecked = Settings.WeeklyClean;
            _init = false;
            FillAbout();
            UpdateUpdateText(null);
        }

        // ---------- Presets ----------

        private void FillPresets()
        {
            // clearing the source first forces a rebind even though Presets is the same
            // collection, so the titles are read again in the current language.
            PresetList.ItemsSource = null;
            PresetList.ItemsSource = Profiles.Presets;
        }

        // ---------- About box ----------

        private void FillAbout()
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            // the tweak count leaves out legacy tweaks.
            AboutList.ItemsSource = new List<Spec>
            {
                new() { Label = Loc.Get("Se.Version"), Value = $"GalteLix {v!.Major}.{v.Minor}.{v.Build}" },
                new() { Label = Loc.Get("Se.Detected"), Value = OsInfo.ProductName + " " + OsInfo.DisplayVersion + " · " + OsInfo.BuildString },
                new() { Label = Loc.Get("Se.TweaksFor"), Value = TweakEngine.All.Count(t => !t.IsLegacy).ToString() },
                new() { Label = Loc.Get("Se.Data"), Value = Settings.DataDir },
            };
        }

        // ---------- handlers ----------

        private void OnLang(object sender, RoutedEventArgs e)
        {
            if (_init) return;
            // Arabic is chosen only when the sender is the Arabic button; any other sender selects
            // English.
            Loc.I.IsArabic = sender == LangAr;
        }

        private void OnAutoPoint(object sender, RoutedEventArgs e)
        {
            if (_init) return;
            Settings.AutoRestorePoint = AutoPoint.IsChecked == true;
        }

        private void OnKeepInTray(object sender, RoutedEventArgs e)
        {
            if (_init) return;
            Settings.KeepInTray = KeepInTray.IsChecked == true;
            MainWindow.Instance?.UpdateTrayVisibility();
        }

        /// <summary>run a toggle's apply off-thread; revert the toggle on failure</summary>
        private async Task<bool> ChangeTask(System.Windows.Controls.Primitives.ToggleButton toggle,
            Action<bool> apply, Action<bool> save)
        {
            // the state the user just switched to; apply and save both receive it.
            bool on = toggle.IsChecked == true;
            if (!OsInfo.IsAdmin)
            {
                // without admin rights nothing runs, and the toggle is put back under the guard so
                // the revert doesn't re-enter its handler.
                _init = true; toggle.IsChecked = !on; _init = false;
                Toast.Invoke(Loc.Get("Common.LimitedHint"), ToastKind.Warning);
                return false;
            }
            // disabled while the task runs so a second click can't start an overlapping apply.
            toggle.IsEnabled = false;
            try
            {
                // apply runs on a worker thread, and save runs afterwards on the UI thread only if
                // apply didn't throw, so a failed apply leaves the stored setting unchanged.
                await Task.Run(() => apply(on));
                save(on);
                return true;
            }
            catch (Exception ex)
            {
                // any exception reverts the toggle and shows its message, and false tells the
                // caller to skip its follow-up.
                _init = true; toggle.IsChecked = !on; _init = false;
                Toast.Invoke(ex.Message, ToastKind.Error);
                return false;
            }
            finally { toggle.IsEnabled = true; }
        }

        private async void OnStartWithWindows(object sender, RoutedEventArgs e)
        {
            if (_init) return;
            // only a successful switch to on forces keep-in-tray; turning startup off leaves the
            // tray setting as it is.
            if (await ChangeTask(StartWithWindows, Scheduler.SetStartup, v => Settings.StartWithWindows = v)
                && StartWithWindows.IsChecked == true)
            {
                // "do it automatically" implies it keeps running in the background
                Settings.KeepInTray = true;
                // guarded so setting the checkbox doesn't run OnKeepInTray, which would save the
                // same value and refresh the tray a second time.
                _init = true; KeepInTray.IsChecked = true; _init = false;
                MainWindow.Instance?.UpdateTrayVisibility();
            }
        }

        private async void OnWeeklyClean(object sender, RoutedEventArgs e)
        {
            if (_init) return;
            await ChangeTask(WeeklyClean, Scheduler.SetWeeklyClean, v => Settings.WeeklyClean = v);
        }

        private async void OnPreset(object sender, RoutedEventArgs e)
        {
            // nothing happens until the tweak catalog has loaded, because preset ids are matched
            // against it.
            if (!TweakEngine.Loaded) return;
            var p = (Preset)((Button)sender).Tag;
            var set = new HashSet<string>(p.Ids);
            // only known, non-legacy tweaks that are still off are applied, e.g. a preset of 5 ids
            // with 2 already on and 1 legacy yields 2.
            var todo = TweakEngine.All.Where(t => set.Contains(t.Id) && !t.IsLegacy && !t.IsOn).ToList();
            // checked before the admin test, so a fully applied preset reports success even
            // without rights.
            if (todo.Count == 0) { Toast.Invoke(Loc.Get("Dash.AllDone"), ToastKind.Success); return; }
            if (!OsInfo.IsAdmin) { Toast.Invoke(Loc.Get("Common.LimitedHint"), ToastKind.Warning); return; }
            string text = PreviewBuilder.Build(todo, applying: true) + "\n\n"
                          + Loc.Format("Pr.Confirm", todo.Count);
            if (!await Ui.Confirm.Invoke(Loc.Format("Pr.ConfirmTitle", p.Title), text, Loc.Get("Pr.Apply"))) return;
            // the history entry is written before the batch runs, so it exists whatever the batch
            // does.
            History.Add("profile", ok: true, "Profile: " + p.TitleEn, "ملف إعدادات: " + p.TitleAr);
            await TweakEngine.RunBatchAsync(todo, on: true);
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            if (!TweakEngine.Loaded) return;
            // the default name joins the machine name and today's date in yyyyMMdd form.
            var dlg = new SaveFileDialog
            {
                Title = Loc.Get("Pr.Export"),
                Filter = "GalteLix profile (*.json)|*.json",
                FileName = $"GalteLix-{Environment.MachineName}-{DateTime.Now:yyyyMMdd}.json",
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                // the state is captured under the chosen file name without its extension.
                ProfileFile file = Profiles.Capture(System.IO.Path.GetFileNameWithoutExtension(dlg.FileName));
                Profiles.Save(file, dlg.FileName);
                Toast.Invoke(Loc.Format("Pr.Exported", file.Tweaks.Count), ToastKind.Success);
            }
            catch (Exception ex) { Toast.Invoke(ex.Message, ToastKind.Error); }
        }

        private async void OnImport(object sender, RoutedEventArgs e)
        {
            if (!TweakEngine.Loaded) return;
            var dlg = new OpenFileDialog
            {
                Title = Loc.Get("Pr.Import"),
                Filter = "GalteLix profile (*.json)|*.json",
                CheckFileExists = true,
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            ProfileFile file;
            // an unreadable file is reported and ends the import.
            try { file = Profiles.Read(dlg.FileName); }
            catch (Exception ex) { Toast.Invoke(ex.Message, ToastKind.Error); return; }

            var set = new HashSet<string>(file.Tweaks);
            var todo = TweakEngine.All.Where(t => set.Contains(t.Id) && !t.IsLegacy && !t.IsOn).ToList();
            // ids the catalog doesn't know are counted for the dialog and never applied.
            int missing = file.Tweaks.Count(id => TweakEngine.Find(id) == null);

            // admin rights are needed only when something must be applied, so a profile whose
            // tweaks are all on can still be imported without them.
            if (todo.Count > 0 && !OsInfo.IsAdmin)
            {
                Toast.Invoke(Loc.Get("Common.LimitedHint"), ToastKind.Warning);
                return;
            }
            string text = PreviewBuilder.Build(todo, applying: true) + "\n\n"
                          + Loc.Format("Pr.ImportConfirm", todo.Count)
                          + (missing > 0 ? "\n\n" + Loc.Format("Pr.Missing", missing) : "");
            if (!await Ui.Confirm.Invoke(Loc.Format("Pr.ConfirmTitle", file.Name ?? ""), text, Loc.Get("Pr.Apply"))) return;
            // boost choices are applied after confirmation even when no tweak is pending, which is
            // why the all-done check comes after this line.
            Profiles.ApplyBoostChoices(file);
            History.Add("profile", ok: true, "Imported profile: " + file.Name, "استيراد ملف إعدادات: " + file.Name);
            if (todo.Count == 0) { Toast.Invoke(Loc.Get("Dash.AllDone"), ToastKind.Success); return; }
            await TweakEngine.RunBatchAsync(todo, on: true);
        }

        private void UpdateUpdateText(string? status)
        {
            string last = Settings.LastUpdateCheck;
            // an explicit status wins; otherwise the line shows the current version, plus the last
            // check time when one is stored.
            UpdateText.Text = status ?? (string.IsNullOrEmpty(last)
                ? Loc.Format("Up.Current", Updates.Short(Updates.Current))
                : Loc.Format("Up.Last", Updates.Short(Updates.Current), last));
        }

        private async void OnCheckUpdates(object sender, RoutedEventArgs e)
        {
            if (_updateUrl != null) { Shell.Launch(_updateUrl, null); return; }
            UpdateButton.IsEnabled = false;
            try
            {
                Updates.Result? r = await Updates.CheckAsync();
                // a null result ends quietly, and the finally block still re-enables the button.
                if (r == null) return;
                if (r.IsNewer)
                {
                    _updateUrl = r.Url;
                    UpdateButton.Content = Loc.Get("Up.Download");
                    UpdateUpdateText(Loc.Format("Up.Available", Updates.Short(r.Latest)));
                }
                else UpdateUpdateText(Loc.Get("Up.Latest"));
            }
            catch (Exception ex) { UpdateUpdateText(Loc.Format("Up.Failed", ex.Message)); }
            finally { UpdateButton.IsEnabled = true; }
        }
    }
}
