/*
 * A modal form lays out one column of controls sized by the caller's scale factor: the name box,
 * one radio button per kind, a percent box enabled only while the limit choice is checked, a
 * message line and the button row. OK closes the dialog only once the trimmed name is not empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CpuGuard
{
    /// <summary>
    /// Sets one rule: the app's process name, the kind in the words of the app page's buttons,
    /// and the percent for a limit. The caller reads AppName, Kind and Percent after OK.
    /// </summary>
    internal sealed class RuleDialog : Form
    {
        /// <summary>
        /// Kinds, Words and choices are parallel by index, and index 0 must stay Limit because the
        /// percent box follows choices[0].
        /// </summary>
        static readonly RuleKind[] Kinds = { RuleKind.Limit, RuleKind.Efficiency, RuleKind.Block, RuleKind.Exempt };
        static readonly string[] Words = { "Limit CPU", "Efficiency mode", "Always block", "Never slow down" };

        readonly TextBox nameBox;
        readonly RadioButton[] choices = new RadioButton[Kinds.Length];
        readonly NumericUpDown percentBox;
        readonly Label message;

        public RuleDialog(float scale, string name, RuleKind kind, int percent, bool nameEditable)
        {
            // Scales design sizes by the caller's factor: at 1.5, px(16) gives 24.
            Func<int, int> px = delegate(int v) { return (int)Math.Round(v * scale); };
            Text = nameEditable ? "Add rule" : "Rule for " + name;
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.White;

            var column = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Padding = new Padding(px(16), px(14), px(16), px(12)),
            };
            column.Controls.Add(new Label { Text = "App (process name, such as chrome.exe)", AutoSize = true, ForeColor = Theme.Muted });
            // Read-only when nameEditable is false, so only the kind and percent can change.
            nameBox = new TextBox { Text = name, Width = px(300), ReadOnly = !nameEditable, Margin = new Padding(0, px(2), 0, px(10)) };
            column.Controls.Add(nameBox);

            for (int i = 0; i < Kinds.Length; i++)
            {
                // The radio buttons share the column as their parent, so WinForms lets only one be
                // checked; a kind not in Kinds leaves none checked.
                choices[i] = new RadioButton { Text = Words[i], AutoSize = true, ForeColor = Theme.Kind(Kinds[i]), Checked = Kinds[i] == kind };
                column.Controls.Add(choices[i]);
            }

            var limitRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(px(18), 0, 0, px(6)) };
            // Minimum and Maximum are set before Value, and percent must lie in 1 to 99 even for
            // other kinds, because NumericUpDown throws on a value outside its range.
            percentBox = new NumericUpDown { Minimum = 1, Maximum = 99, Value = percent, Width = px(56) };
            limitRow.Controls.Add(new Label { Text = "At most", AutoSize = true, Margin = new Padding(0, px(4), px(4), 0) });
            limitRow.Controls.Add(percentBox);
            limitRow.Controls.Add(new Label { Text = "% of the CPU", AutoSize = true, Margin = new Padding(px(2), px(4), 0, 0) });
            column.Controls.Add(limitRow);
            // Only a limit has a percent.
            percentBox.Enabled = kind == RuleKind.Limit;
            choices[0].CheckedChanged += delegate { percentBox.Enabled = choices[0].Checked; };

            message = new Label { AutoSize = true, ForeColor = Theme.BadText };
            column.Controls.Add(message);

            // RightToLeft puts Cancel, added first, at the right, with OK to its left.
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, Margin = new Padding(0, px(8), 0, 0) };
            var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "OK", AutoSize = true };
            // OK has no DialogResult of its own, so the form stays open unless this check passes;
            // Enter reaches this handler too, through AcceptButton.
            ok.Click += delegate
            {
                // Without a name the rule would match nothing: the dialog stays open and says so.
                if (AppName.Length == 0)
                {
                    message.Text = "Type the app's process name first.";
                    nameBox.Focus();
                    return;
                }
                DialogResult = DialogResult.OK;
            };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            column.Controls.Add(buttons);
            Controls.Add(column);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Trimmed, so a name of spaces only counts as empty.
        /// </summary>
        public string AppName { get { return nameBox.Text.Trim(); } }

        public RuleKind Kind
        {
            get
            {
                for (int i = 0; i < Kinds.Length; i++)
                    if (choices[i].Checked)
                        return Kinds[i];
                // Limit when no choice is checked.
                return RuleKind.Limit;
            }
        }

        /// <summary>
        /// Returned whatever kind is chosen; it only means something for a limit.
        /// </summary>
        public int Percent { get { return (int)percentBox.Value; } }
    }
}
