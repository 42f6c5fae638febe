/*
 * Runs MainForm and RuleDialog as real windows. A helper builds a MainForm under a fresh HOME with
 * the given settings text, another pumps the message loop until a condition holds, and controls
 * are found by their text or reached as private fields. Tests then click buttons and menu items as
 * a user would, and check the outcome in the window, in the child's /proc state or in the registry
 * Run key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CpuGuard.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Depth first: a control's own children are searched before its later siblings, and the
        /// first match wins; returns null when nothing matches.
        /// </summary>
        internal static T Find<T>(Control root, Predicate<T> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                var t = c as T;
                if (t != null && match(t))
                    return t;
                t = Find(c, match);
                if (t != null)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Gives up after 10 seconds without failing, so callers assert the condition themselves
        /// afterwards.
        /// </summary>
        internal static void Pump(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        // The main instance writes its settings, frozen list and Run key under HOME: a new
        // temporary one for each window, with these settings.
        internal static MainForm Main(string settings, Licence licence = null)
        {
            string home = Path.Combine(Path.GetTempPath(), "cpuguard-window-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // HOME is set for the whole test process, which the assembly's one-test-at-a-time
            // setting allows.
            Environment.SetEnvironmentVariable("HOME", home);
            File.WriteAllText(Path.Combine(home, "CpuGuard.ini"), settings);
            return new MainForm(Path.Combine(home, "CpuGuard.ini"), false, true, licence);
        }

        // Shows the window until a tick has measured the spinning child as the busiest row.
        internal static void ShowListing(MainForm form, Child c)
        {
            form.Show();
            // The tick fills the list from real samples, so this waits until the spinning child
            // tops it by CPU.
            Pump(delegate { return form.TestTopRow == c.Name; });
            Assert.Equal(c.Name, form.TestTopRow);
        }

        [Fact]
        public void DemoRowsListInCpuOrderWithHeaderAndLogo()
        {
            using (var form = Main(""))
            {
                // Demo data stands in for sampling. The rows are added out of order and must be
                // sorted by Cpu: busy.exe at 41.2 first, then some.exe at 12, then calm.exe at
                // 1.5. Memory is in bytes, so 20 << 20 is 20 MiB.
                var demo = new MainForm.Demo { Cpu = 62, Memory = 48, History = new double[] { 10, 30, 50 } };
                demo.Rows.Add(new AppRow { Key = "calm.exe", Title = "Calm", Count = 1, Cpu = 1.5, Memory = 20 << 20 });
                demo.Rows.Add(new AppRow { Key = "busy.exe", Title = "Busy", Count = 3, Cpu = 41.2, Memory = 300 << 20 });
                demo.Rows.Add(new AppRow { Key = "some.exe", Title = "Some", Count = 2, Cpu = 12, Memory = 90 << 20 });
                form.TestDemo = demo;
                form.Show();
                Pump(delegate { return form.TestRowCount == 3; });

                Assert.Equal("busy.exe", form.TestTopRow);
                Assert.Contains("rows 3, first row: Busy | 41.2%", form.TestListInfo);
                Assert.True(form.TestHasLogo);
            }
        }

        [Fact]
        public void ClosingHidesToTheTrayAndExitThawsOnTheWayOut()
        {
            // Freezing needs a window. With Focus boost off, the rule is the work that keeps the
            // program running in the tray.
            using (var c = new Child("xterm", "wt-tray"))
            using (var form = Main("keep-in-tray yes\nfocus-boost off\nblock wt-none\n"))
            {
                form.Show();
                // Found by its caption; the TestSelect call below is repeated on every pump
                // because the row only appears after a tick.
                var freeze = Find<Button>(form, delegate(Button b) { return b.Text == "Freeze"; });
                // Enabled once a tick has listed the child with its window.
                Pump(delegate { form.TestSelect(c.Name); return freeze.Enabled; });
                freeze.PerformClick();
                Pump(delegate { return c.State == 'T'; });
                Assert.Equal('T', c.State);

                // With keep-in-tray on, Close only hides the form, and the child stays frozen.
                form.Close();
                Application.DoEvents();
                Assert.False(form.IsDisposed);
                Assert.False(form.Visible);
                Assert.Equal('T', c.State);

                // Exit in the tray menu must dispose the form and thaw the frozen child on the way
                // out.
                LicenceTests.Field<NotifyIcon>(form, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>()
                    .First(i => i.Text == "Exit CPU Guard").PerformClick();
                Pump(delegate { return form.IsDisposed && c.State != 'T'; });
                Assert.True(form.IsDisposed);
                Assert.NotEqual('T', c.State);
            }
        }

        static object RunValue()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return key == null ? null : key.GetValue("CPU Guard");
        }

        [Fact]
        public void StartWithWindowsWritesThenRemovesTheRunValue()
        {
            using (var form = Main(""))
            {
                // Ticking the box writes the Run value at once, the quoted executable path
                // followed by --tray; unticking it deletes the value.
                var box = Find<CheckBox>(form, delegate(CheckBox b) { return b.Text == "Start with Windows"; });
                box.Checked = true;
                Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", RunValue());
                box.Checked = false;
                Assert.Null(RunValue());
            }
        }

        [Fact]
        public void LimitFromTheMenuIsAppliedAndCounted()
        {
            using (var c = new Child("yes", "wt-limit"))
            using (var form = Main("focus-boost off\n"))
            {
                ShowListing(form, c);
                form.TestSelect(c.Name);
                // The 25% item has to add a Limit rule for the selected app and apply it to its
                // one running process, as the Rules tab's row shows.
                LicenceTests.Field<ContextMenuStrip>(form, "limitMenu").Items.Cast<ToolStripItem>()
                    .First(i => i.Text == "At most 25% of the CPU").PerformClick();
                // The Rules tab's row: name, rule, how often it took effect, last error.
                var rule = LicenceTests.Field<ListView>(form, "rulesList").Items.Cast<ListViewItem>().Single();
                Assert.Equal(new[] { c.Name, "Limited to 25% CPU", "Applied to 1 process", "" },
                    rule.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
            }
        }

        [Fact]
        public void RemovingAnAppsWiderRuleLogsThatRule()
        {
            using (var c = new Child("yes", "wt-wide"))
            using (var form = Main("focus-boost off\nefficiency wt-wi*\n"))
            {
                ShowListing(form, c);
                // The child is covered only by the wildcard rule from the settings; pressing
                // remove on its row removes that rule, and the log entry at index 0 must name the
                // wildcard, not the child.
                var remove = LicenceTests.Field<Button>(form, "btnClear");
                Pump(delegate { form.TestSelect(c.Name); return remove.Enabled; });
                remove.PerformClick();
                Assert.EndsWith("Rule removed: wt-wi* (back to normal)", LicenceTests.Field<ListBox>(form, "logBox").Items[0].ToString());
            }
        }

        static RuleDialog Open(string name)
        {
            // Show rather than ShowDialog keeps control with the test; DoEvents lets the dialog
            // lay itself out before its controls are searched.
            var dialog = new RuleDialog(1f, name, RuleKind.Block, 30, true);
            dialog.Show();
            Application.DoEvents();
            return dialog;
        }

        static void Ok(RuleDialog dialog)
        {
            Find<Button>(dialog, delegate(Button b) { return b.Text == "OK"; }).PerformClick();
            Application.DoEvents();
        }

        [Fact]
        public void EmptyNameIsRefusedSayingSo()
        {
            using (var dialog = Open("  "))
            {
                Ok(dialog);
                // DialogResult stays None, so the dialog would stay open, and a label asks for a
                // name.
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                Assert.NotNull(Find<Label>(dialog, delegate(Label l) { return l.Text.Contains("name first"); }));
            }
        }

        [Fact]
        public void GivesBackTheKindAndPercentChosen()
        {
            // The spaces around the name must be trimmed in AppName; the first NumericUpDown found
            // is taken as the percent box.
            using (var dialog = Open(" game.exe "))
            {
                Find<RadioButton>(dialog, delegate(RadioButton r) { return r.Text == "Limit CPU"; }).Checked = true;
                Find<NumericUpDown>(dialog, delegate(NumericUpDown n) { return true; }).Value = 35;
                Ok(dialog);
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal("game.exe", dialog.AppName);
                Assert.Equal(RuleKind.Limit, dialog.Kind);
                Assert.Equal(35, dialog.Percent);
            }
        }
    }
}
