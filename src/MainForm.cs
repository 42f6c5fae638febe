/*
 * Runs the program's main window and tray icon. A timer samples running processes and, on each
 * tick, enforces per-app rules, thaws frozen apps that were opened again and drives Focus boost.
 * Only while the window is shown does the tick group processes by executable name into rows for a
 * virtual list. The selection, the buttons and the row menu all key off selectedKey, an executable
 * name, so the selection survives re-sorting. User actions go through RuleBook and Freezer, save
 * settings and write to the Activity log. The main instance also owns a foreground-window hook and
 * two named events that another process can signal to show or close it, and closing restores every
 * slowed or frozen process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CpuGuard
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Per-user registry key whose values Windows runs at sign-in; the RunName value under it
        /// holds this program's start-up command.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "CPU Guard";
        /// <summary>
        /// These exact strings are what RuleText returns for the two boost states, and RetrieveItem
        /// compares against them to pick the state colour, so changing one changes both.
        /// </summary>
        const string SlowedText = "Slowed for now";
        const string InUseText = "In use: full speed";

        /// <summary>
        /// Screen DPI divided by 96, read once in the constructor; S() multiplies every pixel size
        /// by it.
        /// </summary>
        readonly float scale;
        readonly string settingsPath;
        /// <summary>
        /// True for the instance that owns the freeze list path, the tray icon, the foreground hook
        /// and the named events; other instances get none of these.
        /// </summary>
        readonly bool mainInstance;
        readonly bool isAdmin;
        /// <summary>
        /// Own process id, used to leave this process out when closing or freezing an app by name.
        /// </summary>
        readonly int selfPid = Process.GetCurrentProcess().Id;

        /// <summary>
        /// Set when launched for the tray; SetVisibleCore consumes it on the first attempt to show
        /// the window.
        /// </summary>
        bool startHidden;
        /// <summary>
        /// Set just before Close() when the user really means to quit, so OnFormClosing closes
        /// instead of hiding to the tray.
        /// </summary>
        bool exiting;
        bool keepInTray = true;
        /// <summary>
        /// Limits the "still running" balloon to the first hide of each run.
        /// </summary>
        bool trayTipShown;

        readonly Sampler sampler = new Sampler();
        readonly RuleBook rules = new RuleBook();
        readonly Freezer freezer;
        readonly FocusBoost boost;

        /// <summary>
        /// Latest sample, refreshed each tick; the foreground hook matches windows against it
        /// before paying for a fresh sample.
        /// </summary>
        List<ProcInfo> lastProcs = new List<ProcInfo>();
        /// <summary>
        /// allRows holds every grouped app from the last build; rows is the filtered, sorted subset
        /// the virtual appList reads by index.
        /// </summary>
        List<AppRow> allRows = new List<AppRow>();
        List<AppRow> rows = new List<AppRow>();
        /// <summary>
        /// Title, path and icon index per executable name, filled lazily by GetMeta and never
        /// evicted, so each name is looked up once per run.
        /// </summary>
        readonly Dictionary<string, AppMeta> meta =
            new Dictionary<string, AppMeta>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Executable name of the selected app. The selection is kept by name because row indices
        /// shift whenever rows are re-sorted.
        /// </summary>
        string selectedKey;
        /// <summary>
        /// Column 3 is CPU, so the list starts with the busiest app on top.
        /// </summary>
        int sortColumn = 3;
        bool sortDesc = true;
        /// <summary>
        /// holdOrder is true while the mouse is over the list, and menuOpen while the row menu is
        /// open. Either one makes timed refreshes keep the current order, so rows do not move under
        /// the pointer.
        /// </summary>
        bool holdOrder;
        bool menuOpen;
        /// <summary>
        /// Raised while ShowRows changes the selection in code, so the SelectedIndexChanged handler
        /// does not overwrite selectedKey.
        /// </summary>
        bool updatingSelection;

        /// <summary>
        /// The last logged message and how many times in a row it came; AddLog uses them to fold
        /// repeats into one line.
        /// </summary>
        string lastLogText;
        int lastLogRepeat;
        /// <summary>
        /// Tray text last assigned, so UpdateTrayText only touches the NotifyIcon when the text
        /// changes.
        /// </summary>
        string trayText = RunName;
        /// <summary>
        /// Handle returned by SetWinEventHook; Dispose unhooks it.
        /// </summary>
        IntPtr foregroundHook = IntPtr.Zero;

        HeaderView header;
        Panel boostBar;
        CheckBox chkBoost;
        CheckBox chkStartup;
        CheckBox chkTray;
        NumericUpDown numBoost;
        ComboBox cmbMode;
        Label lblBoost;
        ToolTip tips;
        TabControl tabs;
        TabPage appsPage;
        TabPage rulesPage;
        SmoothList appList;
        SmoothList rulesList;
        TextBox search;
        Button btnEnd, btnFreeze, btnLimit, btnEfficiency, btnBlock, btnExempt, btnClear, btnAddRule, btnRemoveRule, btnAdmin;
        ContextMenuStrip limitMenu;
        ContextMenuStrip rowMenu;
        ToolStripMenuItem miEnd, miFreeze, miLimit, miEfficiency, miBlock, miExempt, miClear, miOpen;
        ListBox logBox;
        NotifyIcon tray;
        ImageList icons;
        Font boldFont;
        Font smallFont;
        Icon bigIcon;
        Icon smallIcon;
        Bitmap logo;
        EventWaitHandle showEvent;
        EventWaitHandle exitEvent;
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable for the garbage
        /// collector for as long as the hook is installed.
        /// </summary>
        Native.WinEventDelegate foregroundCallback;
        /// <summary>
        /// Drives Tick. Its interval, and whether it runs at all, depend on visibility and HasWork.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        readonly Licence licence;

        /// <summary>
        /// Order matters here: controls are built before LoadSettings writes values into them, the
        /// Logged events are hooked only once the log box exists, and the timer starts last, after
        /// the first sample.
        /// </summary>
        public MainForm(string settingsPath, bool startHidden, bool mainInstance, Licence licence = null)
        {
            this.settingsPath = settingsPath;
            this.startHidden = startHidden;
            this.mainInstance = mainInstance;
            this.licence = licence;
            // Only the main instance gives the freezer a list path, and it is the same path
            // Freezer.Recover reads below at start-up.
            this.freezer = new Freezer(mainInstance ? Freezer.DefaultListPath : null);
            this.boost = new FocusBoost(freezer);

            // Example: 96 DPI gives a scale of 1.0, while 144 DPI gives 1.5, so S(940) becomes
            // 1410.
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
                scale = g.DpiX / 96f;

            // Checked once. It decides the title, whether the Run as administrator button shows,
            // the footer note and the hint in ShowFailure.
            isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            Text = isAdmin ? RunName + " (Administrator)" : RunName;
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.White;

            ClientSize = new Size(S(940), S(700));
            MinimumSize = new Size(S(860), S(560));
            StartPosition = FormStartPosition.CenterScreen;

            bigIcon = AppIcons.Make(S(32));
            smallIcon = AppIcons.Make(SystemInformation.SmallIconSize.Width);
            Icon = bigIcon;

            logo = Brand.LoadLogo();

            BuildUi();

            rules.Logged += AddLog;
            boost.Logged += AddLog;

            LoadSettings();
            RebuildRulesList();

            if (mainInstance)
            {
                RepairStartupPath();
                // Recover is given a fresh sample and returns how many processes it woke; a result
                // of 0 logs nothing.
                int frozen = Freezer.Recover(Freezer.DefaultListPath, sampler.Fresh());
                if (frozen > 0)
                    AddLog("Woke " + RuleBook.Plural(frozen, "process", "processes") + " that were left frozen last time");
                foregroundCallback = OnForegroundChanged;
                // Installs the window-event hook that calls OnForegroundChanged; Dispose removes
                // it.
                foregroundHook = Native.SetWinEventHook(3, 3, IntPtr.Zero, foregroundCallback, 0, 0, 2);
            }

            timer.Tick += delegate { Tick(); };
            // First sample before the timer starts, so lastProcs is not empty when the hook or the
            // first tick uses it.
            lastProcs = sampler.Sample();
            // Short first interval; Tick resets it to 2000 or 3000 ms after it runs.
            timer.Interval = 700;
            timer.Start();

            if (licence != null)
            {
                ShowLicence(licence.State);
                // The first licence tick comes after 2.5 seconds. That tick switches the interval
                // to 30 minutes (1,800,000 ms) and shows any licence notice once. From then on,
                // every tick asks CheckLicenceIfDue whether a check is due.
                licenceTimer.Interval = 2500;
                licenceTimer.Tick += delegate
                {
                    if (licenceTimer.Interval != 1800000)
                    {
                        licenceTimer.Interval = 1800000;
                        NotifyLicence(licence.State);
                    }
                    CheckLicenceIfDue();
                };
                licenceTimer.Start();
            }
        }

        /// <summary>
        /// Scales a 96-DPI pixel size to this screen. Math.Round rounds halves to even: with scale
        /// 1.25, S(14) is 17.5, which rounds to 18.
        /// </summary>
        int S(int px)
        {
            return (int)Math.Round(px * scale);
        }

        void BuildUi()
        {
            // Layout is suspended until every control has been added, then resumed with a full
            // layout pass at the end.
            SuspendLayout();

            boldFont = new Font(Font, FontStyle.Bold);
            smallFont = new Font("Segoe UI", 8.25f);

            // Tooltips stay up for 15 seconds, long enough for the multi-line boost explanations.
            tips = new ToolTip { AutoPopDelay = 15000 };

            header = new HeaderView(scale) { Dock = DockStyle.Top, Height = S(112), Logo = logo };

            BuildBoostBar();

            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(S(14), S(5)) };
            appsPage = new TabPage("Running apps") { BackColor = Color.White, Padding = new Padding(S(10)) };
            rulesPage = new TabPage("Rules") { BackColor = Color.White, Padding = new Padding(S(10)) };
            tabs.TabPages.Add(appsPage);
            tabs.TabPages.Add(rulesPage);
            // Rule counts are only refreshed while the Rules tab is shown, so switching to it
            // brings them up to date at once.
            tabs.SelectedIndexChanged += delegate
            {
                if (tabs.SelectedTab == rulesPage)
                    UpdateRuleCounts();
            };

            BuildAppsPage();
            BuildRulesPage();

            var foot = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                BackColor = Theme.Soft,
                WrapContents = true,
                Padding = new Padding(S(12), S(8), S(12), S(4)),
            };
            chkStartup = new CheckBox { Text = "Start with Windows", AutoSize = true, Margin = new Padding(0, S(5), S(18), 0) };
            chkTray = new CheckBox { Text = "Keep working from the tray when I close the window", AutoSize = true, Margin = new Padding(0, S(5), S(18), 0) };
            btnAdmin = MakeButton("Run as administrator", Theme.Accent);
            // Hidden when the program already runs elevated.
            btnAdmin.Visible = !isAdmin;
            btnAdmin.Click += delegate { RunAsAdmin(); };
            var note = new Label
            {
                AutoSize = true,
                ForeColor = Theme.Muted,
                Margin = new Padding(0, S(6), 0, 0),
                Text = isAdmin
                    ? "Running as administrator: every app can be changed."
                    : "Some apps can only be changed when CPU Guard runs as administrator.",
            };
            // The licence link only exists when a licence object was passed to the constructor;
            // the licence methods check lnkLicence for null.
            if (licence != null)
            {
                lnkLicence = new LinkLabel
                {
                    AutoSize = true,
                    Margin = new Padding(0, S(6), S(18), 0),
                    LinkColor = Theme.Accent,
                    ActiveLinkColor = Theme.Accent,
                    LinkBehavior = LinkBehavior.HoverUnderline,
                };
                lnkLicence.LinkClicked += delegate { ChangeKey(); };
                foot.Controls.Add(lnkLicence);
            }
            foot.Controls.AddRange(new Control[] { chkStartup, chkTray, btnAdmin, note });

            var copyright = new Label
            {
                Dock = DockStyle.Bottom,
                Height = S(28),
                BackColor = Theme.Soft,
                ForeColor = Theme.Muted,
                Font = smallFont,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoEllipsis = true,
                Text = "CPU Guard  ·  Example Software      © 2026 Example Software Ltd. All rights reserved.",
            };
            copyright.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(Theme.Line))
                    e.Graphics.DrawLine(pen, 0, 0, copyright.Width, 0);
            };

            Controls.Add(tabs);
            Controls.Add(foot);
            Controls.Add(copyright);
            Controls.Add(boostBar);
            Controls.Add(header);

            // The tray icon and its menu exist only in the main instance; other code checks tray
            // for null before using it.
            if (mainInstance)
            {
                var menu = new ContextMenuStrip();
                menu.Items.Add("Open CPU Guard", null, delegate { ShowFromTray(); });
                menu.Items.Add(new ToolStripSeparator());
                // Sets exiting so that this close really quits instead of hiding to the tray.
                menu.Items.Add("Exit CPU Guard", null, delegate { exiting = true; Close(); });

                tray = new NotifyIcon
                {
                    Icon = smallIcon,
                    Text = trayText,
                    ContextMenuStrip = menu,
                    Visible = true,
                };
                tray.MouseClick += delegate(object s, MouseEventArgs e)
                {
                    if (e.Button == MouseButtons.Left)
                        ShowFromTray();
                };
                // licenceBalloon records which kind of balloon was shown last. A licence warning
                // balloon opens a web page through Cloud.Open; any other balloon opens the window.
                tray.BalloonTipClicked += delegate { if (licenceBalloon) Cloud.Open("https://licences.example/account/#buy"); else ShowFromTray(); };
            }

            ResumeLayout(true);
        }

        void BuildBoostBar()
        {
            boostBar = new Panel { Dock = DockStyle.Top, Height = S(46), BackColor = Theme.Soft };
            boostBar.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(Theme.Line))
                    e.Graphics.DrawLine(pen, 0, boostBar.Height - 1, boostBar.Width, boostBar.Height - 1);
            };

            var left = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(S(14), 0, 0, 0) };
            chkBoost = new CheckBox { Text = "Focus boost", AutoSize = true, Font = boldFont, ForeColor = Theme.Ink, Margin = new Padding(0, S(13), S(12), 0) };
            var l1 = new Label { Text = "When the CPU stays above", AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, S(15), S(4), 0) };
            // The threshold range is 50 to 95 percent; LoadSettings clamps the saved value into
            // it.
            numBoost = new NumericUpDown { Minimum = 50, Maximum = 95, Value = 80, Width = S(48), Margin = new Padding(0, S(11), S(2), 0) };
            var l2 = new Label { Text = "%,", AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, S(15), S(6), 0) };
            cmbMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(92), Margin = new Padding(0, S(11), S(6), 0) };
            // Index 0 maps to BoostMode.Slow and index 1 to BoostMode.Freeze, both in LoadSettings
            // and in the SelectedIndexChanged handler.
            cmbMode.Items.AddRange(new object[] { "slow down", "freeze" });
            var l3 = new Label { Text = "the apps I'm not using", AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, S(15), 0, 0) };
            left.Controls.AddRange(new Control[] { chkBoost, l1, numBoost, l2, cmbMode, l3 });

            lblBoost = new Label
            {
                Dock = DockStyle.Right,
                Width = S(250),
                TextAlign = ContentAlignment.MiddleRight,
                AutoEllipsis = true,
                Font = boldFont,
                Padding = new Padding(0, 0, S(16), 0),
            };

            boostBar.Controls.Add(left);
            boostBar.Controls.Add(lblBoost);

            tips.SetToolTip(chkBoost, "While the PC is busy, busy apps you are not using are slowed down or frozen, so the app you are working in gets the CPU.\nThey get full speed back when the PC is calm again, or the moment you switch to them.\nApps playing or recording sound, calls and anything marked \"Never slow down\" are left alone.");
            tips.SetToolTip(cmbMode, "Slow down: low priority, the app keeps running a little.\nFreeze: the app is paused completely (0% CPU) until you open it again.\nOnly apps with a window are frozen; others are slowed down.");
        }

        void BuildAppsPage()
        {
            // Image 0 is a grey rounded square drawn here as the placeholder; GetMeta appends real
            // app icons after it.
            icons = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(S(16), S(16)) };
            var placeholder = new Bitmap(S(16), S(16));
            using (var g = Graphics.FromImage(placeholder))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var path = AppIcons.Round(new RectangleF(S(2), S(2), S(12), S(12)), S(3)))
                using (var brush = new SolidBrush(Color.FromArgb(209, 213, 219)))
                    g.FillPath(brush, path);
            }
            icons.Images.Add(placeholder);

            // Virtual mode: the list holds no items of its own, only VirtualListSize, and asks
            // RetrieveItem for each row it paints, reading from rows.
            appList = new SmoothList
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                VirtualMode = true,
                BorderStyle = BorderStyle.FixedSingle,
                SmallImageList = icons,
                HeaderStyle = ColumnHeaderStyle.Clickable,
            };
            appList.Columns.Add("App", S(250));
            appList.Columns.Add("Process", S(160));
            appList.Columns.Add("Processes", S(76), HorizontalAlignment.Right);
            appList.Columns.Add("CPU", S(72), HorizontalAlignment.Right);
            appList.Columns.Add("Memory", S(92), HorizontalAlignment.Right);
            appList.Columns.Add("Rule / state", S(150));

            // Base widths are in 96-DPI pixels. The shares give extra width to App, Process and
            // Rule/state and none to the numeric columns; they add up to 1.
            appList.ClientSizeChanged += delegate { FitColumns(appList, new[] { 250, 160, 76, 72, 92, 150 }, new[] { .55, .2, 0, 0, 0, .25 }); };
            appList.RetrieveVirtualItem += RetrieveItem;
            appList.SelectedIndexChanged += delegate
            {
                if (updatingSelection)
                    return;
                // Copies the clicked index back into selectedKey. No selection, or an index past
                // rows, clears it.
                int i = appList.SelectedIndices.Count > 0 ? appList.SelectedIndices[0] : -1;
                selectedKey = i >= 0 && i < rows.Count ? rows[i].Key : null;
                UpdateButtons();
            };
            appList.ColumnClick += delegate(object s, ColumnClickEventArgs e)
            {
                // Clicking the sorted column flips the direction. A new column starts descending
                // for the numeric columns 2 to 4 (processes, CPU, memory) and ascending for the
                // text columns.
                if (e.Column == sortColumn)
                    sortDesc = !sortDesc;
                else
                {
                    sortColumn = e.Column;
                    sortDesc = e.Column >= 2 && e.Column <= 4;
                }
                // Passing true means a click always re-sorts, even while the mouse over the list
                // would otherwise hold the order.
                ShowRows(true);
            };
            appList.MouseEnter += delegate { holdOrder = true; };
            appList.MouseLeave += delegate { holdOrder = false; };

            rowMenu = new ContextMenuStrip();
            miEnd = new ToolStripMenuItem("End now", null, delegate { EndNow(); });
            miFreeze = new ToolStripMenuItem("Freeze", null, delegate { ToggleFreeze(); });
            miLimit = new ToolStripMenuItem("Limit CPU");
            AddLimitItems(miLimit.DropDownItems);
            miEfficiency = new ToolStripMenuItem("Efficiency mode", null, delegate { ApplyToSelected(RuleKind.Efficiency, 0); });
            miBlock = new ToolStripMenuItem("Always block", null, delegate { ApplyToSelected(RuleKind.Block, 0); });
            miExempt = new ToolStripMenuItem("Never slow down", null, delegate { ApplyToSelected(RuleKind.Exempt, 0); });
            miClear = new ToolStripMenuItem("Remove rule", null, delegate { RemoveRule(selectedKey); });
            miOpen = new ToolStripMenuItem("Open file location", null, delegate { OpenLocation(); });
            rowMenu.Items.AddRange(new ToolStripItem[]
            {
                miEnd, miFreeze, miLimit, miEfficiency, miBlock, miExempt, miClear, new ToolStripSeparator(), miOpen,
            });
            // Sets up the menu for the selected row each time it opens; with nothing selected, the
            // menu does not open at all.
            rowMenu.Opening += delegate(object s, CancelEventArgs e)
            {
                var row = Selected();
                if (row == null)
                {
                    e.Cancel = true;
                    return;
                }
                bool go = !row.Protected;
                miEnd.Enabled = miLimit.Enabled = miEfficiency.Enabled = miBlock.Enabled = miExempt.Enabled = go;
                bool fz = freezer.IsFrozen(row.Key);
                miFreeze.Text = fz ? "Unfreeze" : "Freeze (until I open it again)";
                // Unfreezing stays possible for any frozen app, but freezing is only offered for
                // apps with a visible window.
                miFreeze.Enabled = go && (fz || row.HasWindow);
                miClear.Enabled = rules.Find(row.Key) != null;
                AppMeta m;
                miOpen.Enabled = meta.TryGetValue(row.Key, out m) && m.Path != null;
                // Keeps timed refreshes from reordering rows while the menu is open; the Closed
                // handler clears the flag.
                menuOpen = true;
            };
            rowMenu.Closed += delegate { menuOpen = false; };
            appList.ContextMenuStrip = rowMenu;

            var filter = new Panel { Dock = DockStyle.Top, Height = S(38) };
            search = new TextBox { Location = new Point(0, S(4)), Width = S(260) };
            // The message is sent once the native edit control exists, because it needs the
            // control's handle.
            search.HandleCreated += delegate { Native.SendMessage(search.Handle, 0x1501, (IntPtr)1, "Search apps"); };
            // Typing re-filters and re-sorts straight away instead of waiting for the next tick.
            search.TextChanged += delegate { ShowRows(true); };
            var help = new Label { AutoSize = true, ForeColor = Theme.Muted, Location = new Point(S(276), S(7)), Text = "Pick an app, then choose what to do with it. Right-click works too." };
            filter.Controls.Add(search);
            filter.Controls.Add(help);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(0, S(10), 0, 0) };
            btnEnd = MakeButton("End now", Theme.Ink);
            btnEnd.Click += delegate { EndNow(); };
            btnFreeze = MakeButton("Freeze", Theme.Ice);
            btnFreeze.MinimumSize = new Size(S(86), 0);
            btnFreeze.Click += delegate { ToggleFreeze(); };
            btnLimit = MakeButton("Limit CPU  ▾", Theme.Accent);
            limitMenu = new ContextMenuStrip();
            AddLimitItems(limitMenu.Items);
            // Drops the limit menu just below the button.
            btnLimit.Click += delegate { limitMenu.Show(btnLimit, new Point(0, btnLimit.Height)); };
            btnEfficiency = MakeButton("Efficiency mode", Theme.GoodText);
            btnEfficiency.Click += delegate { ApplyToSelected(RuleKind.Efficiency, 0); };
            btnBlock = MakeButton("Always block", Theme.BadText);
            btnBlock.Click += delegate { ApplyToSelected(RuleKind.Block, 0); };
            btnExempt = MakeButton("Never slow down", Theme.Violet);
            btnExempt.Click += delegate { ApplyToSelected(RuleKind.Exempt, 0); };
            btnClear = MakeButton("Remove rule", Theme.Ink);
            btnClear.Click += delegate { RemoveRule(selectedKey); };
            var why = new Label
            {
                AutoSize = true,
                ForeColor = Theme.Muted,
                Margin = new Padding(S(2), S(4), 0, 0),
                Text = "Freeze: stays open, uses no CPU until you switch to it.   Limit: stays open with a CPU cap.   Efficiency: runs only when the CPU is free.\nAlways block: closed every time it starts.   Never slow down: Focus boost leaves it alone.",
            };
            buttons.Controls.AddRange(new Control[] { btnEnd, btnFreeze, btnLimit, btnEfficiency, btnBlock, btnExempt, btnClear, why });
            // Puts the explanation label on its own line after the buttons.
            buttons.SetFlowBreak(btnClear, true);

            // The Fill list is added before the bottom and top panels, so the panels claim their
            // edges and the list takes the middle.
            appsPage.Controls.Add(appList);
            appsPage.Controls.Add(buttons);
            appsPage.Controls.Add(filter);
            UpdateButtons();
        }

        /// <summary>
        /// Spreads spare client width over the columns by share. At scale 1 the app columns add up
        /// to 800, so a 900-pixel list leaves 900 - 800 - 4 = 96 slack, and App gets 250 + (int)(96
        /// × 0.55) = 302. Does nothing until the column count matches the arrays and the list has a
        /// width.
        /// </summary>
        void FitColumns(ListView list, int[] baseWidths, double[] share)
        {
            if (list.Columns.Count != baseWidths.Length || list.ClientSize.Width <= 0)
                return;
            int fixedWidth = 0;
            foreach (int w in baseWidths)
                fixedWidth += S(w);
            // Four scaled pixels are held back. A list narrower than the base widths gets zero
            // slack, so columns keep their base width rather than shrinking.
            int slack = Math.Max(0, list.ClientSize.Width - fixedWidth - S(4));
            for (int i = 0; i < baseWidths.Length; i++)
            {
                int width = S(baseWidths[i]) + (int)(slack * share[i]);
                if (list.Columns[i].Width != width)
                    list.Columns[i].Width = width;
            }
        }

        /// <summary>
        /// Fills both the row menu's Limit submenu and the Limit button's drop-down, so both offer
        /// the same choices.
        /// </summary>
        void AddLimitItems(ToolStripItemCollection items)
        {
            foreach (int p in new[] { 10, 25, 50 })
            {
                // Each item captures its own percentage for its click handler.
                int pct = p;
                items.Add(new ToolStripMenuItem("At most " + pct + "% of the CPU", null, delegate { ApplyToSelected(RuleKind.Limit, pct); }));
            }
            items.Add(new ToolStripSeparator());
            items.Add(new ToolStripMenuItem("Other amount…", null, delegate
            {
                var row = Selected();
                if (row != null)
                    EditRule(row.Key, RuleKind.Limit, 20, false);
            }));
        }

        void BuildRulesPage()
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 0, 0, S(10)) };
            btnAddRule = MakeButton("Add rule…", Theme.Accent);
            // Starts the dialog with an empty, editable name and a 25 percent limit.
            btnAddRule.Click += delegate { EditRule("", RuleKind.Limit, 25, true); };
            btnRemoveRule = MakeButton("Remove rule", Theme.Ink);
            btnRemoveRule.Click += delegate
            {
                if (rulesList.SelectedItems.Count > 0)
                    RemoveRule(((Rule)rulesList.SelectedItems[0].Tag).Name);
            };
            var help = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(S(6), S(7), 0, 0), Text = "Rules work while CPU Guard is open or in the tray. Double-click a rule to change it." };
            bar.Controls.AddRange(new Control[] { btnAddRule, btnRemoveRule, help });

            rulesList = new SmoothList
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                BorderStyle = BorderStyle.FixedSingle,
            };
            rulesList.Columns.Add("App", S(230));
            rulesList.Columns.Add("Rule", S(150));
            rulesList.Columns.Add("Since CPU Guard started", S(200));
            rulesList.Columns.Add("Note", S(240));
            rulesList.ClientSizeChanged += delegate { FitColumns(rulesList, new[] { 230, 150, 200, 240 }, new[] { .3, .1, .2, .4 }); };
            rulesList.SelectedIndexChanged += delegate { btnRemoveRule.Enabled = rulesList.SelectedItems.Count > 0; };
            rulesList.DoubleClick += delegate
            {
                if (rulesList.SelectedItems.Count == 0)
                    return;
                var r = (Rule)rulesList.SelectedItems[0].Tag;
                // Non-limit rules open with 25 percent, so switching the kind to Limit in the
                // dialog starts from a usable value.
                EditRule(r.Name, r.Kind, r.Kind == RuleKind.Limit ? r.Percent : 25, false);
            };

            // Activity log strip at the bottom of the Rules tab; AddLog writes into logBox.
            var logPanel = new Panel { Dock = DockStyle.Bottom, Height = S(170), Padding = new Padding(0, S(12), 0, 0) };
            var logTitle = new Label { Text = "Activity", Dock = DockStyle.Top, Height = S(22), Font = boldFont, ForeColor = Theme.Ink };
            logBox = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false, ForeColor = Theme.Ink, HorizontalScrollbar = true };
            logPanel.Controls.Add(logBox);
            logPanel.Controls.Add(logTitle);

            rulesPage.Controls.Add(rulesList);
            rulesPage.Controls.Add(logPanel);
            rulesPage.Controls.Add(bar);
        }

        /// <summary>
        /// Creates a flat white button whose text colour marks the kind of action. The
        /// EnabledChanged handler greys the background and border while the button is disabled.
        /// </summary>
        Button MakeButton(string text, Color fore)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = fore,
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand,
                Padding = new Padding(S(10), S(4), S(10), S(4)),
                Margin = new Padding(0, 0, S(8), S(4)),
            };
            b.FlatAppearance.BorderColor = Theme.Line;
            b.FlatAppearance.MouseOverBackColor = Theme.Hover;
            b.EnabledChanged += delegate
            {
                b.BackColor = b.Enabled ? Color.White : Theme.Soft;
                b.FlatAppearance.BorderColor = b.Enabled ? Theme.Line : Color.FromArgb(229, 231, 235);
            };
            return b;
        }

        /// <summary>
        /// True while anything needs the timer: a rule, Focus boost switched on, or a frozen
        /// process. Tick stops the timer when the window is hidden and there is no work, and
        /// OnFormClosing only hides to the tray when there is work.
        /// </summary>
        bool HasWork { get { return rules.Rules.Count > 0 || boost.Enabled || freezer.Count > 0; } }

        /// <summary>
        /// One timer pass. Enforcement runs on every tick, whether the window is shown or not;
        /// building rows, the list, the boost bar and the rule counts is skipped while the window
        /// is hidden or minimised.
        /// </summary>
        void Tick()
        {
            bool visibleNow = Visible && WindowState != FormWindowState.Minimized;
            lastProcs = sampler.Sample();

            // With demo data set, no process is touched; only the display path below runs.
            if (TestDemo == null)
            {
                rules.Enforce(lastProcs);
                // Sweep returns null when nothing was thawed; otherwise it returns the names of
                // apps that were opened again.
                var thawed = freezer.Sweep(lastProcs);
                if (thawed != null)
                    AddLog("Unfroze " + string.Join(", ", thawed) + " because it was opened again");
                boost.Update(lastProcs, sampler.TotalCpu, rules);
                // Flush comes last, so the rule, sweep and boost changes of this tick are written
                // out together.
                freezer.Flush();
            }

            UpdateTrayText();
            if (visibleNow)
            {
                BuildAppRows();
                ShowRows(false);
                UpdateBoostBar();
                if (tabs.SelectedTab == rulesPage)
                    UpdateRuleCounts();
            }

            // Two seconds while shown and three in the tray. The 600 ms interval set by Wake or
            // RefreshSoon therefore lasts only one tick.
            int wanted = visibleNow ? 2000 : 3000;
            if (timer.Interval != wanted)
                timer.Interval = wanted;
            // Hidden with nothing to enforce: the timer stops until Wake restarts it, for example
            // from OnVisibleChanged or when the boost is switched on.
            if (!visibleNow && !HasWork)
                timer.Stop();
        }

        /// <summary>
        /// Restarts a stopped timer with a fresh sample and a short first interval. It does nothing
        /// while the timer runs, so it never delays a pending tick.
        /// </summary>
        void Wake()
        {
            if (timer.Enabled)
                return;
            lastProcs = sampler.Sample();
            timer.Interval = 600;
            timer.Start();
        }

        /// <summary>
        /// Stopping and restarting resets the countdown, so the next tick comes 600 ms after a user
        /// action and shows its effect, whatever interval was running before.
        /// </summary>
        void RefreshSoon()
        {
            timer.Stop();
            timer.Interval = 600;
            timer.Start();
        }

        /// <summary>
        /// Called on each foreground window change. It maps the window to an executable name,
        /// cheaply against lastProcs first and against a fresh sample only if that fails. An app
        /// that is neither frozen nor touched by the boost is only noted as the foreground.
        /// Otherwise a fresh sample is used to thaw it and to let the boost give it full speed
        /// back.
        /// </summary>
        void OnForegroundChanged(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
        {
            // Any exception is swallowed here, so none can escape back through the native
            // callback.
            try
            {
                var key = WindowInfo.AppOf(hwnd, lastProcs);
                List<ProcInfo> procs = null;
                if (key == null)
                {
                    procs = sampler.Fresh();
                    key = WindowInfo.AppOf(hwnd, procs);
                }
                // Windows that match no known process, and protected system processes, are
                // ignored.
                if (key == null || ProcessControl.IsProtected(key))
                    return;

                bool wasFrozen = freezer.IsFrozen(key);
                if (!wasFrozen && !boost.IsTouched(key))
                {
                    // With nothing to undo for this app, no fresh sample is taken and null is
                    // passed instead of a process list.
                    boost.NoteForeground(key, null, rules);
                    return;
                }

                if (procs == null)
                    procs = sampler.Fresh();
                if (wasFrozen)
                {
                    int thawed = freezer.ThawApp(key, procs);
                    if (thawed > 0)
                        AddLog("Unfroze " + key + " because you switched to it");
                }
                boost.NoteForeground(key, procs, rules);
                freezer.Flush();

                // Only a visible window needs its list refreshed soon.
                if (Visible)
                    RefreshSoon();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Groups lastProcs by executable name, case-insensitively, summing process count, CPU and
        /// private bytes per row. For example, three chrome.exe processes at 2, 5 and 1 percent
        /// give one row with Count 3 and Cpu 8. A row has a window if any of its processes owns a
        /// visible one. The method then fills in titles, icons, protection and frozen state, and
        /// pushes totals and the busiest row to the header.
        /// </summary>
        void BuildAppRows()
        {
            if (TestDemo != null)
            {
                BuildDemoRows();
                return;
            }

            var visible = WindowInfo.VisiblePids();
            var byName = new Dictionary<string, AppRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in lastProcs)
            {
                // Pid 0, the idle pseudo-process on Windows, is skipped so idle time never shows
                // up as an app.
                if (p.Pid == 0)
                    continue;
                AppRow row;
                if (!byName.TryGetValue(p.Name, out row))
                {
                    // AnyPid keeps the first process seen; GetMeta uses it to find the
                    // executable's path.
                    row = new AppRow { Key = p.Name, AnyPid = p.Pid };
                    byName[p.Name] = row;
                }
                row.Count++;
                row.Cpu += p.Cpu;
                row.Memory += p.PrivateBytes;
                if (p.Pid == selfPid)
                    row.Self = true;
                if (visible.Contains(p.Pid))
                    row.HasWindow = true;
            }

            AppRow busiest = null;
            foreach (var row in byName.Values)
            {
                var m = GetMeta(row.Key, row.AnyPid);
                row.Title = m.Title;
                row.Image = m.Image;
                // Also marks other running copies of this program by file name, not only this
                // process.
                row.Self = row.Self || row.Key.Equals("CpuGuard.exe", StringComparison.OrdinalIgnoreCase);
                row.Protected = row.Self || ProcessControl.IsProtected(row.Key);
                // Skips the lookup entirely while nothing is frozen.
                row.Frozen = freezer.Count > 0 && freezer.IsFrozen(row.Key);
                // The strict comparison keeps the first row met when CPU values tie.
                if (busiest == null || row.Cpu > busiest.Cpu)
                    busiest = row;
            }
            allRows = byName.Values.ToList();

            // Protected rows that are not this app get a "(part of Windows)" note in the header.
            string now = busiest == null ? "Nothing yet" : busiest.Title + (busiest.Protected && !busiest.Self ? "  (part of Windows)" : "");
            string nowInfo = busiest == null ? "" : FormatCpu(busiest.Cpu) + " CPU  ·  " + RuleBook.Plural(busiest.Count, "process", "processes") + "  ·  " + FormatMemory(busiest.Memory);
            header.Push(sampler.TotalCpu, sampler.MemoryLoad, now, nowInfo);
        }

        /// <summary>
        /// Filters allRows by the search text, matched against the title or the executable name,
        /// then sorts, swaps the result into rows and restores the selection by key. userAction is
        /// true for clicks and typing and false for timed refreshes.
        /// </summary>
        void ShowRows(bool userAction)
        {
            string filter = search.Text.Trim();
            var fresh = new List<AppRow>(allRows.Count);
            foreach (var row in allRows)
                if (filter.Length == 0 || row.Title.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || row.Key.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    fresh.Add(row);

            // During a timed refresh with the mouse over the list or the menu open, rows keep
            // their previous positions. Known keys sort by their old index, and new keys go after
            // them in normal order. Example: old order A, B, C and fresh rows B, D, A, C sort to
            // A, B, C, D.
            if (!userAction && (holdOrder || menuOpen) && rows.Count > 0)
            {
                var pos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < rows.Count; i++)
                    pos[rows[i].Key] = i;
                fresh.Sort(delegate(AppRow a, AppRow b)
                {
                    int pa, pb;
                    bool ka = pos.TryGetValue(a.Key, out pa);
                    bool kb = pos.TryGetValue(b.Key, out pb);
                    if (ka && kb)
                        return pa.CompareTo(pb);
                    if (ka)
                        return -1;
                    if (kb)
                        return 1;
                    return Compare(a, b);
                });
            }
            else
                fresh.Sort(Compare);

            // Stops the SelectedIndexChanged handler from writing back while the selection is
            // changed in code; the finally block clears the flag even if something throws.
            updatingSelection = true;
            try
            {
                rows = fresh;
                // The index is -1 when the selected app vanished or is filtered out. selectedKey
                // itself is kept, so the app is selected again if it comes back.
                int index = selectedKey == null ? -1 : rows.FindIndex(r => r.Key.Equals(selectedKey, StringComparison.OrdinalIgnoreCase));

                // The selection is cleared before resizing, so no selected index points past the
                // new end of the list.
                if (appList.VirtualListSize != rows.Count)
                {
                    appList.SelectedIndices.Clear();
                    appList.VirtualListSize = rows.Count;
                }

                // Checks whether the current selection already matches the wanted index; the
                // selection is only rewritten when it differs.
                bool same = index >= 0
                    ? appList.SelectedIndices.Count == 1 && appList.SelectedIndices[0] == index
                    : appList.SelectedIndices.Count == 0;
                if (!same)
                {
                    appList.SelectedIndices.Clear();
                    if (index >= 0)
                        appList.SelectedIndices.Add(index);
                }

                // Invalidate makes the list ask RetrieveItem again for every visible row, so the
                // numbers are fresh.
                appList.Invalidate();
            }
            finally
            {
                updatingSelection = false;
            }
            UpdateButtons();
        }

        /// <summary>
        /// Sorts by the current column, using memory to break CPU ties, and flips the result for
        /// descending. Remaining ties fall back to executable name ascending, whatever the
        /// direction, so equal rows keep a stable order between ticks. Example: sorting CPU
        /// descending, two rows at 4.0 percent with 300 MB and 100 MB put the 300 MB row first.
        /// </summary>
        int Compare(AppRow a, AppRow b)
        {
            int c;
            switch (sortColumn)
            {
                case 0: c = string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase); break;
                case 1: c = string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase); break;
                case 2: c = a.Count.CompareTo(b.Count); break;
                case 3:
                    c = a.Cpu.CompareTo(b.Cpu);
                    if (c == 0) c = a.Memory.CompareTo(b.Memory);
                    break;
                case 4: c = a.Memory.CompareTo(b.Memory); break;
                // Column 5, and any other index, sorts by the state text that RuleText shows.
                default: c = string.Compare(RuleText(a), RuleText(b), StringComparison.OrdinalIgnoreCase); break;
            }
            if (sortDesc)
                c = -c;
            return c != 0 ? c : string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the state text in priority order: this app, protected, demo state, frozen, the
        /// rule's own text, then the two boost states, and otherwise an empty string.
        /// </summary>
        string RuleText(AppRow r)
        {
            if (r.Self)
                return "This app";
            if (r.Protected)
                return "Windows (protected)";
            string demoState;
            if (TestDemo != null && TestDemo.States.TryGetValue(r.Key, out demoState))
                return demoState;
            // A freeze the user chose shows "Frozen"; any other freeze shows "Frozen for now".
            if (r.Frozen)
                return freezer.IsManual(r.Key) ? "Frozen" : "Frozen for now";
            var rule = rules.Find(r.Key);
            if (rule != null)
                return rule.Text;
            if (boost.IsSlowed(r.Key))
                return SlowedText;
            if (boost.IsInUse(r.Key))
                return InUseText;
            return "";
        }

        /// <summary>
        /// Builds the list item for one index from rows, with its own colour and font per cell. An
        /// index outside rows gets six empty cells, matching the six columns.
        /// </summary>
        void RetrieveItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            if (e.ItemIndex < 0 || e.ItemIndex >= rows.Count)
            {
                e.Item = new ListViewItem(new string[] { "", "", "", "", "", "" });
                return;
            }
            var row = rows[e.ItemIndex];
            Color ink = row.Protected ? Theme.Muted : Theme.Ink;
            Color back = appList.BackColor;
            Font normal = appList.Font;
            // UseItemStyleForSubItems is off so each cell can keep its own colour and font.
            var item = new ListViewItem(row.Title, row.Image) { UseItemStyleForSubItems = false, ForeColor = ink };
            item.SubItems.Add(row.Key, Theme.Muted, back, normal);
            item.SubItems.Add(row.Count.ToString(), ink, back, normal);
            // CPU at 25 percent or more uses the bad colour; 10 percent or more uses the warning
            // colour and bold; anything lower uses the row's ink.
            Color cpuInk = row.Cpu >= 25 ? Theme.BadText : (row.Cpu >= 10 ? Theme.WarnText : ink);
            item.SubItems.Add(FormatCpu(row.Cpu), cpuInk, back, row.Cpu >= 10 ? boldFont : normal);
            item.SubItems.Add(FormatMemory(row.Memory), ink, back, normal);
            string state = RuleText(row);
            Color stInk = Theme.Muted;
            Font stFont = normal;
            // Protected rows and empty states keep the muted colour. Otherwise a frozen app shows
            // in the ice colour and bold, a rule in its kind's colour and bold, and the two boost
            // states in their own colours.
            if (!row.Protected && state.Length > 0)
            {
                if (row.Frozen)
                {
                    stInk = Theme.Ice;
                    stFont = boldFont;
                }
                else
                {
                    var rule = rules.Find(row.Key);
                    if (rule != null)
                    {
                        stInk = Theme.Kind(rule.Kind);
                        stFont = boldFont;
                    }
                    else if (state == SlowedText)
                        stInk = Theme.Accent;
                    else if (state == InUseText)
                        stInk = Theme.GoodText;
                }
            }
            item.SubItems.Add(state, stInk, back, stFont);
            e.Item = item;
        }

        /// <summary>
        /// Formats with one decimal place; anything under 0.05 prints as "0%" rather than "0.0%".
        /// Example: 12.34 gives "12.3%" and 0.04 gives "0%".
        /// </summary>
        static string FormatCpu(double cpu)
        {
            return cpu < 0.05 ? "0%" : cpu.ToString("0.0") + "%";
        }

        /// <summary>
        /// Uses binary megabytes: 5,500,000 bytes is about 5.245 MB and prints as "5.2 MB". Values
        /// of 10 MB and up print as whole numbers with group separators, such as "1,234 MB" in an
        /// English culture, and anything under 1 MB prints as "&lt;1 MB".
        /// </summary>
        static string FormatMemory(long bytes)
        {
            double mb = bytes / (1024.0 * 1024.0);
            if (mb < 1)
                return "<1 MB";
            if (mb < 10)
                return mb.ToString("0.0") + " MB";
            return mb.ToString("N0") + " MB";
        }

        /// <summary>
        /// Looks up and caches display data for an executable name, using one of its process ids to
        /// find the file path. The title falls back from the file description to the product name
        /// to the name without ".exe". Errors reading version info or the icon are swallowed, and
        /// the entry is cached either way, so a name is never looked up again.
        /// </summary>
        AppMeta GetMeta(string name, int pid)
        {
            AppMeta m;
            if (meta.TryGetValue(name, out m))
                return m;

            m = new AppMeta();
            string friendly = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
            m.Title = friendly;

            string path = ProcessControl.GetPath(pid);
            if (path != null)
            {
                m.Path = path;
                try
                {
                    var info = FileVersionInfo.GetVersionInfo(path);
                    string desc = (info.FileDescription ?? "").Trim();
                    if (desc.Length == 0)
                        desc = (info.ProductName ?? "").Trim();
                    if (desc.Length > 0)
                        m.Title = desc;
                }
                catch
                {
                }
                try
                {
                    using (var ico = Icon.ExtractAssociatedIcon(path))
                        if (ico != null)
                        {
                            // The row keeps the icon's index in the shared ImageList, which only
                            // grows.
                            icons.Images.Add(ico);
                            m.Image = icons.Images.Count - 1;
                        }
                }
                catch
                {
                }
            }

            meta[name] = m;
            return m;
        }

        /// <summary>
        /// Returns the cached title, or the name itself when GetMeta has never seen it.
        /// </summary>
        string TitleOf(string name)
        {
            AppMeta m;
            return meta.TryGetValue(name, out m) ? m.Title : name;
        }

        /// <summary>
        /// Returns the row for selectedKey in the current rows, or null when that app is not shown,
        /// for example because it is filtered out.
        /// </summary>
        AppRow Selected()
        {
            if (selectedKey == null)
                return null;
            return rows.FirstOrDefault(r => r.Key.Equals(selectedKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Enables actions only for an unprotected selection. The Freeze button follows the same
        /// rule as the row menu: Unfreeze for frozen apps, Freeze only for apps with a window.
        /// Remove rule needs an existing rule.
        /// </summary>
        void UpdateButtons()
        {
            var row = Selected();
            bool go = row != null && !row.Protected;
            btnEnd.Enabled = btnLimit.Enabled = btnEfficiency.Enabled = btnBlock.Enabled = btnExempt.Enabled = go;
            bool fz = row != null && freezer.IsFrozen(row.Key);
            string fzText = fz ? "Unfreeze" : "Freeze";
            if (btnFreeze.Text != fzText) btnFreeze.Text = fzText;
            // When go is false the expression short-circuits, so a null row never reaches
            // row.HasWindow.
            btnFreeze.Enabled = go && (fz || row.HasWindow);
            btnClear.Enabled = row != null && rules.Find(row.Key) != null;
        }

        /// <summary>
        /// Picks the status text, tooltip and colours for three cases: off, ready, and active with
        /// counts of slowed and frozen apps. A non-empty demo boost text overrides the status.
        /// Properties are assigned only when they change, since this runs on every visible tick.
        /// </summary>
        void UpdateBoostBar()
        {
            string status;
            string tip;
            Color fore = Theme.Muted;
            Color back = Theme.Soft;
            if (!boost.Enabled)
            {
                status = "Off";
                tip = "Focus boost is off.";
            }
            else if (!boost.Active)
            {
                status = "Ready";
                tip = "Starts when the CPU stays above " + boost.StartAt + "% for a few seconds.";
            }
            else
            {
                int slowed = boost.SlowedApps;
                int frozen = boost.FrozenApps;
                if (slowed == 0 && frozen == 0)
                    status = "Active · nothing busy to slow down";
                else if (frozen == 0)
                    status = "Active · " + RuleBook.Plural(slowed, "app", "apps") + " slowed";
                else if (slowed == 0)
                    status = "Active · " + RuleBook.Plural(frozen, "app", "apps") + " frozen";
                else
                    status = "Active · " + slowed + " slowed, " + frozen + " frozen";
                // The tooltip names the foreground app by its cached title when the boost knows
                // one.
                tip = "Focus boost is on" + (boost.Foreground == null ? "" : " so " + TitleOf(boost.Foreground) + " gets the CPU") + ".\nApps get full speed back when the CPU calms down, or the moment you switch to them.";
                fore = Theme.Accent;
                back = Theme.AccentSoft;
            }

            if (TestDemo != null && TestDemo.Boost.Length > 0)
            {
                status = TestDemo.Boost;
                fore = Theme.Accent;
                back = Theme.AccentSoft;
            }

            if (lblBoost.Text != status) lblBoost.Text = status;
            if (tips.GetToolTip(lblBoost) != tip) tips.SetToolTip(lblBoost, tip);
            if (lblBoost.ForeColor != fore) lblBoost.ForeColor = fore;
            if (boostBar.BackColor != back) boostBar.BackColor = back;
        }

        /// <summary>
        /// Builds the tray tooltip from the program name plus notes on the boost and frozen apps,
        /// cut to 63 characters.
        /// </summary>
        void UpdateTrayText()
        {
            if (tray == null)
                return;
            string text = RunName;
            if (boost.Active)
                text += " · Focus boost on";
            int n = freezer.AppCount;
            if (n > 0)
                text += " · " + RuleBook.Plural(n, "app", "apps") + " frozen";
            if (text.Length > 63)
                text = text.Substring(0, 63);
            if (text != trayText)
            {
                trayText = text;
                tray.Text = text;
            }
        }

        /// <summary>
        /// After a warning prompt that defaults to No, kills every process of the selected
        /// executable found in a fresh sample, never this process. A failure dialog appears only
        /// when nothing closed, and it shows the last error seen.
        /// </summary>
        void EndNow()
        {
            var row = Selected();
            if (row == null || row.Protected)
                return;
            if (!Ask("Close " + row.Title + " now?\n\nAll " + RuleBook.Plural(row.Count, "process", "processes") + " of " + row.Key + " will be closed. Anything unsaved in it will be lost.", MessageBoxIcon.Warning))
                return;

            int closed = 0, failed = 0;
            string error = null;
            foreach (var p in sampler.Fresh())
                if (p.Pid != selfPid && p.Name.Equals(row.Key, StringComparison.OrdinalIgnoreCase))
                {
                    var e = ProcessControl.Kill(p.Pid);
                    if (e == null) closed++;
                    else { failed++; error = e; }
                }
            if (closed > 0)
                AddLog("Closed " + row.Key + " (" + RuleBook.Plural(closed, "process", "processes") + ")");
            if (failed > 0 && closed == 0)
                ShowFailure("close", row.Title, error);
            RefreshSoon();
        }

        /// <summary>
        /// Thaws a frozen app, or freezes all of its processes as a user-chosen freeze. If any
        /// process fails, the loop stops and the app is thawed again, so it is never left partly
        /// frozen. Wake is called because a freeze adds work, and a stopped timer would never sweep
        /// it.
        /// </summary>
        void ToggleFreeze()
        {
            var row = Selected();
            if (row == null || row.Protected)
                return;

            var procs = sampler.Fresh();
            if (freezer.IsFrozen(row.Key))
            {
                int n = freezer.ThawApp(row.Key, procs);
                freezer.Flush();
                AddLog("Unfroze " + row.Key + " (" + RuleBook.Plural(n, "process", "processes") + ")");
                RefreshSoon();
                return;
            }

            int count = 0;
            string error = null;
            foreach (var p in procs)
            {
                if (p.Pid == selfPid || !p.Name.Equals(row.Key, StringComparison.OrdinalIgnoreCase))
                    continue;
                var e = freezer.Freeze(p, true);
                if (e == null)
                    count++;
                else
                {
                    error = e;
                    break;
                }
            }
            if (error != null)
            {
                freezer.ThawApp(row.Key, procs);
                freezer.Flush();
                ShowFailure("freeze", row.Title, error);
                return;
            }
            freezer.Flush();
            if (count > 0)
                AddLog("Froze " + row.Key + " (" + RuleBook.Plural(count, "process", "processes") + "). It uses no CPU until you switch to it");
            Wake();
            RefreshSoon();
        }

        /// <summary>
        /// Ignores the action when nothing is selected or the selected app is protected.
        /// </summary>
        void ApplyToSelected(RuleKind kind, int percent)
        {
            var row = Selected();
            if (row != null && !row.Protected)
                ApplyRule(row.Key, row.Title, kind, percent);
        }

        /// <summary>
        /// The single path for every new or changed rule from buttons, menus and the dialog. It
        /// refuses protected names, confirms Block, and thaws a frozen app first so the rule meets
        /// running processes. It then sets the rule, logs it, saves settings, rebuilds the Rules
        /// list and flushes freezer state. A failure dialog only appears when every process failed.
        /// </summary>
        void ApplyRule(string name, string title, RuleKind kind, int percent)
        {
            if (ProcessControl.IsProtected(name))
            {
                MessageBox.Show(this, name + " is part of Windows. Closing or slowing it could freeze the PC, so CPU Guard leaves it alone.", RunName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (kind == RuleKind.Block && !Ask("Always block " + title + "?\n\nCPU Guard will close " + name + " now, and again every time it starts, while CPU Guard is running. Anything unsaved in it will be lost.\n\nYou can undo this on the Rules tab.", MessageBoxIcon.Warning))
                return;

            var procs = sampler.Fresh();
            if (freezer.IsFrozen(name))
                freezer.ThawApp(name, procs);
            var result = rules.Set(name, kind, percent, procs);
            // Find right after Set reads back the rule just stored, to log its display text.
            AddLog("Rule set: " + name + " → " + rules.Find(name).Text);
            SaveSettings();
            RebuildRulesList();
            freezer.Flush();
            if (result.Failed > 0 && result.Done == 0)
                ShowFailure(kind == RuleKind.Limit ? "limit" : (kind == RuleKind.Block ? "close" : "slow down"), title, result.Error);
            RefreshSoon();
        }

        /// <summary>
        /// Does nothing for a name without a rule. Remove gets a fresh sample, and the log notes
        /// that a blocked app may start again.
        /// </summary>
        void RemoveRule(string name)
        {
            var r = rules.Find(name);
            if (r == null)
                return;
            rules.Remove(name, sampler.Fresh());
            AddLog("Rule removed: " + r.Name + (r.Kind == RuleKind.Block ? " (it can start again)" : " (back to normal)"));
            SaveSettings();
            RebuildRulesList();
            RefreshSoon();
        }

        /// <summary>
        /// The dialog's chosen name, kind and percent go through ApplyRule, so rules made in the
        /// dialog get the same checks and confirmation as rules made with buttons.
        /// </summary>
        void EditRule(string name, RuleKind kind, int percent, bool nameEditable)
        {
            using (var dialog = new RuleDialog(scale, name, kind, percent, nameEditable))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                ApplyRule(dialog.AppName, TitleOf(dialog.AppName), dialog.Kind, dialog.Percent);
            }
        }

        void OpenLocation()
        {
            var row = Selected();
            AppMeta m;
            if (row == null || !meta.TryGetValue(row.Key, out m) || m.Path == null)
                return;
            try
            {
                // Explorer's /select switch opens the folder with the file selected; the path is
                // quoted so spaces work.
                Process.Start("explorer.exe", "/select,\"" + m.Path + "\"");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one sentence from the verb and the app title. The administrator hint only appears
        /// for the exact error text "access denied" when not elevated.
        /// </summary>
        void ShowFailure(string verb, string title, string error)
        {
            string message = "Windows did not let CPU Guard " + verb + " " + title + " (" + (error ?? "unknown error") + ").";
            if (error == "access denied" && !isAdmin)
                message += "\n\nThis app runs with higher rights. Click \"Run as administrator\" at the bottom of the window, then try again.";
            MessageBox.Show(this, message, RunName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        bool Ask(string text, MessageBoxIcon icon)
        {
            // Button2, No, is the default, so pressing Enter declines.
            return MessageBox.Show(this, text, RunName, MessageBoxButtons.YesNo, icon, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>
        /// Starts this executable again through the shell's "runas" verb, which asks Windows for
        /// elevation. If the user declines, the Win32Exception leaves this instance running;
        /// otherwise this instance quits for real instead of hiding to the tray.
        /// </summary>
        void RunAsAdmin()
        {
            try
            {
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--after-elevate") { UseShellExecute = true, Verb = "runas" });
            }
            catch (Win32Exception)
            {
                return;
            }
            exiting = true;
            Close();
        }

        /// <summary>
        /// Recreates all rule rows sorted by name, storing each Rule in its item's Tag for the
        /// remove and double-click handlers, and shows the rule count in the tab title. Called
        /// after every rule change; UpdateRuleCounts only refreshes two text columns in place.
        /// </summary>
        void RebuildRulesList()
        {
            rulesList.BeginUpdate();
            rulesList.Items.Clear();
            foreach (var r in rules.Rules.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                var item = new ListViewItem(r.Name) { Tag = r, UseItemStyleForSubItems = false };
                // Rule text is shown bold in its kind's colour, and the error note in the bad
                // colour.
                item.SubItems.Add(r.Text, Theme.Kind(r.Kind), rulesList.BackColor, boldFont);
                item.SubItems.Add(DoneText(r));
                item.SubItems.Add(r.LastError ?? "", Theme.BadText, rulesList.BackColor, rulesList.Font);
                rulesList.Items.Add(item);
            }
            rulesList.EndUpdate();
            rulesPage.Text = rules.Rules.Count == 0 ? "Rules" : "Rules (" + rules.Rules.Count + ")";
            btnRemoveRule.Enabled = rulesList.SelectedItems.Count > 0;
        }

        /// <summary>
        /// Refreshes the "since started" and error columns from the Rule in each item's Tag,
        /// writing only text that changed.
        /// </summary>
        void UpdateRuleCounts()
        {
            foreach (ListViewItem item in rulesList.Items)
            {
                var r = (Rule)item.Tag;
                string done = DoneText(r);
                string err = r.LastError ?? "";
                if (item.SubItems[2].Text != done) item.SubItems[2].Text = done;
                if (item.SubItems[3].Text != err) item.SubItems[3].Text = err;
            }
        }

        /// <summary>
        /// Exempt rules show no count, and a Done of 0 means not applied yet. Example: a Block rule
        /// with Done 3 reads "Closed 3 times", and with Done 1 "Closed once".
        /// </summary>
        static string DoneText(Rule r)
        {
            if (r.Kind == RuleKind.Exempt)
                return "Focus boost never slows it";
            if (r.Done == 0)
                return "Not running yet";
            if (r.Kind == RuleKind.Block)
                return "Closed " + (r.Done == 1 ? "once" : r.Done + " times");
            return "Applied to " + RuleBook.Plural(r.Done, "process", "processes");
        }

        /// <summary>
        /// Newest entries go on top. An identical message right after the previous one rewrites the
        /// top line with a counter, so the third copy shows "(×3)". The list keeps at most 300
        /// lines, and calls made before the log box exists are dropped.
        /// </summary>
        void AddLog(string text)
        {
            if (logBox == null)
                return;
            string line = DateTime.Now.ToString("HH:mm:ss") + "    ";
            // The comparison ignores the time stamp, so a repeat seconds later still folds into
            // the same line.
            if (text == lastLogText && logBox.Items.Count > 0)
            {
                lastLogRepeat++;
                logBox.Items[0] = line + text + "  (×" + lastLogRepeat + ")";
                return;
            }
            lastLogText = text;
            lastLogRepeat = 1;
            logBox.Items.Insert(0, line + text);
            while (logBox.Items.Count > 300)
                logBox.Items.RemoveAt(logBox.Items.Count - 1);
        }

        /// <summary>
        /// Reads settings and registers saved rules with an empty process list, so nothing is
        /// applied during start-up. It copies the options into the boost and the controls, and only
        /// then attaches change handlers, so setting the initial values neither saves settings nor
        /// rewrites the start-up entry. On a read error, the defaults of a new AppSettings are used
        /// and the error is logged.
        /// </summary>
        void LoadSettings()
        {
            var s = new AppSettings();
            try
            {
                s = SettingsFile.Load(settingsPath);
                foreach (var r in s.Rules)
                    rules.Set(r.Name, r.Kind, r.Percent, new List<ProcInfo>());
            }
            catch (Exception ex)
            {
                AddLog("Could not read settings: " + ex.Message);
            }

            keepInTray = s.KeepInTray;
            boost.Enabled = s.Boost;
            boost.StartAt = s.BoostAt;
            boost.Mode = s.BoostMode;

            chkTray.Checked = keepInTray;
            chkTray.CheckedChanged += delegate
            {
                keepInTray = chkTray.Checked;
                SaveSettings();
            };

            // The start-up state comes from the registry, not from the settings file.
            chkStartup.Checked = IsStartupOn();
            chkStartup.CheckedChanged += delegate
            {
                // Only the main instance writes the start-up entry; in other instances the box
                // only toggles.
                if (mainInstance)
                    SetStartup(chkStartup.Checked);
            };

            chkBoost.Checked = boost.Enabled;
            // Clamped to the control's 50 to 95 range, because NumericUpDown throws for a value
            // outside Minimum and Maximum.
            numBoost.Value = Math.Max(numBoost.Minimum, Math.Min(numBoost.Maximum, boost.StartAt));
            cmbMode.SelectedIndex = boost.Mode == BoostMode.Freeze ? 1 : 0;

            chkBoost.CheckedChanged += delegate
            {
                boost.Enabled = chkBoost.Checked;
                if (!boost.Enabled)
                {
                    // Turning the boost off restores at once what it slowed or froze, then writes
                    // freezer state. Turning it on wakes the timer so the boost can start even
                    // while the window is hidden.
                    boost.TurnOff(sampler.Fresh(), rules);
                    freezer.Flush();
                }
                else
                    Wake();
                AddLog(boost.Enabled ? "Focus boost turned on" : "Focus boost turned off");
                SaveSettings();
                UpdateBoostBar();
                RefreshSoon();
            };
            numBoost.ValueChanged += delegate
            {
                boost.StartAt = (int)numBoost.Value;
                SaveSettings();
                UpdateBoostBar();
            };
            cmbMode.SelectedIndexChanged += delegate
            {
                var mode = cmbMode.SelectedIndex == 1 ? BoostMode.Freeze : BoostMode.Slow;
                if (mode == boost.Mode)
                    return;
                boost.Mode = mode;
                // A running boost re-applies its current targets in the new mode straight away.
                if (boost.Active)
                {
                    boost.Reapply(sampler.Fresh(), rules);
                    freezer.Flush();
                }
                SaveSettings();
                RefreshSoon();
            };
            UpdateBoostBar();
        }

        /// <summary>
        /// Writes the options and every rule to settingsPath. A failure is logged, not thrown, so
        /// the UI handlers that call this keep working.
        /// </summary>
        void SaveSettings()
        {
            try
            {
                var s = new AppSettings
                {
                    KeepInTray = keepInTray,
                    Boost = boost.Enabled,
                    BoostAt = boost.StartAt,
                    BoostMode = boost.Mode,
                };
                SettingsFile.Save(settingsPath, s, rules.Rules.Values);
            }
            catch (Exception ex)
            {
                AddLog("Could not save settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Start-up counts as on if the Run value exists at all, whatever command it holds.
        /// </summary>
        static bool IsStartupOn()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(RunName) != null;
        }

        static string StartupCommand()
        {
            // The path is quoted so folders with spaces still parse as one argument.
            return "\"" + Application.ExecutablePath + "\" --tray";
        }

        /// <summary>
        /// Adds or deletes the Run value. Deleting a value that is not there is not an error,
        /// because the second argument is false.
        /// </summary>
        void SetStartup(bool on)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (on)
                        key.SetValue(RunName, StartupCommand());
                    else
                        key.DeleteValue(RunName, false);
                }
                AddLog(on ? "CPU Guard will start with Windows (in the tray)" : "CPU Guard will no longer start with Windows");
            }
            catch (Exception ex)
            {
                AddLog("Could not change start-up setting: " + ex.Message);
            }
        }

        /// <summary>
        /// If start-up is on but the stored command differs from this executable's, it is
        /// rewritten, for example after the program moved. It never creates the value, so start-up
        /// stays off if it was off. Errors are ignored.
        /// </summary>
        void RepairStartupPath()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (key == null)
                        return;
                    var v = key.GetValue(RunName) as string;
                    if (v != null && v != StartupCommand())
                        key.SetValue(RunName, StartupCommand());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows, restores and activates the window, then restarts the timer if it had stopped.
        /// </summary>
        void ShowFromTray()
        {
            if (!Visible)
                Show();
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
            Wake();
        }

        /// <summary>
        /// For a hidden start, the first request to show, such as the one Application.Run makes, is
        /// turned into a hide. The handle is created first, so OnHandleCreated still registers the
        /// named events and BeginInvoke works. Later calls pass straight through.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (startHidden && value)
            {
                startHidden = false;
                if (!IsHandleCreated)
                    CreateHandle();
                base.SetVisibleCore(false);
                return;
            }
            base.SetVisibleCore(value);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Only the main instance listens, and it registers only once even if the handle is
            // recreated.
            if (!mainInstance || showEvent != null)
                return;
            try
            {
                showEvent = OpenableEvent(@"Local\CpuGuard.Show");
                // Waits on a pool thread and marshals each signal to ShowFromTray on the UI
                // thread. This wait repeats (executeOnlyOnce is false), while the exit wait below
                // fires once.
                ThreadPool.RegisterWaitForSingleObject(showEvent, delegate
                {
                    try
                    {
                        // BeginInvoke throws once the handle is gone; that exception is ignored.
                        BeginInvoke((MethodInvoker)ShowFromTray);
                    }
                    catch
                    {
                    }
                }, null, -1, false);
            }
            catch
            {
            }
            try
            {
                exitEvent = OpenableEvent(@"Local\CpuGuard.Exit");
                ThreadPool.RegisterWaitForSingleObject(exitEvent, delegate
                {
                    try
                    {
                        BeginInvoke((MethodInvoker)delegate { exiting = true; Close(); });
                    }
                    catch
                    {
                    }
                }, null, -1, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates or opens a named auto-reset event and grants the current user Synchronize and
        /// Modify rights, enough to wait on it and set it. An auto-reset event releases one wait
        /// per Set, so each signal acts once.
        /// </summary>
        static EventWaitHandle OpenableEvent(string name)
        {
            var security = new System.Security.AccessControl.EventWaitHandleSecurity();
            security.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(
                WindowsIdentity.GetCurrent().User,
                System.Security.AccessControl.EventWaitHandleRights.Synchronize | System.Security.AccessControl.EventWaitHandleRights.Modify,
                System.Security.AccessControl.AccessControlType.Allow));
            bool created;
            return new EventWaitHandle(false, EventResetMode.AutoReset, name, out created, security);
        }

        LinkLabel lnkLicence;
        readonly System.Windows.Forms.Timer licenceTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// licenceChecking stops a second check from starting while one is still running on the
        /// pool.
        /// </summary>
        bool licenceChecking;
        bool licenceBalloon;
        /// <summary>
        /// The warning text last shown as a balloon, so the same warning is not shown twice.
        /// </summary>
        string shownWarning;

        /// <summary>Test hook: show the interface for this data instead of real processes.</summary>
        internal Demo TestDemo;
        /// <summary>
        /// Demo history is pushed into the header once, on the first demo build.
        /// </summary>
        bool demoHistoryShown;

        /// <summary>
        /// The footer link text is the summary followed by "Licence key", and only that last part
        /// is clickable. A summary of "Active" gives 22 characters and a link starting at 11. A
        /// warning switches the text to the warning colour and, while the state is valid, becomes
        /// the tooltip.
        /// </summary>
        void ShowLicence(LicenceState st)
        {
            if (lnkLicence == null || st == null)
                return;
            string text = st.Summary + "  ·  Licence key";
            lnkLicence.Text = text;
            lnkLicence.LinkArea = new LinkArea(text.Length - "Licence key".Length, "Licence key".Length);
            lnkLicence.ForeColor = st.Ok && string.IsNullOrEmpty(st.Warning) ? Theme.Muted : Theme.WarnText;
            tips.SetToolTip(lnkLicence, st.Ok && !string.IsNullOrEmpty(st.Warning) ? st.Warning : "See or change the licence key of this copy of CPU Guard.");
        }

        /// <summary>
        /// Balloons need the tray and a valid state. A new warning wins and marks the balloon as a
        /// licence balloon. Otherwise licence.TakeNotice may return a one-off message, shown as a
        /// plain information balloon.
        /// </summary>
        void NotifyLicence(LicenceState st)
        {
            if (tray == null || st == null || !st.Ok)
                return;
            if (!string.IsNullOrEmpty(st.Warning) && st.Warning != shownWarning)
            {
                shownWarning = st.Warning;
                licenceBalloon = true;
                tray.ShowBalloonTip(10000, "CPU Guard licence", st.Warning + " Click here to open it.", ToolTipIcon.Warning);
                AddLog(st.Warning);
                return;
            }
            string say = licence.TakeNotice(st);
            if (say != null)
            {
                licenceBalloon = false;
                tray.ShowBalloonTip(10000, RunName, say, ToolTipIcon.Info);
                AddLog(say);
            }
        }

        /// <summary>
        /// Runs licence.Check on a pool thread when a key is saved and a check is due. An exception
        /// becomes an Error state, and the result is handled back on the UI thread, where
        /// licenceChecking is also cleared.
        /// </summary>
        void CheckLicenceIfDue()
        {
            if (licence == null || licenceChecking || licence.Saved == null || !licence.CheckDue)
                return;
            licenceChecking = true;
            // The key is read on the UI thread before queueing, and the pool thread uses that
            // copy.
            string key = licence.Saved.Key;
            ThreadPool.QueueUserWorkItem(delegate
            {
                LicenceState st;
                try { st = licence.Check(key); }
                catch (Exception ex) { st = LicenceState.Fail(LicenceStatus.Error, ex.Message); }
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        licenceChecking = false;
                        LicenceChecked(st);
                    });
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// A valid result may show a notice. An Error status is logged and retried on a later tick,
        /// with everything left running. Any other failed status stops the program's work.
        /// </summary>
        void LicenceChecked(LicenceState st)
        {
            ShowLicence(licence.State);
            if (st.Ok)
            {
                NotifyLicence(st);
                return;
            }
            if (st.Status == LicenceStatus.Error)
            {
                AddLog("Licence check failed, trying again later: " + st.Message);
                return;
            }
            StopForLicence(st);
        }

        /// <summary>
        /// Stops the timer, restores every slowed and frozen process, shows the window and asks for
        /// a key. An accepted key restarts the timer; anything else exits the program.
        /// </summary>
        void StopForLicence(LicenceState st)
        {
            timer.Stop();
            try
            {
                var procs = sampler.Fresh();
                boost.RestoreAll(procs, rules);
                freezer.ThawAll(procs);
                freezer.Flush();
            }
            catch
            {
            }
            ShowFromTray();
            using (var form = new ActivationForm(licence, st, false))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    ShowLicence(licence.State);
                    NotifyLicence(licence.State);
                    AddLog("Licence: " + licence.State.Summary);
                    Wake();
                    return;
                }
            }
            exiting = true;
            Close();
        }

        /// <summary>
        /// Lets the user see or replace the key; the footer and notices update only when the dialog
        /// returns OK.
        /// </summary>
        void ChangeKey()
        {
            using (var form = new ActivationForm(licence, licence.State, true))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                    return;
            }
            ShowLicence(licence.State);
            NotifyLicence(licence.State);
            AddLog("Licence key changed: " + licence.State.Summary);
        }

        /// <summary>
        /// Showing the window restarts the timer if it stopped while hidden.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
                Wake();
        }

        /// <summary>
        /// Restoring from minimised also wakes the timer, since Tick treats a minimised window as
        /// hidden.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (WindowState != FormWindowState.Minimized && Visible && timer != null)
                Wake();
        }

        /// <summary>
        /// When the user closes the main instance, it hides to the tray instead if keep-in-tray is
        /// on and there is work. Other close reasons, an explicit exit, or having no work close for
        /// real. The first hide of each run shows a balloon.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!exiting && mainInstance && keepInTray && HasWork && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (!trayTipShown)
                {
                    trayTipShown = true;
                    // Marks this as a normal balloon, so clicking it opens the window.
                    licenceBalloon = false;
                    tray.ShowBalloonTip(5000, "CPU Guard is still running", "Focus boost and your rules keep working. Click this icon to open it, or right-click to exit.", ToolTipIcon.Info);
                }
                return;
            }
            // Hides the tray icon before the form goes away.
            if (tray != null) tray.Visible = false;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Gives every slowed or frozen process its normal state back before exit. Errors are
        /// ignored so that closing goes on regardless.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                var procs = sampler.Fresh();
                boost.RestoreAll(procs, rules);
                freezer.ThawAll(procs);
                freezer.Flush();
            }
            catch
            {
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Releases the foreground hook, the tray icon, the named events, both timers, and the
        /// fonts, icons and images created in the constructor and BuildUi.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                licenceTimer.Dispose();
                if (foregroundHook != IntPtr.Zero)
                {
                    Native.UnhookWinEvent(foregroundHook);
                    foregroundHook = IntPtr.Zero;
                }
                if (tray != null)
                {
                    tray.Visible = false;
                    tray.Dispose();
                }
                if (showEvent != null)
                    showEvent.Dispose();
                if (exitEvent != null)
                    exitEvent.Dispose();
                if (icons != null) icons.Dispose();
                if (tips != null) tips.Dispose();
                if (boldFont != null) boldFont.Dispose();
                if (smallFont != null) smallFont.Dispose();
                if (bigIcon != null) bigIcon.Dispose();
                if (smallIcon != null) smallIcon.Dispose();
                if (logo != null) logo.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Demo version of BuildAppRows. It uses the given rows and titles, plus optional icon
        /// files, and caches them in meta like real apps. Unlike the real build, the header's
        /// busiest app skips protected rows, and the demo history is replayed into the header once.
        /// </summary>
        void BuildDemoRows()
        {
            foreach (var row in TestDemo.Rows)
            {
                AppMeta m;
                if (!meta.TryGetValue(row.Key, out m))
                {
                    m = new AppMeta { Title = row.Title };
                    string from;
                    if (TestDemo.IconFrom.TryGetValue(row.Key, out from))
                        try
                        {
                            using (var ico = Icon.ExtractAssociatedIcon(from))
                                if (ico != null)
                                {
                                    icons.Images.Add(ico);
                                    m.Image = icons.Images.Count - 1;
                                }
                        }
                        catch
                        {
                        }
                    meta[row.Key] = m;
                }
                row.Image = m.Image;
            }

            allRows = TestDemo.Rows.ToList();
            var busiest = allRows.Where(r => !r.Protected).OrderByDescending(r => r.Cpu).FirstOrDefault();

            if (!demoHistoryShown)
            {
                demoHistoryShown = true;
                foreach (double point in TestDemo.History)
                    header.Push(point, TestDemo.Memory, "", "");
            }
            header.Push(TestDemo.Cpu, TestDemo.Memory,
                busiest == null ? "" : busiest.Title,
                busiest == null ? "" : FormatCpu(busiest.Cpu) + " CPU  ·  " + RuleBook.Plural(busiest.Count, "process", "processes") + "  ·  " + FormatMemory(busiest.Memory));
        }

        internal void TestSelectTab(int index) { tabs.SelectedIndex = index; }

        /// <summary>
        /// Selecting by key and calling ShowRows(true) follows the same path as a user click.
        /// </summary>
        internal void TestSelect(string key)
        {
            selectedKey = key;
            ShowRows(true);
        }

        internal int TestRowCount { get { return rows.Count; } }

        internal string TestTopRow { get { return rows.Count > 0 ? rows[0].Key : null; } }

        internal FocusBoost TestBoost { get { return boost; } }

        internal bool TestHasLogo { get { return logo != null; } }

        /// <summary>
        /// Summarises the list for tests: the column count and total width against the client
        /// width, the row count, and the first row's title and CPU cell.
        /// </summary>
        internal string TestListInfo
        {
            get
            {
                string first = appList.VirtualListSize > 0 ? appList.Items[0].Text + " | " + appList.Items[0].SubItems[3].Text : "(none)";
                int total = 0;
                foreach (ColumnHeader c in appList.Columns)
                    total += c.Width;
                return "columns " + appList.Columns.Count + " (" + total + " of " + appList.ClientSize.Width + " px wide), rows " + appList.VirtualListSize + ", first row: " + first + ", logo: " + (logo != null);
            }
        }

        /// <summary>
        /// Data for demo mode: total CPU, memory load, rows, per-app state text, icon source files,
        /// a boost status that overrides the real one when not empty, and CPU history points for
        /// the header.
        /// </summary>
        internal sealed class Demo
        {
            public double Cpu;
            public int Memory;
            public List<AppRow> Rows = new List<AppRow>();
            public Dictionary<string, string> States = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> IconFrom = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Boost = "";
            public double[] History = new double[0];
        }
    }
}
