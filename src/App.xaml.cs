/*
 * Sets up the application: it logs crashes, runs a clean-up with no window when asked, and keeps a
 * single instance, waking the running copy on a second launch. It then applies the language fonts
 * and opens the main window, or hides it in the tray. A named mutex decides which process came
 * first. That process creates a named auto-reset event and a background thread that waits on it
 * and restores the window on the UI thread. Exceptions from the dispatcher, the app domain and
 * unobserved tasks all go to Log, which appends them to error.log.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using GalteLix.Core;
using static GalteLix.Core.Ui;

namespace GalteLix;

public partial class App : Application
{
    private const string InstanceName = "GalteLix.SingleInstance";
    private const string ShowEventName = "GalteLix.ShowWindow";
    /// <summary>
    /// Held in a static field so the owned mutex stays referenced for the life of the process.
    /// </summary>
    private static Mutex? _single;
    private static EventWaitHandle? _showSignal;

    public static string? ShotPath { get; private set; }
    public static string? ShotPage { get; private set; }
    public static bool ShotScroll { get; private set; }
    public static int StaySeconds { get; private set; }

    public static bool NoBackgroundMode { get; private set; }

    /// <summary>Started with --tray: skip the window, live in the tray.</summary>
    public static bool StartInTray { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        var args = e.Args;

        // surface crashes to error.log in the data folder instead of killing the window silently
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException +=
            (_, ex) => Log(ex.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException +=
            (_, ex) => { Log(ex.Exception); ex.SetObserved(); };

        // “Clean-up” scheduled task: run the enabled cleaners then exit, no window at all
        if (args.Contains("--clean", StringComparer.OrdinalIgnoreCase))
        {
            RunSilentClean();
            Shutdown();
            return;
        }

        StartInTray = args.Contains("--tray", StringComparer.OrdinalIgnoreCase);

        if (ShotPath == null)
        {
            // The mutex is created already owned; first is false when another process holds the
            // name, so this launch only signals and exits.
            _single = new Mutex(true, InstanceName, out bool first);
            if (!first)
            {
                if (!StartInTray) // a logon-triggered start must not pop the window over the desktop
                {
                    // Wake the running instance: the show event restores it from the tray.
                    try
                    {
                        using var ev = EventWaitHandle.OpenExisting(ShowEventName);
                        // OpenExisting throws if the running instance has not created the event
                        // yet; the empty catch drops that case.
                        ev.Set();
                    }
                    catch { }
                }
                Shutdown();
                return;
            }
            _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            // With auto-reset, each Set releases one WaitOne, giving one restore per signal.
            // BeginInvoke moves the call onto the UI thread, which owns the window, and
            // IsBackground lets the process exit while the thread is still waiting.
            new Thread(() => { while (_showSignal.WaitOne()) Dispatcher.BeginInvoke(new Action(() => (MainWindow as MainWindow)?.ShowFromTray())); })
                { IsBackground = true, Name = "GalteLix show listener" }.Start();
        }

        if (OsInfo.IsAdmin)
        {
            try { RestorePoints.RecoverPendingFrequency(); }
            catch (Exception ex) { Log(ex); }
        }

        Settings.RemoveObsolete();
        Loc.I.LanguageChanged += (_, _) => ApplyFonts();
        // The handler is attached first so later language switches refresh the fonts; applyFont is
        // false because ApplyFonts runs right after.
        Loc.I.SetLanguage(Settings.Language == "ar", applyFont: false);
        ApplyFonts();
        base.OnStartup(e);

        var w = new MainWindow();
        if (StartInTray)
            w.StartHidden();
        else
            w.Show();
    }

    private void ApplyFonts()
    {
        bool ar = Loc.I.IsArabic;
        // Arabic uses plain Segoe UI; other languages use the Variable family, with Segoe UI as
        // the fallback after the comma.
        Resources["UiFont"] = new System.Windows.Media.FontFamily(ar ? "Segoe UI" : "Segoe UI Variable Text, Segoe UI");
        Resources["DisplayFont"] = new System.Windows.Media.FontFamily(ar ? "Segoe UI" : "Segoe UI Variable Display, Segoe UI");
    }

    private static void RunSilentClean()
    {
        try
        {
            if (!OsInfo.IsAdmin) return; // the weekly task is admin-level; never re-prompt UAC here
            // Checked recycle-bin items are skipped here; the byte counts returned by each Clean
            // call are summed.
            long freed = Cleaner.Items().Where(i => i.IsChecked && !i.IsRecycleBin).ToList().Sum(Cleaner.Clean);
            History.Add("clean", true,
                $"Weekly clean-up: {Cleaner.Format(freed)} freed",
                $"التنظيف الأسبوعي: تم توفير {Cleaner.Format(freed)}");
        }
        catch (Exception ex) { Log(ex); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A failure while stopping is ignored so base.OnExit still runs.
        try { GameWatcher.Stop(); } catch { }
        base.OnExit(e);
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception);
        Toast.Invoke(e.Exception.Message, ToastKind.Error);
        // Marking the exception handled keeps the app running after it is logged and shown.
        e.Handled = true;
    }

    internal static void Log(Exception? ex)
    {
        if (ex == null) return;
        try
        {
            // Each entry gets a timestamp in the u format and is followed by a blank line; write
            // failures are swallowed.
            File.AppendAllText(Path.Combine(Settings.DataDir, "error.log"),
                $"[{DateTime.Now:u}] {ex}\r\n\r\n");
        }
        catch { }
    }
}
