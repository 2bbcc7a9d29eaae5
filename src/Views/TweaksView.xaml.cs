/*
 * Lists the tweaks of one category, sorted, filtered by search text and a filter-mode radio group,
 * with an active/total counter in the header. Engine change and load events are marshalled to the
 * UI thread, then refresh the view or rebuild it. The bulk apply and revert actions show a preview
 * and ask for confirmation before running the batch through TweakEngine.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalteLix.Core;
using static GalteLix.Core.Ui;

namespace GalteLix.Views
{
    public partial class TweaksView : UserControl, IPage
    {
        private readonly Category _category;
        /// <summary>
        /// Null until Bind runs, so the methods below reach it through null-conditional access.
        /// </summary>
        private ICollectionView _view;
        /// <summary>
        /// Any mode not matched in Filter, including "All", lets every tweak through.
        /// </summary>
        private string _filterMode = "All";

        public TweaksView(Category category)
        {
            _category = category;
            InitializeComponent();

            // This handler runs on the raising thread, while the two engine events below go
            // through the Dispatcher.
            Loc.I.LanguageChanged += (_, __) => { UpdateHeader(); RefreshView(); };
            TweakEngine.Changed += (_, __) => Dispatcher.BeginInvoke(new Action(() => { UpdateHeader(); RefreshView(); }));
            // A fresh load rebuilds the list, since the items returned by TweakEngine.In may
            // differ once loading finishes.
            TweakEngine.LoadedEvent += (_, __) => Dispatcher.BeginInvoke(new Action(Bind));

            Bind();
        }

        public void OnShown()
        {
            UpdateHeader();
            Scroller.ScrollToTop();
        }

        private void Bind()
        {
            // Recommended tweaks first (true sorts above false when descending), then by Risk in
            // enum order.
            var items = TweakEngine.In(_category)
                .OrderByDescending(t => t.Recommended)
                .ThenBy(t => t.Risk)
                .ToList();

            // Each Bind builds a new list, so the default view and its filter are set up again
            // from scratch.
            _view = System.Windows.Data.CollectionViewSource.GetDefaultView(items);
            _view.Filter = Filter;
            List.ItemsSource = _view;
            UpdateHeader();
            UpdateEmpty();
            Scroller.ScrollToTop();
        }

        private void UpdateEmpty()
        {
            var count = _view?.Cast<object>().Count() ?? 0;
            // The empty message waits until the engine has loaded, so an unfinished load is not
            // shown as "no results"; the null checks tolerate the named elements not yet being
            // assigned.
            if (Empty != null) Empty.Visibility = (_view != null && count == 0 && TweakEngine.Loaded) ? Visibility.Visible : Visibility.Collapsed;
            if (ResultCount != null) ResultCount.Text = Loc.Format("Tw.Results", count);
        }

        private void OnDetails(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkContentElement)?.DataContext is Tweak t) t.IsExpanded = !t.IsExpanded;
        }

        private bool Filter(object o)
        {
            // Trimming means whitespace-only search text matches everything.
            var q = Search.Text?.Trim();
            var t = (Tweak)o;

            // Case-insensitive substring match in the current culture against each tweak's
            // SearchText.
            if (!string.IsNullOrEmpty(q) && t.SearchText.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0)
                return false;

            switch (_filterMode)
            {
                case "Active": return t.IsOn;
                case "Recommended": return t.Recommended;
                // "Risk" shows only Moderate and Advanced tweaks.
                case "Risk": return t.Risk == Risk.Moderate || t.Risk == Risk.Advanced;
            }
            return true;
        }

        private void OnSearch(object sender, TextChangedEventArgs e) => RefreshView();

        private void OnFilterChanged(object sender, RoutedEventArgs e)
        {
            // Only a checked radio with a string Tag changes the mode; other events still refresh
            // with the current mode.
            if (sender is RadioButton rb && rb.IsChecked == true && rb.Tag is string mode) _filterMode = mode;
            RefreshView();
        }

        private void RefreshView()
        {
            _view?.Refresh();
            UpdateEmpty();
        }

        private void UpdateHeader()
        {
            // The counter is built from TweakEngine.Counted, not from the filtered list, so search
            // and filter do not change it.
            var all = TweakEngine.Counted(_category).ToList();
            TitleText.Text = Loc.Get("Nav." + _category);
            SubText.Text = Loc.Get("Cat." + _category);
            Counter.Text = Loc.Format("Tw.Active", all.Count(t => t.IsOn), all.Count).ToUpper();
        }

        /// <summary>One deliberate click, not an article of faith: "Recommended" still
        /// moves the system, so it confirms a count breakdown before running.</summary>
        private async void OnApplyRecommended(object sender, RoutedEventArgs e)
        {
            if (!TweakEngine.Loaded) return;
            // Only recommended tweaks that are not already on; nothing to do ends with a success
            // toast.
            var todo = TweakEngine.In(_category).Where(t => t.Recommended && !t.IsOn).ToList();
            if (todo.Count == 0) { Toast.Invoke(Loc.Get("Dash.AllDone"), ToastKind.Success); return; }

            if (!await Confirm.Invoke(Loc.Get("Tw.ApplyRecommended"), PreviewBuilder.Build(todo, applying: true), Loc.Get("Common.Continue"))) return;

            await TweakEngine.RunBatchAsync(todo, true, askedForPoint: true);
        }

        private async void OnRevertAll(object sender, RoutedEventArgs e)
        {
            // Includes tweaks that are off but still hold a backup, so their stored originals are
            // reverted too.
            var todo = TweakEngine.In(_category)
                .Where(t => t.IsOn || TweakEngine.HasBackup(t))
                .ToList();
            if (todo.Count == 0) return;

            if (!await Confirm.Invoke(Loc.Get("Tw.RevertAll"), PreviewBuilder.Build(todo, applying: false), Loc.Get("Common.Continue"))) return;

            await TweakEngine.RunBatchAsync(todo, false, askedForPoint: true);
        }
    }
}
