/*
 * Builds a two-column settings dialog seeded from BarConfig and the [Show] section of the ini
 * file, and writes the choices back only when OK succeeds. Save rewrites just the keys this dialog
 * owns through IniDoc, so comments, padding and other sections survive. It then changes the
 * start-with-Windows entry only if the box differs from the state shown. The controls are
 * internal, and the tests set their values and call Save without showing the dialog.
 */
namespace JumpKeys;

/// <summary>The settings dialog: where the bar sits, how it looks, which lines it shows.</summary>
internal sealed class SetupForm : Form
{
    /// <summary>
    /// The [Show] names of the five key rows, in the row order of KeyLines: F, Shift, Ctrl, Alt, Win.
    /// </summary>
    public static readonly string[] ShowKeyRow = ["FKeys", "ShiftKeys", "CtrlKeys", "AltKeys", "WinKeys"];

    /// <summary>The [Show] flags the dialog offers, each a tick box.</summary>
    public static readonly string[] ShowFlags = ["Line1", "Line2", "Line3", "Line4", "Line5", "Line6",
        "UserTools", "SystemTools", "UserToolX", .. ShowKeyRow, "WinSystemKeys"];

    private readonly string _ini;
    /// <summary>
    /// A snapshot taken once when the dialog is built. Save indexes into this same list, so combo
    /// index n always means _monitors[n - 1].
    /// </summary>
    private readonly List<MonitorInfo> _monitors = Monitors.All();
    internal readonly ComboBox Monitor = new() { DropDownStyle = ComboBoxStyle.DropDownList },
                               EdgeBox = new() { DropDownStyle = ComboBoxStyle.DropDownList },
                               ModeBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Assigning a Value outside Minimum..Maximum throws, so the loaded IconLines and IconSize must
    /// already lie in 0..9 and 16..96.
    /// </summary>
    internal readonly NumericUpDown IconLines = new() { Minimum = 0, Maximum = 9 },
                                    IconSize = new() { Minimum = 16, Maximum = 96 };
    internal readonly CheckBox Labels = new() { Text = "Show labels", AutoSize = true },
                               StartWithWindows = new() { Text = "Start with Windows", AutoSize = true };
    /// <summary>
    /// Case-insensitive to match how [Show] keys are read from the ini.
    /// </summary>
    internal readonly Dictionary<string, CheckBox> ShowBoxes = new(StringComparer.OrdinalIgnoreCase);

    public SetupForm(string iniPath)
    {
        _ini = iniPath;
        Text = "JumpKeys - Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = new Font("Segoe UI", 9.5f);
        TopMost = true;

        // Two columns: caption and field.
        TableLayoutPanel t = new() { ColumnCount = 2, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));
        // Each call adds a caption label and then its control. With two columns the table wraps,
        // so every pair fills exactly one row.
        void AddRow(string name, Control c)
        {
            t.Controls.Add(new Label { Text = name, AutoSize = true, Margin = new Padding(0, 6, 8, 0) });
            c.Dock = DockStyle.Fill; t.Controls.Add(c);
        }
        var ini = Ini.Load(iniPath);
        var cfg = BarConfig.Load(iniPath);

        // Item 0 is the primary screen, saved as a blank id.
        Monitor.Items.Add("Primary screen");
        foreach (var m in _monitors) Monitor.Items.Add(Monitors.Describe(m));
        // FindIndex gives -1 for a blank id or one matching no present monitor, so the +1 below
        // selects item 0, the primary screen. A match at index 2 selects item 3.
        int at = _monitors.FindIndex(m => string.Equals(m.Id, cfg.MonitorId, StringComparison.OrdinalIgnoreCase));
        Monitor.SelectedIndex = at + 1;
        EdgeBox.Items.AddRange(Enum.GetNames(typeof(Edge)));
        // The items are the enum names, so the loaded value is matched by its name string.
        EdgeBox.SelectedItem = cfg.Edge.ToString();
        ModeBox.Items.AddRange(Enum.GetNames(typeof(BarMode)));
        ModeBox.SelectedItem = cfg.Mode.ToString();
        IconLines.Value = cfg.IconLines;
        IconSize.Value = cfg.IconSize;
        Labels.Checked = cfg.Labels;
        // Ticked only when the run entry exists and is not stale. A stale entry, one pointing at
        // another copy, shows as unticked.
        StartWithWindows.Checked = Startup.Enabled && !Startup.Stale;
        AddRow("Monitor", Monitor);
        AddRow("Edge", EdgeBox);
        AddRow("Mode", ModeBox);
        AddRow("Icon lines", IconLines);
        AddRow("Icon size", IconSize);
        AddRow("", Labels);

        FlowLayoutPanel shows = new() { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, MaximumSize = new Size(380, 0) };
        foreach (var name in ShowFlags)
        {
            // A flag missing from [Show] defaults to shown.
            var box = new CheckBox { Text = name, AutoSize = true, Checked = ini.GetBool("Show", name, true) };
            ShowBoxes[name] = box;
            shows.Controls.Add(box);
        }
        AddRow("Show", shows);
        AddRow("", StartWithWindows);

        // OK has no DialogResult of its own: it closes only once the settings are saved.
        Button ok = new() { Text = "OK", AutoSize = true, DialogResult = DialogResult.None },
            cancel = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        FlowLayoutPanel buttons = new() { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        // A right-to-left flow puts the first control added, Cancel, at the right edge, with OK to
        // its left.
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        // The empty label takes the caption cell, so the buttons land in the field column.
        t.Controls.Add(new Label { AutoSize = true }); t.Controls.Add(buttons);
        // Enter clicks OK and so goes through Save. Escape closes the dialog with Cancel and
        // writes nothing.
        Controls.Add(t); AcceptButton = ok; CancelButton = cancel;
        ok.Click += (_, _) =>
        {
            // If Save throws, DialogResult stays None, so the dialog stays open after the message
            // and the user can retry or cancel.
            try { Save(); DialogResult = DialogResult.OK; }
            catch (Exception ex) { MessageBox.Show(this, "Could not save: " + ex.Message, "JumpKeys"); }
        };
    }

    /// <summary>Writes the dialog's values in place; every other line of the file stays as it was.</summary>
    internal void Save()
    {
        // The file is re-read at save time, so only the keys set below change, whatever the file
        // held when the dialog opened.
        var doc = IniDoc.Load(_ini);
        // Index 0 writes a blank id, meaning the primary screen; any other index maps back through
        // the _monitors snapshot.
        doc.Set("Bar", "Monitor", Monitor.SelectedIndex > 0 ? _monitors[Monitor.SelectedIndex - 1].Id : "");
        doc.Set("Bar", "Edge", (string)EdgeBox.SelectedItem!);
        doc.Set("Bar", "Mode", (string)ModeBox.SelectedItem!);
        // Value is a decimal, and the int cast writes a plain whole number such as "48".
        doc.Set("Bar", "IconLines", ((int)IconLines.Value).ToString());
        doc.Set("Bar", "IconSize", ((int)IconSize.Value).ToString());
        doc.Set("Bar", "Labels", Labels.Checked ? "1" : "0");
        // Every offered flag is written, ticked or not, as "1" or "0".
        foreach (var (name, box) in ShowBoxes) doc.Set("Show", name, box.Checked ? "1" : "0");
        doc.Save(_ini);
        // Startup.Set runs only when the box differs from the state shown, so an untouched OK
        // leaves the registry alone. A stale entry shows unticked, and ticking it calls Set(true),
        // which rewrites it.
        if (StartWithWindows.Checked != (Startup.Enabled && !Startup.Stale)) Startup.Set(StartWithWindows.Checked);
    }
}
