using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace GalteLix.Core
{
    /// <summary>
    /// The program's scheduled tasks, kept in the \GalteLix\ folder and managed through schtasks.exe.
    /// Tasks are registered from XML so they also start on battery, have no 3-day run limit and
    /// run at normal priority (schtasks' command-line defaults do none of that).
    /// </summary>
    public static class Scheduler
    {
        const string Folder = @"\GalteLix\";
        const string StartupTask = Folder + "Startup";
        const string CleanTask = Folder + "WeeklyClean";
        /// <summary>Last Result of a task that has never run (SCHED_S_TASK_HAS_NOT_RUN).</summary>
        const string HasNotRun = "267011";

        static string Schtasks => Shell.Sys("schtasks.exe");

        static string ExePath
        {
            get
            {
                try
                {
                    using (var process = Process.GetCurrentProcess())
                        return process.MainModule.FileName;
                }
                catch
                {
                    return Assembly.GetEntryAssembly().Location;
                }
            }
        }

        /// <summary>Starts the program in the tray at logon, elevated without a prompt.</summary>
        public static void SetStartup(bool on)
        {
            Change(StartupTask, on, () => StartupXml(ExePath));
        }

        /// <summary>Runs the enabled cleaners once a week.</summary>
        public static void SetWeeklyClean(bool on)
        {
            Change(CleanTask, on, () => CleanXml(ExePath));
        }

        /// <summary>Re-creates the program's existing tasks whose command is not this executable.</summary>
        public static void RepairPaths()
        {
            var exe = ExePath;
            Repair(StartupTask, exe, () => StartupXml(exe));
            Repair(CleanTask, exe, () => CleanXml(exe));
        }

        /// <summary>
        /// Starts a program as the signed-in user, not elevated, through a one-off task that is
        /// removed again. False when the task could not be created or did not start.
        /// </summary>
        public static bool RunAsUser(string exe, string args)
        {
            var name = Folder + "Run-" + Guid.NewGuid().ToString("N");
            try
            {
                Register(name, TaskXml("", exe, args, highest: false, priority: 4, limit: "PT0S"));
                if (Shell.Run(Schtasks, "/Run /TN " + Quote(name)).Code != 0) return false;
                // /Run only queues the start; the task is kept until it has started.
                for (int i = 0; i < 20; i++)
                {
                    var result = LastResult(name);
                    if (result != null && result != HasNotRun) return true;
                    Thread.Sleep(250);
                }
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                try { Shell.Run(Schtasks, "/Delete /TN " + Quote(name) + " /F"); }
                catch { }
            }
        }

        static void Change(string name, bool on, Func<string> xml)
        {
            try
            {
                if (on) Register(name, xml());
                else if (Exists(name)) Shell.RunChecked(Schtasks, "/Delete /TN " + Quote(name) + " /F");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    Loc.Pick("Could not change the scheduled task: ", "تعذّر تغيير المهمة المجدولة: ") + ex.Message, ex);
            }
        }

        static void Repair(string name, string exe, Func<string> xml)
        {
            try
            {
                var (code, output) = Shell.Run(Schtasks, "/Query /TN " + Quote(name) + " /XML");
                if (code != 0) return;
                var command = "";
                var start = output.IndexOf('<');
                if (start < 0) return;
                foreach (var element in XDocument.Parse(output.Substring(start).Trim()).Descendants())
                    if (element.Name.LocalName == "Command") { command = element.Value.Trim().Trim('"'); break; }
                if (!string.Equals(command, exe, StringComparison.OrdinalIgnoreCase)) Register(name, xml());
            }
            catch { }
        }

        static bool Exists(string name)
        {
            return Shell.Run(Schtasks, "/Query /TN " + Quote(name)).Code == 0;
        }

        /// <summary>The "Last Result" column of the verbose CSV listing, or null.</summary>
        static string LastResult(string name)
        {
            var (code, output) = Shell.Run(Schtasks, "/Query /TN " + Quote(name) + " /FO CSV /NH /V");
            if (code != 0) return null;
            foreach (var line in output.Split('\n'))
            {
                // HostName, TaskName, Next Run Time, Status, Logon Mode, Last Run Time, Last Result, ...
                var fields = line.Trim().Split(new[] { "\",\"" }, StringSplitOptions.None);
                if (fields.Length > 6 && fields[1].Trim('"').Equals(name, StringComparison.OrdinalIgnoreCase))
                    return fields[6].Trim('"').Trim();
            }
            return null;
        }

        static void Register(string name, string xml)
        {
            var file = Path.GetTempFileName();
            try
            {
                // schtasks reads task XML as UTF-16.
                File.WriteAllText(file, xml, Encoding.Unicode);
                Shell.RunChecked(Schtasks, "/Create /TN " + Quote(name) + " /XML " + Quote(file) + " /F");
            }
            finally
            {
                try { File.Delete(file); }
                catch { }
            }
        }

        static string StartupXml(string exe)
        {
            var trigger = "<LogonTrigger><Enabled>true</Enabled><UserId>" + SecurityElement.Escape(User) + "</UserId></LogonTrigger>";
            return TaskXml(trigger, exe, "--tray", highest: true, priority: 4, limit: "PT0S");
        }

        static string CleanXml(string exe)
        {
            var start = DateTime.Today.AddHours(12).ToString("s", CultureInfo.InvariantCulture);
            var trigger = "<CalendarTrigger><StartBoundary>" + start + "</StartBoundary><Enabled>true</Enabled>"
                + "<ScheduleByWeek><DaysOfWeek><Sunday /></DaysOfWeek><WeeksInterval>1</WeeksInterval></ScheduleByWeek></CalendarTrigger>";
            return TaskXml(trigger, exe, "--clean", highest: true, priority: 7, limit: "PT2H");
        }

        static string User => WindowsIdentity.GetCurrent().Name;

        static string TaskXml(string triggers, string exe, string args, bool highest, int priority, string limit)
        {
            var arguments = string.IsNullOrEmpty(args) ? "" : "<Arguments>" + SecurityElement.Escape(args) + "</Arguments>";
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n"
                + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">"
                + "<RegistrationInfo><Author>GalteLix</Author></RegistrationInfo>"
                + "<Triggers>" + triggers + "</Triggers>"
                + "<Principals><Principal id=\"Author\">"
                + "<UserId>" + SecurityElement.Escape(User) + "</UserId>"
                + "<LogonType>InteractiveToken</LogonType>"
                + "<RunLevel>" + (highest ? "HighestAvailable" : "LeastPrivilege") + "</RunLevel>"
                + "</Principal></Principals>"
                + "<Settings>"
                + "<MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>"
                + "<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>"
                + "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>"
                + "<StartWhenAvailable>true</StartWhenAvailable>"
                + "<AllowStartOnDemand>true</AllowStartOnDemand>"
                + "<Enabled>true</Enabled>"
                + "<ExecutionTimeLimit>" + limit + "</ExecutionTimeLimit>"
                + "<Priority>" + priority.ToString(CultureInfo.InvariantCulture) + "</Priority>"
                + "</Settings>"
                + "<Actions Context=\"Author\"><Exec>"
                + "<Command>" + SecurityElement.Escape(exe) + "</Command>"
                + arguments
                + "<WorkingDirectory>" + SecurityElement.Escape(Path.GetDirectoryName(exe) ?? "") + "</WorkingDirectory>"
                + "</Exec></Actions>"
                + "</Task>";
        }

        static string Quote(string value)
        {
            return "\"" + value + "\"";
        }
    }
}
