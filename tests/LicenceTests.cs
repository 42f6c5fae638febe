/*
 * Drives Licence and ActivationForm against three kinds of server: a Python script started for the
 * test, a port where nothing listens, and an HttpListener thread that gives one scripted reply.
 * Each test points the code at its server through the CPUGUARD_LICENCE_SERVER environment variable
 * and keeps its saved licence in a fresh temporary folder. Dispose clears the variable, kills the
 * script and deletes the folder. The form tests read private fields by reflection and pump the
 * message loop until the form's busy flag drops.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CpuGuard.Tests
{
    // No test here gets an Ok licence: every key is refused, by the program or by the server.
    public class LicenceTests : IDisposable
    {
        // Well formed, so it reaches the server, which does not know it.
        static readonly string Unknown = "CPUG-" + new string('0', 160);
        /// <summary>
        /// The reply text the Python script sends for an unknown key; tests compare the form's
        /// label to it with Assert.Equal, so it has to match the script's words exactly.
        /// </summary>
        const string StandInWords = "This key is not known. Copy it again from your account page on licences.example.";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and never
        /// sees another test's saved licence.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "cpuguard-licence-" + Guid.NewGuid().ToString("N"));
        Process standIn;

        string SavedPath { get { return Path.Combine(dir, "licence.dat"); } }

        public void Dispose()
        {
            // Cleared first, so that a later test which sets no server does not inherit this one's
            // address.
            Environment.SetEnvironmentVariable("CPUGUARD_LICENCE_SERVER", null);
            if (standIn != null) { standIn.Kill(); standIn.WaitForExit(); }
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// Binding port 0 makes the OS pick an unused loopback port; the number is read back and
        /// the listener stopped, so the caller can listen there itself or count on nothing
        /// listening.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static void UseServer(int port)
        {
            Environment.SetEnvironmentVariable("CPUGUARD_LICENCE_SERVER", "http://127.0.0.1:" + port);
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a renamed field fails here with a
        /// NullReferenceException, and a wrong T fails the cast.
        /// </summary>
        internal static T Field<T>(Form form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        void StartStandIn()
        {
            // The script sits four folders above the test binaries; it is passed port 0, and its
            // first line of output is read as the port it bound, so this blocks until the script
            // prints it.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "licence_server.py");
            standIn = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" 0") { UseShellExecute = false, RedirectStandardOutput = true });
            UseServer(int.Parse(standIn.StandardOutput.ReadLine()));
        }

        // Pastes the key into ActivationForm, presses Activate and returns what the form then says.
        string Answer(string key)
        {
            // A new form over the test's own saved-file path for each call, disposed when the
            // using ends.
            using (ActivationForm form = new ActivationForm(new Licence(SavedPath), null, false))
            {
                form.Show();
                Field<TextBox>(form, "keyBox").Text = key;
                Field<Button>(form, "activate").PerformClick();
                Stopwatch w = Stopwatch.StartNew();
                // Pumps messages while the form's busy field is true so the form can update; after
                // 30 seconds it stops waiting and reads the message as it then stands.
                while (Field<bool>(form, "busy") && w.Elapsed.TotalSeconds < 30)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                return Field<Label>(form, "message").Text;
            }
        }

        [Fact]
        public void EmptyKeyIsAskedFor()
        {
            // Spaces and a line break only: this counts as no key at all.
            Assert.Equal("Paste your licence key first.", Answer(" \r\n "));
        }

        [Fact]
        public void MalformedKeyIsBadKey()
        {
            // Too short to be a full key; only the start of the message is compared.
            Assert.StartsWith("This is not a complete CPU Guard key", Answer("CPUG-12345"));
        }

        [Fact]
        public void StandInRefusesWithItsOwnWords()
        {
            StartStandIn();
            // Licence.Check alone must give NotFound, and the form must then show the server's
            // text unchanged, even though the key is pasted with a line break and spaces inside
            // it.
            Assert.Equal(LicenceStatus.NotFound, new Licence(SavedPath).Check(Unknown).Status);
            // Pasted over two lines, as copying from a page gives it.
            Assert.Equal(StandInWords, Answer(Unknown.Substring(0, 80) + "\r\n  " + Unknown.Substring(80)));
        }

        [Fact]
        public void ARefusedSavedKeyStopsTheRunningWindowAndExitEndsIt()
        {
            StartStandIn();
            // A key the script does not know, with no check time saved; the refusal is what opens
            // ActivationForm over the main window.
            new SavedLicence { Key = Unknown, Plan = "trial" }.Save(SavedPath);
            string said = null;
            // Presses Exit in the activation window once the first licence check opens it.
            using (System.Windows.Forms.Timer press = new System.Windows.Forms.Timer { Interval = 100 })
            using (MainForm form = WindowTests.Main("", new Licence(SavedPath)))
            {
                // Runs on the UI thread every 100 ms; testing said for null stops a second press
                // if the window is still open on a later tick.
                press.Tick += delegate
                {
                    ActivationForm shown = Application.OpenForms.OfType<ActivationForm>().FirstOrDefault();
                    if (shown != null && said == null)
                    {
                        said = Field<Label>(shown, "message").Text;
                        Field<Button>(shown, "cancel").PerformClick();
                    }
                };
                press.Start();
                form.Show();
                // Pumps until the main form has disposed itself or Pump's 10 seconds run out; the
                // asserts then show that Exit in the activation window ended the main window too.
                WindowTests.Pump(delegate { return form.IsDisposed; });
                Assert.Equal(StandInWords, said);
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void NoServerListeningIsOffline()
        {
            // A port that was just released, with nothing listening on it, so the connection fails
            // and Check reports Offline.
            UseServer(FreePort());
            Assert.Equal(LicenceStatus.Offline, new Licence(SavedPath).Check(Unknown).Status);
        }

        // A server that answers with an error, or with something that is not an answer.
        [Theory]
        [InlineData(503, "message=down for upkeep", "Offline", "")]
        [InlineData(400, "message=no device sent", "Error", "no device sent")]
        [InlineData(200, "status=0", "Error", "unexpected answer")]
        public void ServerErrorsAreNotAnswers(int code, string body, string status, string words)
        {
            // Serves exactly one request: the thread takes one context, answers with the given
            // code and body, and ends. For example, 400 with "message=no device sent" has to come
            // back as Error carrying that text, while 503 counts as Offline, and the empty words
            // string is found in any message.
            int port = FreePort();
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            Thread t = new Thread(delegate()
            {
                HttpListenerContext c = server.GetContext();
                c.Response.StatusCode = code;
                byte[] b = Encoding.UTF8.GetBytes(body);
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            });
            t.Start();
            UseServer(port);
            try
            {
                LicenceState st = new Licence(SavedPath).Check(Unknown);
                Assert.Equal(status, st.Status.ToString());
                Assert.Contains(words, st.Message);
            }
            finally
            {
                // Joined with a time limit, so a request that never came does not hold the test.
                t.Join(5000);
                server.Close();
            }
        }

        [Fact]
        public void SavedLicenceLoadsBackButNotOnceAltered()
        {
            // No check time is saved, so Licence would still ask the server about it.
            DateTime start = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc);
            // Each field gets its own value, so a field that Save drops or mixes up shows in the
            // array comparison.
            new SavedLicence { Key = Unknown, Plan = "trial", Uid = "u-1", Start = start, Days = 30, Warning = "w" }.Save(SavedPath);
            SavedLicence s = SavedLicence.Load(SavedPath);
            Assert.Equal(new object[] { Unknown, "trial", "u-1", start, 30, "w" },
                new object[] { s.Key, s.Plan, s.Uid, s.Start, s.Days, s.Warning });

            byte[] data = File.ReadAllBytes(SavedPath);
            // Flipping the lowest bit of the middle byte is enough for Load to reject the file and
            // return null.
            data[data.Length / 2] ^= 1;
            File.WriteAllBytes(SavedPath, data);
            Assert.Null(SavedLicence.Load(SavedPath));
        }
    }
}
