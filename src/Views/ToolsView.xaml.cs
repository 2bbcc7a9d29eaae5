using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalteLix.Core;
using static GalteLix.Core.Ui;

namespace GalteLix.Views
{
    public partial class ToolsView : UserControl, IPage
    {
        /// <summary>
        /// Set before the first await in OnShown, so a second show while the read is still running
        /// does not start another read.
        /// </summary>
        private bool _firmwareLoaded;

        public ToolsView()
        {
            InitializeComponent();
            // Each ToolItem's delegate returns a Task that OnRun awaits with the button disabled,
            // so a tool cannot be started twice while it is still running.
            ToolList.ItemsSource = new System.Collections.Generic.List<ToolItem>
            {
                new ToolItem("Dns", "\uE774", () => Quiet(Loc.Get("To.Dns"), () =>
                    Shell.RunChecked(Shell.Sys("ipconfig.exe"), "/flushdns", 60000))),

                new ToolItem("Explorer", "\uE8B7", () => Quiet(Loc.Get("To.Explorer"), RestartExplorer)),

                new ToolItem("Net", "\uE839", () => Quiet(Loc.Get("To.Net"), () =>
                {
                    // Only the winsock reset is checked, so its failure aborts the tool and is
                    // reported; the IP reset and DNS flush that follow are best effort.
                    var netsh = Shell.Sys("netsh.exe");
                    Shell.RunChecked(netsh, "winsock reset", 60000);
                    Shell.Run(netsh, "int ip reset", 60000);
                    Shell.Run(Shell.Sys("ipconfig.exe"), "/flushdns", 60000);
                }, restart: true)),

                new ToolItem("Trim", "\uEDA2", () => Console("defrag.exe /C /O /U /V")),
                new ToolItem("Sfc",  "\uE90F", () => Console("sfc.exe /scannow")),
                new ToolItem("Dism", "\uE895", () => Console("DISM.exe /Online /Cleanup-Image /RestoreHealth"))
            };
        }

        /// <summary>
        /// Firmware is read at most once per view. On failure the flag stays set, so the fallback
        /// text remains until the view is rebuilt.
        /// </summary>
        public async void OnShown()
        {
            if (_firmwareLoaded) return;
            _firmwareLoaded = true;

            BiosVendor.Text = BiosVersion.Text = BoardName.Text = FirmwareMode.Text =
                SecureBoot.Text = BiosDate.Text = Loc.Get("Fw.Loading");
            try
            {
                // The read runs off the UI thread. After the await, execution returns to the UI
                // context, so the TextBlocks can be written directly.
                var fw = await Task.Run(FirmwareAdvisor.Read);
                BiosVendor.Text = Reported(fw.BiosVendor);
                BiosVersion.Text = Reported(fw.BiosVersion);
                BoardName.Text = Reported(fw.Board);
                BiosDate.Text = Reported(fw.BiosDate);
                FirmwareMode.Text = fw.Mode == Core.FirmwareMode.Uefi ? Loc.Get("Fw.Uefi")
                                  : fw.Mode == Core.FirmwareMode.Legacy ? Loc.Get("Fw.Legacy")
                                  : Loc.Get("Fw.Unknown");
                SecureBoot.Text = fw.SecureBootEnabled == null ? Loc.Get("Fw.Unknown")
                                : Loc.Get(fw.SecureBootEnabled.Value ? "Fw.Enabled" : "Fw.Disabled");
            }
            catch
            {
                // Any failure in the read replaces every "loading" placeholder, so none of the
                // fields is left showing that text.
                BiosVendor.Text = BiosVersion.Text = BoardName.Text = BiosDate.Text = Loc.Get("Fw.NotReported");
                SecureBoot.Text = FirmwareMode.Text = Loc.Get("Fw.Unknown");
            }
        }

        /// <summary>
        /// Blank or whitespace-only vendor strings show as "not reported" instead of as an empty
        /// cell.
        /// </summary>
        private static string Reported(string value)
            => string.IsNullOrWhiteSpace(value) ? Loc.Get("Fw.NotReported") : value;

        private void OnFirmwareOptions(object sender, RoutedEventArgs e)
            => Shell.Launch("ms-settings:recovery");

        /// <summary>
        /// Explorer runs as its own user's shell — `Process.Start` from an elevated
        /// process is silently discarded by the OS. This restarts it correctly: it
        /// actually waits for the old instance to die, and launches the successor
        /// de-elevated.
        /// </summary>
        private static void RestartExplorer()
        {
            // Kill EVERY instance. Only one is the shell, but killing all of them avoids
            // the case where the shell registered under an unexpected name was missed
            // and a second copy then popped up as a duplicate window.
            foreach (var p in Process.GetProcessesByName("explorer"))
            {
                // A process that has already exited or is denied access is skipped. It is still
                // disposed below, outside the try.
                try
                {
                    p.Kill();
                    // Waits at most five seconds per instance, so the worst case grows with the
                    // number of explorer processes.
                    p.WaitForExit(5000);
                }
                catch { }
                p.Dispose();
            }

            // Explorer restarts itself asynchronously — handing off while the old one
            // is still in its shutdown sequence is what produced the double window.
            for (int i = 0; i < 10 && !ExplorerRunning(); i++) Thread.Sleep(500);

            // Launch explicitly only if Windows did NOT respawn it on its own — two
            // explorers at once is exactly the duplicate-window bug.
            if (!ExplorerRunning())
                Shell.LaunchAsUser(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
        }

        /// <summary>
        /// The handles are only needed for the count, so they are disposed at once to avoid leaking
        /// one per poll.
        /// </summary>
        private static bool ExplorerRunning()
        {
            var procs = Process.GetProcessesByName("explorer");
            foreach (var p in procs) p.Dispose();
            return procs.Length > 0;
        }

        /// <summary>
        /// Any exception from the action ends up in an error toast and never reaches the caller.
        /// The success toast only appears if the action returned normally.
        /// </summary>
        private static async Task Quiet(string title, Action action, bool restart = false)
        {
            try
            {
                // Busy is disposed when the action ends, whether it succeeded or threw.
                using (Busy.Invoke(title, null)) await Task.Run(action);
                Toast.Invoke(Loc.Get("To.Done") + (restart ? " " + Loc.Get("Common.RestartNeeded") : ""), ToastKind.Success);
            }
            catch (Exception ex)
            {
                Toast.Invoke(ex.Message, ToastKind.Error);
            }
        }

        /// <summary>
        /// This returns as soon as the console opens. The tool's own result is not observed, so the
        /// toast only says it was launched.
        /// </summary>
        private static Task Console(string command)
        {
            Shell.OpenConsole(command);
            Toast.Invoke(Loc.Get("To.Launched"), ToastKind.Info);
            return Task.CompletedTask;
        }

        private async void OnRun(object sender, RoutedEventArgs e)
        {
            // Every tool is refused without elevation, before the button is touched.
            if (!OsInfo.IsAdmin) { Toast.Invoke(Loc.Get("Common.LimitedHint"), ToastKind.Warning); return; }

            var btn = (Button)sender;
            btn.IsEnabled = false;
            // The button's Tag is the bound ToolItem, set through Tag="{Binding}" in the template.
            try { await ((ToolItem)btn.Tag).Run(); }
            catch (Exception ex) { Toast.Invoke(ex.Message, ToastKind.Error); }
            finally { btn.IsEnabled = true; }
        }

        private void OnOpen(object sender, RoutedEventArgs e)
            => Shell.Launch((string)((Button)sender).Tag);
    }
}
