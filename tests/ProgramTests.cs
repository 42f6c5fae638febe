using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace CpuGuard.Tests
{
    // The start as Program joins it, up to the point where a dialog would wait for a person.
    public class ProgramTests
    {
        static string TempFile()
        {
            return Path.Combine(Path.GetTempPath(), "cpuguard-program-" + Guid.NewGuid().ToString("N"), "licence.dat");
        }

        [Fact]
        public void WithNothingSavedTheGateAsksForAKey()
        {
            Assert.Equal(LicenceStatus.NoKey, Program.Gate(new Licence(TempFile())).Status);
        }

        [Fact]
        public void ASavedKeyWhoseAnswerIsTooOldIsCheckedWithTheServer()
        {
            string path = TempFile();
            // Never checked, so the saved answer no longer holds.
            new SavedLicence { Key = "CPUG-" + new string('0', 160), Plan = "trial" }.Save(path);
            LicenceTests.UseServer(LicenceTests.FreePort());
            try
            {
                LicenceState state = Program.Gate(new Licence(path));
                Assert.Equal(LicenceStatus.Offline, state.Status);
                // The server's answer, not the saved one's.
                Assert.Contains("cannot reach its licence server", state.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("CPUGUARD_LICENCE_SERVER", null);
            }
        }

        [Fact]
        public void ExitSignalsTheRunningCopyAndEnds()
        {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Anything but ending at once would go on to the licence dialog and wait there.
            Thread start = new Thread(delegate() { main.Invoke(null, new object[] { new[] { "--exit" } }); }) { IsBackground = true };
            start.Start();
            Assert.True(start.Join(10000));
        }
    }
}
