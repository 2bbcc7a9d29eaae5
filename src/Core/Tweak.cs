/*
 * Models a switchable tweak built from ops, finds installed games and builds a per-game boost
 * tweak for each, and watches for those games starting. A user toggle on Tweak.IsOn goes to
 * TweakEngine, while SetState syncs the shown state from the ops without calling the engine.
 * GameLibrary finds games from Epic manifests, Steam library folders and drive-relative paths,
 * plus exes the user added under a current-user registry key. The detected and custom exe paths
 * feed GameWatcher.Start, which subscribes to WMI process-start events for those exe names and
 * hands each new process id to GameBooster, at most four at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace GalteLix.Core
{
    /// <summary>
    /// Configured after construction through the chained methods below, each of which returns the
    /// same instance. The constructor registers with Loc.I so that a language change re-raises the
    /// localized text properties.
    /// </summary>
    public sealed class Tweak : Observable, ILocalized
    {
        readonly string _titleEn, _titleAr, _descEn, _descAr;
        /// <summary>
        /// _suppress marks a programmatic state change, so the IsOn setter skips the engine call.
        /// </summary>
        bool _expanded, _isOn, _busy, _suppress;

        public string Id { get; }
        public Category Category { get; }
        public List<TweakOp> Ops { get; }

        public OsTarget Os { get; private set; } = OsTarget.All;
        public Tweak(string id, Category category, string titleEn, string titleAr,
            string descEn, string descAr, TweakOp[] ops)
        {
            Id = id;
            Category = category;
            _titleEn = titleEn; _titleAr = titleAr;
            _descEn = descEn; _descAr = descAr;
            // The op array is copied into a list, and a null array throws here.
            Ops = ops.ToList();
            Loc.I.Subscribe(this);
        }

        public void OnLanguageChanged()
        {
            Raise("Title");
            Raise("Description");
            Raise("RiskText");
            Raise("RebootText");
        }

        public Risk Risk { get; private set; } = Risk.Safe;

        /// <summary>Sensible default-on.</summary>
        public bool Recommended { get; private set; }

        /// <summary>What must happen to the machine for the toggle state to take effect.</summary>
        public Reboot Reboot { get; private set; }

        /// <summary>Extra work to run after the ops.</summary>
        public Action AfterChange { get; private set; }

        /// <summary>How a retired tweak is treated.</summary>
        public LegacyMode Legacy { get; private set; }

        public Tweak Rec(bool on = true) { Recommended = on; return this; }
        public Tweak Moderate() { Risk = Risk.Moderate; return this; }
        public Tweak Advanced() { Risk = Risk.Advanced; return this; }
        public Tweak Only(OsTarget os) { Os = os; return this; }
        public Tweak Restart() { Reboot = Reboot.Restart; return this; }
        public Tweak SignOut() { Reboot = Reboot.SignOut; return this; }
        public Tweak Then(Action a) { AfterChange = a; return this; }
        /// <summary>
        /// Retired clears Recommended, so a later Rec() call in the chain would set it again.
        /// </summary>
        public Tweak Retired(LegacyMode mode) { Legacy = mode; Recommended = false; return this; }

        public string Title => Loc.Pick(_titleEn, _titleAr);
        public string TitleEn => _titleEn;
        public string TitleAr => _titleAr;
        public string Description => Loc.Pick(_descEn, _descAr);
        /// <summary>Both languages at once, so search matches either script regardless of UI language.</summary>
        public string SearchText => _titleEn + " " + _titleAr + " " + _descEn + " " + _descAr;

        /// <summary>
        /// Any risk that is neither Safe nor Moderate shows the Advanced text.
        /// </summary>
        public string RiskText => Loc.Get(Risk == Risk.Safe ? "Tw.Safe" : Risk == Risk.Moderate ? "Tw.Moderate" : "Tw.Advanced");
        /// <summary>
        /// Null when no restart or sign-out is needed.
        /// </summary>
        public string RebootText => Reboot == Reboot.Restart ? Loc.Get("Tw.Restart")
            : Reboot == Reboot.SignOut ? Loc.Get("Tw.SignOut") : null;
        public bool HasReboot => Reboot != Reboot.None;

        public bool IsWin11Only => Os == OsTarget.Win11;
        public bool IsWin10Only => Os == OsTarget.Win10;

        public bool IsLegacy => Legacy != LegacyMode.None;

        /// <summary>
        /// Retired tweaks are shown only when a backup exists or, for ShowWhenOn, while on.
        /// </summary>
        public bool ShouldShow(bool hasBackup)
            => Legacy == LegacyMode.None || hasBackup || (Legacy == LegacyMode.ShowWhenOn && IsOn);

        /// <summary>
        /// The tweak's OS flags must overlap the running OS target, so the bitwise AND is nonzero.
        /// At least one op must also report itself applicable, and an op whose probe throws counts
        /// as not applicable.
        /// </summary>
        public bool IsApplicable => (Os & OsInfo.Target) != 0 && Ops.Any(SafeApplicable);

        /// <summary>Probes can fail on unusual systems; one broken op must not crash the page.</summary>
        static bool SafeApplicable(TweakOp o)
        {
            try { return o.IsApplicable; }
            catch { return false; }
        }

        /// <summary>What this tweak actually does, op by op.</summary>
        public string Details => string.Join("\n", Ops.Where(SafeApplicable)
            .Select(o => { try { return "• " + o.Describe(); } catch { return null; } })
            .Where(l => l != null));

        public bool IsExpanded { get => _expanded; set => Set(ref _expanded, value); }

        public bool IsOn
        {
            get => _isOn;
            // The setter returns early when the value is unchanged, so a repeated assignment
            // neither raises nor calls the engine. Otherwise it notifies first, then toggles
            // through TweakEngine unless _suppress is set.
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                Raise();
                if (!_suppress) TweakEngine.Toggle(this, value);
            }
        }

        public bool IsBusy { get => _busy; set => Set(ref _busy, value); }

        /// <summary>
        /// On only when at least one applicable op exists and every applicable op reports applied.
        /// No applicable ops, or any exception, yields false.
        /// </summary>
        public bool ReadState()
        {
            try
            {
                var live = Ops.Where(SafeApplicable).ToList();
                return live.Count > 0 && live.All(o => o.IsApplied());
            }
            catch { return false; }
        }

        /// <summary>
        /// _suppress wraps the assignment so TweakEngine is not called. The extra Raise refreshes
        /// bindings even when the setter returned early because the value was unchanged.
        /// </summary>
        public void SetState(bool on)
        {
            _suppress = true;
            IsOn = on;
            _suppress = false;
            Raise("IsOn");
        }
    }

    // ---------------- Game Library ----------------
    public sealed class GameEntry : Observable
    {
        public string Name { get; set; }
        public string Source { get; set; }     // "Steam", "Epic Games", "Riot", "EA", "Battle.net"
        public string[] Exes { get; set; }
        public bool IsCustom { get; set; }
        public ImageSource Icon { get; set; }
        public Tweak Tweak { get; set; }

        /// <summary>
        /// Null when Exes is empty.
        /// </summary>
        public string MainExe { get { return Exes.FirstOrDefault(); } }
        public bool HasIcon { get { return Icon != null; } }
        /// <summary>
        /// "?" for an empty name, otherwise the first character in upper case.
        /// </summary>
        public string Initial { get { return string.IsNullOrEmpty(Name) ? "?" : Name.Substring(0, 1).ToUpperInvariant(); } }
        public string SourceText { get { return IsCustom ? Loc.Get("Bo.Custom") : Source; } }
        /// <summary>
        /// Case-insensitive substring match, so any name containing "Fortnite" qualifies.
        /// </summary>
        public bool IsFortnite { get { return Name.IndexOf("Fortnite", StringComparison.OrdinalIgnoreCase) >= 0; } }
    }

    public static class GameLibrary
    {
        /// <summary>
        /// Under the current-user hive. Each value name is a game name and its data is the exe
        /// path.
        /// </summary>
        const string CustomKey = @"Software\GalteLix\Games";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
            IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle,
            StringBuilder path, uint length, uint flags);

        /// <summary>
        /// Joins detected and custom exe paths and removes case-insensitive duplicates. Any failure
        /// yields an empty list.
        /// </summary>
        public static List<string> ExePaths()
        {
            try { return Detect().SelectMany(d => d.Item3).Concat(CustomGames().Select(c => c.Item2)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); }
            catch { return new List<string>(); }
        }

        // games the user actually has installed
        private static List<Tuple<string, string, string[]>> Detect()
        {
            // For each catalog entry it tries Epic, then Steam, then drive-relative paths, and
            // each later source runs only if the earlier ones found nothing. Each tuple is (name,
            // source, exe paths).
            List<Tuple<string, string, string[]>> found = new List<Tuple<string, string, string[]>>();
            Dictionary<string, string> epic = EpicInstalls();
            List<string> steam = SteamLibraries();
            IEnumerable<string> drives = FixedDrives();
            foreach (Known k in Catalog)
            {
                List<string> hits = new List<string>();
                string source = null;
                string location;
                // Epic installs are keyed by manifest DisplayName, and the exe path is relative to
                // the install location.
                if (k.EpicName != null && epic.TryGetValue(k.EpicName, out location))
                {
                    string exe = Path.Combine(location, k.EpicExe);
                    if (File.Exists(exe)) { hits.Add(exe); source = "Epic Games"; }
                }
                if (hits.Count == 0 && k.SteamFolder != null)
                    foreach (string lib in steam)
                    {
                        // Steam games sit under steamapps\common in a library. The loop stops at
                        // the first library that yields at least one existing exe.
                        string dir = Path.Combine(lib, "steamapps", "common", k.SteamFolder);
                        if (!Directory.Exists(dir)) continue;
                        hits.AddRange(k.SteamExes.Select(e => Path.Combine(dir, e)).Where(File.Exists));
                        if (hits.Count > 0) { source = "Steam"; break; }
                    }
                if (hits.Count == 0 && k.FixedPaths != null)
                {
                    foreach (string drive in drives)
                        hits.AddRange(k.FixedPaths.Select(p => drive + p.Substring(1)).Where(File.Exists));
                    // The source is inferred from the first hit's path: "Riot" gives Riot, "EA
                    // Games" gives EA, and anything else gives Battle.net, as with the Call of
                    // Duty or Overwatch paths.
                    if (hits.Count > 0)
                        source = hits[0].IndexOf("Riot", StringComparison.OrdinalIgnoreCase) >= 0 ? "Riot"
                            : hits[0].IndexOf("EA Games", StringComparison.OrdinalIgnoreCase) >= 0 ? "EA" : "Battle.net";
                }
                if (hits.Count > 0) found.Add(new Tuple<string, string, string[]>(k.Name, source, hits.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()));
            }
            return found;
        }

        /// <summary>
        /// Detected games come first. A custom game is appended only when its path is not already
        /// an exe of a listed game. Each tweak state is then synced through SetState, so loading
        /// does not toggle anything.
        /// </summary>
        public static List<GameEntry> Load()
        {
            List<GameEntry> list = Detect().Select(d => Make(d.Item1, d.Item2, d.Item3, false)).ToList();
            foreach (Tuple<string, string> c in CustomGames())
            {
                string name = c.Item1, path = c.Item2;
                if (!list.Any(g => g.Exes.Contains(path, StringComparer.OrdinalIgnoreCase)))
                    list.Add(Make(name, null, new[] { path }, true));
            }
            foreach (GameEntry g in list) g.Tweak.SetState(g.Tweak.ReadState());
            return list;
        }

        /// <summary>
        /// The path must pass TryNormalizeExecutablePath, and the normalized path is what gets
        /// stored. Because the registry value name is the derived game name, a second exe with the
        /// same product name overwrites the earlier value.
        /// </summary>
        public static GameEntry AddCustom(string exePath)
        {
            string safePath;
            if (!TryNormalizeExecutablePath(exePath, out safePath))
                throw new ArgumentException("Choose an existing .exe file.", "exePath");

            string name = GameName(safePath);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(CustomKey))
            {
                // CreateSubKey can return null, which is surfaced as an IOException.
                if (key == null) throw new IOException("The custom game list could not be saved.");
                key.SetValue(name, safePath, RegistryValueKind.String);
            }
            GameEntry g = Make(name, null, new[] { safePath }, true);
            g.Tweak.SetState(g.Tweak.ReadState());
            return g;
        }

        /// <summary>
        /// Matches stored values by their normalized path, not by value name, and deletes the first
        /// match. It returns without change when the entry is not custom, has no exe, its exe no
        /// longer passes normalization, the key is missing or nothing matches.
        /// </summary>
        public static void RemoveCustom(GameEntry g)
        {
            if (g == null || !g.IsCustom || g.Exes == null || g.Exes.Length == 0) return;
            string safePath;
            if (!TryNormalizeExecutablePath(g.Exes[0], out safePath)) return;

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(CustomKey, true))
            {
                if (key == null) return;
                foreach (string value in key.GetValueNames())
                {
                    string configuredPath = key.GetValue(value) as string;
                    string configuredSafePath;
                    if (configuredPath != null && TryNormalizeExecutablePath(configuredPath, out configuredSafePath)
                        && string.Equals(safePath, configuredSafePath, StringComparison.OrdinalIgnoreCase))
                    {
                        key.DeleteValue(value, false);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Each exe gets three ops: a DirectX GPU preference of "2", a CpuPriorityClass value under
        /// Image File Execution Options in the local-machine hive, and a QoS policy keyed by exe
        /// file name. The tweak id is "boost." plus the name, and the icon comes from the first
        /// exe, so exes must not be empty.
        /// </summary>
        private static GameEntry Make(string name, string source, string[] exes, bool custom)
        {
            List<TweakOp> ops = new List<TweakOp>();
            foreach (string path in exes)
            {
                string exe = Path.GetFileName(path);
                ops.Add(new DxSettingOp(path, "GpuPreference", "2"));
                ops.Add(new RegOp(RegistryHive.LocalMachine,
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + exe + @"\PerfOptions",
                    "CpuPriorityClass", 3, RegistryValueKind.DWord, null, 2));
                ops.Add(new QosPolicyOp(exe));
            }
            Tweak tweak = new Tweak("boost." + name, Category.Gaming, name, name,
                "High-performance GPU, High CPU priority and network priority (DSCP 46).",
                "كرت الشاشة عالي الأداء، أولوية معالج عالية، وأولوية شبكة (DSCP 46).", ops.ToArray());
            return new GameEntry { Name = name, Source = source, Exes = exes, IsCustom = custom, Icon = IconFor(exes[0]), Tweak = tweak };
        }

        /// <summary>
        /// Uses ProductName, then FileDescription. Control characters are dropped, the text is cut
        /// to 48 characters and trimmed. The fallback is the file name without its extension, so
        /// C:\Games\foo.exe without version info gives "foo".
        /// </summary>
        private static string GameName(string exe)
        {
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exe);
                string product = info.ProductName ?? info.FileDescription;
                if (!string.IsNullOrWhiteSpace(product))
                {
                    product = new string(product.Where(c => !char.IsControl(c)).Take(48).ToArray()).Trim();
                    if (product.Length > 0) return product;
                }
            }
            catch { }
            return Path.GetFileNameWithoutExtension(exe);
        }

        private static bool TryNormalizeExecutablePath(string path, out string fullPath)
        {
            fullPath = null;
            // Blank paths and paths longer than 32760 characters are rejected before any file
            // system call.
            if (string.IsNullOrWhiteSpace(path) || path.Length > 32760) return false;
            try
            {
                string requested = Path.GetFullPath(path);
                if (!Path.GetExtension(requested).Equals(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(requested))
                    return false;
                // Later checks run on the resolved final path, so a link whose target lies inside
                // the Windows folder is still rejected.
                string actual = FinalPath(requested);
                if (string.IsNullOrEmpty(actual)) return false;

                string windows = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                if (IsWithinPath(actual, windows)) return false;

                string[] critical = { "csrss.exe", "lsass.exe", "services.exe", "smss.exe",
                    "svchost.exe", "wininit.exe", "winlogon.exe" };
                // The resolved file name is compared case-insensitively against this fixed list of
                // system process names.
                if (new HashSet<string>(critical, StringComparer.OrdinalIgnoreCase).Contains(Path.GetFileName(actual)))
                    return false;

                fullPath = actual;
                return true;
            }
            catch
            {
                fullPath = null;
                return false;
            }
        }

        /// <summary>
        /// A separator is appended before the prefix test, so C:\Windows2\x.exe does not count as
        /// inside C:\Windows, while C:\Windows itself and anything beneath it does.
        /// </summary>
        private static bool IsWithinPath(string path, string directory)
        {
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(fullPath, fullDirectory, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(fullDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens the file for attribute reads with read, write and delete sharing, and asks Windows
        /// for its final path. That resolves links and normalizes the name.
        /// </summary>
        private static string FinalPath(string path)
        {
            const uint ReadAttributes = 0x00000080, OpenExisting = 3, NoFlags = 0;
            const uint Share = 0x00000001 | 0x00000002 | 0x00000004;
            using (SafeFileHandle handle = CreateFile(path, ReadAttributes, Share, IntPtr.Zero,
                OpenExisting, NoFlags, IntPtr.Zero))
            {
                if (handle.IsInvalid) return null;
                StringBuilder buffer = new StringBuilder(32768);
                uint result = GetFinalPathNameByHandle(handle, buffer, (uint)buffer.Capacity, 0);
                // Zero means failure. A result at or above the capacity is the size the buffer
                // would need, so the path did not fit.
                if (result == 0 || result >= buffer.Capacity) return null;
                string final = buffer.ToString();
                // Both prefix forms are stripped: \\?\UNC\server\share becomes \\server\share, and
                // \\?\C:\x becomes C:\x.
                if (final.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                    final = @"\\" + final.Substring(8);
                else if (final.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
                    final = final.Substring(4);
                return Path.GetFullPath(final);
            }
        }

        /// <summary>
        /// A lazy iterator. The registry key stays open until enumeration ends, and at most 256
        /// values are examined. Values that fail normalization are skipped, and the game name is
        /// derived again from the exe rather than taken from the value name.
        /// </summary>
        private static IEnumerable<Tuple<string, string>> CustomGames()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(CustomKey))
            {
                if (key == null) yield break;
                int count = 0;
                foreach (string value in key.GetValueNames())
                {
                    if (++count > 256) yield break;
                    string configuredPath = key.GetValue(value) as string;
                    string safePath;
                    if (configuredPath != null && TryNormalizeExecutablePath(configuredPath, out safePath))
                        yield return new Tuple<string, string>(GameName(safePath), safePath);
                }
            }
        }

        /// <summary>
        /// Reads at most 512 .item manifests of at most 2097152 bytes each and pulls DisplayName
        /// and InstallLocation with regexes. A later manifest with the same name overwrites an
        /// earlier one, and an exception keeps whatever was collected so far.
        /// </summary>
        private static Dictionary<string, string> EpicInstalls()
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string manifests = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Epic\EpicGamesLauncher\Data\Manifests");
                if (!Directory.Exists(manifests)) return result;
                foreach (string item in Directory.EnumerateFiles(manifests, "*.item").Take(512))
                {
                    string json = ReadSmallText(item, 2097152);
                    if (json == null) continue;
                    string name = Regex.Match(json, "\"DisplayName\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
                    // Collapses JSON-escaped backslashes, so C:\\Games\\X becomes C:\Games\X.
                    string location = Regex.Match(json, "\"InstallLocation\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value.Replace("\\\\", "\\");
                    if (name.Length > 0 && location.Length > 0) result[name] = location;
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// The root comes from SteamPath in the current-user hive, with forward slashes turned into
        /// backslashes. Otherwise it comes from InstallPath in the 32-bit view of the local-machine
        /// hive. Up to 64 "path" entries from libraryfolders.vdf are added, and the result is
        /// deduplicated case-insensitively.
        /// </summary>
        private static List<string> SteamLibraries()
        {
            List<string> libraries = new List<string>();
            try
            {
                string root;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    root = (k == null ? null : k.GetValue("SteamPath") as string);
                    if (root != null) root = root.Replace('/', '\\');
                }
                if (string.IsNullOrEmpty(root))
                {
                    using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    using (RegistryKey s = k.OpenSubKey(@"SOFTWARE\Valve\Steam"))
                        root = (s == null ? null : s.GetValue("InstallPath") as string);
                }
                if (string.IsNullOrEmpty(root)) return libraries;
                libraries.Add(root);
                string vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                {
                    string text = ReadSmallText(vdf, 1048576);
                    if (text == null) return libraries;
                    foreach (Match m in Regex.Matches(text, "\"path\"\\s+\"([^\"]+)\"").Cast<Match>().Take(64))
                        libraries.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                }
            }
            catch { }
            return libraries.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns drive letters only, so "C:\" becomes "C", for fixed drives that are ready. If
        /// the drive query throws, it assumes C alone.
        /// </summary>
        private static IEnumerable<string> FixedDrives()
        {
            try
            {
                return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                    .Select(d => d.Name.Substring(0, 1)).ToList();
            }
            catch { return new[] { "C" }; }
        }

        /// <summary>
        /// Returns null for a missing file, an oversized file, a reparse point or any read error.
        /// </summary>
        private static string ReadSmallText(string path, int maxBytes)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists || info.Length > maxBytes || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                    return null;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length > maxBytes) return null;
                    // The buffer holds one byte more than the limit, so a file that grew after the
                    // size check is still caught. The final ReadByte then confirms that nothing
                    // remains.
                    byte[] data = new byte[maxBytes + 1];
                    int count = 0;
                    while (count < data.Length)
                    {
                        int read = stream.Read(data, count, data.Length - count);
                        if (read == 0) break;
                        count += read;
                    }
                    if (count > maxBytes || stream.ReadByte() != -1) return null;
                    using (MemoryStream buffer = new MemoryStream(data, 0, count))
                    using (StreamReader reader = new StreamReader(buffer, Encoding.UTF8, true))
                        return reader.ReadToEnd();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Converts the exe's associated icon into a WPF bitmap. Freeze lets the bitmap be used
        /// from any thread. Returns null on failure.
        /// </summary>
        private static ImageSource IconFor(string path)
        {
            try
            {
                using (System.Drawing.Icon ico = System.Drawing.Icon.ExtractAssociatedIcon(path))
                {
                    if (ico == null) return null;
                    BitmapSource src = Imaging.CreateBitmapSourceFromHIcon(
                        ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    src.Freeze();
                    return src;
                }
            }
            catch { return null; }
        }

        private sealed class Known
        {
            public string Name;
            public string EpicName, EpicExe;
            public string SteamFolder;
            public string[] SteamExes;
            public string[] FixedPaths;
        }

        /// <summary>
        /// Paths starting with "?" are drive-relative templates filled in by Detect. EpicExe is
        /// relative to the Epic install location, and SteamExes are relative to the game's
        /// steamapps\common folder.
        /// </summary>
        private static readonly Known[] Catalog = new Known[]
        {
            new Known { Name = "Fortnite", EpicName = "Fortnite",
                        EpicExe = @"FortniteGame\Binaries\Win64\FortniteClient-Win64-Shipping.exe" },
            new Known { Name = "VALORANT", FixedPaths = new[] { @"?:\Riot Games\VALORANT\live\ShooterGame\Binaries\Win64\VALORANT-Win64-Shipping.exe" } },
            new Known { Name = "Counter-Strike 2", SteamFolder = "Counter-Strike Global Offensive",
                        SteamExes = new[] { @"game\bin\win64\cs2.exe" } },
            new Known { Name = "Apex Legends", SteamFolder = "Apex Legends",
                        SteamExes = new[] { "r5apex.exe", "r5apex_dx12.exe" },
                        FixedPaths = new[] { @"?:\Program Files\EA Games\Apex\r5apex.exe", @"?:\Program Files\EA Games\Apex\r5apex_dx12.exe" } },
            new Known { Name = "Rocket League", EpicName = "Rocket League", EpicExe = @"Binaries\Win64\RocketLeague.exe",
                        SteamFolder = "rocketleague", SteamExes = new[] { @"Binaries\Win64\RocketLeague.exe" } },
            new Known { Name = "Call of Duty", SteamFolder = "Call of Duty HQ", SteamExes = new[] { "cod.exe" },
                        FixedPaths = new[] { @"?:\Program Files (x86)\Call of Duty\_retail_\cod.exe", @"?:\Call of Duty\_retail_\cod.exe" } },
            new Known { Name = "Overwatch 2", SteamFolder = "Overwatch",
                        SteamExes = new[] { @"_retail_\Overwatch.exe" },
                        FixedPaths = new[] { @"?:\Program Files (x86)\Overwatch\_retail_\Overwatch.exe" } },
            new Known { Name = "Tom Clancy's Rainbow Six Siege", SteamFolder = "Tom Clancy's Rainbow Six Siege",
                        SteamExes = new[] { "RainbowSix.exe", "RainbowSix_Vulkan.exe" } },
            new Known { Name = "PUBG: BATTLEGROUNDS", SteamFolder = "PUBG",
                        SteamExes = new[] { @"TslGame\Binaries\Win64\TslGame.exe" } },
            new Known { Name = "Marvel Rivals", SteamFolder = "MarvelRivals",
                        SteamExes = new[] { @"MarvelGame\Marvel\Binaries\Win64\Marvel-Win64-Shipping.exe" } },
            new Known { Name = "Grand Theft Auto V", SteamFolder = "Grand Theft Auto V", SteamExes = new[] { "GTA5.exe" } },
        };
    }

    // Watches for the known game executables and boosts them the moment they start.
    public static class GameWatcher
    {
        /// <summary>
        /// Gate guards _names, _paths and _start across Start, Stop, IsConfiguredPath and
        /// RunningGames.
        /// </summary>
        static readonly object Gate = new object();
        static HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static HashSet<string> _paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names are spliced into a single-quoted WQL filter, so only letters, digits, space,
        /// underscore, dot and hyphen before ".exe" are accepted, and a quote can never appear.
        /// </summary>
        static readonly Regex SafeProcessName = new Regex(@"\A[A-Za-z0-9 _.-]{1,124}\.exe\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Caps concurrent boosts at four. Wait(0) does not block, so a start event that finds no
        /// free slot is dropped.
        /// </summary>
        static readonly SemaphoreSlim BoostQueue = new SemaphoreSlim(4, 4);
        static ManagementEventWatcher _start;

        /// <summary>
        /// Tears down the previous watcher and rebuilds both sets under the lock, keeping at most
        /// 128 paths. The sets are filled even when no watcher is created, which happens when no
        /// name qualifies or the process is not running as administrator.
        /// </summary>
        public static void Start(IEnumerable<string> exePaths)
        {
            lock (Gate)
            {
                StopCore();
                _paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string path in exePaths ?? Enumerable.Empty<string>())
                {
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    try { _paths.Add(Path.GetFullPath(path)); } catch { }
                    if (_paths.Count >= 128) break;
                }
                _names = new HashSet<string>(_paths.Select(Path.GetFileName)
                    .Where(n => !string.IsNullOrEmpty(n) && SafeProcessName.IsMatch(n)),
                    StringComparer.OrdinalIgnoreCase);
                if (_names.Count == 0 || !OsInfo.IsAdmin) return;
                // For names cs2.exe and GTA5.exe this gives "ProcessName = 'cs2.exe' OR
                // ProcessName = 'GTA5.exe'".
                string filter = string.Join(" OR ", _names.Select(n => "ProcessName = '" + n + "'"));
                try
                {
                    _start = new ManagementEventWatcher(new WqlEventQuery(
                        "SELECT ProcessID FROM Win32_ProcessStartTrace WHERE " + filter));
                    _start.EventArrived += delegate(object _, EventArrivedEventArgs e)
                    {
                        try
                        {
                            // The slot is taken before Task.Run and released in the task's finally
                            // block, or in the catch if scheduling itself throws. All exceptions
                            // are swallowed inside the handler.
                            int pid = Convert.ToInt32(e.NewEvent["ProcessID"]);
                            if (!BoostQueue.Wait(0)) return;
                            try
                            {
                                Task.Run(delegate
                                {
                                    try { GameBooster.BoostGame(pid); }
                                    catch { }
                                    finally { BoostQueue.Release(); }
                                });
                            }
                            catch { BoostQueue.Release(); throw; }
                        }
                        catch { }
                    };
                    _start.Start();
                }
                catch
                {
                    // Only the watcher is dropped; the sets stay filled for IsConfiguredPath.
                    try { _start?.Dispose(); } catch { }
                    _start = null;
                }
            }
        }

        public static void Stop()
        {
            lock (Gate) StopCore();
        }

        /// <summary>
        /// Normalizes with Path.GetFullPath, as Start does, then tests set membership
        /// case-insensitively.
        /// </summary>
        public static bool IsConfiguredPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                string fullPath = Path.GetFullPath(path);
                lock (Gate) return _paths.Contains(fullPath);
            }
            catch { return false; }
        }

        /// <summary>
        /// The caller must hold Gate. A failure to stop is ignored before disposal, and both sets
        /// are cleared in place.
        /// </summary>
        private static void StopCore()
        {
            try { if (_start != null) _start.Stop(); } catch { }
            if (_start != null) _start.Dispose();
            _start = null;
            _names.Clear();
            _paths.Clear();
        }

        // every running process that matches one of the library exes
        public static List<int> RunningGames()
        {
            // Names are copied under the lock, and processes are enumerated outside it.
            // GetProcessesByName takes the name without ".exe", and each Process is disposed after
            // its Id is read.
            HashSet<string> names;
            lock (Gate) names = new HashSet<string>(_names, StringComparer.OrdinalIgnoreCase);
            List<int> ids = new List<int>();
            foreach (string n in names)
                foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(n)))
                {
                    ids.Add(p.Id);
                    p.Dispose();
                }
            return ids;
        }
    }
}
