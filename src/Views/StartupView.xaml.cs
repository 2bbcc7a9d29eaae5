/*
 * Lists startup entries, loading them on a worker thread each time the page is shown, and keeps an
 * enabled-of-total counter current. The counter is refreshed on StartupManager changes and on
 * language changes, and a language change also refreshes the list items.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalteLix.Core;

namespace GalteLix.Views
{
    public partial class StartupView : UserControl, IPage
    {
        /// <summary>
        /// starts empty so the counter can run before the first load.
        /// </summary>
        private List<StartupEntry> _items = new();

        public StartupView()
        {
            InitializeComponent();
            StartupManager.Changed += (_, _) => UpdateCounter();
            Loc.I.LanguageChanged += (_, _) => { UpdateCounter(); List.Items.Refresh(); };
        }

        public async void OnShown()
        {
            // Loading runs off the UI thread. The assignments run back on it after the
            // await.
            _items = await System.Threading.Tasks.Task.Run(() => StartupManager.Load(true));
            List.ItemsSource = _items;
            Empty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateCounter();
        }

        private void UpdateCounter()
        {
            // e.g. 7 entries with 5 enabled fill St.Count with 5 and 7.
            int on = _items.Count(i => i.IsEnabled);
            Counter.Text = Loc.Format("St.Count", on, _items.Count).ToUpper();
        }
    }
}
