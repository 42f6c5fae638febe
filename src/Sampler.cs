using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CpuGuard
{
    // Reads the running processes and the whole machine's CPU and memory load.
    internal sealed class Sampler
    {
        // The CPU time of each process at the last Sample, with its create time, so that a
        // reused pid starts over instead of taking the old process's time.
        Dictionary<int, Times> last = new Dictionary<int, Times>();
        long lastIdle, lastSystem;

        public double TotalCpu { get; private set; }
        public int MemoryLoad { get; private set; }

        // Each process's CPU share is over the time since the previous Sample: 0 for a process
        // seen for the first time.
        public List<ProcInfo> Sample()
        {
            long idle, kernel, user;
            Native.GetSystemTimes(out idle, out kernel, out user);
            // Kernel time includes idle time: the two together are all the cores' time.
            long system = kernel + user - lastSystem;
            if (lastSystem > 0 && system > 0)
                TotalCpu = 100.0 * (system - (idle - lastIdle)) / system;
            lastIdle = idle;
            lastSystem = kernel + user;

            Dictionary<int, Times> now = new Dictionary<int, Times>();
            List<ProcInfo> procs = Read(now);
            foreach (ProcInfo p in procs)
            {
                Times was, cur;
                if (system > 0 && now.TryGetValue(p.Pid, out cur) && last.TryGetValue(p.Pid, out was) && was.Create == cur.Create)
                    p.Cpu = 100.0 * (cur.Cpu - was.Cpu) / system;
            }
            last = now;

            Native.MEMORYSTATUSEX memory = new Native.MEMORYSTATUSEX();
            memory.dwLength = (uint)Marshal.SizeOf(typeof(Native.MEMORYSTATUSEX));
            if (Native.GlobalMemoryStatusEx(ref memory))
                MemoryLoad = (int)memory.dwMemoryLoad;
            return procs;
        }

        // The current processes, for an action; the CPU shares are left at 0 and the baseline of
        // Sample stays where it was.
        public List<ProcInfo> Fresh()
        {
            return Read(null);
        }

        static List<ProcInfo> Read(Dictionary<int, Times> times)
        {
            List<ProcInfo> procs = new List<ProcInfo>();
            IntPtr snapshot = Native.CreateToolhelp32Snapshot(Native.TH32CS_SNAPPROCESS, 0);
            if (snapshot == Native.INVALID_HANDLE_VALUE)
                return procs;
            try
            {
                Native.PROCESSENTRY32 entry = new Native.PROCESSENTRY32();
                entry.dwSize = (uint)Marshal.SizeOf(typeof(Native.PROCESSENTRY32));
                for (bool more = Native.Process32FirstW(snapshot, ref entry); more; more = Native.Process32NextW(snapshot, ref entry))
                {
                    ProcInfo p = new ProcInfo();
                    p.Pid = (int)entry.th32ProcessID;
                    p.ParentPid = (int)entry.th32ParentProcessID;
                    p.Name = entry.szExeFile;
                    procs.Add(p);
                    // Processes of other users and Windows' own may refuse: they are listed
                    // without times or memory.
                    IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, p.Pid);
                    if (h == IntPtr.Zero)
                        continue;
                    long create, exit, kernel, user;
                    if (Native.GetProcessTimes(h, out create, out exit, out kernel, out user))
                    {
                        p.CreateTime = create;
                        if (times != null)
                            times[p.Pid] = new Times { Create = create, Cpu = kernel + user };
                    }
                    Native.PROCESS_MEMORY_COUNTERS_EX memory;
                    if (Native.K32GetProcessMemoryInfo(h, out memory, (uint)Marshal.SizeOf(typeof(Native.PROCESS_MEMORY_COUNTERS_EX))))
                        p.PrivateBytes = (long)memory.PrivateUsage.ToUInt64();
                    Native.CloseHandle(h);
                }
            }
            finally
            {
                Native.CloseHandle(snapshot);
            }
            return procs;
        }

        struct Times
        {
            public long Create;
            public long Cpu;
        }
    }
}
