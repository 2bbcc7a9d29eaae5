/*
 * Shows a list of security health checks with a percentage score and a summary line. The view
 * binds to SecurityHealthModel and starts RefreshAsync when shown, on the refresh button and,
 * through Relocalize, on a language change. RefreshAsync runs SecurityHealth.Scan off the UI
 * thread and is guarded by _busy, so overlapping calls return immediately. It then raises change
 * notifications for the derived properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalteLix.Core;

namespace GalteLix.Views
{
    public partial class SecurityHealthView : UserControl, IPage
    {
        readonly SecurityHealthModel _model = new SecurityHealthModel();

        public SecurityHealthView()
        {
            InitializeComponent();
            DataContext = _model;
            Loc.I.LanguageChanged += (_, __) => _model.Relocalize();
        }

        /// <summary>
        /// The task is discarded, because RefreshAsync catches scan errors itself and shows them as
        /// a toast.
        /// </summary>
        public void OnShown() => _ = _model.RefreshAsync();

        async void OnRefresh(object sender, RoutedEventArgs e) => await _model.RefreshAsync();
        void OnOpenRestore(object sender, RoutedEventArgs e) => MainWindow.Instance.Navigate("Restore");
        void OnOpenSettings(object sender, RoutedEventArgs e) => MainWindow.Instance.Navigate("Settings");
    }

    public sealed class SecurityHealthModel : Observable
    {
        bool _busy;
        List<HealthCheck> _checks = new List<HealthCheck>();

        public List<HealthCheck> Checks { get => _checks; private set => Set(ref _checks, value, nameof(Checks)); }
        public bool CanRefresh => !_busy;
        /// <summary>
        /// The score is the share of checks not in the "warn" state. For example, 10 checks with 3
        /// warnings give 70, shown as "70%". An empty list gives 0.
        /// </summary>
        public double Score => Checks.Count == 0 ? 0 : 100.0 * Checks.Count(c => c.State != "warn") / Checks.Count;
        public string ScoreText => $"{Score:0}%";
        /// <summary>
        /// The warn or good text is chosen by whether any check warns, and both texts receive the
        /// warning count and the total count.
        /// </summary>
        public string Summary => Loc.Format(Checks.Any(c => c.State == "warn") ? "Health.SummaryWarn" : "Health.SummaryGood",
                                            Checks.Count(c => c.State == "warn"), Checks.Count);

        public async Task RefreshAsync()
        {
            // A call made while a scan is running returns at once rather than queueing.
            if (_busy) return;
            _busy = true; Raise(nameof(CanRefresh));
            try
            {
                Checks = await Task.Run(SecurityHealth.Scan);
            }
            catch (Exception ex)
            {
                // A failed scan leaves an empty list, which shows as a 0% score, and says why.
                Checks = new List<HealthCheck>();
                Ui.Toast(ex.Message, ToastKind.Error);
            }
            finally
            {
                _busy = false;
                Raise(nameof(CanRefresh));
                // Score, ScoreText and Summary are computed from Checks, so they are raised
                // explicitly after every scan, whether it succeeded or failed.
                Raise(nameof(Score));
                Raise(nameof(ScoreText));
                Raise(nameof(Summary));
            }
        }

        /// <summary>
        /// Reruns the whole scan rather than only re-raising the texts. If a scan is already
        /// running, the call does nothing.
        /// </summary>
        public void Relocalize() => _ = RefreshAsync();
    }
}
