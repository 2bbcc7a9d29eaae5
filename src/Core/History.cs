/*
 * Keeps a tab-separated activity log in the data directory, one line per event, and reads it back
 * newest first. Add appends a line under a shared lock, trims the file once it grows large, then
 * raises Changed. Load parses lines under the same lock and skips malformed ones. IsLatestApply
 * uses Load to check whether an entry is the newest apply record for its operation. Add and Load
 * swallow every exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GalteLix.Core {
    public static class History {
        public static string FilePath => Path.Combine(Settings.DataDir, "history.log");
        private static readonly object Gate = new object();
        private const int Keep = 500;

        public static event EventHandler Changed;

        internal static bool IsLatestApply(HistoryEntry entry) {
            if (entry == null || string.IsNullOrWhiteSpace(entry.EntryId) || string.IsNullOrWhiteSpace(entry.OperationId)) {
                return false;
            }
            // Load returns newest first, so this finds the most recent apply or revert for the
            // operation among the last 500 records; a later revert makes the result false.
            var latest = Load(Keep).FirstOrDefault(e => e.OperationId == entry.OperationId && (e.Kind == "apply" || e.Kind == "revert"));
            return latest != null && latest.Kind == "apply" && latest.EntryId == entry.EntryId;
        }

        public static void Add(string kind, bool ok, string titleEn, string titleAr, string detail = null, string operationId = null) {
            try {
                var entryId = Guid.NewGuid().ToString("N");
                // Field order must match the positions Load reads: time, kind, ok flag, English
                // title, Arabic title, detail, operation id, entry id.
                var line = string.Join("\t", new[] {
                    DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                    kind,
                    ok ? "1" : "0",
                    Clean(titleEn),
                    Clean(titleAr),
                    Clean(detail ?? ""),
                    Clean(operationId ?? ""),
                    entryId
                });
                lock (Gate) {
                    RequireSafeHistoryFile();
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                    Trim();
                }
                // Raised outside the lock with a null sender.
                Changed?.Invoke(null, EventArgs.Empty);
            } catch { }
        }
        /// <summary>
        /// Tabs and line breaks become spaces so an entry stays on one line and its fields stay in
        /// place.
        /// </summary>
        private static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

        private static void Trim() {
            RequireSafeHistoryFile();
            var f = new FileInfo(FilePath);
            // A file under 256 KB is left alone; a larger one is cut to its last 500 lines.
            if (!f.Exists || f.Length < 256 * 1024) return; // only rewrite when it grows large
            var lines = File.ReadAllLines(FilePath);
            File.WriteAllLines(FilePath, lines.Skip(Math.Max(0, lines.Length - Keep)));
        }

        private static void RequireSafeHistoryFile() {
            try {
                var attributes = File.GetAttributes(FilePath);
                // A directory or reparse point at the path aborts the call; a missing file or
                // directory passes this check.
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) {
                    throw new IOException("History cannot be read or written through a reparse point.");
                }
            } catch (FileNotFoundException) {
            } catch (DirectoryNotFoundException) {
            }
        }

        public static List<HistoryEntry> Load(int max = 200) {
            var list = new List<HistoryEntry>();
            try {
                string[] lines;
                lock (Gate) {
                    if (!File.Exists(FilePath)) return list;
                    RequireSafeHistoryFile();
                    lines = File.ReadAllLines(FilePath);
                }
                foreach (var l in lines.Reverse()) {
                    var p = l.Split('\t');
                    // Lines with fewer than five fields or an unreadable time are skipped; shorter
                    // valid lines get empty detail and ids.
                    if (p.Length < 5) continue;
                    if (!DateTime.TryParse(p[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)) continue;
                    list.Add(new HistoryEntry { Time = dt, Kind = p[1], Ok = p[2] == "1", TitleEn = p[3], TitleAr = p[4], Detail = p.Length > 5 ? p[5] : "", OperationId = p.Length > 6 ? p[6] : "", EntryId = p.Length > 7 ? p[7] : "" });
                    if (list.Count >= max) break;
                }
            } catch { }
            return list;
        }
    }
}
