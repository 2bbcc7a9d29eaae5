using System;
using System.IO;

namespace GalteLix.Core
{
    /// <summary>
    /// A cleaning root that is a plain folder. Every delete is checked against it: only paths
    /// below the root, and never through a reparse point (junction or symlink) on the way down.
    /// </summary>
    public sealed class SafeDirectoryRoot : IDisposable
    {
        // Windows paths are case-insensitive; elsewhere (tests under Mono) they are not.
        static readonly StringComparison PathComparison =
            Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        readonly string _root;
        bool _disposed;

        SafeDirectoryRoot(string root)
        {
            _root = root;
        }

        /// <summary>Null when the root is missing, a file or a reparse point.</summary>
        public static SafeDirectoryRoot Open(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return null;
            try
            {
                var full = Normalize(root);
                return IsPlainDirectory(full) ? new SafeDirectoryRoot(full) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes a file strictly inside the root whose folders up to the root are plain folders;
        /// reparse points are never deleted. The size is the file's length before deletion.
        /// </summary>
        public bool TryDeleteFile(string path, out long size)
        {
            size = 0;
            if (_disposed || string.IsNullOrEmpty(path)) return false;
            try
            {
                var full = Normalize(path);
                if (!IsBelowRoot(full) || !IsSafeDirectoryPath(Path.GetDirectoryName(full))) return false;
                var attributes = File.GetAttributes(full);
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) return false;
                var length = new FileInfo(full).Length;
                File.Delete(full);
                size = length;
                return true;
            }
            catch
            {
                size = 0;
                return false;
            }
        }

        /// <summary>
        /// True for the root itself or a folder below it when every folder from the root down to it
        /// is a plain folder.
        /// </summary>
        public bool IsSafeDirectoryPath(string dir)
        {
            if (_disposed || string.IsNullOrEmpty(dir)) return false;
            try
            {
                var full = Normalize(dir);
                // The root is checked again, since it may have been replaced after Open.
                if (!IsPlainDirectory(_root)) return false;
                if (string.Equals(full, _root, PathComparison)) return true;
                if (!IsBelowRoot(full)) return false;

                var current = _root;
                var parts = full.Substring(Prefix.Length).Split(
                    new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    current = Path.Combine(current, part);
                    if (!IsPlainDirectory(current)) return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Deletes an empty plain folder strictly inside the root; never the root itself.</summary>
        public bool TryDeleteEmptyDirectory(string dir)
        {
            if (_disposed || string.IsNullOrEmpty(dir)) return false;
            try
            {
                var full = Normalize(dir);
                if (!IsBelowRoot(full) || !IsSafeDirectoryPath(full)) return false;
                // Non-recursive: a folder that is not empty throws and is kept.
                Directory.Delete(full, false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            _disposed = true;
        }

        string Prefix => _root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? _root : _root + Path.DirectorySeparatorChar;

        bool IsBelowRoot(string full)
        {
            return full.Length > Prefix.Length && full.StartsWith(Prefix, PathComparison);
        }

        /// <summary>Full path without a trailing separator, except for a drive or file-system root.</summary>
        static string Normalize(string path)
        {
            var full = Path.GetFullPath(path);
            var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var root = Path.GetPathRoot(full) ?? "";
            return trimmed.Length < root.Length ? root : trimmed;
        }

        static bool IsPlainDirectory(string path)
        {
            var attributes = File.GetAttributes(path);
            return (attributes & FileAttributes.Directory) != 0 && (attributes & FileAttributes.ReparsePoint) == 0;
        }
    }
}
