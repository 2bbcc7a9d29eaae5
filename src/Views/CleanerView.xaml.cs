/*
 * Lists the cleanup zones from Cleaner.Items, sizes them in a background scan the first time the
 * page is shown, and deletes the checked zones after a confirmation. A change to any item's
 * IsChecked or Size queues UpdateTotal on the dispatcher, so the total and the Clean button follow
 * both the user's ticks and scan results. The _scanned flag gates that total: until a scan
 * finishes without an exception, UpdateTotal does nothing. OnShown starts the scan again on each
 * showing until one succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalteLix.Core;
using static GalteLix.Core.Ui;

namespace GalteLix.Views;

/// <summary>Temporary data cleanup: every cached zone is sized before you sweep.</summary>
public partial class CleanerView : UserControl, IPage
{
    /// <summary>
    /// The same item objects feed the list control, the totals, the scan and the clean, so a tick
    /// in the UI is what the clean acts on.
    /// </summary>
    private readonly List<CleanItem> _items = Cleaner.Items();
    /// <summary>
    /// Set only after every zone scan returns without throwing.
    /// </summary>
    private bool _scanned;
    /// <summary>
    /// Stops overlapping scans from repeated clicks or showings.
    /// </summary>
    private bool _scanning;

    public CleanerView()
    {
        InitializeComponent();
        List.ItemsSource = _items;
        foreach (var it in _items)
            it.PropertyChanged += (_, e) =>
            {
                // Size can change while Cleaner.Scan runs on pool threads, so the update is queued
                // onto the UI thread instead of touching controls here.
                if (e.PropertyName is nameof(CleanItem.IsChecked) or nameof(CleanItem.Size))
                    Dispatcher.BeginInvoke(UpdateTotal);
            };
    }

    public void OnShown()
    {
        if (!_scanned) OnAnalyze(null, null);
    }

    private void UpdateTotal()
    {
        if (!_scanned) return;
        // Negative sizes are left out: checked items of 300 and -1 plus an unchecked 500 give 300.
        long sum = _items.Where(i => i.IsChecked && i.Size > 0).Sum(i => i.Size);
        TotalText.Text = Cleaner.Format(sum);
        CleanButton.IsEnabled = sum > 0;
    }

    private async void OnAnalyze(object? sender, RoutedEventArgs? e)
    {
        if (_scanning) return;
        _scanning = true;
        AnalyzeButton.IsEnabled = false;
        CleanButton.IsEnabled = false;
        TotalText.Text = Loc.Get("Cl.Scanning");

        try
        {
            // Zones are scanned in parallel, at most two at a time, on below-normal priority threads.
            await Task.Run(() => Parallel.ForEach(_items,
                new ParallelOptions { MaxDegreeOfParallelism = 2 },
                item =>
                {
                    // The previous priority is put back in finally, because pool threads are
                    // reused after this item.
                    var me = System.Threading.Thread.CurrentThread;
                    var before = me.Priority;
                    me.Priority = System.Threading.ThreadPriority.BelowNormal;
                    try { Cleaner.Scan(item); } finally { me.Priority = before; }
                }));
            // If any zone throws, control goes to catch and this flag stays false, so the next
            // OnShown scans again.
            _scanned = true;
        }
        catch (System.Exception ex)
        {
            // UpdateTotal leaves an unscanned view alone, so the scanning label is replaced here.
            TotalText.Text = "—";
            Toast.Invoke(ex.Message, ToastKind.Error);
        }
        finally
        {
            _scanning = false;
            AnalyzeButton.IsEnabled = true;
            // Clean is re-enabled only through UpdateTotal, which needs a finished scan and a
            // checked total above zero.
            UpdateTotal();
        }
    }

    private async void OnClean(object? sender, RoutedEventArgs? e)
    {
        if (!OsInfo.IsAdmin)
        {
            Toast.Invoke(Loc.Get("Common.LimitedHint"), ToastKind.Warning);
            return;
        }

        var todo = _items.Where(i => i.IsChecked).ToList();
        if (todo.Count == 0) return;

        // Unknown or negative sizes and counts add zero to the preview: sizes 200 and -1 plan 200.
        long planned = todo.Sum(i => Math.Max(0, i.Size));
        long plannedItems = todo.Sum(i => Math.Max(0, i.Count));
        var body = Loc.Get("Preview.CleanIntro") + "\n\n" +
                   Loc.Format("Preview.CleanTotal", todo.Count, Cleaner.Format(planned), plannedItems) + "\n\n" +
                   string.Join("\n", todo.Select(i => $"• {i.Title} — {i.SizeText} · {i.Count:N0}"));
        if (!await Confirm.Invoke(Loc.Get("Cl.Clean"), body, Loc.Get("Cl.Clean"))) return;

        try
        {
            long freed;
            // Disposing the Busy handle ends the busy state whether the clean finishes or throws;
            // the sum adds each item's Cleaner.Clean result.
            using (Busy.Invoke(Loc.Get("Cl.Cleaning"), null))
                freed = await Task.Run(() => todo.Sum(Cleaner.Clean));

            History.Add("clean", true, "Temporary data cleanup", "تنظيف البيانات المؤقتة",
                $"{todo.Count} category/categories · {Cleaner.Format(freed)} freed");

            // Recomputes the total from the items' current sizes after the clean.
            UpdateTotal();
            Toast.Invoke(Loc.Format("Cl.Freed", Cleaner.Format(freed)), ToastKind.Success);
        }
        catch (System.Exception ex)
        {
            // A failed run is still recorded, with the exception message as its detail.
            History.Add("clean", false, "Temporary data cleanup", "تنظيف البيانات المؤقتة", ex.Message);
            Toast.Invoke(ex.Message, ToastKind.Error);
        }
    }
}
