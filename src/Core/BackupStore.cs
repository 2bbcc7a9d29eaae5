/*
 * Keeps a string-to-string map in backup.json under Settings.DataDir, loaded lazily on first
 * access and guarded by one lock. Writers first check StorageSafe, change the map in memory, then
 * flush it to a temporary file that is swapped into place. If the flush throws, the in-memory
 * change is undone and the exception rethrown, so memory and disk stay in step. A failed load
 * marks the store unsafe for the rest of the process and copies the bad file aside. Keys prefixed
 * "state|" are stored like any other but are left out of OriginalCount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace GalteLix.Core
{
    /// <summary>Original values of every registry setting and service we touched, so Revert
    /// is always exact. A hard ceiling: no write lands unless its previous value was captured first.</summary>
    public static class BackupStore
    {
        /// <summary>
        /// 2 MiB (2,097,152 bytes), enforced both when reading the file and after each write to the
        /// temporary file.
        /// </summary>
        private const int MaxBackupBytes = 2 * 1024 * 1024;
        private static readonly object Gate = new object();
        /// <summary>
        /// Null only until the first Data access; after that it is always a map, even an empty one
        /// when loading failed.
        /// </summary>
        private static Dictionary<string, string> _data;
        /// <summary>
        /// Set only by a failed load and never cleared here, so one bad read blocks writes until
        /// the process restarts.
        /// </summary>
        private static bool _loadFailed;

        public static string FilePath => Path.Combine(Settings.DataDir, "backup.json");

        public static bool StorageSafe
        {
            get
            {
                lock (Gate)
                {
                    try
                    {
                        // Touching Data forces the lazy load, so _loadFailed reflects the file on
                        // disk before it is tested.
                        _ = Data;
                        // Any leftover .corrupt file, even one from an earlier run, keeps storage
                        // unsafe until it is removed.
                        return !_loadFailed && !IsUnsafeFile(FilePath) && !IsUnsafeFile(FilePath + ".corrupt")
                            && !File.Exists(FilePath + ".corrupt");
                    }
                    catch { return false; }
                }
            }
        }

        private static Dictionary<string, string> Data
        {
            get
            {
                // The Data getter takes no lock itself; every caller already holds Gate.
                if (_data != null) return _data;
                // The empty map is assigned before reading, so a failed load leaves an empty store
                // rather than retrying on every access.
                _data = new Dictionary<string, string>();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        RequireRegularFileIfExists(FilePath);
                        using (var stream = File.OpenRead(FilePath))
                        {
                            if (stream.Length > MaxBackupBytes) throw new InvalidDataException("The rollback file is too large.");
                            // The buffer is one byte larger than the cap, so a file that grew
                            // after the length check is still caught. For example, 2,097,153 bytes
                            // fill the buffer and total exceeds the cap.
                            var buffer = new byte[MaxBackupBytes + 1];
                            int total = 0;
                            while (total < buffer.Length)
                            {
                                int read = stream.Read(buffer, total, buffer.Length - total);
                                if (read == 0) break;
                                total += read;
                            }
                            // If the buffer filled to exactly the cap, ReadByte confirms nothing
                            // is left to read.
                            if (total > MaxBackupBytes || stream.ReadByte() != -1) throw new InvalidDataException("The rollback file is too large.");

                            using (var memory = new MemoryStream(buffer, 0, total))
                            {
                                // More than 4096 items, malformed JSON or a failed cast all throw
                                // into the catch below; a null result keeps the empty map.
                                var loaded = (Dictionary<string, string>)Serializer.ReadObject(memory);
                                if (loaded != null) _data = loaded;
                            }
                        }
                    }
                }
                catch
                {
                    _loadFailed = true;
                    // The copy overwrites any earlier .corrupt file and is skipped when either
                    // path is a directory or reparse point. Its failures are swallowed, since
                    // _loadFailed already marks the store unsafe.
                    try { if (!IsUnsafeFile(FilePath)) { RequireRegularFileIfExists(FilePath + ".corrupt"); File.Copy(FilePath, FilePath + ".corrupt", true); } } catch { }
                }
                return _data;
            }
        }

        /// <summary>
        /// A new serializer on each use. The simple dictionary format writes the map as a plain
        /// JSON object of key/value pairs.
        /// </summary>
        private static DataContractJsonSerializer Serializer => new DataContractJsonSerializer(
            typeof(Dictionary<string, string>), new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true,
                MaxItemsInObjectGraph = 4096
            });

        /// <summary>How many tweaks currently hold an original value captured by this app.</summary>
        public static int OriginalCount
        {
            get
            {
                lock (Gate)
                {
                    // Ordinal prefix test, so only keys starting exactly with "state|" are
                    // excluded from the count.
                    int n = 0;
                    foreach (var k in Data.Keys)
                        if (!k.StartsWith("state|", StringComparison.Ordinal)) n++;
                    return n;
                }
            }
        }

        /// <summary>
        /// Records the original value for a key, but only the first time — and writes it to
        /// disk before returning, so a crash right after still leaves a usable backup.
        /// </summary>
        public static void SaveOriginal(string key, Func<string> capture)
        {
            lock (Gate)
            {
                // Checked before the existence test, so even a call for an already captured key
                // throws when storage is unsafe.
                EnsureWritable();
                if (Data.ContainsKey(key)) return;   // never overwrite the FIRST original
                // capture runs only for a new key; if it throws, nothing has been changed.
                var value = capture();
                Data[key] = value;
                // Removing the key on a failed flush lets a later call capture the value again.
                try { Flush(); }
                catch { Data.Remove(key); throw; }
            }
        }

        public static bool TryGet(string key, out string value)
        {
            lock (Gate) { return Data.TryGetValue(key, out value); }
        }

        public static List<string> Keys()
        {
            // A copy, so callers can iterate while other threads change the store.
            lock (Gate) { return new List<string>(Data.Keys); }
        }

        public static void Remove(string key)
        {
            lock (Gate)
            {
                // A missing key returns without writing; unlike the setters, removal does not
                // require StorageSafe.
                if (!Data.TryGetValue(key, out var old)) return;
                Data.Remove(key);
                try { Flush(); }
                catch { Data[key] = old; throw; }
            }
        }

        public static void Set(string key, string value)
        {
            lock (Gate)
            {
                EnsureWritable();
                bool had = Data.TryGetValue(key, out var old);
                Data[key] = value;
                try { Flush(); }
                catch
                {
                    // Restores the previous value if one existed, otherwise drops the key.
                    if (had) Data[key] = old; else Data.Remove(key);
                    throw;
                }
            }
        }

        private static void EnsureWritable()
        {
            if (!StorageSafe) throw new InvalidOperationException(Loc.Get("Common.BackupUnsafe"));
        }

        private static void Flush()
        {
            RequireRegularFileIfExists(FilePath);
            // A unique name in the same directory as backup.json; CreateNew below fails rather
            // than reuse an existing file.
            var tmp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(fs, System.Text.Encoding.UTF8, ownsStream: false, indent: true, indentChars: "  "))
                    Serializer.WriteObject(writer, Data);
                // An oversize result throws here, and the finally block deletes the temporary
                // file.
                if (new FileInfo(tmp).Length > MaxBackupBytes) throw new InvalidDataException("The rollback data exceeds the supported size.");

                // IOExceptions are retried five times, sleeping 50, 100, 150, 200 and 250 ms (750
                // ms in total); the sixth failure propagates. The regular-file check inside also
                // throws IOException, so it is retried too.
                for (int attempt = 0;; attempt++)
                {
                    try
                    {
                        RequireRegularFileIfExists(FilePath);
                        // With a null backup path, File.Replace keeps no copy of the file being
                        // replaced.
                        if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                        else File.Move(tmp, FilePath);
                        break;
                    }
                    catch (IOException) when (attempt < 5) { Thread.Sleep(50 * (attempt + 1)); }
                }
            }
            finally
            {
                // On the failure path the tmp file would otherwise sit next to
                // backup.json forever.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        private static void RequireRegularFileIfExists(string path)
        {
            // Missing files pass. Other errors, such as access denied, propagate to the caller.
            try { if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new IOException("Rollback data cannot be stored in a reparse point or directory."); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        private static bool IsUnsafeFile(string path)
        {
            // Unlike RequireRegularFileIfExists, any unexpected error counts as unsafe instead of
            // propagating.
            try { return (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch { return true; }
        }
    }
}
