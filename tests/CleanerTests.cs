/*
 * Tests Cleaner.Scan and Cleaner.Clean on a fresh temporary tree built for each test. The root
 * holds a.tmp (100 bytes) and a sub folder with b.log (200 bytes), thumbcache_32.db (50 bytes) and
 * an empty folder. A second folder outside the root must survive every clean. xUnit builds a new
 * instance for each test, so the constructor creates both folders and Dispose deletes them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using GalteLix.Core;
using Xunit;

namespace GalteLix.Tests
{
    public class CleanerTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "galtelix-clean-" + Guid.NewGuid().ToString("N"));
        readonly string _outside = Path.Combine(Path.GetTempPath(), "galtelix-keep-" + Guid.NewGuid().ToString("N"));

        public CleanerTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "sub", "empty"));
            File.WriteAllBytes(Path.Combine(_root, "a.tmp"), new byte[100]);
            File.WriteAllBytes(Path.Combine(_root, "sub", "b.log"), new byte[200]);
            File.WriteAllBytes(Path.Combine(_root, "sub", "thumbcache_32.db"), new byte[50]);
            Directory.CreateDirectory(_outside);
            File.WriteAllBytes(Path.Combine(_outside, "precious.txt"), new byte[7]);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
            Directory.Delete(_outside, true);
        }

        /// <summary>
        /// Builds a clean item whose only path is the root, with an optional filter for file paths.
        /// </summary>
        CleanItem Item(Func<string, bool> filter = null) =>
            new CleanItem("test", "Test", "اختبار", "d", "d", () => new[] { _root }, filter: filter);

        [Fact]
        public void CleansFilesAndEmptyFoldersButKeepsTheRoot()
        {
            var item = Item();
            Cleaner.Scan(item);
            // The three files give 100 + 200 + 50 = 350 bytes, and the empty folder adds nothing
            // to the count.
            Assert.Equal(350, item.Size);
            Assert.Equal(3, item.Count);

            // Clean returns the number of bytes it removed.
            Assert.Equal(350, Cleaner.Clean(item));
            Assert.True(Directory.Exists(_root));
            Assert.Empty(Directory.GetFileSystemEntries(_root));
            Assert.Equal(0, item.Size);
        }

        [Fact]
        public void FilterTakesOnlyMatchingFilesAndNoFolders()
        {
            var item = Item(f => Path.GetFileName(f).StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase));
            // Counting sub's thumbcache_32.db would give 80 bytes. The expected 30 is this file
            // alone.
            File.WriteAllBytes(Path.Combine(_root, "thumbcache_1.db"), new byte[30]);
            Cleaner.Scan(item);
            // Without a walk into folders only the root's own files are candidates.
            Assert.Equal(30, item.Size);
            Assert.Equal(30, Cleaner.Clean(item));
            // Files that don't match and all folders are left in place.
            Assert.True(File.Exists(Path.Combine(_root, "a.tmp")));
            Assert.True(Directory.Exists(Path.Combine(_root, "sub", "empty")));
        }

        [Fact]
        public void NeverFollowsALinkOutOfTheRoot()
        {
            // The link is made with ln -s, so this test needs a system that has ln. The link sits
            // inside the root but points outside it.
            Process.Start("ln", "-s \"" + _outside + "\" \"" + Path.Combine(_root, "link") + "\"").WaitForExit();
            var item = Item();
            Cleaner.Clean(item);
            Assert.True(File.Exists(Path.Combine(_outside, "precious.txt")));
            // The root's own files are still cleaned even though the link is there.
            Assert.False(File.Exists(Path.Combine(_root, "a.tmp")));

            // A root that is itself a link is not cleaned at all.
            var linked = new CleanItem("link", "L", "L", "d", "d", () => new[] { Path.Combine(_root, "link") });
            Assert.Equal(0, Cleaner.Clean(linked));
            Assert.True(File.Exists(Path.Combine(_outside, "precious.txt")));
        }

        [Fact]
        public void RecycleBinQueryHasTheLayoutOfThisProcess()
        {
            // SHQueryRecycleBin refuses a structure whose size is not Windows' own: 20 bytes packed in a
            // 32-bit process, 24 with the sizes 8-aligned in a 64-bit one.
            var info = typeof(Native).GetNestedType("SHQUERYRBINFO", BindingFlags.NonPublic);
            // The first field is a 4-byte size. When the struct is packed, i64Size starts right
            // after it at 4; when it is 8-aligned, i64Size starts at 8. Both match IntPtr.Size.
            Assert.Equal(IntPtr.Size == 8 ? 24 : 20, Marshal.SizeOf(info));
            Assert.Equal(IntPtr.Size, (int)Marshal.OffsetOf(info, "i64Size"));
        }
    }
}
