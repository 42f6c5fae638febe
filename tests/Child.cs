using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The tests change real processes and share one display: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CpuGuard.Tests
{
    // A process the test starts itself: a copy of a system program under a name of the test's
    // own, so that rules and Focus boost can tell it from everything else. "yes" spins,
    // "sleep" idles, "xterm" shows a window.
    internal sealed class Child : IDisposable
    {
        // New for each run: in a PID namespace the pid, and so a folder named by it, comes again.
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "cpuguard-tests-" + Guid.NewGuid().ToString("N"));

        public readonly Process Process;
        public readonly string Name;
        public int Pid { get { return Process.Id; } }

        public Child(string program, string name, string args = "")
        {
            Name = name;
            Directory.CreateDirectory(Dir);
            string copy = Path.Combine(Dir, name);
            string script = "[ -e '" + copy + "' ] || cp \"$(command -v " + program + ")\" '" + copy + "'; exec '" + copy + "' " + args + " </dev/null >/dev/null 2>&1";
            Process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + script.Replace("\"", "\\\"") + "\"") { UseShellExecute = false });
            // The shell replaces itself with the copy; wait until it has.
            for (int i = 0; i < 100 && !Running(); i++)
                Thread.Sleep(50);
        }

        bool Running()
        {
            try { return Path.GetFileName(File.ReadAllText("/proc/" + Pid + "/cmdline").Split('\0')[0]) == Name; }
            catch (IOException) { return false; }
        }

        // The fields of /proc/PID/stat after the name: the state letter first.
        string[] Stat()
        {
            string stat = File.ReadAllText("/proc/" + Pid + "/stat");
            return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
        }

        // R running, S sleeping, T stopped, Z gone.
        public char State
        {
            get
            {
                try { return Stat()[0][0]; }
                catch (IOException) { return 'Z'; }
            }
        }

        // The nice value: the stand-in's priority class.
        public int Nice
        {
            get { return int.Parse(Stat()[16]); }
        }

        public bool Exited
        {
            get { return Process.WaitForExit(0) || State == 'Z'; }
        }

        public void Dispose()
        {
            try
            {
                if (!Process.HasExited)
                {
                    Process.Kill();
                    Process.WaitForExit(2000);
                }
            }
            catch { }
        }
    }
}
