using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GalteLix.Core
{
    /// <summary>The Windows API calls the program makes, with the small wrappers its callers use.</summary>
    public static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct FILETIME
        {
            public uint Low;
            public uint High;
            public ulong Value => ((ulong)High << 32) | Low;
        }

        [StructLayout(LayoutKind.Sequential)]
        public sealed class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>Packed in a 32-bit process (20 bytes), 8-aligned in a 64-bit one (24 bytes): cbSize, a DWORD,
        /// is pointer-sized here so it also covers the 64-bit padding.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct SHQUERYRBINFO
        {
            public IntPtr cbSize;
            public long i64Size;
            public long i64NumItems;
        }

        public const uint SHERB_NOCONFIRMATION = 0x1;
        public const uint SHERB_NOPROGRESSUI = 0x2;
        public const uint SHERB_NOSOUND = 0x4;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buffer);

        [DllImport("kernel32.dll")]
        public static extern ulong GetTickCount64();

        /// <summary>Timer resolutions in 100 ns units; returns an NTSTATUS, 0 on success.</summary>
        [DllImport("ntdll.dll")]
        public static extern int NtQueryTimerResolution(out uint minimum, out uint maximum, out uint current);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHEmptyRecycleBin(IntPtr hwnd, string rootPath, uint flags);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHQueryRecycleBin(string rootPath, ref SHQUERYRBINFO info);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, UIntPtr wParam, string lParam,
            uint flags, uint timeout, out UIntPtr result);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimum, IntPtr maximum);

        /// <summary>Size and item count of the Recycle Bin on every drive; false when the shell cannot tell.</summary>
        public static bool QueryRecycleBin(out long bytes, out long count)
        {
            bytes = count = 0;
            try
            {
                SHQUERYRBINFO info = new SHQUERYRBINFO { cbSize = (IntPtr)Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
                if (SHQueryRecycleBin(null, ref info) != 0) return false;
                bytes = info.i64Size;
                count = info.i64NumItems;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Tells Explorer and other windows that settings changed, so most tweaks show without a
        /// sign-out. Best effort: a hung window or a missing user32 must not fail the tweak.</summary>
        public static void BroadcastSettingChange()
        {
            const uint WM_SETTINGCHANGE = 0x001A, SMTO_ABORTIFHUNG = 0x0002;
            IntPtr broadcast = new IntPtr(0xFFFF);
            try
            {
                SendMessageTimeout(broadcast, WM_SETTINGCHANGE, UIntPtr.Zero, "Policy", SMTO_ABORTIFHUNG, 1000, out _);
                SendMessageTimeout(broadcast, WM_SETTINGCHANGE, UIntPtr.Zero, null, SMTO_ABORTIFHUNG, 1000, out _);
            }
            catch { }
        }

        /// <summary>Windows 11 rounded corners for the borderless window; Windows 10 ignores the request.</summary>
        public static void RoundCorners(IntPtr hwnd)
        {
            const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWCP_ROUND = 2;
            int preference = DWMWCP_ROUND;
            try { DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int)); }
            catch { }
        }

        /// <summary>
        /// Lowers the program's own footprint while its window is in the background: below-normal
        /// priority while quiet, and the working set trimmed while gone (hidden or minimized).
        /// Normal priority comes back with the window.
        /// </summary>
        public static void SetBackgroundMode(bool quiet, bool gone)
        {
            try
            {
                using (Process self = Process.GetCurrentProcess())
                {
                    self.PriorityClass = quiet ? ProcessPriorityClass.BelowNormal : ProcessPriorityClass.Normal;
                    if (gone) SetProcessWorkingSetSize(self.Handle, new IntPtr(-1), new IntPtr(-1));
                }
            }
            catch { }
        }
    }
}
