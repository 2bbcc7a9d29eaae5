/*
 * Samples CPU load, memory use, and process and running-service counts on a DispatcherTimer, and
 * exposes them as bindable properties plus sparkline point collections. Start takes a first sample
 * and starts the timer. Each tick then calls Sample, which skips the tick while the previous
 * SampleCore is still awaiting. SampleCore updates CPU and RAM from Native calls, shifts them into
 * 60-slot histories and rebuilds frozen point collections. Less often, it counts processes and
 * services on a worker thread and re-raises the uptime text. SetBackground only changes the timer
 * interval, and Stop pauses sampling without clearing history.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace GalteLix.Core
{
    // Singleton so history + counts survive dashboard re-renders.
    public sealed class SystemMonitor : Observable
    {
        public static SystemMonitor I { get; } = new SystemMonitor();

        // Sampling interval while visible, and a slower one while in the background.
        static readonly TimeSpan Active = TimeSpan.FromSeconds(2);
        static readonly TimeSpan Background = TimeSpan.FromSeconds(5);

        const int HistoryLength = 60;

        readonly DispatcherTimer _timer;
        /// <summary>
        /// Idle and total times from the previous sample. A total of 0 means there is no baseline
        /// yet, so the next sample only records one and leaves Cpu unchanged.
        /// </summary>
        ulong _lastIdle, _lastTotal;
        /// <summary>
        /// Counts completed SampleCore calls and is not reset by Start; it only decides when the
        /// history is primed.
        /// </summary>
        int _tick;
        double _cpu, _ram;

        private SystemMonitor()
        {
            // Background priority lets ticks yield to input and rendering. Ticks run on the UI
            // thread, and so do the continuations after await.
            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = Active };
            _timer.Tick += (_, __) => Sample();
            // Only the texts built through Loc are re-raised when the language changes; Cpu, Ram
            // and Processes are plain numbers.
            Loc.I.LanguageChanged += (_, __) => { Raise("UptimeText"); Raise("MemoryText"); Raise("ServicesText"); };
        }

        public void Start()
        {
            if (_timer.IsEnabled) return;
            // Clearing the baseline keeps CPU from being measured against times taken before a
            // Stop. The immediate Sample fills the properties without waiting one interval.
            _lastIdle = _lastTotal = 0;
            Sample();
            _timer.Start();
        }

        public void Stop() => _timer.Stop();

        public void SetBackground(bool background)
        {
            var want = background ? Background : Active;
            if (_timer.Interval != want) _timer.Interval = want;
        }

        public double Cpu { get => _cpu; private set => Set(ref _cpu, value); }
        public double Ram { get => _ram; private set => Set(ref _ram, value); }

        double _usedGb;
        /// <summary>
        /// Used GB from the last sample and total RAM in whole GB (bytes / 1024³), for example 6.4
        /// of 16.
        /// </summary>
        public string MemoryText => Loc.Format("Dash.MemUsed",
            _usedGb.ToString("0.0"), (OsInfo.TotalRamBytes / (1024.0 * 1024 * 1024)).ToString("0"));

        int _processes;
        public int Processes { get => _processes; private set => Set(ref _processes, value); }
        int _services;
        public string ServicesText => Loc.Format("Dash.Services", _services);

        public string UptimeText
        {
            get
            {
                // Milliseconds since boot. For example, 90,061,000 ms is 1 day 1 h 1 min and shows
                // as days and hours; anything under a day shows hours and minutes.
                var up = TimeSpan.FromMilliseconds(Native.GetTickCount64());
                bool ar = Loc.I.IsArabic;
                return up.TotalDays >= 1
                    ? (ar ? $"{(int)up.TotalDays} ي  {up.Hours} س" : $"{(int)up.TotalDays}d {up.Hours}h")
                    : (ar ? $"{up.Hours} س  {up.Minutes} د" : $"{up.Hours}h {up.Minutes}m");
            }
        }

        /// <summary>
        /// Sized by HistoryLength, which priming also uses; the point math uses the array length.
        /// </summary>
        readonly double[] _cpuHistory = new double[HistoryLength];
        readonly double[] _ramHistory = new double[HistoryLength];

        PointCollection _cpuPoints = new PointCollection();
        PointCollection _cpuAreaPoints = new PointCollection();
        PointCollection _ramPoints = new PointCollection();

        public PointCollection CpuPoints { get => _cpuPoints; private set => Set(ref _cpuPoints, value); }
        public PointCollection CpuAreaPoints { get => _cpuAreaPoints; private set => Set(ref _cpuAreaPoints, value); }
        public PointCollection RamPoints { get => _ramPoints; private set => Set(ref _ramPoints, value); }

        bool _sampling;

        async void Sample()
        {
            // A tick can arrive while SampleCore is awaiting Task.Run. The flag drops that tick
            // instead of running two samples at once, and finally clears it even if SampleCore
            // throws.
            if (_sampling) return; // previous sample is still running
            _sampling = true;
            try { await SampleCore(); }
            finally { _sampling = false; }
        }

        async Task SampleCore()
        {
            // CPU
            if (Native.GetSystemTimes(out var idle, out var kernel, out var user))
            {
                // Example: if total grew by 1000 and idle by 750 since the last sample, 250 were
                // busy and Cpu becomes 25. The total > _lastTotal check also keeps totalDelta
                // above zero.
                ulong total = kernel.Value + user.Value; // kernel includes idle
                if (_lastTotal != 0 && total > _lastTotal)
                {
                    ulong idleDelta = idle.Value - _lastIdle;
                    ulong totalDelta = total - _lastTotal;
                    Cpu = Math.Round(Math.Max(0, Math.Min(100, 100.0 * (totalDelta - idleDelta) / totalDelta)));
                }
                _lastIdle = idle.Value;
                _lastTotal = total;
            }

            // RAM
            var mem = new Native.MEMORYSTATUSEX();
            if (Native.GlobalMemoryStatusEx(mem))
            {
                Ram = mem.dwMemoryLoad;
                // Bytes to GiB (1073741824 = 1024³), rounded to one decimal. MemoryText is raised
                // only when this rounded value changes.
                double used = Math.Round((mem.ullTotalPhys - mem.ullAvailPhys) / 1073741824.0, 1);
                if (used != _usedGb)
                {
                    _usedGb = used;
                    Raise("MemoryText");
                }
            }

            // Prime the history with one value so the lines are visible from the first sample
            if (_tick == 1)
                for (int i = 0; i < HistoryLength; i++) { _cpuHistory[i] = Cpu; _ramHistory[i] = Ram; }
            // Priming happens at _tick 1, the second sample after construction and the first one
            // with a CPU delta. From then on, each sample shifts one new value into each history.
            Push(_cpuHistory, Cpu);
            Push(_ramHistory, Ram);
            CpuPoints = ToPoints(_cpuHistory);
            CpuAreaPoints = ToAreaPoints(_cpuHistory);
            RamPoints = ToPoints(_ramHistory);

            // Process and service counts are refreshed every 10 s, off the UI thread.
            if (DateTime.UtcNow - _lastCount >= TimeSpan.FromSeconds(10))
            {
                _lastCount = DateTime.UtcNow;
                // Each Process and ServiceController is disposed after counting. A failing query
                // leaves its count at 0 instead of failing the sample.
                var (procs, svcs) = await Task.Run(() =>
                {
                    int p = 0, s = 0;
                    try
                    {
                        var all = Process.GetProcesses();
                        p = all.Length;
                        foreach (var x in all) x.Dispose();
                    }
                    catch { }
                    try
                    {
                        var all = ServiceController.GetServices();
                        s = all.Count(x => x.Status == ServiceControllerStatus.Running);
                        foreach (var x in all) x.Dispose();
                    }
                    catch { }
                    return (p, s);
                });
                Processes = procs;
                // _services has no raising setter, so ServicesText is raised by hand after every
                // count.
                _services = svcs;
                Raise("ServicesText");
            }
            // The first sample always passes this check, and later ones pass at most once per
            // minute.
            if (DateTime.UtcNow - _lastUptime >= TimeSpan.FromSeconds(60))
            {
                _lastUptime = DateTime.UtcNow;
                Raise("UptimeText"); // changes once a minute at most
            }
            _tick++;
        }

        /// <summary>
        /// Both start at MinValue, so counts and uptime refresh on the first sample.
        /// </summary>
        DateTime _lastCount = DateTime.MinValue;
        DateTime _lastUptime = DateTime.MinValue;

        static void Push(double[] arr, double v)
        {
            // Moves every value one slot left and drops the oldest; for example [a,b,c] with v
            // becomes [b,c,v].
            Array.Copy(arr, 1, arr, 0, arr.Length - 1);
            arr[arr.Length - 1] = v;
        }

        static PointCollection ToPoints(double[] arr)
        {
            var pc = new PointCollection(arr.Length + 2);
            // x runs from 0 to 100 across the array (i·100/59 for 60 slots), and y maps 0–100 %
            // onto 30 down to 0. For example, 50 % in the last slot is the point (100, 15).
            for (int i = 0; i < arr.Length; i++)
                pc.Add(new Point(i * 100.0 / (arr.Length - 1), 30 - arr[i] * 0.3));
            pc.Freeze(); // replaced every sample; frozen avoids change tracking
            return pc;
        }

        static PointCollection ToAreaPoints(double[] arr)
        {
            // The extra points at (0,30) and (100,30) sit on the baseline, closing the curve into
            // a filled area under the CPU line.
            var pc = new PointCollection(arr.Length + 2) { new Point(0, 30) };
            for (int i = 0; i < arr.Length; i++)
                pc.Add(new Point(i * 100.0 / (arr.Length - 1), 30 - arr[i] * 0.3));
            pc.Add(new Point(100, 30));
            pc.Freeze();
            return pc;
        }
    }
}
