/*
 * Checks RuleBook's matching, setting and undoing of rules, its Enforce pass over live processes,
 * the SettingsFile round trip of rules, and Freezer's manual, automatic and after-crash thaws.
 * Rules act only on the process list handed in, so tests pass a fresh snapshot when the child
 * should be affected and an empty list when it should not. Results are read from the child's nice
 * value and /proc state, polled with Wait because they can lag behind the call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CpuGuard.Tests
{
    public class RuleTests
    {
        static List<ProcInfo> Procs()
        {
            return new Sampler().Fresh();
        }

        static ProcInfo Of(Child c)
        {
            return Procs().First(p => p.Pid == c.Pid);
        }

        /// <summary>
        /// Polls up to 60 times at 50 ms, about 3 seconds, then returns one last check, so a
        /// condition met on the final try still passes.
        /// </summary>
        internal static bool Wait(System.Func<bool> done)
        {
            for (int i = 0; i < 60 && !done(); i++)
                Thread.Sleep(50);
            return done();
        }

        [Fact]
        public void SavedRulesComeBackOutOfSave()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rules-" + System.Guid.NewGuid());
            // One rule of each kind, including a name with a space after a limit's percent.
            string lines = "efficiency *.tmp\nblock game.exe\nlimit 40 my app.exe\nnever-slow obs64.exe\n";
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "in.ini"), lines);
            var book = new RuleBook();
            foreach (var r in SettingsFile.Load(Path.Combine(dir, "in.ini")).Rules)
                book.Set(r.Name, r.Kind, r.Percent, new List<ProcInfo>());
            SettingsFile.Save(Path.Combine(dir, "out.ini"), new AppSettings(), book.Rules.Values);
            // Save also writes comment lines and the keep- and focus- settings from AppSettings;
            // dropping those leaves only the rule lines, which must come back in the same order
            // and form.
            var saved = File.ReadAllLines(Path.Combine(dir, "out.ini")).Where(l => !l.StartsWith("#") && !l.StartsWith("keep-") && !l.StartsWith("focus-"));
            Assert.Equal(lines.Trim().Split('\n'), saved);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FindPrefersTheExactNameThenAWildcard()
        {
            var book = new RuleBook();
            // With these three rules, NOTEPAD.EXE matches only *.exe, since case is ignored;
            // chrome.exe has an exact rule that wins over *.exe; ? stands for one character, so
            // App1.bin matches app?.bin but app12.bin does not, and "exe" lacks the ".exe" that
            // *.exe needs.
            book.Set("*.exe", RuleKind.Limit, 30, new List<ProcInfo>());
            book.Set("Chrome.exe", RuleKind.Exempt, 0, new List<ProcInfo>());
            book.Set("app?.bin", RuleKind.Block, 0, new List<ProcInfo>());
            Assert.Equal("*.exe", book.Find("NOTEPAD.EXE").Name);
            Assert.Equal("Chrome.exe", book.Find("chrome.exe").Name);
            Assert.Equal("app?.bin", book.Find("App1.bin").Name);
            Assert.Null(book.Find("app12.bin"));
            Assert.Null(book.Find("exe"));
        }

        [Fact]
        public void SetReplacingARuleUndoesTheOldOne()
        {
            using (var c = new Child("sleep", "rt-swap", "600"))
            {
                var book = new RuleBook();
                // Done counts the processes a rule took effect on: 1 for the slowed child, and 0
                // for Exempt, whose arrival must still first undo the old rule and bring the child
                // back to nice 0.
                var first = book.Set(c.Name, RuleKind.Efficiency, 0, Procs());
                Assert.Equal(1, first.Done);
                Assert.True(c.Nice > 0);
                var second = book.Set(c.Name, RuleKind.Exempt, 0, Procs());
                Assert.Equal(0, second.Done);
                Assert.Equal(0, c.Nice);
                Assert.Equal(RuleKind.Exempt, book.Find(c.Name).Kind);
                Assert.Single(book.Rules);
            }
        }

        [Fact]
        public void EnforceClosesANewProcessOfABlockedAppOnce()
        {
            var book = new RuleBook();
            var log = new List<string>();
            book.Logged += log.Add;
            // Set before the child exists, so only Enforce can meet the process.
            book.Set("rt-blocked", RuleKind.Block, 0, new List<ProcInfo>());
            using (var c = new Child("sleep", "rt-blocked", "600"))
            {
                var procs = Procs();
                book.Enforce(procs);
                Assert.True(Wait(() => c.Exited));
                // The same process seen again on the next tick is not closed or counted twice.
                book.Enforce(procs);
                Assert.Equal(1, book.Find(c.Name).Done);
                Assert.Single(log);
            }
        }

        [Fact]
        public void RemovePutsTheAppBackToNormal()
        {
            using (var c = new Child("sleep", "rt-remove", "600"))
            {
                var book = new RuleBook();
                // Removing by the app's own name drops the wildcard rule that covers it and puts
                // the child back to nice 0.
                book.Set("rt-rem*", RuleKind.Efficiency, 0, Procs());
                Assert.True(c.Nice > 0);
                book.Remove(c.Name, Procs());
                Assert.Equal(0, c.Nice);
                Assert.Empty(book.Rules);
            }
        }

        [Fact]
        public void AnAppsOwnRuleTakesItFromAWiderRuleAndGivesItBack()
        {
            using (var c = new Child("sleep", "rt-wide", "600"))
            {
                var book = new RuleBook();
                book.Set("rt-wi*", RuleKind.Efficiency, 0, Procs());
                Assert.True(c.Nice > 0);
                // An exact rule takes the app away from the wildcard rule and undoes its slowdown
                // at once.
                book.Set(c.Name, RuleKind.Exempt, 0, Procs());
                Assert.Equal(0, c.Nice);
                // Without a rule of its own, the wider rule applies again.
                book.Remove(c.Name, Procs());
                // Enforce is what applies the wider rule to the child again.
                book.Enforce(Procs());
                Assert.True(c.Nice > 0);
            }
        }

        [Fact]
        public void EnforceLimitsPastAThousandProcesses()
        {
            // Each limited pid keeps a job of its own.
            string dir = Path.Combine(Path.GetTempPath(), "rules-" + System.Guid.NewGuid());
            // A renamed copy of sleep, so the name rt-many picks out only these processes.
            string copy = Path.Combine(dir, "rt-many");
            Directory.CreateDirectory(dir);
            System.Diagnostics.Process.Start("cp", "/bin/sleep " + copy).WaitForExit();
            var book = new RuleBook();
            book.Set("rt-many", RuleKind.Limit, 50, new List<ProcInfo>());
            // 11 rounds of 100 processes give 1,100 limited pids, past a thousand; each round is
            // killed before the next, so at most 100 run at once.
            for (int round = 0; round < 11; round++)
            {
                // The shell starts 100 copies in the background and waits for them, so it exits
                // only after every copy is killed.
                var sh = System.Diagnostics.Process.Start("/bin/sh", "-c \"for i in $(seq 100); do " + copy + " 60 & done; wait\"");
                Assert.True(Wait(() => Procs().Count(p => p.Name == "rt-many") == 100));
                book.Enforce(Procs());
                foreach (var p in Procs().Where(p => p.Name == "rt-many"))
                    ProcessControl.Kill(p.Pid);
                Assert.True(sh.WaitForExit(3000));
            }
            Assert.Null(book.Find("rt-many").LastError);
            // Each pid counts once: 11 × 100 = 1,100, with no error recorded along the way.
            Assert.Equal(1100, book.Find("rt-many").Done);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ThawAutoLeavesAManualFreezeThenThawAppThawsIt()
        {
            using (var c = new Child("yes", "rt-freeze"))
            {
                var freezer = new Freezer(null);
                // true makes this a manual freeze: ThawAuto has to return false and leave it
                // stopped, and only ThawApp by name wakes it, reporting 1 process.
                Assert.Null(freezer.Freeze(Of(c), true));
                Assert.True(Wait(() => c.State == 'T'));
                Assert.False(freezer.ThawAuto(c.Pid));
                // A short pause, so a thaw that arrived late would still show.
                Thread.Sleep(200);
                Assert.Equal('T', c.State);
                Assert.True(freezer.IsManual(c.Name));
                Assert.Equal(1, freezer.ThawApp(c.Name, Procs()));
                Assert.True(Wait(() => c.State != 'T'));
                Assert.False(freezer.IsFrozen(c.Name));
            }
        }

        internal static string Xdotool(string args)
        {
            // Output is read to the end before WaitForExit, so a full pipe cannot stall xdotool.
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void SweepThawsAFrozenAppOnceItsWindowHasTheFocus()
        {
            using (var c = new Child("xterm", "rt-window"))
            {
                // X answers later than the call returns: wait until the window is mapped, and
                // below until it has the focus.
                string window = Xdotool("search --sync --onlyvisible --pid " + c.Pid).Split('\n')[0];
                var freezer = new Freezer(null);
                Assert.Null(freezer.Freeze(Of(c), true));
                // Sweep returns null while the frozen app's window lacks the focus, and the names
                // it thawed once the window has it.
                Assert.Null(freezer.Sweep(Procs()));
                Assert.True(Wait(() => c.State == 'T'));
                // --sync waits until X reports the focus change, so the following Sweep sees it.
                Xdotool("windowfocus --sync " + window);
                Assert.Equal(new[] { c.Name }, freezer.Sweep(Procs()));
                Assert.True(Wait(() => c.State != 'T'));
            }
        }

        [Fact]
        public void RecoverWakesWhatTheListFileKept()
        {
            string path = Path.Combine(Path.GetTempPath(), "frozen-" + System.Guid.NewGuid() + ".txt");
            using (var c = new Child("yes", "rt-recover"))
            {
                // A freezer that never thaws: the program crashed after the flush.
                var crashed = new Freezer(path);
                Assert.Null(crashed.Freeze(Of(c), false));
                // Flush writes the frozen list to the file; no thaw follows, so the child stays
                // stopped just as after a crash.
                crashed.Flush();
                Assert.True(Wait(() => c.State == 'T'));
                // Recover reads the file, wakes the listed child that is still running and reports
                // 1; a second call reports 0.
                Assert.Equal(1, Freezer.Recover(path, Procs()));
                Assert.True(Wait(() => c.State != 'T'));
                Assert.Equal(0, Freezer.Recover(path, Procs()));
            }
        }
    }
}
