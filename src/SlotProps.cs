/*
 * Edits one slot's settings in a fixed-size dialog. The constructor lays out a three-column table,
 * fills the editors from the given SlotData and wires the OK button. OK closes the dialog only
 * after checking that the target is filled in. Only then is a new SlotData built from the trimmed
 * fields and stored in Result, so after Cancel Result is still the empty object it started as, not
 * the input.
 */
namespace JumpKeys;

/// <summary>Edit one slot: where it goes, what it opens, label, icon, options.</summary>
internal sealed class SlotProps : Form
{
    private readonly TextBox _label = new(), _target = new(), _args = new(), _icon = new();
    private readonly TextBox _tip = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
    private readonly CheckBox _jump = new() { Text = "Bring to front if already open (jump)", AutoSize = true },
                              _admin = new() { Text = "Run as administrator", AutoSize = true },
                              _min = new() { Text = "Start minimized", AutoSize = true },
                              _max = new() { Text = "Start maximized", AutoSize = true },
                              _hide = new() { Text = "Hidden window (commands)", AutoSize = true };
    public SlotData Result = new();

    public SlotProps(SlotData s, string where)
    {
        Text = "JumpKeys - Properties";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = new Font("Segoe UI", 9.5f);
        TopMost = true;

        // The columns are an auto-sized caption, a 380-pixel editor and an auto-sized extra cell.
        // Controls fill cells in the order they are added, so every row must add exactly three, or
        // later rows shift across columns.
        TableLayoutPanel t = new() { ColumnCount = 3, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Label loc = new() { Text = where, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 6, 0, 6) };
        t.Controls.Add(new Label { Text = "Place", AutoSize = true, Margin = new Padding(0, 6, 8, 0) });
        t.Controls.Add(loc); t.Controls.Add(new Label { AutoSize = true });

        // A blank label stands in when no extra control is given, which keeps each row at three
        // cells.
        void AddRow(string name, Control c, Control? extra = null)
        {
            t.Controls.Add(new Label { Text = name, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(0, 6, 8, 0) });
            c.Dock = DockStyle.Fill; t.Controls.Add(c);
            t.Controls.Add(extra ?? new Label { AutoSize = true });
        }
        AddRow("Label", _label);
        AddRow("Opens", _target, Browse(_target, "Programs|*.exe;*.lnk;*.bat;*.cmd|All files|*.*"));
        AddRow("Arguments", _args);
        _tip.Height = 60;
        AddRow("Tooltip", _tip);
        AddRow("Icon", _icon, Browse(_icon, "Icons|*.ico;*.exe;*.dll;*.png|All files|*.*"));
        FlowLayoutPanel opts = new() { FlowDirection = FlowDirection.TopDown, AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
        opts.Controls.AddRange(new Control[] { _jump, _admin, _min, _max, _hide });
        AddRow("Options", opts);
        Label hint = new() { Text = "Opens: a program, file, folder, web address, cmd:command, keys:, text: or builtin:name.\nIcon: empty = the program's own icon; text:AB = letters.",
            AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 4, 0, 4) };
        t.Controls.Add(new Label { AutoSize = true }); t.Controls.Add(hint); t.Controls.Add(new Label { AutoSize = true });
        // OK keeps DialogResult None so a click does not close the form by itself; its handler
        // sets OK only after validation. Cancel and the Escape key close at once.
        Button ok = new() { Text = "OK", AutoSize = true, DialogResult = DialogResult.None },
            cancel = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        FlowLayoutPanel buttons = new() { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        // RightToLeft flow puts the first control added at the far right, so Cancel sits right of
        // OK.
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        t.Controls.Add(new Label { AutoSize = true }); t.Controls.Add(buttons); t.Controls.Add(new Label { AutoSize = true });
        Controls.Add(t); AcceptButton = ok; CancelButton = cancel;

        _label.Text = s.Label; _target.Text = s.Target; _args.Text = s.Args; _icon.Text = s.Icon;
        // The multiline box needs \r\n to show line breaks, and OK strips the \r again, so "a\nb"
        // round-trips as "a\nb".
        _tip.Text = s.Tooltip.Replace("\n", "\r\n");
        // Boxes are set before the handlers below are attached, so a slot stored with both Min and
        // Max loads with both ticked.
        _jump.Checked = s.Jump; _admin.Checked = s.Admin; _min.Checked = s.Min; _max.Checked = s.Max; _hide.Checked = s.Hide;
        // Ticking Min or Max clears the other; unticking one leaves the other alone.
        _min.CheckedChanged += (_, _) => { if (_min.Checked) _max.Checked = false; };
        _max.CheckedChanged += (_, _) => { if (_max.Checked) _min.Checked = false; };
        ok.Click += (_, _) =>
        {
            // A target of only spaces counts as empty, and the dialog stays open for another try.
            if (_target.Text.Trim().Length == 0) { MessageBox.Show(this, "\"Opens\" can't be empty. To take the icon off the bar, use Delete instead.", "JumpKeys"); return; }
            Result = new SlotData
            {
                Label = _label.Text.Trim(), Target = _target.Text.Trim(), Args = _args.Text.Trim(), Icon = _icon.Text.Trim(),
                Tooltip = _tip.Text.Replace("\r", "").Trim(),
                Jump = _jump.Checked, Admin = _admin.Checked, Min = _min.Checked, Max = _max.Checked, Hide = _hide.Checked,
            };
            DialogResult = DialogResult.OK;
        };
    }
    /// <summary>A "..." button that opens a file-picker aimed at the text box's folder.</summary>
    private Button Browse(TextBox box, string filter)
    {
        Button b = new() { Text = "...", AutoSize = false, Size = new Size(34, 27), Margin = new Padding(4, 2, 0, 2) };
        b.Click += (_, _) =>
        {
            using OpenFileDialog d = new() { Filter = filter, DereferenceLinks = false };
            try   // start where the current path points, if there is one
            {
                // Only the text before the first comma is used, with environment variables
                // expanded. The folder is preset only when that names an existing file, so a
                // folder path or a missing file leaves the picker's default start.
                string here = Environment.ExpandEnvironmentVariables(box.Text.Split(',')[0]);
                if (File.Exists(here)) d.InitialDirectory = Path.GetDirectoryName(here);
            }
            catch { /* junk text in the box - no matter */ }
            // The box changes only when a file is picked; cancelling the picker keeps its text.
            if (d.ShowDialog(this) == DialogResult.OK) box.Text = d.FileName;
        };
        return b;
    }
}
