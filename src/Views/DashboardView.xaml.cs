/*
 * Runs the dashboard page, which binds to a DashboardModel. It starts and stops a looping sweep on
 * the chart, and it sends button clicks to a tweak batch, to page navigation, to the benchmark and
 * to restore point creation. The model builds the score from TweakEngine.Recommended, an applied
 * ratio for each Category, hardware facts from OsInfo, the newest restore point and the stored
 * benchmark comparison. It subscribes to engine and language events in its constructor and queues
 * the engine events onto the UI dispatcher before it recomputes. Spec and CategoryStat are plain
 * rows for bindings.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GalteLix.Core;
using static GalteLix.Core.Ui;

namespace GalteLix.Views;

/// <summary>Overview: optimization score, live readings, hardware facts, restore points and measurements.</summary>
public partial class DashboardView : UserControl, IPage
{
    private readonly DashboardModel _model = new();
    /// <summary>
    /// Cached on the first Loaded that finds a window, so StateChanged is subscribed only once even
    /// if Loaded fires again.
    /// </summary>
    private Window? _window;

    public DashboardView()
    {
        InitializeComponent();
        DataContext = _model;

        // The chart sweep only runs while the view is visible and its window isn't minimized.
        Loaded += (_, _) =>
        {
            if (_window == null)
            {
                // If the control isn't in a window yet, _window stays null and the next Loaded
                // tries again.
                _window = Window.GetWindow(this);
                if (_window != null) _window.StateChanged += (_, _) => UpdateChartAnimation();
            }
            UpdateChartAnimation();
        };
        IsVisibleChanged += (_, _) => UpdateChartAnimation();
        ChartPlot.SizeChanged += (_, _) => UpdateChartAnimation();
    }

    public void OnShown()
    {
        // Refresh rereads most values on every showing, but it reuses the cached restore point
        // unless a reload is forced.
        _model.Refresh();
    }

    private void UpdateChartAnimation()
    {
        // Passing null removes the running animation, so a hidden view, a minimized window or a
        // plot narrower than 10 units doesn't keep animating.
        if (!IsVisible || ChartPlot.ActualWidth < 10 || _window?.WindowState == WindowState.Minimized)
        {
            ChartSweepTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            return;
        }

        // Rebuilt on every size change so the end follows the current width: a 400-wide plot
        // sweeps from -56 to 400 every 6 seconds, with easing at both ends.
        ChartSweepTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new DoubleAnimation(-56, ChartPlot.ActualWidth, TimeSpan.FromSeconds(6))
        {
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        });
    }

    private async void OnOptimize(object? sender, RoutedEventArgs? e)
    {
        if (!TweakEngine.Loaded) return;
        // Only recommended tweaks that are still off are applied.
        var todo = TweakEngine.Recommended.Where(t => !t.IsOn).ToList();
        if (todo.Count == 0)
        {
            Toast.Invoke(Loc.Get("Dash.AllDone"), ToastKind.Success);
            return;
        }

        // The all-done message comes before the rights check, so users without administrator
        // rights still see it when nothing is left.
        if (!OsInfo.IsAdmin)
        {
            Toast.Invoke(Loc.Get("Common.LimitedHint"), ToastKind.Warning);
            return;
        }

        // Let people know what will happen before it happens (the save point is part of the preview).
        string body = PreviewBuilder.Build(todo, true)
                      + "\n\n" + Loc.Format("Dash.ConfirmBody", todo.Count, OsInfo.OsShort);
        if (!await Confirm.Invoke(Loc.Get("Dash.ConfirmTitle"), body, Loc.Get("Dash.Optimize"))) return;

        await TweakEngine.RunBatchAsync(todo, true, true);
        // The score also updates through TweakEngine.Changed; this call refreshes the other
        // panels.
        _model.Refresh();
    }

    private void OnReview(object? sender, RoutedEventArgs? e)
    {
        MainWindow.Instance.Navigate("Performance");
    }

    private void OnQuickOpen(object? sender, RoutedEventArgs? e)
    {
        // A sender without a string Tag is ignored, unlike OnCategory, whose casts throw.
        if ((sender as Button)?.Tag is string key) MainWindow.Instance.Navigate(key);
    }

    /// <summary>Per-category rows open the matching page — the same place the sidebar points.</summary>
    private void OnCategory(object? sender, RoutedEventArgs? e)
    {
        MainWindow.Instance.Navigate((string)((Button)sender!).Tag);
    }

    private async void OnMeasure(object? sender, RoutedEventArgs? e)
    {
        // IsMeasuring guards against reentry, and its setter also updates the button text and the
        // summary line.
        if (_model.IsMeasuring) return;
        _model.IsMeasuring = true;
        MeasureButton.IsEnabled = false;
        try
        {
            // Measuring runs on a pool thread, and the stored result is then reloaded for
            // comparison.
            await Task.Run(Benchmark.MeasureAndStore);
            _model.RefreshMeasurements();
        }
        catch (System.Exception ex)
        {
            Toast.Invoke(ex.Message, ToastKind.Error);
        }
        finally
        {
            // Setting this back to false runs RefreshMeasurements again through the setter, which
            // replaces the wait text.
            _model.IsMeasuring = false;
            MeasureButton.IsEnabled = true;
        }
    }

    private void OnResetBaseline(object? sender, RoutedEventArgs? e)
    {
        Benchmark.ResetBaseline();
        _model.RefreshMeasurements();
        Toast.Invoke(Loc.Get("Me.ResetDone"), ToastKind.Success);
    }

    /// <summary>Creates a restore point on demand (requires administrator rights).</summary>
    private async void OnCreatePoint(object? sender, RoutedEventArgs? e)
    {
        if (!OsInfo.IsAdmin)
        {
            Toast.Invoke(Loc.Get("Common.LimitedHint"), ToastKind.Warning);
            return;
        }
        await TweakEngine.CreateRestorePointAsync(Loc.Get("Rp.DefaultName"), false);
        // Refresh reuses the cached point; the new point shows up through the forced reload from
        // RestorePointCreated.
        _model.Refresh();
    }
}

/// <summary>One line of the hardware facts panel.</summary>
public sealed class Spec
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>One row of the per-category applied-tweaks bars.</summary>
public sealed class CategoryStat
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Ratio { get; set; } = "";
    /// <summary>
    /// Share of the category's tweaks that are on, from 0 to 1, with Ratio as the matching text.
    /// </summary>
    public double Fraction { get; set; }
}

/// <summary>What the Dashboard shows: good/total level + live stats + the per-category breakdown.</summary>
public sealed class DashboardModel : Observable
{
    /// <summary>
    /// Exposes the shared monitor instance so the view can bind live readings through the model.
    /// </summary>
    public SystemMonitor Monitor => SystemMonitor.I;

    public DashboardModel()
    {
        // Engine events are queued onto the UI dispatcher, while LanguageChanged calls Refresh
        // directly.
        TweakEngine.Changed += (_, _) => Application.Current.Dispatcher.BeginInvoke(RefreshScore);
        Loc.I.LanguageChanged += (_, _) => Refresh();
        TweakEngine.RestorePointCreated += (_, _) => Application.Current.Dispatcher.BeginInvoke(() => RefreshLastPoint(true));
        Refresh();
    }

    public string MachineLine => OsInfo.MachineName.ToUpperInvariant() + "  ·  " + OsInfo.OsShort.ToUpperInvariant();
    public string ThreadsLine => Loc.Format("Dash.Threads", OsInfo.CpuThreads);

    private double _score;
    public double Score { get => _score; set => Set(ref _score, value); }

    private string? _levelLine;
    public string? LevelLine { get => _levelLine; set => Set(ref _levelLine, value); }

    private System.Collections.Generic.List<CategoryStat>? _categories;
    public System.Collections.Generic.List<CategoryStat>? Categories { get => _categories; set => Set(ref _categories, value); }

    private System.Collections.Generic.List<Spec>? _specs;
    public System.Collections.Generic.List<Spec>? Specs { get => _specs; set => Set(ref _specs, value); }

    private string? _lastPoint;
    public string? LastPoint { get => _lastPoint; set => Set(ref _lastPoint, value); }

    private System.Collections.Generic.List<Benchmark.Row>? _measureRows;
    public System.Collections.Generic.List<Benchmark.Row>? MeasureRows { get => _measureRows; set => Set(ref _measureRows, value); }

    private string? _measureLine;
    public string? MeasureLine { get => _measureLine; set => Set(ref _measureLine, value); }

    /// <summary>
    /// True only when Compare returned at least one row, which needs both a baseline and a latest
    /// measurement.
    /// </summary>
    public bool HasMeasurement => _measureRows is { Count: > 0 };

    private bool _measuring;
    public bool IsMeasuring
    {
        get => _measuring;
        set
        {
            // Set returns false when the value didn't change, and then the extra refreshes are
            // skipped.
            if (!Set(ref _measuring, value)) return;
            Raise(nameof(MeasureButtonText));
            RefreshMeasurements();
        }
    }
    public string MeasureButtonText => Loc.Get(_measuring ? "Me.Measuring" : "Me.Measure");

    /// <summary>Reloads the stored baseline and latest measurement and compares them.</summary>
    public void RefreshMeasurements()
    {
        var (baseline, last) = Benchmark.Load();
        // Without both stored measurements the rows become an empty list.
        MeasureRows = baseline != null && last != null ? Benchmark.Compare(baseline, last) : [];
        Raise(nameof(HasMeasurement));
        Raise(nameof(MeasureButtonText));

        // While sampling, the summary line says so instead of showing a stale comparison.
        if (_measuring) MeasureLine = Loc.Get("Me.Wait");
        else if (baseline == null) MeasureLine = Loc.Get("Me.None");
        else MeasureLine = Loc.Format("Me.Times", baseline.Time.ToString("yyyy-MM-dd HH:mm"), last!.Time.ToString("yyyy-MM-dd HH:mm"));
    }

    public void Refresh()
    {
        RefreshScore();
        Raise(nameof(ThreadsLine));

        // Returns free and total bytes of the system drive.
        var (free, total) = OsInfo.SystemDrive();

        Specs =
        [
            new() { Label = Loc.Get("Dash.Os"),       Value = (OsInfo.ProductName + " " + OsInfo.DisplayVersion).Trim() },
            new() { Label = Loc.Get("Dash.Build"),    Value = OsInfo.BuildString },
            new() { Label = Loc.Get("Dash.Processor"),Value = OsInfo.Cpu },
            new() { Label = Loc.Get("Dash.Graphics"), Value = OsInfo.Gpu },
            new() { Label = Loc.Get("Dash.Ram"),      Value = $"{OsInfo.TotalRamBytes / 1073741824.0:0} GB" },
            new() { Label = Loc.Get("Dash.Drive"),    Value = Loc.Format("Dash.DriveFree", free / 1073741824, total / 1073741824) },
            new() { Label = Loc.Get("Dash.Type"),     Value = Loc.Get(OsInfo.HasBattery ? "Dash.Laptop" : "Dash.Desktop") }
        ];

        RefreshLastPoint();
        RefreshMeasurements();
    }

    /// <summary>Restore point info is read once and cached; a reload is forced when a new point is created.</summary>
    private bool _pointLoaded, _pointLoading;
    private System.DateTime? _lastPointTime;

    /// <summary>
    /// With reload false, a cached result is reused. While a load is already running, the call
    /// returns without setting LastPoint, and the running call sets it.
    /// </summary>
    private async void RefreshLastPoint(bool reload = false)
    {
        if (!_pointLoaded || reload)
        {
            if (_pointLoading) return;
            _pointLoading = true;
            try
            {
                var info = await Task.Run(RestorePoints.List);
                // Takes the first entry that RestorePoints.List returns; an empty list shows the
                // no-point text.
                _lastPointTime = info.Count != 0 ? info[0].Created : null;
                _pointLoaded = true;
            }
            finally { _pointLoading = false; }
        }
        LastPoint = _lastPointTime.HasValue
            ? Loc.Format("Dash.LastPoint", _lastPointTime.Value.ToString("yyyy-MM-dd HH:mm"))
            : Loc.Get("Dash.NoPoint");
    }

    private void RefreshScore()
    {
        // Score = how much of the recommended set is applied; detail = applied out of how many there are.
        var recommended = TweakEngine.Recommended.ToList();
        int good = recommended.Count(t => t.IsOn);
        // Rounded to a whole percent: 7 of 9 gives 77.8, shown as 78. Math.Round rounds halves to
        // even, so 1 of 8 (12.5) gives 12. With no recommended tweaks the score is 0.
        Score = recommended.Count == 0 ? 0 : System.Math.Round(100.0 * good / recommended.Count);
        LevelLine = Loc.Format("Dash.LevelSub", good, recommended.Count);

        // The per-category breakdown covers every category.
        Categories = Enum.GetValues(typeof(GalteLix.Core.Category)).Cast<GalteLix.Core.Category>().Select(category =>
            {
                var all = TweakEngine.Counted(category).ToList();
                int applied = all.Count(t => t.IsOn);
                return new CategoryStat
                {
                    Key = category.ToString(),
                    Name = Loc.Get("Nav." + category),
                    Ratio = $"{applied}/{all.Count}",
                    Fraction = all.Count == 0 ? 0 : (double)applied / all.Count
                };
            })
            .ToList();
    }
}
