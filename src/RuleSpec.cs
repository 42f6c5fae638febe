namespace CpuGuard
{
    // How matching processes are slowed.
    internal enum BoostMode { Slow, Freeze }

    internal enum RuleKind { Block, Limit, Efficiency, Exempt }

    /// <summary>
    /// A rule names processes, exactly or by a wildcard pattern, and says what to do with those
    /// that match.
    /// </summary>
    internal struct RuleSpec
    {
        public string Name;     // "chrome.exe", "*.exe"
        public RuleKind Kind;
        public int Percent;
    }

    internal struct Outcome
    {
        public int Done;      // Settings changed
        public int Failed;    // Windows or file rejected the change
        public string Error;  // The first thing that failed, for the log
    }
}
