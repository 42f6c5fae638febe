using System;
using System.Collections.Generic;

namespace CpuGuard
{
    // Which process owns which window.
    internal static class WindowInfo
    {
        // The name of the process that owns the window; null when there is no window or its
        // owner is not in procs.
        public static string AppOf(IntPtr hwnd, List<ProcInfo> procs)
        {
            if (hwnd == IntPtr.Zero)
                return null;
            uint pid;
            Native.GetWindowThreadProcessId(hwnd, out pid);
            foreach (ProcInfo p in procs)
            {
                if (p.Pid == (int)pid)
                    return p.Name;
            }
            return null;
        }

        // The pids that own a visible top-level window.
        public static HashSet<int> VisiblePids()
        {
            HashSet<int> pids = new HashSet<int>();
            Native.EnumWindows(delegate(IntPtr hwnd, IntPtr lParam)
            {
                uint pid;
                if (Native.IsWindowVisible(hwnd) && Native.GetWindowThreadProcessId(hwnd, out pid) != 0)
                    pids.Add((int)pid);
                return true;
            }, IntPtr.Zero);
            return pids;
        }
    }
}
