/*
 * Runs a game-boost page: it starts and stops a boost session, applies a pack of system tweaks,
 * keeps a list of games, and shows a settings guide. The constructor wires language, tweak-engine
 * and booster events so the status area, pack bar and guide redraw themselves. Events from other
 * threads are posted through the Dispatcher. OnShown refreshes the page each time it is shown: the
 * first time it loads the game library off-thread, and later it re-reads the state of each idle
 * game tweak. A one-second timer ticks the session clock, and a pulse animation runs only while a
 * session is on and the page can be seen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using GalteLix.Core;
using static GalteLix.Core.Ui;

namespace GalteLix.Views
{
    public partial class BoostView : UserControl, IPage
    {
        // Tweaks whose job is squeezing CPU cycles — what a booster adds on top
        // of the shared pack.
        private static readonly string[] PackIds =
        {
            "game.mode", "game.dvr", "game.windowed", "game.hags", "game.coreparking",
            "game.memcompress", "perf.priority", "perf.responsiveness", "pwr.plan", "pwr.pcie",
            "game.mouse", "game.keyboard", "game.sticky", "pwr.usb",
            "net.throttle", "net.qos", "net.adapter", "net.p2p",
        };

        /// <summary>
        /// Set before the first await in OnShown, so a second OnShown during the first load takes
        /// the refresh branch instead of loading the library twice.
        /// </summary>
        private bool _gamesLoaded;
        private readonly ObservableCollection<GameEntry> _games = new ObservableCollection<GameEntry>();
        /// <summary>
        /// Only UpdateSession starts and stops this timer, and each tick calls UpdateSession again,
        /// so the elapsed time redraws once a second while a session runs.
        /// </summary>
        private readonly DispatcherTimer _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Captured on the first Loaded and used by UpdatePulse to tell when the window is
        /// minimized. While it is null, the page counts as visible.
        /// </summary>
        private Window _window;
        /// <summary>
        /// Tracks whether the pulse animations are running, so UpdatePulse only acts when the
        /// wanted state changes.
        /// </summary>
        private bool _pulsing;

        public BoostView()
        {
            InitializeComponent();
            ActionList.ItemsSource = GameBooster.Actions;
            GameList.ItemsSource = _games;
            _clock.Tick += (_, __) => UpdateSession();

            // Rebuilds every localized string; Items.Refresh makes the game list regenerate its
            // items so their text is read again.
            Loc.I.LanguageChanged += (_, __) =>
            {
                UpdateSession();
                UpdatePack();
                UpdateServiceOptionsButton();
                FillGuide();
                GameList.Items.Refresh();
            };

            // A tweak finished somewhere else (the Gaming page) — keep the ratio honest.
            TweakEngine.Changed += (_, __) => Dispatcher.BeginInvoke(new Action(UpdatePack));
            // OnBoost runs Start and Stop on pool threads, so booster state changes are posted to
            // the UI thread rather than touching controls directly.
            GameBooster.StateChanged += (_, __) => Dispatcher.BeginInvoke(new Action(UpdateSession));

            IsVisibleChanged += (_, __) => UpdatePulse();
            // Loaded can fire more than once when the page is re-attached, so the window is looked
            // up and StateChanged is hooked only once.
            Loaded += (_, __) =>
            {
                if (_window != null) return;
                _window = Window.GetWindow(this);
                if (_window != null) _window.StateChanged += (_, __) => UpdatePulse();
            };

            FillGuide();
            UpdateSession();
        }

        public async void OnShown()
        {
            UpdatePack();
            UpdateSession();

            // Games change rarely, but the library is JSON on disk — worth reading off-thread.
            if (_gamesLoaded)
            {
                // A snapshot is taken because the awaits inside the loop let the collection
                // change, for example through OnRemoveGame. Busy tweaks are skipped so a running
                // batch's state is not overwritten. The state is read off-thread and set back on
                // the UI thread.
                foreach (var g in _games.ToList())
                    if (!g.Tweak.IsBusy) g.Tweak.SetState(await Task.Run(() => g.Tweak.ReadState()));
                return;
            }

            _gamesLoaded = true;
            // Only the disk read runs on the pool; entries are added after the await, on the UI
            // thread that owns the bound collection.
            foreach (var g in await Task.Run(() => GameLibrary.Load())) _games.Add(g);
            UpdateGames();
        }

        // ===================== Session =====================

        private static IEnumerable<Tweak> Pack =>
            TweakEngine.All.Where(t => PackIds.Contains(t.Id) && !t.IsLegacy);

        private async void OnBoost(object sender, RoutedEventArgs e)
        {
            // Without admin rights the session is never touched; the user only gets a warning.
            if (!OsInfo.IsAdmin) { Toast.Invoke(Loc.Get("Common.LimitedHint"), ToastKind.Warning); return; }

            // The button stays disabled until the work ends, so a double click cannot start and
            // stop at once. The finally block re-enables it and redraws even when Start or Stop
            // throws.
            BoostButton.IsEnabled = false;
            try
            {
                if (GameBooster.IsActive)
                {
                    // The busy overlay is disposed when the using block ends, so it closes on
                    // failure as well.
                    using (Busy.Invoke(Loc.Get("Common.Working"), null)) await Task.Run(() => GameBooster.Stop());
                    Toast.Invoke(Loc.Get("Bo.Stopped"), ToastKind.Success);
                }
                else
                {
                    using (Busy.Invoke(Loc.Get("Bo.Starting"), null)) await Task.Run(() => GameBooster.Start());
                    Toast.Invoke(Loc.Get("Bo.Started"), ToastKind.Success);
                }
            }
            catch (Exception ex) { Toast.Invoke(ex.Message, ToastKind.Error); }
            finally { BoostButton.IsEnabled = true; UpdateSession(); }
        }

        private void UpdateSession()
        {
            bool on = GameBooster.IsActive;

            // While a session is on, actions and service options are locked so they cannot change
            // mid-session.
            ActionList.IsEnabled = !on;
            ServiceOptionsToggle.IsEnabled = !on;
            ServiceOptionsPanel.IsEnabled = !on;
            BoostLabel.Text = Loc.Get(on ? "Bo.Stop" : "Bo.Start");
            BoostGlyph.Text = on ? "\uE71A" : "\uE945";

            if (on)
            {
                var up = DateTime.Now - GameBooster.StartedAt;
                // A session 1 h 15 min 3 s old shows "1:15:03", and one 42 s old shows "00:42".
                string time = up.ToString(up.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");
                StatusText.Text = Loc.Format("Bo.Active", time);
                StatusText.Foreground = (Brush)FindResource("Good");
                StatusDot.Fill = (Brush)FindResource("Good");

                // Proof, not a feeling: RAM actually reclaimed and the clock we forced.
                StatRam.Text = GameBooster.FreedBytes > 0 ? Cleaner.Format(GameBooster.FreedBytes) : "0";
                // A TimerMs of 0.5 shows "0.5 ms" and 0.4882 shows "0.49 ms". Zero or below shows
                // a dash.
                StatTimer.Text = GameBooster.TimerMs > 0 ? string.Format("{0:0.##} ms", GameBooster.TimerMs) : "—";
                StatServices.Text = GameBooster.PausedServices.ToString();
                // Shows the closed-app count, then the quieted-app count, separated by a dot.
                StatApps.Text = $"{GameBooster.ClosedApps} · {GameBooster.QuietedApps}";
                if (!_clock.IsEnabled) _clock.Start();
            }
            else
            {
                StatusText.Text = Loc.Get("Bo.Idle");
                StatusText.Foreground = (Brush)FindResource("TextFaint");
                StatusDot.Fill = (Brush)FindResource("TextFaint");
                StatRam.Text = StatTimer.Text = StatServices.Text = StatApps.Text = "—";
                if (_clock.IsEnabled) _clock.Stop();
            }

            // A change in session state may start or stop the pulse, so the pulse is re-evaluated
            // on every redraw.
            UpdatePulse();
        }

        private void OnToggleServices(object sender, RoutedEventArgs e)
        {
            ServiceOptionsPanel.Visibility = ServiceOptionsPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
            UpdateServiceOptionsButton();
        }

        private void UpdateServiceOptionsButton() =>
            ServiceOptionsToggle.Content = Loc.Get(ServiceOptionsPanel.Visibility == Visibility.Visible ? "Bo.ServiceOptionsClose" : "Bo.ServiceOptions");

        // The only visual sign of life the page gives while a session runs — and it
        // stops the moment nobody can see it.
        private void UpdatePulse()
        {
            // A window still null before Loaded counts as not minimized.
            bool visible = IsVisible && (_window == null || _window.WindowState != WindowState.Minimized);
            bool want = GameBooster.IsActive && visible;
            // UpdateSession calls this every second, so returning when nothing changed keeps the
            // running animations from restarting each tick.
            if (want == _pulsing) return;
            _pulsing = want;

            if (!want)
            {
                // Passing null removes the animation so the base value applies again. The opacity
                // is then set to 0 to hide the ring.
                PulseRing.BeginAnimation(OpacityProperty, null);
                PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                PulseRing.Opacity = 0;
                return;
            }

            // Each 1.6 s cycle fades the ring from 0.6 to 0 while it grows from 0.8x to 2.4x. One
            // animation object drives both X and Y so they stay in step.
            var span = TimeSpan.FromSeconds(1.6);
            PulseRing.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.6, 0, span) { RepeatBehavior = RepeatBehavior.Forever });
            var grow = new DoubleAnimation(0.8, 2.4, span) { RepeatBehavior = RepeatBehavior.Forever };
            PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        }

        // ===================== The pack =====================

        private void UpdatePack()
        {
            var pack = Pack.ToList();
            int done = pack.Count(t => t.IsOn);

            PackLabel.Text = Loc.Get("Bo.Pack");
            PackRatio.Text = $"{done}/{pack.Count}";
            // An empty pack gives a ratio of 0 instead of dividing by zero. With 12 of 18 tweaks
            // on, the label reads "12/18" and the bar columns get 0.667* and 0.333* of the width.
            double ratio = pack.Count == 0 ? 0 : (double)done / pack.Count;
            PackDone.Width = new GridLength(ratio, GridUnitType.Star);
            PackRest.Width = new GridLength(1 - ratio, GridUnitType.Star);
        }

        private async void OnPack(object sender, RoutedEventArgs e)
        {
            // Nothing happens until the tweak engine has loaded.
            if (!TweakEngine.Loaded) return;
            // Only tweaks not yet on are offered. The all-done check comes before the admin check,
            // so users without admin rights are still told the pack is complete.
            var todo = Pack.Where(t => !t.IsOn).ToList();
            if (todo.Count == 0) { Toast.Invoke(Loc.Get("Dash.AllDone"), ToastKind.Success); return; }
            if (!OsInfo.IsAdmin) { Toast.Invoke(Loc.Get("Common.LimitedHint"), ToastKind.Warning); return; }

            // The confirmation shows a preview of the pending tweaks followed by their count.
            // Declining leaves everything unchanged.
            string msg = PreviewBuilder.Build(todo, true) + "\n\n" + Loc.Format("Bo.PackConfirm", todo.Count);
            if (!await Confirm.Invoke(Loc.Get("Bo.PackConfirmTitle"), msg, Loc.Get("Common.Continue"))) return;

            await TweakEngine.RunBatchAsync(todo, true, true);
            // Redraws right away. TweakEngine.Changed may also redraw it through the Dispatcher.
            UpdatePack();
        }

        private void OnAllTweaks(object sender, RoutedEventArgs e) => MainWindow.Instance.Navigate("Gaming");

        // ===================== Games =====================

        private void UpdateGames()
        {
            NoGames.Visibility = _games.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The Fortnite guide appears only when at least one entry is flagged as Fortnite.
            FnDetected.Visibility = _games.Any(g => g.IsFortnite) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnAddGame(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Loc.Get("Bo.PickTitle"),
                Filter = "Game (*.exe)|*.exe",
                CheckFileExists = true,
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            // An executable already listed under any game, compared case-insensitively, is ignored
            // without a message.
            if (_games.Any(g => g.Exes.Contains(dlg.FileName, StringComparer.OrdinalIgnoreCase))) return;

            try
            {
                // AddCustom can throw; the error shows as a toast and the list stays unchanged.
                _games.Add(GameLibrary.AddCustom(dlg.FileName));
                UpdateGames();
            }
            catch (Exception ex) { Toast.Invoke(ex.Message, ToastKind.Error); }
        }

        private async void OnRemoveGame(object sender, RoutedEventArgs e)
        {
            // The remove button's Tag carries the game entry it belongs to.
            var g = (GameEntry)((Button)sender).Tag;

            // Switch it off first — removing a game must never strand what it changed
            // in the registry with nothing left claiming ownership of it.
            if (g.Tweak.IsOn || TweakEngine.HasBackup(g.Tweak))
            {
                // Passing false here switches the game's tweak off before the entry is dropped.
                await TweakEngine.RunBatchAsync(new[] { g.Tweak }, false, true);
                if (g.Tweak.IsOn || TweakEngine.HasBackup(g.Tweak)) return;  // the batch failed
            }

            // The library entry and the list item are removed only once the tweak is off and has
            // no backup left.
            GameLibrary.RemoveCustom(g);
            _games.Remove(g);
            UpdateGames();
        }

        // ===================== Guides =====================

        // Recommended settings for the games we know about.
        private void FillGuide()
        {
            // Loc.Pick chooses the text when called, which is why the language handler calls
            // FillGuide again to rebuild the list.
            Spec S(string en, string ar, string valueEn, string valueAr) =>
                new Spec
                {
                    Label = Loc.Pick(en, ar),
                    Value = Loc.Pick(valueEn, valueAr),
                };

            FnList.ItemsSource = new List<Spec>
            {
                S("Rendering mode", "وضع العرض", "Performance — mid/low-end PCs · DirectX 12 — RTX / RX 6000+", "Performance للأجهزة المتوسطة · DirectX 12 لكروت RTX و RX 6000 فأعلى"),
                S("Window mode", "وضع النافذة", "Fullscreen", "ملء الشاشة Fullscreen"),
                S("Frame rate limit", "حد الفريمات", "Your monitor's refresh rate (144 / 165 / 240)", "معدل تحديث شاشتك (144 / 165 / 240)"),
                S("V-Sync", "المزامنة V-Sync", "Off", "إيقاف"),
                S("NVIDIA Reflex", "NVIDIA Reflex", "On + Boost", "تشغيل + Boost"),
                S("3D resolution", "دقة العرض ثلاثي الأبعاد", "100%", "100%"),
                S("View distance", "مدى الرؤية", "Medium (Far in Performance mode)", "متوسط (بعيد في وضع Performance)"),
                S("Shadows · Anti-aliasing", "الظلال · مانع التعرج", "Off", "إيقاف"),
                S("Textures · Effects", "الخامات · المؤثرات", "Low – Medium", "منخفض – متوسط"),
                S("Post processing · Motion blur", "المعالجة اللاحقة · ضبابية الحركة", "Low · Off", "منخفض · إيقاف"),
                S("Matchmaking region", "منطقة المطابقة", "The lowest ping — don't leave it on Auto", "الأقل بنق — لا تتركه على تلقائي"),
                S("Mouse", "الماوس", "1000 Hz polling · Windows speed 6/11", "معدل استجابة 1000 هرتز · سرعة ويندوز 6 من 11"),
                S("Connection", "الاتصال", "Ethernet cable instead of Wi-Fi", "كابل إنترنت بدل الواي فاي"),
                S("Show stats", "عرض الإحصائيات", "FPS + Net Debug Stats on, to watch ping and packet loss", "تشغيل FPS و Net Debug Stats لمراقبة البنق وفقدان الحزم"),
            };
        }
    }
}
