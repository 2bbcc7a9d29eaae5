/*
 * Takes a snapshot of the system: process, svchost, running-service and enabled startup-app
 * counts, RAM in use, timer resolution, last boot time and CPU load over about five seconds. Two
 * snapshots are kept in one JSON file in the data folder, a baseline and the latest.
 * MeasureAndStore measures, loads the file, and writes back the stored baseline (or the new
 * snapshot when none is stored) with the new snapshot as latest. ResetBaseline copies latest over
 * baseline. Compare turns a baseline and a current snapshot into display rows through Mk, which
 * formats both values and the signed change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Linq;

namespace GalteLix.Core
{
    // Before/after comparison. One snapshot is taken on first run (the baseline);
    // later runs measure again and diff against the baseline.
    public static class Benchmark
    {
        /// <summary>
        /// Settings.DataDir is read on each access, so a changed data folder takes effect at the
        /// next load or save.
        /// </summary>
        static string FilePath => Path.Combine(Settings.DataDir, "measurements.json");

        /// <summary>
        /// A new serializer is built on each access. The "o" round-trip format writes Time as ISO
        /// 8601 text, keeping its kind and fraction of a second when read back.
        /// </summary>
        static DataContractJsonSerializer Serializer
        {
            get
            {
                var s = new DataContractJsonSerializerSettings
                {
                    DateTimeFormat = new DateTimeFormat("o"),
                };
                return new DataContractJsonSerializer(typeof(SnapshotFile), s);
            }
        }

        /// <summary>With <paramref name="throwOnReadError"/>, a file that exists but cannot be opened
        /// or read (locked, no access) throws instead of reading as "nothing stored".</summary>
        public static (Snapshot before, Snapshot now) Load(bool throwOnReadError = false)
        {
            // Without the flag, every failure, including a missing file, reads as nothing stored.
            // With it, only IOException and UnauthorizedAccessException escape. Content that fails
            // to deserialize still yields (null, null), and a file holding null gives both nulls
            // through the ?. operators.
            try
            {
                if (!File.Exists(FilePath)) return (null, null);
                using (var f = File.OpenRead(FilePath))
                {
                    var data = (SnapshotFile)Serializer.ReadObject(f);
                    return (data?.Baseline, data?.Latest);
                }
            }
            catch (Exception ex) when (!throwOnReadError || ex is not (IOException or UnauthorizedAccessException)) { return (null, null); }
        }

        /// <summary>
        /// File.Create truncates an existing file, so both snapshots are always replaced together.
        /// </summary>
        static void Save(Snapshot baseline, Snapshot latest)
        {
            using (var f = File.Create(FilePath))
                Serializer.WriteObject(f, new SnapshotFile { Baseline = baseline, Latest = latest });
        }

        // Measure once; the first result becomes the "before" numbers.
        public static Snapshot MeasureAndStore()
        {
            var now = Measure();
            // A stored file that is locked or cannot be read throws here rather than reading as a
            // first run, so its baseline is not overwritten.
            var current = Load(true);
            // When nothing is stored, or the content could not be read, the new snapshot is both
            // baseline and latest, so a following Compare shows no change.
            var baseline = current.before ?? now;
            Save(baseline, now);
            return now;
        }

        public static void ResetBaseline()
        {
            // Latest also becomes the baseline, so the next comparison starts from it. With no
            // stored snapshot, nothing is written.
            var current = Load();
            if (current.now != null) Save(current.now, current.now);
        }

        public static Snapshot Measure()
        {
            var snap = new Snapshot { Time = DateTime.Now };

            // measure idle CPU over a short window
            Native.GetSystemTimes(out var idle0, out var kernel0, out var user0);

            // The stopwatch times the counting below, so the CPU window opened by the first
            // GetSystemTimes call lasts about five seconds in total rather than five seconds plus
            // the queries.
            var sw = Stopwatch.StartNew();

            try
            {
                var procs = Process.GetProcesses();
                snap.Processes = procs.Length;
                // A failure while counting names leaves Svchost at zero; Processes is already set
                // by then.
                snap.Svchost = procs.Count(p => p.ProcessName.Equals("svchost", StringComparison.OrdinalIgnoreCase));
                foreach (var p in procs) p.Dispose();
            }
            catch { }

            try
            {
                var services = ServiceController.GetServices();
                // Only services in the Running state count.
                snap.Services = services.Count(x => x.Status == ServiceControllerStatus.Running);
                foreach (var s in services) s.Dispose();
            }
            catch { }

            var mem = new Native.MEMORYSTATUSEX();
            // Used RAM is total minus available physical memory divided by 2^30 bytes: 16 GiB
            // total with 6 GiB available gives 10.0.
            if (Native.GlobalMemoryStatusEx(mem))
                snap.RamUsedGb = (mem.ullTotalPhys - mem.ullAvailPhys) / 1073741824.0;

            // The current resolution comes back in 100 ns units, so 156250 becomes 15.625 ms. A
            // nonzero status leaves TimerMs at zero.
            if (Native.NtQueryTimerResolution(out _, out _, out var cur) == 0)
                snap.TimerMs = cur / 10000.0;

            snap.BootSeconds = LastBootSeconds();

            // Only enabled entries count; a failure in StartupManager leaves StartupApps at zero.
            try { snap.StartupApps = StartupManager.Load(false).Count(e => e.IsEnabled); }
            catch { }

            // Sleeps for whatever is left of five seconds; if the queries took longer, the second
            // sample is taken at once.
            var remaining = 5000 - (int)sw.ElapsedMilliseconds;
            if (remaining > 0) Thread.Sleep(remaining);
            Native.GetSystemTimes(out var idle1, out var kernel1, out var user1);
            ulong idleD = idle1.Value - idle0.Value;
            // Kernel time from GetSystemTimes includes idle time, so kernel plus user is all
            // elapsed CPU time and total minus idle is the busy part: 1000 units with 900 idle
            // gives 10%. A zero interval gives 0, and the result is clamped to 0–100.
            ulong totalD = (kernel1.Value + user1.Value) - (kernel0.Value + user0.Value);
            snap.IdleCpu = totalD == 0 ? 0 : Math.Max(0, Math.Min(100, 100.0 * (totalD - idleD) / totalD));

            return snap;
        }

        static double LastBootSeconds()
        {
            try
            {
                // Reading in reverse returns the newest event 100 of the Diagnostics-Performance
                // operational log first. Its BootTime field is divided by 1000, so 23500 gives
                // 23.5 s. No event, no field, unparsable text or any failure opening the log gives
                // 0, which Mk shows as unknown for the boot row.
                var query = new EventLogQuery(
                    "Microsoft-Windows-Diagnostics-Performance/Operational",
                    PathType.LogName, "*[System[(EventID=100)]]")
                { ReverseDirection = true };
                using (var reader = new EventLogReader(query))
                using (var ev = reader.ReadEvent())
                {
                    if (ev == null) return 0;
                    var doc = XDocument.Parse(ev.ToXml());
                    XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
                    var bootNode = doc.Descendants(ns + "Data")
                        .FirstOrDefault(d => (string)d.Attribute("Name") == "BootTime");
                    return bootNode != null && double.TryParse(bootNode.Value, out var ms) ? ms / 1000.0 : 0;
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// One display line of the comparison, with every value already formatted as text.
        /// </summary>
        public sealed class Row
        {
            public string Label { get; set; }
            public string Before { get; set; }
            public string Now { get; set; }
            public string Change { get; set; }
            public int Trend { get; set; }      // 1 better, -1 worse, 0 same
        }

        /// <summary>
        /// Both snapshots must be non-null, since every row reads from them. Boot time is the only
        /// row where zero means not measured.
        /// </summary>
        public static List<Row> Compare(Snapshot b, Snapshot n)
        {
            return new List<Row>
            {
                Mk("Me.Processes", b.Processes, n.Processes, "0", ""),
                Mk("Me.Svchost", b.Svchost, n.Svchost, "0", ""),
                Mk("Me.Services", b.Services, n.Services, "0", ""),
                Mk("Me.IdleCpu", b.IdleCpu, n.IdleCpu, "0.0", "%"),
                Mk("Me.Ram", b.RamUsedGb, n.RamUsedGb, "0.0", " GB"),
                Mk("Me.Startup", b.StartupApps, n.StartupApps, "0", ""),
                Mk("Me.Boot", b.BootSeconds, n.BootSeconds, "0.0", " s", true),
            };
        }

        internal static Row Mk(string key, double before, double now, string fmt, string unit, bool unknownIfZero = false)
        {
            // With unknownIfZero, a zero or negative value on either side means not measured: that
            // side shows a dash, and Change and Trend stay neutral. For example, before 120 and
            // now 110 with "0" gives Change "−10" and Trend 1, because every row treats a lower
            // value as better. Differences under 1e-9 count as no change, absorbing floating-point
            // noise.
            bool measured = !unknownIfZero || (before > 0 && now > 0);
            double d = now - before;
            return new Row
            {
                Label = Loc.Get(key),
                Before = unknownIfZero && before <= 0 ? "—" : before.ToString(fmt) + unit,
                Now = unknownIfZero && now <= 0 ? "—" : now.ToString(fmt) + unit,
                Change = !measured || Math.Abs(d) < 1e-9 ? "—" : (d > 0 ? "+" : "−") + Math.Abs(d).ToString(fmt) + unit,
                Trend = !measured ? 0 : (Math.Abs(d) < 1e-9 ? 0 : (d < 0 ? 1 : -1)),
            };
        }
    }
}
