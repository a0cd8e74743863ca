/*
 * Declares the user32 calls the program uses and finds Chrome's windows by process. ChromePids
 * snapshots the ids of processes named chrome, and ListChromeTopWindows keeps the visible
 * top-level windows they own. FindNewChromeWindow compares that list with a baseline taken earlier
 * to spot a window that has appeared since. Handles cross these helpers as long values and are
 * turned back into IntPtr where they are used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace XCompose
{
    // user32 的 P/Invoke 层 + Chrome 顶层窗口枚举
    internal static class Win32
    {
        public const int WM_HOTKEY = 0x0312;
        public const int WM_CLOSE = 0x0010;
        public const int MOD_NOREPEAT = 0x4000;
        /// <summary>
        /// Insert-after handles for SetWindowPos that make a window top-most or remove that state.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
            public int Width { get { return Right - Left; } }
            public int Height { get { return Bottom - Top; } }
        }

        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] public static extern bool MoveWindow(IntPtr hWnd, int x, int y, int w, int h, bool repaint);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int w, int h, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] public static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll", EntryPoint = "PostMessageW")] static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public static List<int> ChromePids()
        {
            List<int> pids = new List<int>();
            // Ids are taken at call time and each Process is disposed at once; a Chrome started
            // later is not in the list.
            foreach (Process p in Process.GetProcessesByName("chrome")) { pids.Add(p.Id); p.Dispose(); }
            return pids;
        }

        public static bool IsChromeTopWindow(IntPtr hWnd, List<int> pids)
        {
            uint pid;
            GetWindowThreadProcessId(hWnd, out pid);
            // Hidden windows are excluded even when Chrome owns them.
            return IsWindowVisible(hWnd) && pids.Contains((int)pid);
        }

        // Z 序由上到下列出 Chrome 进程的可见顶层窗口
        public static List<long> ListChromeTopWindows(List<int> pids)
        {
            List<long> wins = new List<long>();
            // With no Chrome process there is nothing to match, so enumeration is skipped.
            if (pids.Count == 0) return wins;
            EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                if (IsChromeTopWindow(h, pids)) wins.Add(h.ToInt64());
                // Returning true keeps EnumWindows going, so every top-level window is checked.
                return true;
            }, IntPtr.Zero);
            return wins;
        }

        // 基线之外、且不是 current 的 Chrome 顶层窗口(Z 序最上者);没有则 0
        public static long FindNewChromeWindow(HashSet<long> baseline, long current)
        {
            // The pid list is rebuilt on each call, so a window from a newly started Chrome
            // counts. Example: baseline {0x100, 0x200}, current 0x300 and windows [0x300, 0x400,
            // 0x100] give 0x400.
            foreach (long h in ListChromeTopWindows(ChromePids()))
                if (!baseline.Contains(h) && h != current) return h;
            return 0;
        }

        public static RECT GetWindowRectS(IntPtr hWnd)
        {
            RECT r;
            GetWindowRect(hWnd, out r);
            return r;
        }

        public static string GetTitle(IntPtr hWnd)
        {
            StringBuilder sb = new StringBuilder(512);
            // Titles longer than the buffer are cut; a window with no title, or a failed call,
            // gives the empty string.
            return GetWindowText(hWnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }

        public static void CloseWindowGracefully(IntPtr hWnd)
        {
            // Posts WM_CLOSE and returns without waiting, so the window may still exist right
            // afterwards; the PostMessage result is not checked.
            PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }

        // 系统 DPI / 96
        public static double SystemScale()
        {
            // Reads the desktop's horizontal DPI; for example, 144 DPI gives 1.5 and 96 gives 1.0.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96.0;
        }
    }
}
