using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace GalteLix.Core
{
    /// <summary>
    /// Thin wrappers over Process for running system tools hidden, checked, in a visible console,
    /// or de-elevated as the signed-in user.
    /// </summary>
    public static class Shell
    {
        public static string Sys(string exe)
        {
            return Path.Combine(Environment.SystemDirectory, exe);
        }

        /// <summary>Runs a tool hidden and returns exit code + merged stdout/stderr.</summary>
        public static (int Code, string Output) Run(string exe, string args, int timeoutMs = 60_000)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
                StandardErrorEncoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using (var p = Process.Start(psi))
            {
                var sb = new StringBuilder();
                // Both streams append to one builder from thread-pool callbacks, so the lock keeps
                // lines whole. The relative order of stdout and stderr lines is not guaranteed.
                p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // On timeout the partial output is discarded and the code is -1, which RunChecked
                // turns into a "timeout" exception.
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    return (-1, "timeout");
                }
                // The timed WaitForExit can return before the async readers finish, and this
                // untimed call waits for them so the last lines are not lost.
                p.WaitForExit(); // flush async output
                return (p.ExitCode, sb.ToString());
            }
        }

        /// <summary>Runs and returns output, throwing with a friendly message on failure.</summary>
        public static string RunChecked(string exe, string args, int timeoutMs = 60_000)
        {
            var (code, output) = Run(exe, args, timeoutMs);
            if (code != 0)
            {
                var msg = output?.Trim();
                if (string.IsNullOrEmpty(msg)) msg = $"{Path.GetFileName(exe)} exited with code {code}";
                // Only the first line of the output becomes the message, so multi-line tool errors
                // stay short in a toast.
                throw new InvalidOperationException(msg.Split('\n')[0].Trim());
            }
            return output;
        }

        /// <summary>Opens a visible console for interactive tools (SFC/DISM).</summary>
        public static void OpenConsole(string command)
        {
            Process.Start(new ProcessStartInfo(Sys("cmd.exe"), "/k " + command)
            {
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Launches an app in the logged-in user's session rather than elevated.
        /// Via a scheduled task when available, else through the shell.
        /// </summary>
        public static bool LaunchAsUser(string exe, string args = null)
        {
            // If the scheduled-task route fails, explorer.exe is used instead; explorer starts the
            // target at its own integrity level, not the caller's.
            if (Scheduler.RunAsUser(exe, args))
                return true;
            // explorer.exe hands no arguments on, so a launch that needs them fails here instead.
            if (!string.IsNullOrEmpty(args)) return false;
            try
            {
                Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                    "\"" + exe + "\"") { UseShellExecute = true });
                return true;
            }
            catch { return false; }
        }

        /// <summary>Opens a file/URI/app with the default handler. Never throws.</summary>
        public static void Launch(string target, string args = null)
        {
            try { Process.Start(new ProcessStartInfo(target, args ?? "") { UseShellExecute = true }); }
            catch { /* best effort */ }
        }
    }
}
