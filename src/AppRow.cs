namespace CpuGuard
{
    // One line of the app list: every process of one name, added up.
    internal sealed class AppRow
    {
        public string Key;      // Process name, "chrome.exe"
        public string Title;
        public int Image;       // Index in the list's images; 0 is the grey placeholder
        public int AnyPid;      // One of its processes, for the path and icon
        public int Count;
        public double Cpu;
        public long Memory;
        public bool Self;
        public bool Protected;
        public bool HasWindow;
        public bool Frozen;
    }

    // What is known of a process name for the whole run.
    internal sealed class AppMeta
    {
        public string Title;
        public int Image;
        public string Path;
    }
}
