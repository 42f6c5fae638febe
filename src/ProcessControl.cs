using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CpuGuard
{
    // What CPU Guard does to a process. Each action returns null on success, else a short error
    // text; "access denied" is what MainForm.ShowFailure looks for.
    internal static class ProcessControl
    {
        // Windows' own processes: closing, slowing or freezing them could hang the PC, and the
        // shell and its hosts are what every app is started from.
        static readonly HashSet<string> Protected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "[System Process]", "System", "Secure System", "Registry", "Memory Compression",
            "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe", "services.exe", "lsass.exe", "LsaIso.exe",
            "svchost.exe", "dwm.exe", "fontdrvhost.exe", "sihost.exe", "ctfmon.exe", "audiodg.exe", "explorer.exe",
            "ShellExperienceHost.exe", "StartMenuExperienceHost.exe", "SearchHost.exe", "TextInputHost.exe",
            "RuntimeBroker.exe", "taskhostw.exe", "conhost.exe", "dllhost.exe", "spoolsv.exe", "MsMpEng.exe",
            "LogonUI.exe", "userinit.exe"
        };

        // The job that caps each limited process, so the cap can be lifted again.
        static readonly Dictionary<int, IntPtr> jobs = new Dictionary<int, IntPtr>();

        public static bool IsProtected(string name)
        {
            return Protected.Contains(name);
        }

        // Remembers the priority class in priority and sets idle.
        public static string Slow(int pid, out uint priority)
        {
            priority = Native.NORMAL_PRIORITY_CLASS;
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION | Native.PROCESS_SET_INFORMATION, false, pid);
            if (h == IntPtr.Zero)
                return Error(true);
            string error = null;
            uint was = Native.GetPriorityClass(h);
            if (was == 0 || !Native.SetPriorityClass(h, Native.IDLE_PRIORITY_CLASS))
                error = Error(false);
            else
                priority = was;
            Native.CloseHandle(h);
            return error;
        }

        public static string Unslow(int pid, uint priority)
        {
            IntPtr h = Native.OpenProcess(Native.PROCESS_SET_INFORMATION, false, pid);
            if (h == IntPtr.Zero)
                return Error(true);
            string error = Native.SetPriorityClass(h, priority) ? null : Error(false);
            Native.CloseHandle(h);
            return error;
        }

        public static string Kill(int pid)
        {
            IntPtr h = Native.OpenProcess(Native.PROCESS_TERMINATE, false, pid);
            if (h == IntPtr.Zero)
                return Error(true);
            string error = Native.TerminateProcess(h, 1) ? null : Error(false);
            Native.CloseHandle(h);
            return error;
        }

        // Caps the process at percent of the whole machine, in a job object of its own.
        public static string Limit(int pid, int percent)
        {
            IntPtr h = Native.OpenProcess(Native.PROCESS_SET_QUOTA | Native.PROCESS_TERMINATE, false, pid);
            if (h == IntPtr.Zero)
                return Error(true);
            IntPtr job;
            if (!jobs.TryGetValue(pid, out job))
            {
                job = Native.CreateJobObjectW(IntPtr.Zero, null);
                if (job != IntPtr.Zero)
                    jobs[pid] = job;
            }
            // A process already in the job (the cap only changes) or a job left by an earlier
            // process with this pid (it is empty now) can both be assigned again.
            string error = null;
            if (job == IntPtr.Zero || !SetRate(job, Native.JOB_OBJECT_CPU_RATE_CONTROL_ENABLE | Native.JOB_OBJECT_CPU_RATE_CONTROL_HARD_CAP, (uint)percent * 100)
                || !Native.AssignProcessToJobObject(job, h))
                error = Error(false);
            Native.CloseHandle(h);
            return error;
        }

        public static string Unlimit(int pid)
        {
            IntPtr job;
            if (!jobs.TryGetValue(pid, out job))
                return null;
            string error = SetRate(job, 0, 0) ? null : Error(false);
            // The job lives on with the process in it, its cap off; a new limit makes a new job.
            Native.CloseHandle(job);
            jobs.Remove(pid);
            return error;
        }

        // On: idle priority and EcoQoS. Off: normal priority, and the power throttling left to
        // Windows again.
        public static string Efficiency(int pid, bool on)
        {
            IntPtr h = Native.OpenProcess(Native.PROCESS_SET_INFORMATION, false, pid);
            if (h == IntPtr.Zero)
                return Error(true);
            Native.PROCESS_POWER_THROTTLING_STATE state = new Native.PROCESS_POWER_THROTTLING_STATE();
            state.Version = 1;
            state.ControlMask = state.StateMask = on ? Native.PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0;
            string error = null;
            if (!Native.SetPriorityClass(h, on ? Native.IDLE_PRIORITY_CLASS : Native.NORMAL_PRIORITY_CLASS)
                || !Native.SetProcessInformation(h, Native.ProcessPowerThrottling, ref state, (uint)Marshal.SizeOf(state)))
                error = Error(false);
            Native.CloseHandle(h);
            return error;
        }

        // The executable's full path; null when it can't be read.
        public static string GetPath(int pid)
        {
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero)
                return null;
            StringBuilder path = new StringBuilder(1024);
            uint size = (uint)path.Capacity;
            bool ok = Native.QueryFullProcessImageNameW(h, 0, path, ref size);
            Native.CloseHandle(h);
            return ok ? path.ToString() : null;
        }

        static bool SetRate(IntPtr job, uint flags, uint rate)
        {
            Native.JOBOBJECT_CPU_RATE_CONTROL_INFORMATION info = new Native.JOBOBJECT_CPU_RATE_CONTROL_INFORMATION();
            info.ControlFlags = flags;
            info.CpuRate = rate;
            return Native.SetInformationJobObject(job, Native.JobObjectCpuRateControlInformation, ref info, (uint)Marshal.SizeOf(info));
        }

        // Read right after the failed call, before anything else can change it. The Freezer's
        // texts come from here too.
        internal static string Error(bool opening)
        {
            int code = Marshal.GetLastWin32Error();
            if (code == Native.ERROR_ACCESS_DENIED)
                return "access denied";
            // OpenProcess answers a pid that no longer runs with ERROR_INVALID_PARAMETER.
            if (opening && code == 87)
                return "process not found";
            return "error " + code;
        }
    }
}
