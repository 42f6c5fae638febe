using System.Collections.Generic;

namespace CpuGuard
{
    // One running process, as a Sampler saw it.
    internal sealed class ProcInfo
    {
        public int Pid;
        public int ParentPid;
        public string Name;        // the executable's file name, "chrome.exe"
        public long CreateTime;    // FILETIME; tells a reused pid from the process that had it
        public double Cpu;         // percent of the whole machine, all cores
        public long PrivateBytes;

        public static Dictionary<int, ProcInfo> Index(List<ProcInfo> procs)
        {
            Dictionary<int, ProcInfo> byPid = new Dictionary<int, ProcInfo>(procs.Count);
            foreach (ProcInfo p in procs)
                byPid[p.Pid] = p;
            return byPid;
        }
    }
}
