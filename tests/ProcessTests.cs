/*
 * Exercises Sampler, ProcessControl, FocusBoost and Freezer on real child processes, reading the
 * results from /proc: the nice value for slowing and the state letter for freezing. A Sampler's
 * first Sample reports 0 CPU for a process and a later one measures from the earlier call, so
 * tests sample twice with a pause or set Cpu by hand. FocusBoost is driven directly through Update
 * with a chosen total CPU, and its filter and foreground hooks are swapped so that only the test's
 * child can be picked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CpuGuard.Tests
{
    // The process layer through the Windows stand-in, on child processes the tests start.
    public class ProcessTests
    {
        /// <summary>
        /// First throws when the child is missing from the list, which fails the test at this
        /// point.
        /// </summary>
        static ProcInfo Find(List<ProcInfo> procs, Child c)
        {
            return procs.First(p => p.Pid == c.Pid);
        }

        [Fact]
        public void SampleSeesAChildWithItsNameParentCreateTimeAndCpu()
        {
            // Taken before the child starts, in FILETIME units of 100 ns, so the 20,000,000 taken
            // off the lower bound below is 2 seconds of slack.
            long before = DateTime.UtcNow.ToFileTimeUtc();
            using (var c = new Child("yes", "pt-spin"))
            {
                var sampler = new Sampler();
                ProcInfo first = Find(sampler.Sample(), c);
                Thread.Sleep(1000);
                ProcInfo p = Find(sampler.Sample(), c);
                Assert.Equal("pt-spin", p.Name);
                Assert.Equal(Process.GetCurrentProcess().Id, p.ParentPid);
                // The boot time behind it is whole seconds.
                Assert.InRange(p.CreateTime, before - 20000000, DateTime.UtcNow.ToFileTimeUtc());
                Assert.Equal(first.CreateTime, p.CreateTime);
                Assert.Equal(0, first.Cpu);
                // Only a lower bound: a child that spins through the one-second gap must register
                // more than 10.
                Assert.True(p.Cpu > 10, "cpu " + p.Cpu);
                // TotalCpu covers all processes, so it cannot fall below this child's share, with
                // 1 of slack.
                Assert.True(sampler.TotalCpu >= p.Cpu - 1, "total " + sampler.TotalCpu);
                Assert.True(p.PrivateBytes > 0);
            }
        }

        [Fact]
        public void SampleNamesADeletedOrWideExecutableAsStarted()
        {
            using (var gone = new Child("sleep", "pt-gone", "600"))
            using (var wide = new Child("sleep", "pt-\U0001F600", "600"))
            {
                // Deletes the executable copy the child runs, taken from the first field of its
                // command line, while the process keeps running.
                File.Delete(File.ReadAllText("/proc/" + gone.Pid + "/cmdline").Split('\0')[0]);
                // Both names must still be the ones the processes started under: one whose file is
                // gone, and one with a character outside the BMP, a surrogate pair in UTF-16.
                var procs = new Sampler().Fresh();
                Assert.Equal(gone.Name, Find(procs, gone).Name);
                Assert.Equal(wide.Name, Find(procs, wide).Name);
            }
        }

        [Fact]
        public void SlowThenUnslowPutsThePriorityBack()
        {
            using (var c = new Child("sleep", "pt-slow", "600"))
            {
                uint priority;
                // Null means success; the child goes to nice 19, and the priority handed back is
                // NORMAL_PRIORITY_CLASS, which Unslow turns back into nice 0.
                Assert.Null(ProcessControl.Slow(c.Pid, out priority));
                Assert.Equal(19, c.Nice);
                Assert.Equal(Native.NORMAL_PRIORITY_CLASS, priority);
                Assert.Null(ProcessControl.Unslow(c.Pid, priority));
                Assert.Equal(0, c.Nice);
            }
        }

        [Fact]
        public void KillEndsAChildAndThenFindsItGone()
        {
            using (var c = new Child("sleep", "pt-kill", "600"))
            {
                // Null on success; once the child is reaped, a second call returns the message
                // text instead of throwing.
                Assert.Null(ProcessControl.Kill(c.Pid));
                Assert.True(c.Process.WaitForExit(3000));
                Assert.Equal("process not found", ProcessControl.Kill(c.Pid));
            }
        }

        [Fact]
        public void IsProtectedKnowsWindowsOwnProcessesOnly()
        {
            // The match ignores case, so CSRSS.exe in capitals is still protected.
            Assert.True(ProcessControl.IsProtected("CSRSS.exe"));
            Assert.True(ProcessControl.IsProtected("explorer.exe"));
            Assert.False(ProcessControl.IsProtected("notepad.exe"));
        }

        [Fact]
        public void FocusBoostSlowsABusyChildAndGivesItBack()
        {
            using (var c = new Child("yes", "pt-boost"))
            {
                var sampler = new Sampler();
                var rules = new RuleBook();
                var boost = new FocusBoost(new Freezer(null));
                string foreground = null;
                boost.TestFilter = delegate(string name) { return name == c.Name; };
                boost.TestForeground = delegate(List<ProcInfo> procs) { return foreground; };
                // Zero delays make each Update act at once on the CPU figure it is given, so no
                // waits are needed between the calls.
                boost.StartAfterMs = 0;
                boost.StopAfterMs = 0;
                sampler.Sample();
                // Two samples 700 ms apart make the spinning child show a CPU reading, so it
                // counts as busy.
                Thread.Sleep(700);
                var now = sampler.Sample();

                // A total of 95 counts as busy and 20 as calm; the same sample list is used for
                // every call.
                boost.Update(now, 95, rules);
                Assert.True(boost.IsSlowed(c.Name));
                Assert.Equal(19, c.Nice);

                // The PC calms down.
                boost.Update(now, 20, rules);
                Assert.False(boost.Active);
                Assert.Equal(0, c.Nice);

                // Busy again, then the child becomes the app in use.
                boost.Update(now, 95, rules);
                Assert.Equal(19, c.Nice);
                // Once the foreground hook names the child, the next busy Update must release it,
                // even though the PC is still busy.
                foreground = c.Name;
                boost.Update(now, 95, rules);
                Assert.False(boost.IsSlowed(c.Name));
                Assert.Equal(0, c.Nice);
            }
        }

        [Fact]
        public void FocusBoostSwitchedBackOnWaitsForTheBusySpellAgain()
        {
            // The busy spell must last 300 ms. The first Update starts it and disabling must drop
            // it, so after 400 ms the re-enabled boost may not count the earlier start and stays
            // inactive.
            var boost = new FocusBoost(new Freezer(null)) { StartAfterMs = 300 };
            var none = new List<ProcInfo>();
            boost.TestForeground = delegate(List<ProcInfo> procs) { return null; };
            boost.Update(none, 95, new RuleBook());
            boost.Enabled = false;
            boost.Update(none, 95, new RuleBook());
            Thread.Sleep(400);
            boost.Enabled = true;
            boost.Update(none, 95, new RuleBook());
            Assert.False(boost.Active);
        }

        [Fact]
        public void FocusBoostFreezeEndsWithAnUnfreezeOrARule()
        {
            using (var c = new Child("xterm", "pt-frozen"))
            {
                // --sync blocks until the xterm has a visible window, which freezing needs.
                RuleTests.Xdotool("search --sync --onlyvisible --pid " + c.Pid);
                var freezer = new Freezer(null);
                var rules = new RuleBook();
                var boost = new FocusBoost(freezer) { Mode = BoostMode.Freeze, StartAfterMs = 0, StopAfterMs = 0 };
                boost.TestFilter = delegate(string name) { return name == c.Name; };
                boost.TestForeground = delegate(List<ProcInfo> procs) { return null; };
                var now = new Sampler().Fresh();
                // Fresh takes one sample only, so the child's CPU is set by hand to make it a
                // candidate.
                Find(now, c).Cpu = 50;

                boost.Update(now, 95, rules);
                // 'T' in /proc means stopped, which is how a freeze shows; Wait polls because the
                // change is not seen at once.
                Assert.True(RuleTests.Wait(() => c.State == 'T'));
                Assert.Equal(1, boost.FrozenApps);
                // The user unfreezes it.
                freezer.ThawApp(c.Name, now);
                Assert.True(RuleTests.Wait(() => c.State != 'T'));
                Assert.Equal(0, boost.FrozenApps);

                // Frozen again, then a wildcard rule covers it.
                boost.Update(now, 20, rules);
                // The calm Update just before ends the boost, so this busy one freezes the child
                // anew.
                boost.Update(now, 95, rules);
                Assert.True(RuleTests.Wait(() => c.State == 'T'));
                // A wildcard rule that covers the child makes the next Update release it, although
                // the CPU stays at 95.
                rules.Set("pt-fro*", RuleKind.Efficiency, 0, now);
                boost.Update(now, 95, rules);
                Assert.True(RuleTests.Wait(() => c.State != 'T'));
            }
        }

        [Fact]
        public void MainWindowListsAChildByName()
        {
            // The child spins, so a tick ranks it first; the count check makes sure that other
            // rows are listed too.
            using (var c = new Child("yes", "pt-listed"))
            using (var form = WindowTests.Main(""))
            {
                WindowTests.ShowListing(form, c);
                Assert.True(form.TestRowCount > 1);
            }
        }
    }
}
