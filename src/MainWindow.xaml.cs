/*
 * Runs the main shell: a sidebar of radio buttons, a content area whose pages are built on first
 * visit and then cached by key, and overlay layers for a confirm dialog, a busy spinner, a
 * quick-navigation search and stacked toasts. The constructor installs its confirm, toast and busy
 * methods into Ui, so other code raises these overlays through the window. Changes to visibility,
 * window state and activation drive UpdateMonitor, UpdateFootprint and the tray logic, which
 * decide whether the system monitor runs, whether background mode is set and whether the tray icon
 * shows. Closing becomes hiding to the tray unless KeepInTray is off, ExitApp was called or
 * ShotPath is set; a real close stops an active booster and disposes the tray icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GalteLix.Controls;
using GalteLix.Core;
using GalteLix.Views;
using Chamfer = GalteLix.Controls.Chamfer;

namespace GalteLix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed window.
        /// </summary>
        public static MainWindow Instance { get; private set; }
        /// <summary>
        /// Each page is created once and kept, so its state survives switching to another page and
        /// back.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _pages = new Dictionary<string, FrameworkElement>();
        /// <summary>
        /// Drives the header title and the quick-navigation preselection; it starts at Overview,
        /// matching the button checked in OnLoaded.
        /// </summary>
        private string _currentPageKey = "Overview";
        /// <summary>
        /// One row of the quick-navigation list, built from a sidebar button; Key is the value
        /// handed to Navigate.
        /// </summary>
        private sealed class QuickNavItem
        {
            public string Key { get; set; }
            public string Title { get; set; }
            public string Icon { get; set; }
        }
        /// <summary>
        /// The pending confirm dialog, if any; only one exists at a time, and a replaced one
        /// resolves to false.
        /// </summary>
        private TaskCompletionSource<bool> _dialog;
        /// <summary>
        /// Counts busy tokens not yet disposed; the busy layer stays up while this is above zero.
        /// </summary>
        private int _busyDepth;
        private bool _sidebarCollapsed;
        private TrayIcon _trayIcon;
        /// <summary>
        /// _closed blocks tray changes after a real close, _exiting lets ExitApp bypass
        /// hide-to-tray, _initialized makes start-up work run once, and _trayHintShown limits the
        /// tray hint to the first hide.
        /// </summary>
        private bool _closed, _exiting, _initialized, _trayHintShown;
        /// <summary>
        /// The quiet value last passed to Native.SetBackgroundMode; null until the first call, so
        /// that call always goes through.
        /// </summary>
        private bool? _background;
        /// <summary>
        /// Created lazily on first access, with the three callbacks the tray icon can invoke.
        /// </summary>
        private TrayIcon Tray => _trayIcon ?? (_trayIcon = new TrayIcon(ShowFromTray, ToggleBoostFromTray, ExitApp));

        private void SetTrayVisible(bool visible)
        {
            // After a real close the icon is disposed, so nothing here may touch or recreate it;
            // hiding never goes through Tray, so it never creates an icon just to hide it.
            if (_closed) return;
            if (visible) Tray.Visible = true;
            else if (_trayIcon != null) _trayIcon.Visible = false;
        }

        public MainWindow()
        {
            Instance = this;
            InitializeComponent();
            Ui.Confirm = ConfirmAsync;
            Ui.Toast = ShowToast;
            Ui.Busy = ShowBusy;
            Loc.I.LanguageChanged += (_, __) => ApplyLanguage();
            ApplyLanguage();
            // The rounded-corner call needs a window handle, which exists only once
            // SourceInitialized fires.
            SourceInitialized += (_, __) => Native.RoundCorners(new WindowInteropHelper(this).Handle);
            StateChanged += (_, __) => { FitMaximized(); UpdateMonitor(); UpdateFootprint(); };
            IsVisibleChanged += (_, __) => { UpdateMonitor(); UpdateFootprint(); UpdateTrayVisibility(); };
            Activated += (_, __) => UpdateFootprint();
            Deactivated += (_, __) => UpdateFootprint();
            Loaded += OnLoaded;
            Closing += OnClosing;
            // Start and Stop are run through Task.Run elsewhere in this class, so this event can
            // arrive off the UI thread; BeginInvoke moves the tray update back onto it.
            GameBooster.StateChanged += (_, __) => Dispatcher.BeginInvoke(UpdateTrayVisibility);
        }
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            NavOverview.IsChecked = true;
            InitializeAsync();
        }
        /// <summary>
        /// Start-up path for a window that is never shown: the tray icon appears, footprint is
        /// computed as hidden, and initialization runs without waiting for Loaded.
        /// </summary>
        public void StartHidden()
        {
            SetTrayVisible(true);
            UpdateFootprint();
            InitializeAsync();
        }
        /// <summary>
        /// Whichever of OnLoaded, StartHidden or ShowFromTray arrives first does the work; the flag
        /// is set before the first await, so overlapping calls return at once.
        /// </summary>
        private async void InitializeAsync()
        {
            if (_initialized) return;
            _initialized = true;
            // Booster recovery runs before tweaks load, and only with admin rights.
            if (OsInfo.IsAdmin) await Task.Run(GameBooster.RecoverIfNeeded);
            await TweakEngine.LoadAsync();
            // Path repair is started but not awaited.
            if (OsInfo.IsAdmin) Task.Run(Scheduler.RepairPaths);
        }
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_exiting && Settings.KeepInTray && App.ShotPath == null)
            {
                e.Cancel = true; Hide(); SetTrayVisible(true);
                if (!_trayHintShown) { _trayHintShown = true; Tray.Notify(Loc.Get("Tray.Hint"), ToastKind.Info); }
                return;
            }
            // Errors from stopping the booster are swallowed so they cannot keep the window from
            // closing.
            if (GameBooster.IsActive) { try { GameBooster.Stop(); } catch { } }
            // Marked closed before disposal, so later visibility changes cannot bring the tray
            // icon back.
            _closed = true;
            _trayIcon?.Dispose();
        }
        public void ShowFromTray()
        {
            if (!_initialized) InitializeAsync();
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            // Switching Topmost on and straight off raises the window above others without leaving
            // it pinned there.
            Activate(); Topmost = true; Topmost = false; Focus();
        }
        /// <summary>
        /// Does nothing without admin rights; Start and Stop run off the UI thread, and the result
        /// toast goes to the tray balloon while the window is hidden.
        /// </summary>
        private async void ToggleBoostFromTray()
        {
            if (!OsInfo.IsAdmin) return;
            try
            {
                if (GameBooster.IsActive) { await Task.Run(GameBooster.Stop); ShowToast(Loc.Get("Bo.Stopped"), ToastKind.Success); }
                else { await Task.Run(GameBooster.Start); ShowToast(Loc.Get("Bo.Started"), ToastKind.Success); }
            }
            catch (Exception ex) { ShowToast(ex.Message, ToastKind.Error); }
        }
        public void ExitApp() { _exiting = true; Close(); }
        /// <summary>
        /// The icon shows whenever the window is hidden, and all the time when KeepInTray is on; a
        /// visible window with KeepInTray off has no icon.
        /// </summary>
        public void UpdateTrayVisibility() => SetTrayVisible(!IsVisible || Settings.KeepInTray);
        /// <summary>
        /// gone means hidden or minimized; quiet adds losing focus. The monitor is told every time,
        /// while the native mode is only reapplied on a change or while gone.
        /// </summary>
        private void UpdateFootprint()
        {
            bool gone = !IsVisible || WindowState == WindowState.Minimized;
            bool quiet = gone || !IsActive;
            SystemMonitor.I.SetBackground(quiet);
            // Example: an active window loses focus, so quiet goes false to true and
            // SetBackgroundMode(true, false) runs; minimizing then keeps quiet true, but gone
            // forces SetBackgroundMode(true, true).
            if (_background == quiet && !gone) return;
            _background = quiet;
            Native.SetBackgroundMode(quiet, gone);
        }
        private void UpdateMonitor()
        {
            // The monitor runs only while the dashboard is the current page in a visible,
            // non-minimized window.
            if (IsVisible && WindowState != WindowState.Minimized && Page.Content is DashboardView)
                SystemMonitor.I.Start();
            else
                SystemMonitor.I.Stop();
        }
        /// <summary>
        /// Runs in the constructor and again on every language change.
        /// </summary>
        private void ApplyLanguage()
        {
            FlowDirection = Loc.I.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            AdminText.Text = Loc.Get(OsInfo.IsAdmin ? "Common.Admin" : "Common.Limited");
            AdminDot.Fill = (Brush)FindResource(OsInfo.IsAdmin ? "Good" : "Warn");
            OsText.Text = OsInfo.OsShort + " · " + OsInfo.BuildString;
            UpdatePageHeader();
            ApplySidebarLayout();
            // The quick list takes its titles from the button labels, so it is only rebuilt while
            // open.
            if (QuickNavLayer.Visibility == Visibility.Visible) UpdateQuickItems();
        }
        private void UpdatePageHeader()
        {
            if (HeaderPageTitle != null)
                HeaderPageTitle.Text = Loc.Get("Nav." + _currentPageKey);
        }
        private void OnNav(object sender, RoutedEventArgs e)
        {
            // The key comes from the button's CommandParameter, which must be a string for this
            // cast.
            string key = (string)((RadioButton)sender).CommandParameter;
            Navigate(key);
        }
        private void OnToggleSidebar(object sender, RoutedEventArgs e)
        {
            _sidebarCollapsed = !_sidebarCollapsed;
            ApplySidebarLayout();
        }
        private void ApplySidebarLayout()
        {
            // Returns before touching any named sidebar element when SidebarColumn is null.
            if (SidebarColumn == null) return;

            // 248 → 76: a deliberate icon rail, while 36px icons keep room to click.
            SidebarColumn.Width = new GridLength(_sidebarCollapsed ? 76 : 248);
            BrandHeader.Height = _sidebarCollapsed ? 76 : 96;
            BrandHeader.Padding = _sidebarCollapsed ? new Thickness(0) : new Thickness(24, 0, 20, 0);
            BrandLockup.HorizontalAlignment = _sidebarCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            BrandEmblem.Width = BrandEmblem.Height = _sidebarCollapsed ? 36 : 44;
            BrandWordmark.Visibility = _sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
            SidebarFooter.Padding = _sidebarCollapsed ? new Thickness(0, 14, 0, 16) : new Thickness(24, 14, 20, 16);
            FooterContent.HorizontalAlignment = _sidebarCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
            AdminText.Visibility = OsText.Visibility = _sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
            OptimizeGroupLabel.Visibility = MaintainGroupLabel.Visibility =
                SafetyGroupLabel.Visibility = _sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
            SidebarToggleIcon.Text = _sidebarCollapsed ? "\uE76C" : "\uE76B";
            SidebarToggle.ToolTip = Loc.Get(_sidebarCollapsed ? "Common.ExpandNav" : "Common.CollapseNav");

            foreach (var item in Nav.Children.OfType<RadioButton>())
            {
                // Labels are hidden when collapsed, so the tooltip carries the text only then.
                item.ToolTip = _sidebarCollapsed ? item.Content?.ToString() : null;
                // Applying the template first lets FindName reach the template parts even before
                // the button has rendered.
                item.ApplyTemplate();
                if (item.Template.FindName("navContent", item) is StackPanel navContent)
                {
                    navContent.HorizontalAlignment = _sidebarCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
                    navContent.Margin = _sidebarCollapsed ? new Thickness(0) : new Thickness(28, 0, 0, 0);
                }
                if (item.Template.FindName("navLabel", item) is ContentPresenter label)
                    label.Visibility = _sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        /// <summary>
        /// Only buttons with a string key and a non-blank label qualify; Tag supplies the icon,
        /// with a fixed fallback glyph.
        /// </summary>
        private List<QuickNavItem> GetQuickNavItems()
        {
            return Nav.Children.OfType<RadioButton>()
                .Where(item => item.CommandParameter is string && !string.IsNullOrWhiteSpace(item.Content?.ToString()))
                .Select(item => new QuickNavItem
                {
                    Key = (string)item.CommandParameter,
                    Title = item.Content.ToString(),
                    Icon = item.Tag?.ToString() ?? "\uE10F"
                })
                .ToList();
        }
        private void OpenQuickNavigation()
        {
            // Quick navigation never opens over the dialog or the busy overlay.
            if (DialogLayer.Visibility == Visibility.Visible || BusyLayer.Visibility == Visibility.Visible) return;
            QuickNavLayer.Visibility = Visibility.Visible;
            QuickSearch.Text = string.Empty;
            // Passing true preselects the current page rather than the first row.
            UpdateQuickItems(true);
            QuickSearch.Focus();
            QuickSearch.SelectAll();
        }
        private void CloseQuickNavigation()
        {
            QuickNavLayer.Visibility = Visibility.Collapsed;
            // Takes keyboard focus out of the search box and back to the window.
            Keyboard.ClearFocus();
            Focus();
        }
        /// <summary>
        /// The trimmed query matches title or key anywhere, ignoring case: "clean" keeps a row
        /// keyed Cleaner. The selection is the current page when asked for and listed, otherwise
        /// the first row.
        /// </summary>
        private void UpdateQuickItems(bool selectCurrent = false)
        {
            if (QuickList == null) return;
            var query = QuickSearch.Text?.Trim();
            var items = GetQuickNavItems().Where(item =>
                string.IsNullOrEmpty(query) ||
                item.Title.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                item.Key.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            QuickList.ItemsSource = items;
            // With no matches nothing is selected, so Return in NavigateQuickSelection does
            // nothing.
            if (items.Count == 0) return;
            var selection = selectCurrent ? items.FindIndex(item => item.Key == _currentPageKey) : -1;
            QuickList.SelectedIndex = selection >= 0 ? selection : 0;
            QuickList.ScrollIntoView(QuickList.SelectedItem);
        }
        private void OnQuickNavClick(object sender, RoutedEventArgs e) => OpenQuickNavigation();
        private void OnQuickSearchChanged(object sender, TextChangedEventArgs e) => UpdateQuickItems();
        private void OnQuickSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                NavigateQuickSelection();
                e.Handled = true;
            }
            else if (e.Key == Key.Down && QuickList.Items.Count > 0)
            {
                // Down moves focus into the list, selecting the first row if none is selected.
                if (QuickList.SelectedIndex < 0) QuickList.SelectedIndex = 0;
                QuickList.Focus();
                e.Handled = true;
            }
        }
        private void OnQuickListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                NavigateQuickSelection();
                e.Handled = true;
            }
        }
        private void OnQuickNavLayerMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks on the backdrop itself close the layer; clicks bubbling up from its
            // children do not.
            if (e.OriginalSource == QuickNavLayer) CloseQuickNavigation();
        }
        private void OnQuickItemDoubleClick(object sender, MouseButtonEventArgs e) => NavigateQuickSelection();
        private void NavigateQuickSelection()
        {
            if (QuickList.SelectedItem is QuickNavItem item)
            {
                CloseQuickNavigation();
                Navigate(item.Key);
            }
        }
        /// <summary>
        /// The header always updates, but showing, OnShown, the monitor check and the entry
        /// animation happen only when the page actually changes.
        /// </summary>
        public void Navigate(string key)
        {
            _currentPageKey = key;
            UpdatePageHeader();
            if (!_pages.TryGetValue(key, out var page))
            {
                page = CreatePage(key);
                _pages[key] = page;
            }
            // Keeps the sidebar in step when navigation comes from quick navigation or another
            // caller; a button already checked is left alone.
            foreach (var item in Nav.Children.OfType<RadioButton>())
                if ((string)item.CommandParameter == key && item.IsChecked != true) item.IsChecked = true;
            if (Page.Content == page) return;
            Page.Content = page;
            (page as IPage)?.OnShown();
            // Rechecked after the content changes, so leaving or reaching the dashboard stops or
            // starts the monitor.
            UpdateMonitor();
            Page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            PageShift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
        /// <summary>
        /// Named keys map to fixed views; every other key must parse as a Category name, or
        /// Enum.Parse throws.
        /// </summary>
        private static FrameworkElement CreatePage(string key)
        {
            switch (key)
            {
                case "Overview": return new DashboardView();
                case "Booster": return new BoostView();
                case "Cleaner": return new CleanerView();
                case "Startup": return new StartupView();
                case "Tools": return new ToolsView();
                case "Restore": return new RestoreView();
                case "Health": return new SecurityHealthView();
                case "Settings": return new SettingsView();
                default: return new TweaksView((Category)Enum.Parse(typeof(Category), key));
            }
        }
        private void OnMinimize(object s, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void OnMaximize(object s, RoutedEventArgs e) { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }
        private void OnClose(object s, RoutedEventArgs e) { Close(); }
        private void FitMaximized()
        {
            // While maximized, the root gets a margin of the system resize border plus one on each
            // side, for example a border of 4 gives 5; otherwise the margin is zero.
            var b = SystemParameters.WindowResizeBorderThickness;
            Root.Margin = WindowState == WindowState.Maximized
                ? new Thickness(b.Left + 1, b.Top + 1, b.Right + 1, b.Bottom + 1)
                : new Thickness(0);
            MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        }

        // ---------------- dialog / busy / toast ----------------
        private Task<bool> ConfirmAsync(string title, string body, string ok)
        {
            // A dialog still open resolves to false before a new one replaces it.
            _dialog?.TrySetResult(false);
            _dialog = new TaskCompletionSource<bool>();
            DialogTitle.Text = title; DialogBody.Text = body;
            DialogOk.Content = ok ?? Loc.Get("Common.Ok");
            DialogLayer.Visibility = Visibility.Visible;
            DialogLayer.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
            DialogOk.Focus();
            // Completes when CloseDialog runs, with true for OK and false for Cancel or Escape.
            return _dialog.Task;
        }
        private void CloseDialog(bool result)
        {
            DialogLayer.Visibility = Visibility.Collapsed;
            // The layer is hidden and the field cleared before the result is set, so a continuation
            // that opens another dialog keeps it open and its completion source in place.
            var dialog = _dialog;
            _dialog = null;
            dialog?.TrySetResult(result);
        }
        private void OnDialogOk(object s, RoutedEventArgs e) { CloseDialog(true); }
        private void OnDialogCancel(object s, RoutedEventArgs e) { CloseDialog(false); }
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Ctrl+K toggles quick navigation and is consumed here, before any focused control
            // sees it.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.K)
            {
                e.Handled = true;
                if (QuickNavLayer.Visibility == Visibility.Visible) CloseQuickNavigation();
                else OpenQuickNavigation();
                return;
            }
            if (e.Key == Key.Escape)
            {
                // Escape closes the dialog first and only then quick navigation; otherwise it
                // passes on.
                if (DialogLayer.Visibility == Visibility.Visible)
                {
                    CloseDialog(false);
                    e.Handled = true;
                    return;
                }
                else if (QuickNavLayer.Visibility == Visibility.Visible)
                {
                    CloseQuickNavigation();
                    e.Handled = true;
                    return;
                }
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Dispose works once, since clearing _w makes later calls return, and it runs on the UI
        /// thread through Invoke, so a worker thread can dispose it.
        /// </summary>
        private sealed class BusyToken : IDisposable
        {
            private MainWindow _w;
            public BusyToken(MainWindow w) { _w = w; }
            public void Dispose()
            {
                if (_w == null) return;
                var w = _w; _w = null;
                w.Dispatcher.Invoke(() =>
                {
                    // Nested tokens: with depth 2, the first Dispose leaves 1 and the overlay
                    // stays; the last brings it to 0 or below, clamps it to 0 and hides the layer.
                    if (--w._busyDepth > 0) return;
                    w._busyDepth = 0;
                    w.BusyLayer.Visibility = Visibility.Collapsed;
                    // Passing null removes the endless spin animation.
                    w.SpinT.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
                });
            }
        }
        /// <summary>
        /// Each call overwrites the texts, so nested callers see the latest title; the layer fade
        /// and the spin start only on the first call.
        /// </summary>
        private IDisposable ShowBusy(string title, string sub)
        {
            _busyDepth++;
            BusyTitle.Text = title;
            BusySub.Text = sub ?? "";
            BusySub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
            if (_busyDepth == 1)
            {
                BusyLayer.Visibility = Visibility.Visible;
                BusyLayer.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
                SpinT.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
                    new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
            }
            return new BusyToken(this);
        }
        private void ShowToast(string message, ToastKind kind)
        {
            // Calls from other threads are re-posted to the UI thread.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => ShowToast(message, kind)); return; }
            // A hidden window belongs to the tray, so the message goes to its balloon.
            if (!IsVisible) { _trayIcon?.Notify(message, kind); return; }
            string glyph; Brush accent;
            switch (kind)
            {
                case ToastKind.Success: glyph = "\uE73E"; accent = (Brush)FindResource("Good"); break;
                case ToastKind.Warning: glyph = "\uE7BA"; accent = (Brush)FindResource("Warn"); break;
                case ToastKind.Error: glyph = "\uEA39"; accent = (Brush)FindResource("Bad"); break;
                default: glyph = "\uE946"; accent = (Brush)FindResource("AccentHi"); break;
            }
            var body = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Text"), FontSize = 13, LineHeight = 19, VerticalAlignment = VerticalAlignment.Center };
            var icon = new TextBlock { Text = glyph, Style = (Style)FindResource("Icon"), Foreground = accent, FontSize = 16, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 14, 0) };
            var row = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            row.Children.Add(body);

            var card = new Chamfer
            {
                Background = (Brush)FindResource("SurfaceTop"),
                BorderBrush = (Brush)FindResource("LineHi"),
                Accent = accent,
                Cut = 12, Radius = 4,
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 10, 0, 0),
                Child = row,
                RenderTransform = new TranslateTransform(0, 12),
                Opacity = 0,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Opacity = 0.45, Color = System.Windows.Media.Colors.Black }
            };
            card.MouseLeftButtonUp += (_, __) => Toasts.Children.Remove(card);
            Toasts.Children.Add(card);
            while (Toasts.Children.Count > 3) Toasts.Children.RemoveAt(0);

            card.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
            ((TranslateTransform)card.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

            // Errors and warnings stay 7 seconds, other kinds 4.5.
            double seconds = kind == ToastKind.Error || kind == ToastKind.Warning ? 7.0 : 4.5;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            timer.Tick += (_, __) =>
            {
                timer.Stop();
                var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
                // The card is removed after fading; if a click already removed it, this second
                // removal finds nothing to do.
                fade.Completed += (_, __) => Toasts.Children.Remove(card);
                card.BeginAnimation(OpacityProperty, fade);
            };
            timer.Start();
        }
    }
}
