/*
 * Shows the slots Missing.Find reported in a checklist and lets the user accept found paths, pick
 * others, or skip. CheckAndAsk runs the scan and shows the dialog only when something is missing.
 * Rows start ticked where a location was found. Browse writes the picked file into the row's
 * MissingSlot, so the apply handler, which reads Found from each row's Tag, saves it through
 * Missing.Apply. The dialog returns OK only after a successful save, which is when the caller's
 * reload runs.
 */
namespace JumpKeys;

// Lists slots whose program or file is missing from this PC and where it was found (when it could be).
sealed class MissingForm : Form
{
    readonly string _iniPath;
    readonly List<MissingSlot> _items;

    /// <summary>
    /// With always false nothing is shown when all targets exist. With always true the user gets a
    /// confirmation. The scan runs on the UI thread under a wait cursor.
    /// </summary>
    public static void CheckAndAsk(string iniPath, bool always, Action reload)
    {
        Cursor.Current = Cursors.WaitCursor;
        var missing = Missing.Find(iniPath);
        Cursor.Current = Cursors.Default;
        if (missing.Count == 0)
        {
            if (always)
                MessageBox.Show("All programs and files on your lines and F-keys were found on this PC.", "JumpKeys");
            return;
        }

        using var form = new MissingForm(iniPath, missing);
        // Skip and closing the window return Cancel, so reload runs only after Apply has saved.
        if (form.ShowDialog() == DialogResult.OK)
            reload();
    }

    /// <summary>
    /// Each row's Tag holds its MissingSlot. Single selection means Browse always acts on exactly
    /// one row.
    /// </summary>
    readonly ListView _list = new()
    {
        View = View.Details,
        FullRowSelect = true,
        CheckBoxes = true,
        Dock = DockStyle.Fill,
        MultiSelect = false,
    };

    MissingForm(string iniPath, List<MissingSlot> items)
    {
        _iniPath = iniPath;
        _items = items;
        Text = "JumpKeys - programs not found on this PC";
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(900, 420);
        TopMost = true;
        ShowInTaskbar = true;
        Icon = AppIcon.Make();

        var blurb = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 48,
            Padding = new Padding(8, 8, 8, 0),
            Text = items.Count + " slot(s) point to a program or file that isn't on this PC (for example a preset from " +
                   "another PC). Ticked rows will use the place shown under \"Found here\". Select a row and press " +
                   "Browse to pick it yourself.",
        };

        _list.Columns.Add("Slot", 130);
        _list.Columns.Add("Label", 140);
        _list.Columns.Add("Was", 280);
        _list.Columns.Add("Found here", 300);
        foreach (var item in items)
        {
            // Columns are the slot's place, its label, the target as stored (unexpanded), and the
            // found path or a prompt. Only rows with a found path start ticked.
            var row = new ListViewItem([item.Where, item.Slot.Label, item.Slot.Target,
                item.Found ?? "(not found - Browse...)"]) { Tag = item, Checked = item.Found is not null };
            _list.Items.Add(row);
        }

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(6),
        };
        var skip = new Button { Text = "Skip", AutoSize = true, DialogResult = DialogResult.Cancel };
        var apply = new Button { Text = "Use ticked and save", AutoSize = true };
        var browse = new Button { Text = "Browse...", AutoSize = true };
        // The right-to-left flow puts Skip at the far right and Browse at the left.
        buttons.Controls.AddRange([skip, apply, browse]);
        browse.Click += (_, _) => Browse();
        _list.DoubleClick += (_, _) => Browse();
        apply.Click += (_, _) =>
        {
            // A row the user ticks without a found path is ignored here.
            var chosen = _list.Items.Cast<ListViewItem>()
                .Where(i => i.Checked && ((MissingSlot)i.Tag!).Found is not null)
                .Select(i => ((MissingSlot)i.Tag!, ((MissingSlot)i.Tag!).Found!))
                .ToList();
            try
            {
                Missing.Apply(_iniPath, chosen);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open, so the user can retry or skip.
                MessageBox.Show(this, "Could not save: " + ex.Message, "JumpKeys");
            }
        };

        // The Fill list is added first so the Top label and Bottom buttons, docked before it, keep
        // their space.
        Controls.Add(_list);
        Controls.Add(blurb);
        Controls.Add(buttons);
        CancelButton = skip;
        Shown += (_, _) => Actions.Activate(Handle);
    }

    void Browse()
    {
        if (_list.SelectedItems.Count == 0)
        {
            MessageBox.Show(this, "Select a row first.", "JumpKeys");
            return;
        }
        var row = _list.SelectedItems[0];
        var slot = (MissingSlot)row.Tag!;
        // The expected file name seeds the dialog and its title. The dialog opens in the folder of
        // the current guess, or else in Program Files.
        var wanted = Path.GetFileName(Environment.ExpandEnvironmentVariables(slot.Slot.Target));
        using var dlg = new OpenFileDialog
        {
            Title = "Find " + wanted + " for \"" + slot.Slot.Label + "\"",
            FileName = wanted,
            Filter = wanted.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? "Programs|*.exe|All files|*.*" : "All files|*.*",
            InitialDirectory = slot.Found is not null ? Path.GetDirectoryName(slot.Found)
                : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        // The same MissingSlot object sits in _items and in the row's Tag, so apply picks up this
        // choice. The row is ticked and its Found here cell updated.
        slot.Found = dlg.FileName;
        row.SubItems[3].Text = dlg.FileName;
        row.Checked = true;
    }
}
