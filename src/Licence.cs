/*
 * Keeps a licence key's server verdict on disk and in memory, and lets the user enter or replace
 * the key. Licence loads the saved copy when it is built. FromSaved judges that copy without the
 * network, using the server's clock carried forward from the last check. Check cleans the key,
 * asks the server through LicenceCheck.Online, falls back to the saved copy when the connection
 * fails, and under a lock either writes a new SavedLicence or invalidates the old one.
 * ActivationForm collects a key and runs Check on a thread-pool thread, closing with OK only when
 * the answer is good.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace CpuGuard
{
    // What ended it. Anything that is not Ok is final for this key; the caller decides
    // what still happens.
    internal enum LicenceStatus { Ok, NoKey, BadKey, NotFound, Revoked, Expired, OtherPc, TrialUsedHere, Offline, Error }

    // The app-side face of the licence. Owns the cached copy, decides when the server must
    // be asked again, and turns a key into an answer the menu and the service can use.
    internal sealed class Licence
    {
        // How often a running PC asks the server whether its licence is still good.
        public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(24);
        // How often a running PC asks the server whether this particular key is registered
        // here.
        public static readonly TimeSpan KeyCheckEvery = TimeSpan.FromDays(7);
        // How long CPU Guard keeps trusting an answer it could not get a new one for.
        public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

        readonly string path;
        /// <summary>
        /// Serialises the writes to Saved and its file made by Check, which may run on a worker
        /// thread, and by TakeNotice.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Null until a well-formed key has been loaded or accepted; every reader takes a local
        /// copy first, because Check may replace it at any moment.
        /// </summary>
        public SavedLicence Saved { get; private set; }
        /// <summary>
        /// The last answer worth showing; FromSaved sets it only on success, and Check sets it
        /// under the rule described at the end of Check.
        /// </summary>
        public LicenceState State { get; private set; }

        public Licence(string path)
        {
            this.path = path;
            Saved = SavedLicence.Load(path);
        }

        public bool CheckDue
        {
            get
            {
                SavedLicence s = Saved;
                if (s == null) return true;
                // age is negative if the local clock has been set back since the last check.
                TimeSpan age = DateTime.UtcNow - s.CheckedLocal;
                // Also due when the clock is more than five minutes behind the saved check time.
                // For example, if the check was saved at 10:00 and the clock now reads 09:50, then
                // 09:50 < 09:55 and the check is due.
                return age >= CheckEvery
                    || DateTime.UtcNow < s.CheckedLocal.AddMinutes(-5);
            }
        }

        // The answer, computed from what is saved without touching the network.
        // Most starts use this and ask the server afterwards.
        public LicenceState FromSaved()
        {
            SavedLicence s = Saved;
            if (s == null) return LicenceState.Fail(LicenceStatus.NoKey, "");

            DateTime now = DateTime.UtcNow;
            // Offline is returned in two cases: the clock was moved back more than five minutes,
            // or seven days have passed since the last good check. A CheckedLocal of
            // DateTime.MinValue, which Check writes after a final refusal, always falls into the
            // second case.
            if (now.AddMinutes(5) < s.CheckedLocal || now - s.CheckedLocal >= OfflineGrace)
                return LicenceState.Fail(LicenceStatus.Offline,
                    "CPU Guard could not check its licence for a few days. " +
                    "Connect to the internet, then try again.");

            // The server's own clock, carried forward by however long this PC has been
            // on — so changing the time on this PC cannot un-expire a licence.
            DateTime serverNow = s.CheckedServer + (now - s.CheckedLocal);
            // Example: the server said 12:00 when the local clock read 11:58. If the local clock
            // now reads 11:58 two days later, serverNow is 12:00 two days later, and that is
            // compared with Until.
            if (serverNow >= s.Until)
                return LicenceState.Fail(LicenceStatus.Expired,
                    "This licence has ended. Check your key, or get a new one on licences.example.");

            LicenceState ok = new LicenceState {
                Status = LicenceStatus.Ok, Plan = s.Plan, Until = s.Until,
                Warning = s.Warning, FromCache = true,
            };
            if (s.Plan == "trial")
            {
                // Rounds partial days up, so 2.3 days remaining shows as 3, and any time under one
                // day shows as 1.
                int days = (int)Math.Ceiling((s.Until - serverNow).TotalDays);
                ok.Warning = "Free trial: " + days + (days == 1 ? " day" : " days") +
                    " left. Buy a 1-year licence on licences.example.";
            }
            // Only a successful answer replaces State here; the failure returns above leave it
            // unchanged.
            State = ok;
            return ok;
        }

        public static string Date(DateTime utc)
        {
            // The invariant culture keeps the month abbreviation the same on every system
            // language; the date itself is shown in local time.
            return utc.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        }

        // Asks the server about this key and stores the answer. Never throws.
        public LicenceState Check(string key)
        {
            key = LicenceKey.Clean(key);
            LicenceState answer = null;
            // Filled by LicenceCheck.Online; it stays MinValue when the server was not reached.
            DateTime serverNow = DateTime.MinValue;

            // A malformed key is rejected without touching the network, and answer being non-null
            // then skips the whole online block.
            if (!LicenceKey.IsWellFormed(key))
                answer = LicenceState.Fail(LicenceStatus.BadKey,
                    "This is not a complete CPU Guard key. A key is " + 165 +
                    " characters long and starts with CPUG-" +
                    ". Copy it again from your account page on licences.example.");

            bool askRegistration = true;
            KeyRecord record = null;
            if (answer == null)
            {
                SavedLicence cached = Saved;
                DateTime now = DateTime.UtcNow;
                // The registration is asked again for a new key, after seven days, or when the
                // clock has gone back more than five minutes. Otherwise a record built from the
                // cache, naming this device, is passed in place of null.
                askRegistration = cached == null || cached.Key != key
                    || now - cached.KeyCheckedLocal >= KeyCheckEvery
                    || now < cached.KeyCheckedLocal.AddMinutes(-5);
                try
                {
                    answer = LicenceCheck.Online(key,
                        askRegistration ? null : cached.Record(Device.Id), out serverNow, out record);
                }
                catch (CloudError e)
                {
                    // A definite "no" from the server is an answer; only connection
                    // trouble is treated as offline.
                    answer = OfflineAnswer(key, e.Transient ? null :
                        "The licence server refused the check: " + e.Message);
                }
                catch (System.Net.WebException) { answer = OfflineAnswer(key, null); }
                catch (IOException) { answer = OfflineAnswer(key, null); }
            }

            lock (gate)
            {
                bool sameKey = Saved != null && Saved.Key == key;
                // Only a fresh answer that carries a record is saved; an answer that came from the
                // cache leaves the file as it is.
                if (answer.Ok && !answer.FromCache && record != null)
                {
                    DateTime now = DateTime.UtcNow;
                    SavedLicence s = new SavedLicence {
                        Key = key, Plan = record.Plan, Uid = record.Uid, Start = record.Start,
                        Days = record.Days, DeviceLimit = record.DeviceLimit, Until = answer.Until,
                        Warning = answer.Warning, CheckedServer = serverNow, CheckedLocal = now,
                        // A check that did not touch the registration must not pretend it did.
                        KeyCheckedLocal = askRegistration ? now : Saved.KeyCheckedLocal,
                        // An offline answer can arrive after a newer message was saved.
                        // Never let it move that boundary backwards.
                        NoticeSeen = Saved != null ? Saved.NoticeSeen : "",
                    };
                    // A failed write is ignored: the new copy is still used for the rest of this
                    // run, but the next start loads whatever file remains.
                    try { s.Save(path); } catch { }
                    Saved = s;
                }
                else if (sameKey && IsFinal(answer.Status))
                {
                    // The cached answer no longer holds; make the next offline start use
                    // the answer the user has just been given, not an old good one.
                    Saved.CheckedLocal = DateTime.MinValue;
                    try { Saved.Save(path); } catch { }
                }
                // A failed check of a different key does not replace the State of a licence that
                // is still saved and running.
                if (answer.Ok || Saved == null || sameKey) State = answer;
            }
            return answer;
        }

        // The first message this copy has not yet shown.
        public string TakeNotice(LicenceState st)
        {
            // Returns each distinct notice at most once across runs, because the seen value is
            // saved. It returns null when nothing is saved, so no notice is shown before a key is
            // accepted.
            if (st == null || string.IsNullOrEmpty(st.Notice)) return null;
            lock (gate)
            {
                SavedLicence s = Saved;
                if (s == null || s.NoticeSeen == st.Notice) return null;
                s.NoticeSeen = st.Notice;
                try { s.Save(path); } catch { }
            }
            return st.Notice;
        }

        static bool IsFinal(LicenceStatus s)
        {
            // These statuses are the server's definite verdicts on a key. Check uses them to
            // expire the cached copy, so the next offline start does not keep trusting it.
            return s == LicenceStatus.NotFound || s == LicenceStatus.Revoked ||
                   s == LicenceStatus.Expired || s == LicenceStatus.OtherPc ||
                   s == LicenceStatus.TrialUsedHere;
        }

        LicenceState OfflineAnswer(string key, string problem)
        {
            SavedLicence s = Saved;
            if (s != null && s.Key == key)
            {
                // FromSaved can itself return Offline or Expired; in that case the fallback below
                // is used instead.
                LicenceState cached = FromSaved();
                if (cached.Ok) return cached;
            }
            // With no problem text the result is Offline with a reconnect hint; with text it is
            // Error, showing the server's refusal.
            return LicenceState.Fail(problem != null ? LicenceStatus.Error : LicenceStatus.Offline,
                problem ?? "CPU Guard cannot reach its licence server. " +
                    "Connect to the internet, then click Activate again.");
        }
    }

    // Asks for a licence key. Shown when there is no valid licence, and from the tray
    // menu when there is one, so it can be replaced.
    internal sealed class ActivationForm : Form
    {
        readonly Licence licence;
        readonly TextBox keyBox;
        readonly Label message;
        readonly Button activate, cancel, paste;
        /// <summary>
        /// True while a check runs on the thread pool; it blocks a second check and blocks closing
        /// the form.
        /// </summary>
        bool busy;

        // why: null when the form is opened from the tray menu (a licence is already here).
        // changing: true when replacing the key of a running product — the form stays open.
        public ActivationForm(Licence licence, LicenceState why, bool changing)
        {
            this.licence = licence;
            Text = changing ? "CPU Guard licence key" : "Activate CPU Guard";
            Font = new System.Drawing.Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            // The form appears in the taskbar only at startup activation, when no other app window
            // may exist.
            ShowInTaskbar = !changing;
            StartPosition = changing ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = System.Drawing.Color.White;

            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                // Example: at 144 DPI the scale is 1.5, so px(18) gives 27 and px(470) gives 705.
                float scale = g.DpiX / 96f; // Layout numbers below are in pixels at 96 DPI.
                Func<int, int> px = (int v) => (int)Math.Round(v * scale);
                Icon = AppIcons.Make(px(32));

                FlowLayoutPanel column = new FlowLayoutPanel {
                    FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                    Padding = new System.Windows.Forms.Padding(px(18), px(16), px(18), px(14)),
                };

                FlowLayoutPanel top = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
                    Margin = new System.Windows.Forms.Padding(0, 0, 0, px(12)) };
                System.Drawing.Bitmap logo = Brand.LoadLogo();
                if (logo != null)
                    top.Controls.Add(new PictureBox {
                        Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new System.Drawing.Size(px(56), px(45)),
                        Margin = new System.Windows.Forms.Padding(0, 0, px(12), 0) });
                FlowLayoutPanel titles = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown,
                    AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(0, px(2), 0, 0) };
                titles.Controls.Add(new Label { Text = "CPU Guard", AutoSize = true,
                    Font = new System.Drawing.Font("Segoe UI Semibold", 14f), ForeColor = Theme.Ink,
                    Margin = new System.Windows.Forms.Padding(0) });
                titles.Controls.Add(new Label { Text = "by Northwind Labs", AutoSize = true,
                    ForeColor = Theme.Muted, Margin = new System.Windows.Forms.Padding(px(2), 0, 0, 0) });
                top.Controls.Add(titles);
                column.Controls.Add(top);

                message = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(px(470), 0),
                    Margin = new System.Windows.Forms.Padding(0, 0, 0, px(12)) };
                column.Controls.Add(message);

                column.Controls.Add(new Label { Text = "Your licence key (" + 165 +
                    " characters, starts with CPUG-)", AutoSize = true,
                    Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold),
                    Margin = new System.Windows.Forms.Padding(0, 0, 0, px(4)) });
                keyBox = new TextBox { Multiline = true, Width = px(470), Height = px(78),
                    Font = new System.Drawing.Font("Consolas", 8.5f), ScrollBars = ScrollBars.None,
                    Text = licence.Saved != null ? licence.Saved.Key : "" };
                column.Controls.Add(keyBox);

                paste = new Button { Text = "Paste from clipboard", AutoSize = true,
                    Margin = new System.Windows.Forms.Padding(0, px(6), 0, 0),
                    Padding = new System.Windows.Forms.Padding(px(6), px(1), px(6), px(1)) };
                paste.Click += delegate {
                    // Clipboard errors are ignored, so the button simply does nothing.
                    try { if (Clipboard.ContainsText()) keyBox.Text = LicenceKey.Clean(Clipboard.GetText()); }
                    catch { }
                };
                column.Controls.Add(paste);

                LinkLabel help = new LinkLabel { AutoSize = true,
                    MaximumSize = new System.Drawing.Size(px(470), 0),
                    Margin = new System.Windows.Forms.Padding(0, px(14), 0, 0),
                    LinkColor = Theme.Accent,
                    Text = "No key yet? Create a free account on licences.example with your name, " +
                           "email and password, then copy your key from there." };
                // Makes only the site name inside the help text clickable.
                help.LinkArea = new LinkArea(help.Text.IndexOf("licences.example", StringComparison.Ordinal),
                    "licences.example".Length);
                help.LinkClicked += delegate { Cloud.Open("https://licences.example/account/"); };
                column.Controls.Add(help);

                // The panel flows right to left, so the first control added, Activate, sits at the
                // right edge.
                FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true,
                    FlowDirection = FlowDirection.RightToLeft, Width = px(470),
                    Margin = new System.Windows.Forms.Padding(0, px(16), 0, 0) };
                activate = new Button { Text = "Activate", AutoSize = true,
                    Padding = new System.Windows.Forms.Padding(px(12), px(3), px(12), px(3)),
                    Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) };
                // DialogResult.Cancel closes the form on click, unless OnFormClosing cancels the
                // close during a check.
                cancel = new Button { Text = changing ? "Cancel" : "Exit", AutoSize = true,
                    DialogResult = DialogResult.Cancel,
                    Padding = new System.Windows.Forms.Padding(px(10), px(3), px(10), px(3)) };
                Button buy = new Button { Text = "Buy a licence", AutoSize = true,
                    Padding = new System.Windows.Forms.Padding(px(10), px(3), px(10), px(3)),
                    Margin = new System.Windows.Forms.Padding(0, 0, px(24), 0) };
                buy.Click += delegate { Cloud.Open("https://licences.example/account/#buy"); };
                buttons.Controls.Add(activate);
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(buy);
                column.Controls.Add(buttons);

                Controls.Add(column);
            }
            // Enter presses Activate, and Escape presses Cancel or Exit.
            AcceptButton = activate; CancelButton = cancel;
            activate.Click += delegate { TryKey(); };

            // A failure's message is shown as a problem; a good licence opened for replacement
            // shows its plan and end date; anything else shows the plain prompt.
            if (why != null && !why.Ok && !string.IsNullOrEmpty(why.Message))
                Say(why.Message, problem: true);
            else if (changing && why != null && why.Ok)
                Say("This copy of CPU Guard has a " + why.PlanName.ToLowerInvariant() +
                    " until " + Licence.Date(why.Until) + ". Paste a new key to replace it.", false);
            else
                Say("Paste your licence key to start CPU Guard. The app checks it with " +
                    "licences.example.", false);
        }

        void Say(string text, bool problem)
        {
            message.Text = text;
            message.ForeColor = problem ? Theme.BadText : Theme.Ink;
        }

        void TryKey()
        {
            if (busy) return;
            // Cleaned the same way Check cleans a key, so whitespace alone counts as empty.
            string key = LicenceKey.Clean(keyBox.Text);
            if (key.Length == 0) { Say("Paste your licence key first.", problem: true); keyBox.Focus(); return; }
            busy = true;
            // Every input is disabled, so the key cannot change while it is being checked.
            activate.Enabled = cancel.Enabled = paste.Enabled = keyBox.Enabled = false;
            UseWaitCursor = true;
            Say("Checking your key with licences.example…", false);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                LicenceState st;
                // Check is meant not to throw, but anything unexpected is still turned into an
                // Error answer so that Done always runs.
                try { st = licence.Check(key); }
                catch (Exception e) { st = LicenceState.Fail(LicenceStatus.Error,
                    "The check failed: " + e.Message); }
                // Done is marshalled back to the UI thread. The exception is swallowed because
                // BeginInvoke throws if the form's handle no longer exists.
                try { BeginInvoke((MethodInvoker)delegate { Done(st); }); } catch { }
            });
        }

        void Done(LicenceState st)
        {
            busy = false;
            UseWaitCursor = false;
            activate.Enabled = cancel.Enabled = paste.Enabled = keyBox.Enabled = true;
            // Setting DialogResult closes a modal form; on failure the form stays open with the
            // message.
            if (st.Ok) { DialogResult = DialogResult.OK; return; }
            Say(st.Message, problem: true);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Covers the close box and Alt+F4 as well as the Cancel button.
            if (busy) e.Cancel = true; // Do not abandon the outcome of the check.
            base.OnFormClosing(e);
        }
    }
}
