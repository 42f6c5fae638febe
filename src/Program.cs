using System;
using System.Threading;
using System.Windows.Forms;

namespace CpuGuard
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // An installer runs "--exit" to close the running copy.
            if (Array.IndexOf(args, "--exit") >= 0)
            {
                Signal(@"Local\CpuGuard.Exit");
                return;
            }

            bool mainInstance;
            using (Mutex single = new Mutex(true, @"Local\CpuGuard", out mainInstance))
            {
                // The copy that asked for elevation closes once this one has started.
                if (!mainInstance && Array.IndexOf(args, "--after-elevate") >= 0)
                    mainInstance = Take(single, 5000);
                // Another copy runs: show its window instead. One that can't be reached leaves
                // this copy to go on beside it.
                if (!mainInstance && Signal(@"Local\CpuGuard.Show"))
                    return;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Licence licence = new Licence(SavedLicence.DefaultPath);
                LicenceState state = Gate(licence);
                if (!state.Ok)
                {
                    using (ActivationForm form = new ActivationForm(licence, state, false))
                    {
                        if (form.ShowDialog() != DialogResult.OK)
                            return;
                    }
                }
                Application.Run(new MainForm(SettingsFile.DefaultPath, Array.IndexOf(args, "--tray") >= 0, mainInstance, licence));
            }
        }

        // The saved answer, or, where it no longer holds and a key is saved, the server's.
        internal static LicenceState Gate(Licence licence)
        {
            LicenceState state = licence.FromSaved();
            if (!state.Ok && licence.Saved != null)
                state = licence.Check(licence.Saved.Key);
            return state;
        }

        static bool Take(Mutex single, int ms)
        {
            try
            {
                return single.WaitOne(ms);
            }
            catch (AbandonedMutexException)
            {
                // The other copy ended without letting go: the mutex is ours all the same.
                return true;
            }
        }

        static bool Signal(string name)
        {
            try
            {
                using (EventWaitHandle e = EventWaitHandle.OpenExisting(name))
                    return e.Set();
            }
            catch
            {
                // Not running, or not reachable.
                return false;
            }
        }
    }
}
