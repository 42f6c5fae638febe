using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CpuGuard
{
    /// <summary>
    /// Suspends and resumes whole processes. With a list file, the frozen processes are written
    /// down, so the next start can wake what a crash left frozen.
    /// </summary>
    internal sealed class Freezer
    {
        sealed class Frozen
        {
            public string Name;
            public long Create;
            public bool Manual;
        }

        readonly string listPath;
        readonly Dictionary<int, Frozen> frozen = new Dictionary<int, Frozen>();
        bool changed;

        public Freezer(string listPath)
        {
            this.listPath = listPath;
        }

        public static string DefaultListPath
        {
            get { return Path.Combine(Path.GetDirectoryName(SettingsFile.DefaultPath), "frozen.txt"); }
        }

        public int Count { get { return frozen.Count; } }

        public int AppCount
        {
            get { return frozen.Values.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count(); }
        }

        public bool IsFrozen(string name)
        {
            return frozen.Values.Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsManual(string name)
        {
            return frozen.Values.Any(f => f.Manual && f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each line of the list is "pid create-time". A listed process is woken only while it
        /// still runs with that create time, so a reused pid is left alone.
        /// </summary>
        public static int Recover(string path, List<ProcInfo> procs)
        {
            if (!File.Exists(path))
                return 0;
            Dictionary<int, ProcInfo> live = ProcInfo.Index(procs);
            int woke = 0;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(' ');
                int pid;
                long create;
                ProcInfo p;
                if (f.Length == 2 && int.TryParse(f[0], out pid) && long.TryParse(f[1], out create)
                        && live.TryGetValue(pid, out p) && p.CreateTime == create && Resume(pid))
                    woke++;
            }
            File.Delete(path);
            return woke;
        }

        public string Freeze(ProcInfo p, bool manual)
        {
            Frozen f;
            // Suspending is counted by Windows: a second suspend would need a second resume.
            if (frozen.TryGetValue(p.Pid, out f) && f.Create == p.CreateTime)
            {
                f.Manual |= manual;
                return null;
            }
            IntPtr h = Native.OpenProcess(Native.PROCESS_SUSPEND_RESUME, false, p.Pid);
            if (h == IntPtr.Zero)
                return ProcessControl.Error(true);
            int status = Native.NtSuspendProcess(h);
            Native.CloseHandle(h);
            if (status != 0)
                return "suspend failed (0x" + status.ToString("x8") + ")";
            frozen[p.Pid] = new Frozen { Name = p.Name, Create = p.CreateTime, Manual = manual };
            changed = true;
            return null;
        }

        public bool ThawAuto(int pid)
        {
            Frozen f;
            if (!frozen.TryGetValue(pid, out f) || f.Manual)
                return false;
            frozen.Remove(pid);
            changed = true;
            return Resume(pid);
        }

        /// <summary>Thaws the app's processes; with a null name, every frozen process.</summary>
        public int ThawApp(string name, List<ProcInfo> procs)
        {
            Dictionary<int, ProcInfo> live = ProcInfo.Index(procs);
            int n = 0;
            foreach (var kv in frozen.ToList())
            {
                if (name != null && !kv.Value.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    continue;
                frozen.Remove(kv.Key);
                changed = true;
                ProcInfo p;
                if (live.TryGetValue(kv.Key, out p) && p.CreateTime == kv.Value.Create && Resume(kv.Key))
                    n++;
            }
            return n;
        }

        public void ThawAll(List<ProcInfo> procs)
        {
            ThawApp(null, procs);
        }

        public List<string> Sweep(List<ProcInfo> procs)
        {
            if (frozen.Count == 0)
                return null;
            Dictionary<int, ProcInfo> live = ProcInfo.Index(procs);
            foreach (var kv in frozen.ToList())
            {
                ProcInfo p;
                if (!live.TryGetValue(kv.Key, out p) || p.CreateTime != kv.Value.Create)
                {
                    frozen.Remove(kv.Key);
                    changed = true;
                }
            }
            // Freezing needs a window, and switching to that window is how the app is opened
            // again.
            string name = WindowInfo.AppOf(Native.GetForegroundWindow(), procs);
            if (name == null || !IsFrozen(name) || ThawApp(name, procs) == 0)
                return null;
            return new List<string> { name };
        }

        public void Flush()
        {
            if (!changed || listPath == null)
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(listPath));
                File.WriteAllLines(listPath, frozen.Select(kv => kv.Key + " " + kv.Value.Create));
                changed = false;
            }
            catch
            {
                // Flush runs on every tick with no handler around it. A list that can't be
                // written now is tried again on the next one.
            }
        }

        static bool Resume(int pid)
        {
            IntPtr h = Native.OpenProcess(Native.PROCESS_SUSPEND_RESUME, false, pid);
            if (h == IntPtr.Zero)
                return false;
            int status = Native.NtResumeProcess(h);
            Native.CloseHandle(h);
            return status == 0;
        }
    }
}
