using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace CpuGuard.Tests
{
    public class WindowTests
    {
        static T Find<T>(Control root, Predicate<T> match) where T : Control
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

        static void Pump(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        [Fact]
        public void DemoRowsListInCpuOrderWithHeaderAndLogo()
        {
            // The main instance writes its settings, list and Run key under HOME.
            string home = Path.Combine(Path.GetTempPath(), "cpuguard-window-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            using (var form = new MainForm(Path.Combine(home, "CpuGuard.ini"), false, true, null))
            {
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

        static RuleDialog Open(string name)
        {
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
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                Assert.NotNull(Find<Label>(dialog, delegate(Label l) { return l.Text.Contains("name first"); }));
            }
        }

        [Fact]
        public void GivesBackTheKindAndPercentChosen()
        {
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
