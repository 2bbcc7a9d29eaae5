/*
 * Runs a game-boost session that temporarily changes the machine and later puts it back. Start
 * resets the saved record and runs each enabled action: trimming other processes' memory,
 * requesting a 0.5 ms timer, stopping chosen services, closing helper processes and lowering
 * background apps' priority. It then starts GameWatcher and raises games already running to High.
 * Each undoable change goes through Record, which saves the growing list before the change. Stop,
 * or RecoverIfNeeded when a session was left unfinished, replays that list newest first through
 * Undo. Gate serializes Start, Stop, recovery and BoostGame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GalteLix.Core
{
    public sealed class BoostAction : Observable, ILocalized
    {
        readonly string _en, _ar, _den, _dar;
        public string Id { get; }
        public BoostAction(string id, string en, string ar, string den, string dar, bool defaultOn)
        {
            Id = id; _en = en; _ar = ar; _den = den; _dar = dar;
            // The check state is loaded from settings under "Boost." plus the id, and defaultOn
            // applies when nothing is stored.
            _checked = GameBooster.ReadChoice(id, defaultOn);
            Loc.I.Subscribe(this);
        }
        public void OnLanguageChanged() { Raise(nameof(Title)); Raise(nameof(Description)); }
        public string Title => Loc.Pick(_en, _ar);
        public string Description => Loc.Pick(_den, _dar);

        bool _checked;
        public bool IsChecked
        {
            get => _checked;
            set
            {
                // Saves only when Set reports a change, so assigning the same value writes
                // nothing.
                if (Set(ref _checked, value)) GameBooster.SaveChoice(Id, value);
            }
        }
    }

    public sealed class BoostServiceOption : Observable, ILocalized
    {
        readonly string _en, _ar, _den, _dar, _choiceId;
        public string Name { get; }
        public BoostServiceOption(string name, string choiceId, string en, string ar, string den, string dar)
        {
            Name = name; _choiceId = choiceId; _en = en; _ar = ar; _den = den; _dar = dar;
            // Every service option defaults to selected. Its choice id, not the service name, is
            // the settings key.
            _selected = GameBooster.ReadChoice(choiceId, true);
            Loc.I.Subscribe(this);
        }
        public string Title => Loc.Pick(_en, _ar);
        public string Description => Loc.Pick(_den, _dar);

        bool _selected;
        public bool IsSelected
        {
            get => _selected;
            set
            {
                if (Set(ref _selected, value)) GameBooster.SaveChoice(_choiceId, value);
            }
        }

        public void OnLanguageChanged() { Raise(nameof(Title)); Raise(nameof(Description)); }
    }

    /// <summary>
    /// The game-boost session. Everything Start changes is written to BackupStore under StateKey
    /// before it is changed, so Stop, or RecoverIfNeeded after a crash, can put it back.
    /// </summary>
    public static class GameBooster
    {
        const string StateKey = "state|boost";
        /// <summary>
        /// Standard process access rights: set quota with query limited for EmptyWorkingSet, and
        /// set information with query limited for priority changes.
        /// </summary>
        const uint ProcessSetQuota = 0x0100;
        const uint ProcessSetInformation = 0x0200;
        const uint ProcessQueryLimited = 0x1000;
        /// <summary>0.5 ms in the 100 ns units NtSetTimerResolution works in.</summary>
        const uint TimerTarget = 5000;

        // Cloud sync, updater and chat helpers that keep working, only slower, below normal
        // priority.
        static readonly string[] QuietNames =
        {
            "OneDrive", "Dropbox", "GoogleDriveFS", "iCloudDrive", "Teams", "ms-teams", "Slack", "Skype",
            "GoogleUpdate", "MicrosoftEdgeUpdate", "AdobeARM",
        };
        // Background helpers that Windows starts again when they are next needed.
        static readonly string[] CloseNames =
        {
            "Widgets", "WidgetService", "PhoneExperienceHost", "YourPhone", "HxTsr", "SkypeBackgroundHost", "Cortana",
        };

        /// <summary>
        /// Taken by Start, Stop, RecoverIfNeeded and BoostGame. C# locks are reentrant, so
        /// BoostGame called from inside Start proceeds.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>What this session changed, one entry a line: "svc|Name" or
        /// "prio|pid|creation time|old class|new class".</summary>
        static readonly List<string> State = new List<string>();
        /// <summary>
        /// Volatile so IsActive can be read without the lock. It is set only at the end of Start
        /// and cleared at the end of Stop.
        /// </summary>
        static volatile bool _active;
        // True from the start of Start until Stop, so BoostGame records only inside a session.
        static bool _running;
        /// <summary>
        /// Whether this process holds a timer request, so Stop releases only a request it made.
        /// </summary>
        static bool _timerSet;

        public static event EventHandler StateChanged;

        public static bool IsActive => _active;
        public static DateTime StartedAt { get; private set; }
        public static long FreedBytes { get; private set; }
        public static double TimerMs { get; private set; }
        public static int PausedServices { get; private set; }
        public static int ClosedApps { get; private set; }
        public static int QuietedApps { get; private set; }

        /// <summary>
        /// These ids are the ones Run looks up, and an id missing here makes Run's First call
        /// throw.
        /// </summary>
        public static IReadOnlyList<BoostAction> Actions { get; } = new List<BoostAction>
        {
            new BoostAction("memory", "Free memory", "تحرير الذاكرة",
                "Trims the memory other programs hold without using it, so the game has more free RAM.",
                "يقلّص الذاكرة التي تحجزها البرامج الأخرى دون استخدامها، فيجد الجهاز ذاكرة حرة أكثر للعبة.", true),
            new BoostAction("timer", "Finer system timer", "مؤقت نظام أدق",
                "Sets the Windows timer to 0.5 ms while the session runs, for steadier frame pacing.",
                "يضبط مؤقت ويندوز على 0.5 ملّي ثانية طوال الجلسة لتوقيت إطارات أكثر ثباتاً.", true),
            new BoostAction("services", "Pause background services", "إيقاف الخدمات الخلفية مؤقتاً",
                "Stops the chosen services that are running; they start again when the session stops.",
                "يوقف الخدمات المختارة العاملة، وتعود للعمل عند إيقاف الجلسة.", true),
            new BoostAction("close", "Close background helpers", "إغلاق المساعدات الخلفية",
                "Closes helpers such as Widgets and Phone Link; Windows starts them again when they are needed.",
                "يغلق مساعدات مثل الأدوات المصغّرة ورابط الهاتف، ويعيد ويندوز تشغيلها عند الحاجة إليها.", false),
            new BoostAction("quiet", "Quiet background apps", "تهدئة التطبيقات الخلفية",
                "Lowers the priority of cloud sync, updater and chat apps; it is put back when the session stops.",
                "يخفض أولوية تطبيقات المزامنة السحابية والتحديث والدردشة، وتعود أولويتها عند إيقاف الجلسة.", true),
        };

        /// <summary>
        /// Name is the service name. This list also limits which services Undo will ever start.
        /// </summary>
        public static IReadOnlyList<BoostServiceOption> ServiceOptions { get; } = new List<BoostServiceOption>
        {
            new BoostServiceOption("WSearch", "svc.search", "Windows Search indexing", "فهرسة بحث ويندوز",
                "Search still works; files changed meanwhile are indexed afterwards.",
                "يبقى البحث متاحاً، وتُفهرس الملفات التي تغيّرت بعد انتهاء الجلسة."),
            new BoostServiceOption("SysMain", "svc.sysmain", "SysMain (Superfetch)", "SysMain (Superfetch)",
                "Stops preloading apps into memory and the disk work that comes with it.",
                "يوقف التحميل المسبق للتطبيقات في الذاكرة وما يرافقه من نشاط على القرص."),
            new BoostServiceOption("Spooler", "svc.spooler", "Print spooler", "خدمة التخزين المؤقت للطباعة",
                "Printing is unavailable until the session stops.",
                "لا تتاح الطباعة حتى تتوقف الجلسة."),
            new BoostServiceOption("wuauserv", "svc.update", "Windows Update", "تحديث ويندوز",
                "Pauses update downloads and installs during the session.",
                "يوقف تنزيل التحديثات وتثبيتها أثناء الجلسة."),
            new BoostServiceOption("BITS", "svc.bits", "Background transfers (BITS)", "النقل في الخلفية (BITS)",
                "Pauses the background downloads used by updates and apps.",
                "يوقف التنزيلات الخلفية التي تستخدمها التحديثات والتطبيقات."),
            new BoostServiceOption("DiagTrack", "svc.telemetry", "Telemetry (DiagTrack)", "بيانات القياس (DiagTrack)",
                "Stops sending diagnostic data while you play.",
                "يوقف إرسال بيانات التشخيص أثناء اللعب."),
        };

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder path, ref uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetPriorityClass(SafeProcessHandle process);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetPriorityClass(SafeProcessHandle process, uint priority);

        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EmptyWorkingSet(SafeProcessHandle process);

        [DllImport("ntdll.dll")]
        private static extern int NtSetTimerResolution(uint desired, [MarshalAs(UnmanagedType.U1)] bool set, out uint current);

        /// <summary>
        /// Keys are "Boost." plus the id, for example "Boost.timer" or "Boost.svc.search".
        /// </summary>
        public static bool ReadChoice(string id, bool def) => Settings.Read("Boost." + id, def);

        public static void SaveChoice(string id, bool value) => Settings.Write("Boost." + id, value);

        public static void Start()
        {
            lock (Gate)
            {
                if (_active) return;
                // The session is marked before anything changes; when the backup cannot be
                // written this throws and nothing has been touched.
                State.Clear();
                BackupStore.Set(StateKey, "");
                // Counters are reset before the actions run, since each action adds to them.
                FreedBytes = 0; TimerMs = 0; PausedServices = ClosedApps = QuietedApps = 0;
                StartedAt = DateTime.Now;
                // _running is set now rather than with _active, so the BoostGame calls below, made
                // while Start still holds the lock, are not ignored.
                _running = true;

                List<string> games = GameLibrary.ExePaths();
                // Game processes are matched by exe name without extension, the same form as
                // Process.ProcessName, so FreeMemory leaves them alone.
                HashSet<string> gameNames = new HashSet<string>(games.Select(Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase);
                // Run skips an unchecked action and swallows its exceptions, so one failing action
                // does not stop the rest.
                Run("memory", () => FreeMemory(gameNames));
                Run("timer", SetTimer);
                Run("services", PauseServices);
                Run("close", CloseHelpers);
                Run("quiet", QuietApps);

                GameWatcher.Start(games);
                foreach (int pid in GameWatcher.RunningGames()) BoostGame(pid);
                // _active is set last; until here IsActive stays false.
                _active = true;
            }
            History.Add("boost", true, "Game boost started", "بدأت جلسة تعزيز الألعاب", Summary());
            StateChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void Stop()
        {
            List<string> failed;
            lock (Gate)
            {
                if (!_active) return;
                // Cleared first, so a BoostGame waiting on the lock records and changes nothing
                // after the undo.
                _running = false;
                GameWatcher.Stop();
                // Failures are collected as labels for the history entry instead of being thrown.
                failed = Undo(State);
                // The timer request is released by passing false; it was never written to State.
                if (_timerSet) { NtSetTimerResolution(TimerTarget, false, out _); _timerSet = false; }
                State.Clear();
                // A record left behind only makes the next start undo again what is already back.
                try { BackupStore.Remove(StateKey); } catch { }
                _active = false;
            }
            History.Add("boost", failed.Count == 0, "Game boost stopped", "توقفت جلسة تعزيز الألعاب",
                failed.Count == 0 ? Summary() : "Not restored: " + string.Join(", ", failed));
            StateChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Undoes a session that never stopped. The timer needs nothing: Windows drops a process's
        /// timer request when the process ends.
        /// </summary>
        public static void RecoverIfNeeded()
        {
            List<string> failed;
            lock (Gate)
            {
                // Runs only when no session is active in this process and a record exists. An
                // empty record splits into no entries, so nothing fails.
                if (_active || !BackupStore.TryGet(StateKey, out string saved)) return;
                failed = Undo((saved ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                try { BackupStore.Remove(StateKey); } catch { }
            }
            History.Add("boost", failed.Count == 0, "Unfinished game boost undone", "تم التراجع عن جلسة تعزيز لم تكتمل",
                failed.Count == 0 ? null : "Not restored: " + string.Join(", ", failed));
        }

        /// <summary>Raises a started game to High priority when its exe is a configured game.</summary>
        public static void BoostGame(int pid)
        {
            lock (Gate)
            {
                // Outside a session, nothing is recorded or changed.
                if (!_running) return;
                try
                {
                    // Query-limited access covers the image path and creation time, and set
                    // information is needed for SetPriorityClass.
                    using (SafeProcessHandle h = OpenProcess(ProcessQueryLimited | ProcessSetInformation, false, pid))
                    {
                        // The exe must be one GameWatcher is configured for. Only Idle through
                        // AboveNormal is raised, so a game already at High or Realtime is left as
                        // it is.
                        if (h.IsInvalid || !GameWatcher.IsConfiguredPath(ImagePath(h))) return;
                        ChangePriority(h, pid, (uint)ProcessPriorityClass.High, BelowHigh);
                    }
                }
                catch { }
            }
        }

        static void Run(string id, Action act)
        {
            // First throws for an id not in Actions, and that throw is outside the try.
            if (!Actions.First(a => a.Id == id).IsChecked) return;
            try { act(); }
            catch { }
        }

        static void Record(string entry)
        {
            // The entry is saved before the caller makes the change. If writing fails, the entry
            // is taken back out and the exception rethrown, so the change is skipped and the
            // in-memory list still matches the backup.
            State.Add(entry);
            try { BackupStore.Set(StateKey, string.Join("\n", State)); }
            catch { State.RemoveAt(State.Count - 1); throw; }
        }

        static void FreeMemory(HashSet<string> gameNames)
        {
            // The gain is the rise in available physical memory: 4.0 GB before and 5.5 GB after
            // gives 1.5 GB. A drop is clamped to 0. Nothing is recorded, since there is nothing to
            // put back.
            long before = AvailableBytes();
            int self;
            using (Process me = Process.GetCurrentProcess()) self = me.Id;
            foreach (Process p in Process.GetProcesses())
            {
                using (p)
                {
                    // Ids 0 and 4 are the System Idle Process and System. They are skipped along
                    // with this process and the games, and processes that cannot be opened are
                    // passed over.
                    try
                    {
                        // The games themselves keep their memory.
                        if (p.Id <= 4 || p.Id == self || gameNames.Contains(p.ProcessName)) continue;
                        using (SafeProcessHandle h = OpenProcess(ProcessQueryLimited | ProcessSetQuota, false, p.Id))
                            if (!h.IsInvalid) EmptyWorkingSet(h);
                    }
                    catch { }
                }
            }
            FreedBytes = Math.Max(0, AvailableBytes() - before);
        }

        static long AvailableBytes()
        {
            Native.MEMORYSTATUSEX m = new Native.MEMORYSTATUSEX();
            // Returns 0 when the query fails.
            return Native.GlobalMemoryStatusEx(m) ? (long)m.ullAvailPhys : 0;
        }

        static void SetTimer()
        {
            // A nonzero status means the request was refused, and nothing is marked set. The
            // returned value is the resolution now in effect, which TimerMs shows and which may
            // differ from the target.
            if (NtSetTimerResolution(TimerTarget, true, out uint current) != 0) return;
            _timerSet = true;
            TimerMs = current / 10000.0;
        }

        static void PauseServices()
        {
            // Each selected service is skipped when it is not running, cannot stop, or has running
            // dependents.
            foreach (BoostServiceOption o in ServiceOptions.Where(o => o.IsSelected))
            {
                try
                {
                    using (ServiceController sc = new ServiceController(o.Name))
                    {
                        if (sc.Status != ServiceControllerStatus.Running || !sc.CanStop || HasRunningDependents(sc)) continue;
                        // Recorded before Stop. If the 10-second wait times out, the exception
                        // skips the counter, but the record stays, so Undo still starts the
                        // service.
                        Record("svc|" + o.Name);
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        PausedServices++;
                    }
                }
                catch { }
            }
        }

        /// <summary>Stop would take running dependents down too and nothing would start them
        /// again, so such a service is left running.</summary>
        static bool HasRunningDependents(ServiceController sc)
        {
            bool running = false;
            // Any state other than Stopped counts, including the pending states.
            foreach (ServiceController d in sc.DependentServices)
                using (d) running |= d.Status != ServiceControllerStatus.Stopped;
            return running;
        }

        static void CloseHelpers()
        {
            // Only processes in this process's own session are touched, so other signed-in users
            // keep theirs. Closing is not recorded, since nothing is restored for it.
            int session = CurrentSession();
            foreach (string name in CloseNames)
                foreach (Process p in Process.GetProcessesByName(name))
                    using (p)
                    {
                        try
                        {
                            if (p.SessionId != session) continue;
                            p.Kill();
                            ClosedApps++;
                        }
                        catch { }
                    }
        }

        static void QuietApps()
        {
            int session = CurrentSession();
            foreach (string name in QuietNames)
                foreach (Process p in Process.GetProcessesByName(name))
                    using (p)
                    {
                        try
                        {
                            if (p.SessionId != session) continue;
                            // Only Normal and AboveNormal are lowered to BelowNormal; apps already
                            // lower or set higher keep their class.
                            using (SafeProcessHandle h = OpenProcess(ProcessQueryLimited | ProcessSetInformation, false, p.Id))
                                if (!h.IsInvalid && ChangePriority(h, p.Id, (uint)ProcessPriorityClass.BelowNormal, IsNormalOrAbove)) QuietedApps++;
                        }
                        catch { }
                    }
        }

        static int CurrentSession()
        {
            using (Process me = Process.GetCurrentProcess()) return me.SessionId;
        }

        /// <summary>
        /// The four classes below High. These decide what BoostGame raises and which recorded old
        /// classes RestorePriority accepts.
        /// </summary>
        static bool BelowHigh(uint p) =>
            p == (uint)ProcessPriorityClass.Idle || p == (uint)ProcessPriorityClass.BelowNormal || IsNormalOrAbove(p);

        static bool IsNormalOrAbove(uint p) =>
            p == (uint)ProcessPriorityClass.Normal || p == (uint)ProcessPriorityClass.AboveNormal;

        /// <summary>Sets the priority class when the current one passes <paramref name="from"/>,
        /// after recording the old class and the process's creation time.</summary>
        static bool ChangePriority(SafeProcessHandle h, int pid, uint to, Func<uint, bool> from)
        {
            // GetPriorityClass returns 0 on failure, which neither predicate accepts. The creation
            // time is stored with the pid so a restore can tell the same process from a later one
            // that reuses the id.
            uint old = GetPriorityClass(h);
            if (!from(old) || !GetProcessTimes(h, out long created, out _, out _, out _)) return false;
            Record($"prio|{pid}|{created}|{old}|{to}");
            // If setting fails after recording, RestorePriority later finds a class other than the
            // recorded new one and leaves the process alone.
            return SetPriorityClass(h, to);
        }

        static string ImagePath(SafeProcessHandle h)
        {
            // A 1024-character buffer: size goes in as the capacity and comes back as the length
            // written. A failed query returns null.
            StringBuilder path = new StringBuilder(1024);
            uint size = (uint)path.Capacity;
            return QueryFullProcessImageName(h, 0, path, ref size) ? path.ToString() : null;
        }

        /// <summary>Puts back what the entries describe, newest first; returns what could not be
        /// put back.</summary>
        static List<string> Undo(IEnumerable<string> entries)
        {
            List<string> failed = new List<string>();
            // Reverse buffers the entries first. Newest-first order means a process changed twice
            // ends with the class it had before the first change.
            foreach (string entry in entries.Reverse().ToList())
            {
                string[] f = entry.Split('|');
                bool ok;
                try
                {
                    // Only the services a session may pause are started, whatever the record says.
                    ok = f[0] == "svc" ? f.Length == 2 && ServiceOptions.Any(o => o.Name == f[1]) && StartService(f[1])
                        : f[0] == "prio" && RestorePriority(f);
                }
                catch { ok = false; }
                // The label is "process" plus the pid for priority entries, the service name for
                // service entries, or the raw entry when it has no second field.
                if (!ok) failed.Add(f[0] == "prio" && f.Length > 1 ? "process " + f[1] : f.Length > 1 ? f[1] : entry);
            }
            return failed;
        }

        static bool StartService(string name)
        {
            using (ServiceController sc = new ServiceController(name))
            {
                // Disabled meanwhile (by a tweak or the user): that choice stands.
                if (sc.StartType == ServiceStartMode.Disabled) return true;
                // A service still stopping is waited for before Start. A Running wait that times
                // out throws, and Undo counts the entry as failed.
                if (sc.Status == ServiceControllerStatus.StopPending) sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                return true;
            }
        }

        static bool RestorePriority(string[] f)
        {
            // Malformed entries fail. An old class outside Idle to AboveNormal also fails, so a
            // record can never raise a process to High or Realtime.
            if (f.Length != 5 || !int.TryParse(f[1], out int pid) || !long.TryParse(f[2], out long created)
                || !uint.TryParse(f[3], out uint old) || !uint.TryParse(f[4], out uint set) || !BelowHigh(old)) return false;
            using (SafeProcessHandle h = OpenProcess(ProcessQueryLimited | ProcessSetInformation, false, pid))
            {
                // Gone, or the id now belongs to another process: nothing of ours is left to put back.
                if (h.IsInvalid || !GetProcessTimes(h, out long now, out _, out _, out _) || now != created) return true;
                // Changed by someone else since: their choice stands.
                if (GetPriorityClass(h) != set) return true;
                // Opened with the same rights used for the change. After the two checks above,
                // only a process still at the class this session set gets its old class back.
                return SetPriorityClass(h, old);
            }
        }

        /// <summary>
        /// Example: "1.5 GB freed · timer 0.5 ms · 2 service(s) paused · 0 app(s) closed · 3 app(s)
        /// quieted". A zero TimerMs reads "unchanged".
        /// </summary>
        static string Summary() =>
            $"{Cleaner.Format(FreedBytes)} freed · timer {(TimerMs > 0 ? TimerMs.ToString("0.##") + " ms" : "unchanged")} · "
            + $"{PausedServices} service(s) paused · {ClosedApps} app(s) closed · {QuietedApps} app(s) quieted";
    }
}
