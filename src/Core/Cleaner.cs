/*
 * Defines the cleanable categories and scans or empties them. Items builds one CleanItem per
 * category, each with a lazily resolved list of root folders, an optional file filter, services to
 * pause and a recycle-bin flag. Scan fills Size and Count, and Clean deletes and then scans again.
 * Every root passes through SafeRoots and IsSafeDirectory, which drop relative paths, drive roots,
 * non-directories and reparse points. FilesInRoot walks each root without following links, and
 * deletion goes through a SafeDirectoryRoot handle opened per root. Format turns byte counts into
 * short text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace GalteLix.Core
{
    public sealed class CleanItem : Observable, ILocalized
    {
        /// <summary>
        /// Passed to Loc.Pick for Title and Description; OnLanguageChanged raises those again when
        /// the language changes.
        /// </summary>
        readonly string _en, _ar, _den, _dar;

        public string Id { get; }
        internal Func<IEnumerable<string>> Roots { get; }
        internal Func<string, bool> Filter { get; }
        internal string[] StopServices { get; }
        internal bool IsRecycleBin { get; }

        bool _checked;
        /// <summary>
        /// -1 means not scanned yet; SizeText shows the not-scanned text until Scan sets a value of
        /// zero or more.
        /// </summary>
        long _size = -1;
        long _count;

        public CleanItem(string id, string en, string ar, string den, string dar,
                         Func<IEnumerable<string>> roots, bool on = true,
                         Func<string, bool> filter = null, string[] stop = null, bool recycle = false)
        {
            Id = id; _en = en; _ar = ar; _den = den; _dar = dar;
            // A null stop list becomes empty, so Clean can enumerate it without a check.
            Roots = roots; Filter = filter; StopServices = stop ?? new string[0];
            IsRecycleBin = recycle; _checked = on;
            // Registers for language changes so the text properties are raised again through
            // OnLanguageChanged.
            Loc.I.Subscribe(this);
        }

        public void OnLanguageChanged() { Raise(nameof(Title)); Raise(nameof(Description)); Raise(nameof(SizeText)); }
        public string Title => Loc.Pick(_en, _ar);
        public string Description => Loc.Pick(_den, _dar);

        public bool IsChecked { get => _checked; set => Set(ref _checked, value); }

        /// <summary>
        /// SizeText is derived from Size, so it is raised only when Set reports an actual change.
        /// </summary>
        public long Size { get => _size; set { if (Set(ref _size, value)) Raise(nameof(SizeText)); } }
        public long Count { get => _count; set => Set(ref _count, value); }

        public string SizeText => _size < 0 ? Loc.Get("Cl.NotScanned") : Cleaner.Format(_size);
    }

    public static class Cleaner
    {
        static string Local
        {
            get
            {
                var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // LocalApplicationData is used only when it sits strictly inside the user profile
                // (profile path plus a separator, case-insensitive). Otherwise, or when a path
                // call throws, the folder is built as profile\AppData\Local. A blank profile gives
                // an empty string, so every path built on it is relative and fails
                // IsSafeDirectory's rooted check.
                try
                {
                    var fullProfile = Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var fullLocal = Path.GetFullPath(local).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (fullLocal.StartsWith(fullProfile + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        return fullLocal;
                }
                catch { }
                return string.IsNullOrWhiteSpace(profile) ? string.Empty : Path.Combine(profile, @"AppData\Local");
            }
        }
        static string Win => Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        static string CommonData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// List order is display order. on sets the initial check state: shader, browser and
        /// recycle start unchecked. Roots are lambdas, so paths are resolved at each scan or clean
        /// rather than once here.
        /// </summary>
        public static List<CleanItem> Items()
        {
            var list = new List<CleanItem>();

            list.Add(new CleanItem("usertemp", "Temporary files", "الملفات المؤقتة",
                "Leftovers from installers and apps in your temp folder.",
                "بقايا برامج التثبيت والتطبيقات في مجلد الملفات المؤقتة.",
                () => new[] { Path.Combine(Local, "Temp") }));

            list.Add(new CleanItem("wintemp", "Windows temporary files", "ملفات ويندوز المؤقتة",
                "System-wide temp folder used by services and updates.",
                "مجلد مؤقت عام تستخدمه الخدمات والتحديثات.",
                () => new[] { Path.Combine(Win, "Temp") }));

            // wuauserv and bits are stopped while this folder is cleaned and started again
            // afterwards, if this clean was what stopped them.
            list.Add(new CleanItem("wu", "Windows Update downloads", "تنزيلات تحديثات ويندوز",
                "Update packages that were already installed.",
                "حزم التحديث التي تم تثبيتها مسبقاً.",
                () => new[] { Path.Combine(Win, @"SoftwareDistribution\Download") },
                stop: new[] { "wuauserv", "bits" }));

            list.Add(new CleanItem("do", "Delivery Optimization cache", "ذاكرة تحسين التسليم",
                "Update files kept to share with other PCs.",
                "ملفات تحديث محفوظة لمشاركتها مع أجهزة أخرى.",
                () => new[]
                {
                    Path.Combine(Win, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"),
                    Path.Combine(Win, @"SoftwareDistribution\DeliveryOptimization"),
                },
                stop: new[] { "DoSvc" }));

            list.Add(new CleanItem("shader", "Graphics shader caches", "ذاكرة مظلّلات الرسوميات",
                "DirectX, NVIDIA and AMD shader caches. Games rebuild them on next launch — clean after a driver update.",
                "ذاكرة المظلّلات لـ DirectX وNVIDIA وAMD. تعيد الألعاب بناءها عند التشغيل — نظّفها بعد تحديث التعريف.",
                () => new[]
                {
                    Path.Combine(Local, "D3DSCache"),
                    Path.Combine(Local, @"NVIDIA\DXCache"),
                    Path.Combine(Local, @"NVIDIA\GLCache"),
                    Path.Combine(Local, @"AMD\DxCache"),
                    Path.Combine(Local, @"AMD\DxcCache"),
                    Path.Combine(Local, @"AMD\VkCache"),
                }, on: false));

            // With a filter, only matching files directly in the root are taken. FilesInRoot does
            // not descend into subfolders, and Clean removes no folders.
            list.Add(new CleanItem("thumbs", "Thumbnail cache", "ذاكرة الصور المصغرة",
                "Explorer rebuilds thumbnails when needed.",
                "يعيد مستكشف الملفات بناء الصور المصغرة عند الحاجة.",
                () => new[] { Path.Combine(Local, @"Microsoft\Windows\Explorer") },
                filter: f => Path.GetFileName(f).StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase)));

            list.Add(new CleanItem("crash", "Error reports & crash dumps", "تقارير الأخطاء وملفات الانهيار",
                "Reports and memory dumps from crashed apps.",
                "تقارير ونسخ ذاكرة من البرامج التي انهارت.",
                () => new[]
                {
                    Path.Combine(CommonData, @"Microsoft\Windows\WER\ReportArchive"),
                    Path.Combine(CommonData, @"Microsoft\Windows\WER\ReportQueue"),
                    Path.Combine(Local, "CrashDumps"),
                    Path.Combine(Win, "Minidump"),
                    Path.Combine(Win, "LiveKernelReports"),
                }));

            list.Add(new CleanItem("browser", "Browser caches", "ذاكرة المتصفحات المؤقتة",
                "Cached web files from Edge and Chrome. Logins, history and cookies are kept. Close the browsers first.",
                "ملفات الويب المخزنة من Edge وChrome. تبقى تسجيلات الدخول والسجل والكوكيز. أغلق المتصفحات أولاً.",
                BrowserCaches,
                on: false));

            // No roots: Scan and Clean use the recycle-bin calls instead of the file walk.
            list.Add(new CleanItem("recycle", "Recycle Bin", "سلة المحذوفات",
                "Permanently removes everything in the Recycle Bin.",
                "يحذف كل ما في سلة المحذوفات نهائياً.",
                () => new string[0], recycle: true, on: false));

            return list;
        }

        /// <summary>
        /// An iterator, so the profile folders are listed only when a scan or clean enumerates it.
        /// Paths are yielded without an existence check; missing ones are dropped later by
        /// IsSafeDirectory.
        /// </summary>
        static IEnumerable<string> BrowserCaches()
        {
            var bases = new[]
            {
                @"Microsoft\Edge\User Data",
                @"Google\Chrome\User Data",
                @"BraveSoftware\Brave-Browser\User Data",
            };
            // the Default profile and each "Profile N" folder
            foreach (var rel in bases)
            {
                var baseDir = Path.Combine(Local, rel);
                if (!Directory.Exists(baseDir)) continue;
                string[] profiles;
                // A base folder that cannot be listed is skipped, not reported.
                try { profiles = Directory.GetDirectories(baseDir); }
                catch { continue; }
                foreach (var p in profiles)
                {
                    var name = Path.GetFileName(p);
                    // The ordinal match keeps "Default" and folders such as "Profile 1"; other
                    // folders under User Data are left out.
                    if (name != "Default" && !name.StartsWith("Profile ", StringComparison.Ordinal)) continue;
                    yield return Path.Combine(p, @"Cache\Cache_Data");
                    yield return Path.Combine(p, "Code Cache");
                    yield return Path.Combine(p, "GPUCache");
                }
            }
        }

        public static void Scan(CleanItem item)
        {
            // On a failed query, Size becomes 0 and Count keeps its previous value.
            if (item.IsRecycleBin)
            {
                if (Native.QueryRecycleBin(out var bytes, out var binCount))
                {
                    item.Size = bytes;
                    item.Count = binCount;
                }
                else item.Size = 0;
                return;
            }

            long size = 0, count = 0;
            foreach (var f in Files(item))
            {
                // A file that vanished or cannot be read counts in neither total.
                try { size += f.Length; count++; }
                catch { }
            }
            item.Size = size; item.Count = count;
        }

        public static long Clean(CleanItem item)
        {
            if (item.IsRecycleBin)
            {
                // The freed amount comes from the last scan, and an unscanned item (-1) counts as
                // 0, so emptying an unscanned bin reports 0. A scan of 500 MB followed by an empty
                // bin returns 500 MB. The result never goes below zero.
                var before = item.Size < 0 ? 0 : item.Size;
                Native.SHEmptyRecycleBin(IntPtr.Zero, null,
                    Native.SHERB_NOCONFIRMATION | Native.SHERB_NOPROGRESSUI | Native.SHERB_NOSOUND);
                Scan(item);
                return Math.Max(0, before - (item.Size < 0 ? 0 : item.Size));
            }

            // ToList stops the services now, before deletion; a lazy Where would call StopService
            // only when the finally block enumerates it. Only services this call actually stopped
            // are listed, so ones that were already stopped stay stopped.
            var stopped = item.StopServices.Where(StopService).ToList();
            long freed = 0;
            try
            {
                // Each root gets its own handle, and Open returning null skips that root. A file
                // that fails to delete is skipped while the rest go on.
                foreach (var root in SafeRoots(item))
                using (var rootHandle = SafeDirectoryRoot.Open(root))
                {
                    if (rootHandle == null) continue;
                    foreach (var f in FilesInRoot(item, root))
                    {
                        try
                        {
                            if (rootHandle.TryDeleteFile(f.FullName, out var size)) freed += size;
                        }
                        catch { }
                    }
                    // Empty folders are removed only for unfiltered items, whose walk covered the
                    // whole tree.
                    if (item.Filter == null) RemoveEmptyDirs(rootHandle, root, isRoot: true);
                }
            }
            finally
            {
                // Runs even when deletion throws, so paused services are started again.
                foreach (var s in stopped) StartService(s);
            }
            // Rescans so Size and Count show what is left. The return value is the sum reported by
            // TryDeleteFile, not the size difference.
            Scan(item);
            return freed;
        }

        static IEnumerable<string> SafeRoots(CleanItem item)
        {
            List<string> candidates;
            // Roots is materialized first; if building it throws, the item has no roots.
            try { candidates = item.Roots().ToList(); }
            catch { yield break; }
            foreach (var candidate in candidates)
            {
                if (IsSafeDirectory(candidate)) yield return candidate;
            }
        }

        static bool IsSafeDirectory(string path)
        {
            // Blank and relative paths are rejected before the disk is touched.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) return false;
            try
            {
                var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var root = Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // A drive root such as C:\ trims to "C:", which equals its own root, and is
                // refused, so no item can walk a whole drive.
                if (string.IsNullOrEmpty(full) || string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) return false;
                var attributes = File.GetAttributes(path);
                // Only a real directory passes. Files and reparse points such as junctions and
                // symbolic links are refused, and any failure, such as a missing path, answers
                // false.
                return (attributes & FileAttributes.Directory) != 0 && (attributes & FileAttributes.ReparsePoint) == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Used by Scan; Clean calls FilesInRoot per root instead, so it can pair the walk with
        /// that root's handle.
        /// </summary>
        static IEnumerable<FileInfo> Files(CleanItem item)
        {
            foreach (var root in SafeRoots(item))
                foreach (var f in FilesInRoot(item, root)) yield return f;
        }

        static IEnumerable<FileInfo> FilesInRoot(CleanItem item, string root)
        {
            // An iterative depth-first walk with an explicit stack, so deep trees cannot overflow
            // the call stack. Each directory is checked again when popped, in case it changed
            // after being pushed.
            if (!IsSafeDirectory(root)) yield break;

            var stack = new Stack<DirectoryInfo>();
            stack.Push(new DirectoryInfo(root));
            while (stack.Count > 0)
            {
                var d = stack.Pop();
                if (!IsSafeDirectory(d.FullName)) continue;

                FileSystemInfo[] entries;
                // A folder that cannot be listed is skipped, with everything below it.
                try { entries = d.GetFileSystemInfos(); }
                catch { continue; }

                foreach (var e in entries)
                {
                    if (e is FileInfo f)
                    {
                        bool safeFile;
                        try
                        {
                            // A file that is a reparse point is skipped, and an attribute read or
                            // filter that throws excludes the file.
                            safeFile = (f.Attributes & FileAttributes.ReparsePoint) == 0
                                && (item.Filter == null || item.Filter(f.FullName));
                        }
                        catch { safeFile = false; }
                        if (safeFile) yield return f;
                    }
                    else if (e is DirectoryInfo sub && item.Filter == null)
                    {
                        // Subfolders are followed only when there is no filter and they are not
                        // reparse points, so links to other places are never entered.
                        try
                        {
                            if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(sub);
                        }
                        catch { }
                    }
                }
            }
        }

        // removes only empty folders below the root
        static void RemoveEmptyDirs(SafeDirectoryRoot rootHandle, string dir, bool isRoot)
        {
            try
            {
                // Children are handled before the folder itself, so a folder emptied by removing
                // its subfolders can go in the same pass. The root itself is kept, and any failure
                // ends that branch quietly.
                if (!rootHandle.IsSafeDirectoryPath(dir)) return;
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    if (rootHandle.IsSafeDirectoryPath(sub)) RemoveEmptyDirs(rootHandle, sub, false);
                }
                if (!isRoot) rootHandle.TryDeleteEmptyDirectory(dir);
            }
            catch { }
        }

        static bool StopService(string name)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    // Returns true only when this call stopped the service, which tells Clean to
                    // start it again. A service that is already stopped or cannot stop gives
                    // false, and so does any exception, including the 15-second wait timing out.
                    if (sc.Status == ServiceControllerStatus.Stopped || !sc.CanStop) return false;
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    return true;
                }
            }
            catch { return false; }
        }

        static void StartService(string name)
        {
            try
            {
                // Starts the service only if it is stopped; errors are ignored.
                using (var sc = new ServiceController(name))
                    if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
            }
            catch { }
        }

        public static string Format(long bytes)
        {
            // Divides by 1024 until the value is below 1024 or TB is reached. 1536 gives "1.5 KB",
            // and 157286400 gives "150 MB", with no decimal at 100 or more. 1023 stays "1023 B".
            if (bytes < 1024) return $"{bytes} B";
            string[] u = { "KB", "MB", "GB", "TB" };
            double v = bytes; int i = -1;
            do { v /= 1024; i++; } while (v >= 1024 && i < u.Length - 1);
            return v >= 100 ? $"{v:0} {u[i]}" : $"{v:0.#} {u[i]}";
        }
    }
}
