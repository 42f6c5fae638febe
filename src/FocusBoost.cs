using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CpuGuard {
    // Gives the app you are using every bit of CPU while the PC is busy.
    // When total CPU rises - a video, winget/choco upgrade, build, sync, scan -
    // every other user app that is using 1.5% or more is slowed into the quiet lane,
    // and the moment the PC goes back to normal everything is restored by itself.
    internal sealed class FocusBoost {
        /// <summary>
        /// The threshold applies to all processes of one name together. Three processes at 0.6%
        /// each make 1.8%, so that app counts as working.
        /// </summary>
        public const double BusyApp = 1.5; // CPU% at which an app counts as working

        /// <summary>
        /// Apps seen in the foreground within this window are treated as in use when boosting
        /// starts.
        /// </summary>
        const long RecentMs = 30000;       // an app the PC is doing something with counts as in use for this long

        readonly Freezer freezer;
        public FocusBoost(Freezer freezer) { this.freezer = freezer; }

        // Real-time apps: calls, chat, streaming, remote desktop and music players
        // are never slowed.
        static readonly HashSet<string> RealTime = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Zoom.exe", "ms-teams.exe", "Teams.exe", "Skype.exe", "Discord.exe", "WhatsApp.exe", "CiscoCollabHost.exe", "webexmta.exe",
            "obs64.exe", "obs32.exe", "Spotify.exe", "vlc.exe", "AnyDesk.exe", "TeamViewer.exe", "mstsc.exe", "msrdc.exe", "Wispr Flow.exe"
        };

        /// <summary>
        /// Keyed by pid. An entry belongs to its process only while Create matches the process
        /// start time, which guards against pid reuse.
        /// </summary>
        readonly Dictionary<int, Slowed> slowed = new Dictionary<int, Slowed>();
        readonly Dictionary<string, long> recent = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> inUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly int selfPid = Process.GetCurrentProcess().Id;

        /// <summary>
        /// -1 means the timer is not running.
        /// </summary>
        long highSince = -1, lowSince = -1;

        public bool Active { get; private set; }
        public bool Enabled = true;
        public BoostMode Mode;
        public int StartAt = 80;
        public int StartAfterMs = 1500;
        public int StopAfterMs = 8000;
        public string Foreground { get; private set; }

        internal Predicate<string> TestFilter;
        internal Func<List<ProcInfo>, string> TestForeground;

        public event Action<string> Logged;

        public int SlowedApps { get { return CountApps(false); } }
        public int FrozenApps { get { return CountApps(true); } }

        int CountApps(bool frozen) {
            return slowed.Values.Where(s => !s.Failed && s.Frozen == frozen && (!frozen || freezer.IsFrozen(s.Name))).Select(s => s.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        }

        public bool IsSlowed(string name) {
            foreach (Slowed s in slowed.Values) {
                if (!s.Failed && !s.Frozen && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public bool IsTouched(string name) {
            foreach (Slowed s in slowed.Values) {
                if (!s.Failed && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public bool IsInUse(string name) {
            return Active && inUse.Contains(name);
        }

        public void Update(List<ProcInfo> procs, double totalCpu, RuleBook rules) {
            if (!Enabled) {
                if (Active) Stop(procs, rules, "Focus boost turned off");
                // Switched on again, the busy wait starts from zero.
                highSince = lowSince = -1;
                return;
            }

            long now = clock.ElapsedMilliseconds;
            string fg = TestForeground != null ? TestForeground(procs) : ForegroundApp(procs);
            if (fg != null) {
                Foreground = fg;
                recent[fg] = now;
            }

            // Hysteresis with StartAt 80: CPU at 80% or more starts the busy timer, below 70%
            // starts the calm timer, and 70-79% resets both. Any dip below StartAt restarts the
            // busy wait from zero.
            if (totalCpu >= StartAt) {
                if (highSince < 0) highSince = now;
                lowSince = -1;
            } else {
                highSince = -1;
                if (totalCpu < StartAt - 10) {
                    if (lowSince < 0) lowSince = now;
                } else {
                    lowSince = -1; // dead band between Start at and Stop at - keep the current state
                }
            }

            if (!Active) {
                // Boosting starts only after CPU has stayed at or above StartAt for StartAfterMs
                // (1.5 s by default). recent is pruned only while idle.
                if (highSince < 0 || now - highSince < StartAfterMs) {
                    Prune(now);
                    return;
                }
                Start(now, totalCpu);
            } else if (lowSince >= 0 && now - lowSince >= StopAfterMs) {
                Stop(procs, rules, "PC is back to normal");
                return;
            }

            if (fg != null) inUse.Add(fg);
            // GiveBack runs first, so an app that became in use is restored before the slowing
            // pass. SlowBusyApps then skips its pids because they are in the used set.
            HashSet<int> used = InUsePids(procs);
            GiveBack(procs, rules, used);
            SlowBusyApps(procs, rules, used);
        }

        // The user just switched to this app (before the next sample) - it is the
        // app in use even if an update tick raced it.
        public void NoteForeground(string name, List<ProcInfo> procs, RuleBook rules) {
            if (name == null) return;
            Foreground = name;
            recent[name] = clock.ElapsedMilliseconds;
            if (!Active) return;
            inUse.Add(name);
            if (procs != null) GiveBack(procs, rules, InUsePids(procs));
        }

        // The user switched the feature off from the tray menu.
        public void TurnOff(List<ProcInfo> procs, RuleBook rules) {
            if (Active) Stop(procs, rules, "Focus boost turned off");
        }

        // The options changed while the PC is busy: bring everything back to normal
        // first so the next update decides the new way from scratch.
        public void Reapply(List<ProcInfo> procs, RuleBook rules) {
            // Active is left as it is. Only the slowed entries are cleared, so the next Update
            // slows apps again under the new options.
            RestoreAll(procs, rules);
        }

        void Start(long now, double totalCpu) {
            Active = true;
            // inUse is rebuilt from the recent foreground history on every start, then only grows
            // until Stop.
            inUse.Clear();
            foreach (KeyValuePair<string, long> kv in recent) {
                if (now - kv.Value <= RecentMs) inUse.Add(kv.Key);
            }
            if (Foreground != null) inUse.Add(Foreground);
            Log("PC is busy (CPU " + Math.Round(totalCpu) + "%): Focus boost on. Full speed for " + (inUse.Count == 0 ? "the app in use" : string.Join(", ", inUse.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))));
        }

        void Stop(List<ProcInfo> procs, RuleBook rules, string why) {
            // Apps are restored while Active is still true, before the state is reset.
            int back = RestoreAll(procs, rules);
            Active = false;
            inUse.Clear();
            highSince = lowSince = -1;
            Log(why + ": Focus boost off" + (back > 0 ? ", " + RuleBook.Plural(back, "app", "apps") + " back to full speed" : ""));
        }

        // Every app slowed or frozen by the boost goes back to normal.
        // Returns the number of apps that got restored.
        public int RestoreAll(List<ProcInfo> procs, RuleBook rules) {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (slowed.Count == 0) return 0;
            Dictionary<int, ProcInfo> live = ProcInfo.Index(procs);
            foreach (KeyValuePair<int, Slowed> kv in slowed) {
                Slowed bs = kv.Value;
                ProcInfo p;
                // Skipped entries are cleared with the rest below, so nothing is left behind for a
                // process that exited or a reused pid.
                if (bs.Failed || !live.TryGetValue(kv.Key, out p) || p.CreateTime != bs.Create) continue;
                if (bs.Frozen) {
                    if (freezer.ThawAuto(kv.Key)) names.Add(bs.Name);
                } else {
                    Rule rule = rules == null ? null : rules.Find(bs.Name);
                    if (rule != null && rule.Kind == RuleKind.Efficiency) continue; // winding it down on purpose, not boosted
                    ProcessControl.Unslow(kv.Key, bs.Priority);
                    names.Add(bs.Name);
                }
            }
            slowed.Clear();
            // The count is of distinct app names, not of processes.
            return names.Count;
        }

        void GiveBack(List<ProcInfo> procs, RuleBook rules, HashSet<int> usedPids) {
            if (slowed.Count == 0) return;
            Dictionary<int, ProcInfo> live = ProcInfo.Index(procs);
            HashSet<string> audible = null;
            List<int> drop = null;
            List<string> back = null;
            foreach (KeyValuePair<int, Slowed> kv in slowed) {
                Slowed bs = kv.Value;
                ProcInfo p;
                bool same = live.TryGetValue(kv.Key, out p) && p.CreateTime == bs.Create;
                bool used = same && usedPids.Contains(kv.Key);
                // rules must not be null here, unlike in RestoreAll.
                Rule rule = same ? rules.Find(bs.Name) : null;
                bool playing = false;
                // The audio list is fetched at most once per call, and only when a plainly slowed
                // entry might be playing.
                if (same && !used && rule == null && !bs.Failed && !bs.Frozen) {
                    if (audible == null) audible = AudioApps(procs);
                    playing = audible.Contains(bs.Name);
                }
                // An entry is dropped when its process exited or its pid was reused, or when it is
                // now in use, has a rule or plays sound. Failed entries otherwise stay, so they
                // keep being skipped.
                if (!same || used || rule != null || playing) {
                    if (drop == null) drop = new List<int>();
                    drop.Add(kv.Key);
                    // Nothing is restored for a gone process, a failed entry or a slowed app with an
                    // efficiency rule, but the entry is still dropped. A frozen app is thawed.
                    if (same && !bs.Failed && (bs.Frozen || rule == null || rule.Kind != RuleKind.Efficiency)) {
                        bool restored;
                        if (bs.Frozen) restored = freezer.ThawAuto(kv.Key);
                        else { ProcessControl.Unslow(kv.Key, bs.Priority); restored = true; }
                        // Only restores caused by use or sound are logged. Restores caused by a
                        // new rule are silent.
                        if (restored && (used || playing)) {
                            string what = bs.Name + (used ? " (in use)" : " (playing sound)");
                            if (back == null) back = new List<string>();
                            if (!back.Contains(what)) back.Add(what);
                        }
                    }
                }
            }
            // Removal waits until the loop ends because the dictionary cannot change while it is
            // being enumerated.
            if (drop != null) foreach (int pid in drop) slowed.Remove(pid);
            if (back != null) Log("Back to full speed: " + string.Join(", ", back));
        }

        void SlowBusyApps(List<ProcInfo> procs, RuleBook rules, HashSet<int> usedPids) {
            Dictionary<string, double> totals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (ProcInfo p in procs) {
                if (p.Pid == 0 || p.Pid == selfPid || p.Cpu <= 0 || usedPids.Contains(p.Pid)) continue;
                double t; totals.TryGetValue(p.Name, out t);
                totals[p.Name] = t + p.Cpu;
            }
            Dictionary<string, List<ProcInfo>> candidates = new Dictionary<string, List<ProcInfo>>(StringComparer.OrdinalIgnoreCase);
            foreach (ProcInfo p in procs) {
                // This second pass keeps idle processes of a busy app, so every process of that
                // name is slowed or frozen together.
                if (p.Pid == 0 || p.Pid == selfPid || usedPids.Contains(p.Pid)) continue;
                double t;
                if (!totals.TryGetValue(p.Name, out t) || t < BusyApp) continue;

                Slowed bs; List<ProcInfo> entry;
                // Entries marked Failed also count as handled, so a process that could not be
                // slowed is not retried every tick.
                if (slowed.TryGetValue(p.Pid, out bs) && bs.Create == p.CreateTime) continue; // already handled
                if (!CanSlow(p.Name, rules)) continue;

                if (!candidates.TryGetValue(p.Name, out entry)) { entry = new List<ProcInfo>(); candidates[p.Name] = entry; }
                entry.Add(p);
            }
            if (candidates.Count == 0) return;

            // An app that is playing sound right now is what the user is doing.
            HashSet<string> audible = AudioApps(procs);
            HashSet<string> visible = Mode == BoostMode.Freeze ? WindowedApps(procs) : null;
            List<string> slowedNames = null, frozenNames = null;

            foreach (var kv in candidates) {
                if (audible.Contains(kv.Key)) continue;
                // Only a visible app not already slowed by the boost is frozen. An app that is
                // already slowed stays slowed rather than being half frozen.
                bool freeze = visible != null && visible.Contains(kv.Key) && !IsSlowed(kv.Key);
                if (freeze) {
                    // Freezing gives the CPU back completely. If any process in the
                    // app cannot be frozen, thaw the ones we froze and slow the app instead.
                    List<ProcInfo> done = new List<ProcInfo>();
                    bool ok = true;
                    foreach (ProcInfo p in kv.Value) {
                        if (freezer.Freeze(p, false) == null) done.Add(p);
                        else { ok = false; break; }
                    }
                    if (ok) {
                        // Entries are recorded only after every process of the app froze. A
                        // partial freeze is rolled back just below.
                        foreach (ProcInfo p in done) slowed[p.Pid] = new Slowed { Create = p.CreateTime, Name = p.Name, Frozen = true };
                        if (frozenNames == null) frozenNames = new List<string>();
                        frozenNames.Add(kv.Key);
                        continue;
                    }
                    foreach (ProcInfo p in done) freezer.ThawAuto(p.Pid);
                }
                bool any = false;
                foreach (ProcInfo p in kv.Value) {
                    Slowed bs = new Slowed { Create = p.CreateTime, Name = p.Name };
                    uint priority;
                    string error = ProcessControl.Slow(p.Pid, out priority);
                    if (error == null) { bs.Priority = priority; any = true; } else bs.Failed = true;
                    // Failed attempts are still stored, so the process is skipped next tick and
                    // left out of SlowedApps and FrozenApps.
                    slowed[p.Pid] = bs;
                }
                if (any) {
                    if (slowedNames == null) slowedNames = new List<string>();
                    slowedNames.Add(kv.Key);
                }
            }
            if (frozenNames != null) Log("Frozen (not in use): " + string.Join(", ", frozenNames));
            if (slowedNames != null) Log("Slowed down (not in use): " + string.Join(", ", slowedNames));
        }

        bool CanSlow(string name, RuleBook rules) {
            // Any rule, including never-slow, keeps the boost off an app, as does a manual freeze.
            if (ProcessControl.IsProtected(name) || RealTime.Contains(name)) return false;
            if (rules.Find(name) != null || freezer.IsManual(name)) return false;
            return TestFilter == null || TestFilter(name);
        }

        // Every process the apps in use are made of: their parents up to a
        // protected process, and all the processes they started.
        HashSet<int> InUsePids(List<ProcInfo> procs) {
            HashSet<int> pids = new HashSet<int>();
            if (inUse.Count == 0) return pids;
            Dictionary<int, ProcInfo> byPid = ProcInfo.Index(procs);
            Dictionary<int, List<ProcInfo>> children = new Dictionary<int, List<ProcInfo>>();
            Queue<ProcInfo> queue = new Queue<ProcInfo>();
            foreach (ProcInfo p in procs) {
                List<ProcInfo> list;
                if (!children.TryGetValue(p.ParentPid, out list)) { list = new List<ProcInfo>(); children[p.ParentPid] = list; }
                list.Add(p);
                if (p.Pid == 0 || !inUse.Contains(p.Name)) continue;
                if (pids.Add(p.Pid)) queue.Enqueue(p);
            }
            // Walk up to the parents that started them.
            foreach (ProcInfo p in queue.ToList()) {
                ProcInfo cur = p, parent;
                // The walk stops at a missing or protected parent, and at a parent that started
                // after the child, which means its pid was reused. It also stops at a pid already
                // in the set, which ends any cycle.
                while (byPid.TryGetValue(cur.ParentPid, out parent) && parent.Pid != cur.Pid
                        && parent.CreateTime <= cur.CreateTime && !ProcessControl.IsProtected(parent.Name)
                        && pids.Add(parent.Pid)) {
                    cur = parent;
                }
            }
            while (queue.Count > 0) {
                ProcInfo p = queue.Dequeue();
                List<ProcInfo> kids;
                if (!children.TryGetValue(p.Pid, out kids)) continue;
                foreach (ProcInfo c in kids) {
                    // Children must start no earlier than their parent; otherwise the parent pid
                    // was reused. A false Add keeps a process from being visited twice.
                    if (c.Pid != p.Pid && c.CreateTime >= p.CreateTime && !ProcessControl.IsProtected(c.Name) && pids.Add(c.Pid)) queue.Enqueue(c);
                }
            }
            return pids;
        }

        // The app behind the foreground window, unless it is protected or this program.
        string ForegroundApp(List<ProcInfo> procs) {
            string name = WindowInfo.AppOf(Native.GetForegroundWindow(), procs);
            if (name == null || ProcessControl.IsProtected(name)) return null;
            // The foreground app is ignored when it has the same name as this program.
            foreach (ProcInfo p in procs) {
                if (p.Pid == selfPid && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return null;
            }
            return name;
        }

        static HashSet<string> AudioApps(List<ProcInfo> procs) {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<int> active = AudioWatch.ActivePids();
            if (active.Count == 0) return names;
            foreach (ProcInfo p in procs) {
                // Matching is by name, so one process of an app playing sound spares every process
                // of that name.
                if (active.Contains(p.Pid)) names.Add(p.Name);
            }
            return names;
        }

        // Every process that holds a window a person can see.
        static HashSet<string> WindowedApps(List<ProcInfo> procs) {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<int> visible = WindowInfo.VisiblePids();
            foreach (ProcInfo p in procs) {
                if (visible.Contains(p.Pid)) names.Add(p.Name);
            }
            return names;
        }

        void Prune(long now) {
            // Entries are pruned only once 32 or more names have built up.
            if (recent.Count < 32) return;
            foreach (string name in recent.Where(kv => now - kv.Value > RecentMs).Select(kv => kv.Key).ToList()) {
                recent.Remove(name);
            }
        }

        struct Slowed {
            public long Create;
            public string Name;
            public uint Priority;
            public bool Failed;
            public bool Frozen; // frozen rather than slowed (visible app while boosting)
        }

        void Log(string text) {
            // A local copy keeps the handler from turning null between the check and the call.
            Action<string> h = Logged;
            if (h != null) h(text);
        }
    }
}
