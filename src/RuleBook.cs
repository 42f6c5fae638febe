/*
 * Keeps the rules by app name and carries them out on the process lists the caller passes in. Set
 * and Remove undo a rule's own changes on the listed processes before replacing or dropping it.
 * Enforce applies the one rule RuleOf picks to every process that rule has not handled yet,
 * skipping Exempt. Each Rule's Handled map of pid to create time is the shared record: it stops a
 * process being acted on twice and tells Undo which processes to restore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace CpuGuard
{
    internal sealed class Rule
    {
        public readonly string Name;
        public readonly RuleKind Kind;
        /// <summary>
        /// Used only by Limit; ProcessControl.Limit turns it into a job rate of percent times 100,
        /// so 25 becomes 2500.
        /// </summary>
        public readonly int Percent;
        /// <summary>
        /// Counts successful applies across all processes; LastError keeps the latest failure and
        /// is not cleared by a later success.
        /// </summary>
        public int Done;
        public string LastError;

        // Processes the rule was applied to, pid to create time, so a reused pid counts as new.
        internal readonly Dictionary<int, long> Handled = new Dictionary<int, long>();
        // Set only for a name with * or ?.
        internal readonly Regex Pattern;

        public Rule(string name, RuleKind kind, int percent)
        {
            Name = name;
            Kind = kind;
            Percent = percent;
            // Regex.Escape turns * and ? into \* and \?, which are swapped for .* and ., so
            // "chrome*.exe" becomes ^chrome.*\.exe$ and matches "Chrome.exe" and "chrome_beta.exe"
            // alike.
            if (name.IndexOfAny(new[] { '*', '?' }) >= 0)
                Pattern = new Regex("^" + Regex.Escape(name).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        }

        public string Text
        {
            get
            {
                if (Kind == RuleKind.Block)
                    return "Always blocked";
                if (Kind == RuleKind.Limit)
                    return "Limited to " + Percent + "% CPU";
                if (Kind == RuleKind.Efficiency)
                    return "Efficiency mode";
                // Every other kind, Exempt among them, reads as never slowed down.
                return "Never slowed down";
            }
        }

        internal bool Has(ProcInfo p)
        {
            long create;
            // False for a reused pid, whose create time differs from the stored one.
            return Handled.TryGetValue(p.Pid, out create) && create == p.CreateTime;
        }
    }

    internal sealed class RuleBook
    {
        readonly int selfPid = Process.GetCurrentProcess().Id;

        public readonly Dictionary<string, Rule> Rules = new Dictionary<string, Rule>(StringComparer.OrdinalIgnoreCase);

        public event Action<string> Logged;

        public static string Plural(int n, string one, string many)
        {
            return n + " " + (n == 1 ? one : many);
        }

        /// <summary>
        /// An exact name wins over any pattern, compared without case; otherwise the first matching
        /// pattern in the dictionary's enumeration order is returned, so overlapping patterns are
        /// not ranked against each other.
        /// </summary>
        public Rule Find(string name)
        {
            Rule r;
            if (Rules.TryGetValue(name, out r))
                return r;
            foreach (Rule w in Rules.Values)
                if (w.Pattern != null && w.Pattern.IsMatch(name))
                    return w;
            return null;
        }

        /// <summary>
        /// Two passes over procs: the first, with the old rule still stored, finds processes
        /// another rule has already changed; the second, after the new rule is stored, applies it
        /// wherever RuleOf now picks it. Returns the success and failure counts and the first
        /// error.
        /// </summary>
        public Outcome Set(string name, RuleKind kind, int percent, List<ProcInfo> procs)
        {
            Rule old;
            // The new Rule starts with an empty Handled, so the old one's changes are undone here;
            // otherwise a limit replaced by efficiency mode would keep its job cap.
            if (Rules.TryGetValue(name, out old))
                Undo(old, procs);
            var rule = new Rule(name, kind, percent);
            var wider = new Dictionary<int, Rule>();
            foreach (ProcInfo p in procs)
            {
                Rule w = RuleOf(p);
                if (w != null && w != old && w.Has(p))
                    wider[p.Pid] = w;
            }
            Rules[name] = rule;
            var result = new Outcome();
            foreach (ProcInfo p in procs)
            {
                // A process that a more exact rule covers is left to that rule.
                if (RuleOf(p) != rule)
                    continue;
                Rule w;
                // A process the new rule takes over loses the wider rule's change, and that rule
                // forgets it, so it applies again if the new rule goes.
                if (wider.TryGetValue(p.Pid, out w))
                {
                    Undo(w, new List<ProcInfo> { p });
                    w.Handled.Remove(p.Pid);
                }
                // Exempt changes nothing now.
                if (kind == RuleKind.Exempt)
                    continue;
                string e = Apply(rule, p);
                if (e == null)
                    result.Done++;
                else
                {
                    result.Failed++;
                    // Only the first error is kept; later ones only raise Failed.
                    if (result.Error == null)
                        result.Error = e;
                }
            }
            return result;
        }

        public void Remove(string name, List<ProcInfo> procs)
        {
            // The name may be an app covered by a pattern: that pattern's rule goes.
            Rule r = Find(name);
            if (r == null)
                return;
            // Only Limit and Efficiency changes are undone; processes a Block rule closed stay
            // closed.
            Undo(r, procs);
            Rules.Remove(r.Name);
        }

        public void Enforce(List<ProcInfo> procs)
        {
            if (Rules.Count == 0)
                return;
            foreach (ProcInfo p in procs)
            {
                Rule r = RuleOf(p);
                // Processes already handled are skipped, failed ones included, and Exempt rules
                // never act.
                if (r == null || r.Kind == RuleKind.Exempt || r.Has(p))
                    continue;
                string e = Apply(r, p);
                string what = r.Kind == RuleKind.Block ? "close" : (r.Kind == RuleKind.Limit ? "limit" : "slow down");
                if (e != null)
                    Log("Could not " + what + " " + p.Name + " (" + e + ")");
                else if (r.Kind == RuleKind.Block)
                    Log("Closed " + p.Name + " (blocked)");
                else
                    Log(p.Name + ": " + r.Text);
            }
        }

        // The rule for a process, or null for this program and protected processes, which no rule
        // touches.
        Rule RuleOf(ProcInfo p)
        {
            if (p.Pid == selfPid || ProcessControl.IsProtected(p.Name))
                return null;
            return Find(p.Name);
        }

        /// <summary>
        /// Any kind but Block and Limit turns efficiency mode on, so callers must leave Exempt out
        /// first, as Set and Enforce do.
        /// </summary>
        static string Apply(Rule r, ProcInfo p)
        {
            string e;
            if (r.Kind == RuleKind.Block)
                e = ProcessControl.Kill(p.Pid);
            else if (r.Kind == RuleKind.Limit)
                e = ProcessControl.Limit(p.Pid, r.Percent);
            else
                e = ProcessControl.Efficiency(p.Pid, true);
            // A refused process is marked too, so it is not tried again on every tick.
            r.Handled[p.Pid] = p.CreateTime;
            if (e == null)
                r.Done++;
            else
                r.LastError = e;
            return e;
        }

        /// <summary>
        /// Handled is left as it is for the caller to clear, and error texts are dropped. Turning
        /// efficiency off sets normal priority, not the priority the process had before.
        /// </summary>
        static void Undo(Rule r, List<ProcInfo> procs)
        {
            foreach (ProcInfo p in procs)
            {
                if (!r.Has(p))
                    continue;
                if (r.Kind == RuleKind.Limit)
                    ProcessControl.Unlimit(p.Pid);
                else if (r.Kind == RuleKind.Efficiency)
                    ProcessControl.Efficiency(p.Pid, false);
            }
        }

        void Log(string text)
        {
            // Copied to a local so a handler removed between the check and the call leaves no null
            // to invoke.
            Action<string> h = Logged;
            if (h != null)
                h(text);
        }
    }
}
