/*
 * Runs the bar window. It loads BarConfig from the ini and measures how many cells fit along the
 * configured edge. It places itself, reserving screen space when Docked or polling the cursor when
 * AutoHide, and builds Cells that tie screen rectangles to ini sections and keys. Edits from the
 * properties dialog, Delete, drag and drop, FillFromWeb, ToggleLearn and LearnTick write the ini
 * and then call Reload, which re-reads the file and rebuilds hot keys, placement and cells.
 * Clicks, the slot menu, the recents menu and the Hotkeys.Pressed event all launch through Fire.
 * Three timers drive auto-hide (100 ms), Learn sampling (1 s) and the daily work (checked each
 * minute).
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace JumpKeys;

/// <summary>The bar: the configured lines of slots along one edge of a screen.</summary>
sealed class MainForm : Form
{
    /// <summary>One place on the bar: where it is drawn, its ini section and key, and its slot if it has one.</summary>
    internal sealed record Cell(Rectangle Bounds, IconLine Line, string Section, string Key, Slot? Slot)
    {
        /// <summary>Named as Missing names places: "Line 1, L3" or "Shift+F5".</summary>
        public string Where => Line.IsKeys ? $"{Line.KeyName}F{DropChoice.Split(Key).Number}" : $"Line {Line.Number}, {Key}";
    }

    /// <summary>
    /// Id of the show/hide hot key registration; WndProc matches WM_HOTKEY's wParam against it, and
    /// RegisterShowHide and OnFormClosed unregister it by this id.
    /// </summary>
    const int ShowHideId = 1;
    /// <summary>
    /// Passed as both the lowest and highest event to SetWinEventHook, so the hook reports
    /// foreground changes and nothing else.
    /// </summary>
    const uint EVENT_SYSTEM_FOREGROUND = 3;

    readonly string _ini;
    internal BarConfig Config;
    /// <summary>
    /// The layout in force: cells along a line (Length), cell size, the bar's thickness across
    /// its edge (FloorW), lines as columns (Vertical), key rows shown, and the screen area used.
    /// </summary>
    internal FitInfo? Fit;
    /// <summary>
    /// Edge and mode of the last placement; Place compares them and the measure with the current
    /// config to decide whether the window has to move.
    /// </summary>
    Edge _edge;
    BarMode _mode;
    /// <summary>
    /// Replaced wholesale by BuildCells on each Apply; hit-testing, drawing and Drop's onBar check
    /// all read this list.
    /// </summary>
    internal List<Cell> Cells = [];
    internal readonly Hotkeys Hot;
    /// <summary>
    /// Kept newest first, with at most one entry per Target and Args pair; it lives only in memory.
    /// </summary>
    internal readonly List<Slot> Recent = [];
    readonly NotifyIcon _tray;
    readonly ContextMenuStrip _appMenu = new();
    readonly ToolTip _tip = new() { ShowAlways = true };
    readonly Font _font = new("Segoe UI", 8f), _small = new("Segoe UI", 6.5f);
    readonly SolidBrush _faint = new(Color.FromArgb(60, 60, 66));
    readonly StringFormat _centred = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
    readonly System.Windows.Forms.Timer _hideTimer = new() { Interval = 100 },
                                       _learnTimer = new() { Interval = 1000 },
                                       _dailyTimer = new() { Interval = 60_000 };
    /// <summary>
    /// _hover is the cell under the cursor for the tooltip, and _pressed is the cell under the last
    /// mouse-down. _dragFrom is set only while DoDragDrop runs, so a drop onto this same window can
    /// tell a slot moved from the bar.
    /// </summary>
    Cell? _hover, _pressed, _dragFrom;
    Point _downAt;
    /// <summary>
    /// _leftAt is the last time the cursor was on the bar or the bar was shown, and HideTick
    /// measures the hide delay from it. _nextDaily is when DailyTick next does its daily work,
    /// first about a minute after start.
    /// </summary>
    DateTime _leftAt = DateTime.Now, _nextDaily = DateTime.Now.AddMinutes(1);
    /// <summary>
    /// _appBar is true between ABM_NEW and ABM_REMOVE. _installWhenIdle is set by the daily check
    /// when an update is ready.
    /// </summary>
    bool _appBar, _installWhenIdle;

    // Learn mode: the foreground window the WinEvent hook last reported, and what was seen so far.
    readonly Learn.WinEventProc _fgProc;
    /// <summary>
    /// _fgHook is zero whenever Learn is not following windows. _fgWindow is written by _fgProc and
    /// read once a second by LearnTick.
    /// </summary>
    IntPtr _fgHook, _fgWindow;
    /// <summary>
    /// Usage per program path, case-insensitive; loaded when the hook starts and saved each minute
    /// and on stop.
    /// </summary>
    Dictionary<string, Usage> _learned = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Process ids already counted as starts, so a process that comes to the front many times
    /// counts once.
    /// </summary>
    readonly HashSet<uint> _pids = [];
    /// <summary>
    /// Seconds ticked since the last save; LearnTick saves and resets it when it reaches 60.
    /// </summary>
    int _learnSeconds;

    public MainForm(string iniPath)
    {
        _ini = iniPath;
        Text = "JumpKeys";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        AllowDrop = true;
        BackColor = Color.FromArgb(32, 32, 36);
        Icon = AppIcon.Make();
        // The callback only records the window handle; it is kept in a field so the delegate stays
        // alive while the native hook can call it.
        _fgProc = (_, _, hwnd, _, _, _, _) => _fgWindow = hwnd;
        Config = BarConfig.Load(_ini);
        // The keyboard hook hands its work to this window, so the window needs its handle first.
        CreateHandle();
        Hot = new Hotkeys(this, Config);
        Hot.Pressed += s => Fire(s);
        Hot.ToggleKey += Toggle;
        // Lets code outside this form trigger the named app actions handled by AppAction.
        Actions.AppAction = AppAction;
        // The menu is rebuilt each time it opens, so its check marks show the ini and startup
        // state of that moment.
        _appMenu.Opening += (_, _) => FillAppMenu();
        _tray = new NotifyIcon { Icon = AppIcon.Make(), Text = "JumpKeys", ContextMenuStrip = _appMenu, Visible = true };
        _hideTimer.Tick += (_, _) => HideTick();
        _learnTimer.Tick += (_, _) => LearnTick(1);
        // The timer fires every minute; DailyTick itself decides whether a day has passed.
        _dailyTimer.Tick += async (_, _) => await DailyTick();
        _dailyTimer.Start();
        // The handler only queues Apply on the window's thread; it is removed again in
        // OnFormClosed.
        SystemEvents.DisplaySettingsChanged += ScreenChanged;
        // Runs after the first show, so the update notice and the missing-programs question appear
        // over a visible bar.
        Shown += (_, _) =>
        {
            UpdateNotice();
            MissingForm.CheckAndAsk(_ini, false, Reload);
        };
        // Apply places the window and builds the cells before Learn starts, which may reload
        // later.
        Apply();
        if (Learn.On(_ini)) LearnHook(true);
    }

    /// <summary>Re-reads the ini and redraws; the window moves only when its layout changed.</summary>
    internal void Reload()
    {
        // The order matters: config first, then anything cached from the old file is dropped, then
        // hot keys, then placement and cells, which read the new Config.
        Config = BarConfig.Load(_ini);
        Targets.ClearCache();
        Hot.Update(Config);
        Apply();
    }

    void Apply()
    {
        // Place sets Fit, which BuildCells needs; without it BuildCells returns no cells.
        Place();
        RegisterShowHide();
        _tip.Active = Config.Tooltips != "off";
        _tip.InitialDelay = Config.TooltipDelay;
        // Old cells are replaced, so the hover is cleared and the next mouse move sets the tooltip
        // afresh.
        _hover = null;
        Cells = BuildCells();
        Invalidate();
    }

    void ScreenChanged(object? sender, EventArgs e) => BeginInvoke(new Action(Apply));

    internal FitInfo Measure()
    {
        // An unknown or absent MonitorId falls back to the primary screen.
        var screen = Monitors.Find(Config.MonitorId)?.Screen ?? Screen.PrimaryScreen!;
        // A docked bar asks for its strip of the whole screen; the others sit in what is left of it.
        var work = Config.Mode == BarMode.Docked ? screen.Bounds : screen.WorkingArea;
        bool vertical = Config.Edge is Edge.Left or Edge.Right;
        // Cell size from the icon size: with IconSize 32 a cell is 44 wide and 40 high. Labels
        // under icons make it 72 by 56, and labels at the side make it 60 by 72.
        int px = Config.IconSize, w = px + 12, h = px + 8;
        if (Config.Labels && Config.LabelsVertical) { w = px + 28; h = Math.Max(h, 72); }
        else if (Config.Labels) { w = Math.Max(w, px + 40); h += 16; }
        // Whole cells only: a 1920-pixel-wide work area with 44-pixel cells gives 43 cells along
        // each line.
        int length = vertical ? work.Height / h : work.Width / w;
        // Thickness across the edge is one cell depth per line, at least one. For example, two
        // horizontal lines of 40-pixel cells make an 80-pixel bar.
        int floor = Math.Max(1, Config.Lines.Count) * (vertical ? w : h);
        return new FitInfo(length, w, h, floor, vertical, Config.Lines.Count(l => l.IsKeys), work);
    }

    void Place()
    {
        var fit = Measure();
        // Returns early when the measure, edge and mode match the last placement, so a reload that
        // only changes slots leaves the window where it is.
        if (fit == Fit && Config.Edge == _edge && Config.Mode == _mode) return;
        Fit = fit; _edge = Config.Edge; _mode = Config.Mode;
        var w = fit.Work;
        // The strip along the chosen edge: on Bottom with a work area ending at 1080 and FloorW
        // 80, the bar spans y 1000 to 1080.
        var r = Config.Edge switch
        {
            Edge.Top => new Rectangle(w.Left, w.Top, w.Width, fit.FloorW),
            Edge.Bottom => new Rectangle(w.Left, w.Bottom - fit.FloorW, w.Width, fit.FloorW),
            Edge.Left => new Rectangle(w.Left, w.Top, fit.FloorW, w.Height),
            _ => new Rectangle(w.Right - fit.FloorW, w.Top, fit.FloorW, w.Height),
        };
        TopMost = true;
        // Docked asks the shell for the strip; leaving Docked gives a reserved strip back.
        if (Config.Mode == BarMode.Docked) r = AppBar(r);
        else if (_appBar) RemoveAppBar();
        Bounds = r;
        // AutoHide is driven by HideTick polling the cursor every 100 ms.
        if (Config.Mode == BarMode.AutoHide) _hideTimer.Start();
        else if (_hideTimer.Enabled)
        {
            // Out of AutoHide, a bar that is not switched off shows again.
            _hideTimer.Stop();
            if (!Hot.Disabled) Show();
        }
    }

    /// <summary>Reserves the bar's strip of its edge; returns the place Windows gives it.</summary>
    Rectangle AppBar(Rectangle r)
    {
        // uEdge uses the shell's ABE_ order: left 0, top 1, right 2, bottom 3.
        var d = new Native.APPBARDATA
        {
            cbSize = Marshal.SizeOf<Native.APPBARDATA>(), hWnd = Handle,
            uEdge = Config.Edge switch { Edge.Left => 0u, Edge.Top => 1u, Edge.Right => 2u, _ => 3u },
            rc = new Native.RECT { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom },
        };
        // ABM_NEW is sent once per registration; later placements only query and set the position.
        if (!_appBar) { Native.SHAppBarMessage(Native.ABM_NEW, ref d); _appBar = true; }
        // The shell may shift rc so it does not overlap other reserved strips.
        Native.SHAppBarMessage(Native.ABM_QUERYPOS, ref d);
        // The query may move the strip off other bars; the thickness stays the bar's own.
        switch (Config.Edge)
        {
            case Edge.Top: d.rc.Bottom = d.rc.Top + r.Height; break;
            case Edge.Bottom: d.rc.Top = d.rc.Bottom - r.Height; break;
            case Edge.Left: d.rc.Right = d.rc.Left + r.Width; break;
            default: d.rc.Left = d.rc.Right - r.Width; break;
        }
        // ABM_SETPOS makes the reservation, and the returned rc is what the window takes as its
        // bounds.
        Native.SHAppBarMessage(Native.ABM_SETPOS, ref d);
        return Rectangle.FromLTRB(d.rc.Left, d.rc.Top, d.rc.Right, d.rc.Bottom);
    }

    void RemoveAppBar()
    {
        // Only the handle is needed to unregister; the shell then frees the strip for other
        // windows.
        var d = new Native.APPBARDATA { cbSize = Marshal.SizeOf<Native.APPBARDATA>(), hWnd = Handle };
        Native.SHAppBarMessage(Native.ABM_REMOVE, ref d);
        _appBar = false;
    }

    /// <summary>
    /// Icon lines put L1.. from the start and R1.. from the end; key rows have F1-F12. What lies
    /// between belongs to no cell and is the bar's empty area.
    /// </summary>
    internal List<Cell> BuildCells()
    {
        var cells = new List<Cell>();
        // Without a measure there is no layout, so the bar has no cells.
        if (Fit is not { } fit) return cells;
        // The ini is read only if a ready-made line needs to find its unused keys.
        var ini = new Lazy<Ini>(() => Ini.Load(_ini));
        // first is the number of cells on the start side, capped both by MaxSlots and by the cells
        // that fit.
        int n = fit.Length, first = Math.Min(BarConfig.MaxSlots, n);
        for (int j = 0; j < Config.Lines.Count; j++)
        {
            var line = Config.Lines[j];
            // Position i along line j; vertical bars stack lines as columns, horizontal bars stack
            // them as rows.
            Rectangle at(int i) => fit.Vertical ? new(j * fit.CellW, i * fit.CellH, fit.CellW, fit.CellH)
                                                : new(i * fit.CellW, j * fit.CellH, fit.CellW, fit.CellH);
            if (line.IsKeys)
            {
                // Key rows get keys such as Prefix1 to Prefix12 in position order, each holding
                // line.Left at the same index.
                for (int i = 0; i < first; i++) cells.Add(new Cell(at(i), line, "Keys", $"{line.KeyPrefix}{i + 1}", line.Left[i]));
                continue;
            }
            string sec = $"Icons.{line.Number}";
            // Ready-made lines hold only their slots, so their empty cells take the keys still unused.
            bool compact = line.Number >= 7;
            // For ready-made lines this queues L1, L2 and so on, or R1 and so on, that have no
            // entry in the section, in number order. Ordinary lines get an empty queue.
            Queue<string> free(string side) => new(compact ? Enumerable.Range(1, BarConfig.MaxSlots).Select(k => side + k).Where(k => !ini.Value.Has(sec, k)) : []);
            // Indexed by position, so the end side can overwrite empty start-side cells but never
            // occupied ones.
            var row = new Cell?[n];
            var freeL = free("L");
            for (int i = 0; i < first; i++)
            {
                var s = i < line.Left.Length ? line.Left[i] : null;
                // A slot keeps its own key. An empty place on an ordinary line takes L and its
                // position number, while on a ready-made line it takes the next unused key, or
                // stays cell-less when none is left.
                string? key = s?.Key ?? (!compact ? $"L{i + 1}" : freeL.Count > 0 ? freeL.Dequeue() : null);
                if (key != null) row[i] = new Cell(at(i), line, sec, key, s);
            }
            // Last position holding a start-side slot, or -1 when there is none.
            int lastL = Array.FindLastIndex(line.Left, s => s != null);
            var freeR = free("R");
            // End-side cells fill backwards from the last position and stop before reaching an
            // occupied start-side cell. With 10 positions and lastL 3, positions 9 down to 4 are
            // filled, if MaxSlots allows six.
            for (int i = 0; i < BarConfig.MaxSlots && n - 1 - i > lastL; i++)
            {
                var s = i < line.Right.Length ? line.Right[i] : null;
                string? key = s?.Key ?? (!compact ? $"R{i + 1}" : freeR.Count > 0 ? freeR.Dequeue() : null);
                // With no key left, the position is cleared, even if a start-side empty cell was
                // put there.
                row[n - 1 - i] = key == null ? null : new Cell(at(n - 1 - i), line, sec, key, s);
            }
            // Positions without a cell are dropped, and what is left stays in position order.
            cells.AddRange(row.OfType<Cell>());
        }
        return cells;
    }

    /// <summary>
    /// The first cell containing the point, or null over the empty area between the two sides.
    /// </summary>
    internal Cell? At(Point p) => Cells.FirstOrDefault(c => c.Bounds.Contains(p));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        foreach (var c in Cells) DrawCell(g, c);
    }

    void DrawCell(Graphics g, Cell c)
    {
        var r = c.Bounds;
        int px = Config.IconSize;
        // Labels at the side are drawn rotated along the right edge, and the icon sits at the
        // left.
        bool side = Config.Labels && Config.LabelsVertical;
        // Key rows may be drawn as text only when FKeyNoIcons is set.
        bool icon = !(c.Line.IsKeys && Config.FKeyNoIcons);
        // The icon is left-aligned and vertically centred with side labels; otherwise it is
        // horizontally centred, 4 pixels below the top.
        var iconAt = side ? new Rectangle(r.Left + 4, r.Top + (r.Height - px) / 2, px, px) : new Rectangle(r.Left + (r.Width - px) / 2, r.Top + 4, px, px);
        if (c.Slot is { } s)
        {
            if (icon)
            {
                // A slot without an icon still gets its square, so it can be seen and clicked.
                if (Targets.Icon(s, px) is { } bmp) g.DrawImage(bmp, iconAt);
                else g.FillRectangle(Brushes.Gainsboro, iconAt);
            }
            // Without an icon, the label fills the whole cell, centred.
            if (!icon) g.DrawString(s.Label, _font, Brushes.White, r, _centred);
            else if (side)
            {
                // Saved and restored so the rotation does not carry over to later cells.
                var state = g.Save();
                // Moving to the top-right corner and rotating by 90 degrees makes the text run
                // downwards along the right edge.
                g.TranslateTransform(r.Right - 2, r.Top + 2);
                g.RotateTransform(90);
                g.DrawString(s.Label, _font, Brushes.White, new RectangleF(0, 0, r.Height - 4, 16), _centred);
                g.Restore(state);
            }
            else if (Config.Labels) g.DrawString(s.Label, _font, Brushes.White, new RectangleF(r.Left + 1, iconAt.Bottom + 1, r.Width - 2, 15), _centred);
        }
        else if (icon) g.FillRectangle(_faint, iconAt);
        // The key's letters and number, for example Shift+F prefix and 5, or L and 3.
        var (prefix, number) = DropChoice.Split(c.Key);
        if (c.Line.IsKeys)
            g.DrawString($"{KeyLines.Short[Array.IndexOf(KeyLines.Prefix, prefix)]}F{number}", _small, Brushes.Gold, r.Left + 1, r.Top);
        else if (Config.ColumnNumbers && prefix == "L")
            g.DrawString(number.ToString(), _small, Brushes.Silver, r.Left + 1, r.Top);
    }

    /// <summary>The tooltip for a cell: full = label, tooltip, target and hot key; short = label and hot key.</summary>
    internal string TipText(Cell c)
    {
        // No slot or tooltips off gives an empty tip, which SetToolTip shows as nothing.
        if (c.Slot is not { } s || Config.Tooltips == "off") return "";
        string head = s.Label + (s.HotKey.Length > 0 ? "  (" + s.HotKey + ")" : "");
        if (Config.Tooltips == "short") return head;
        // Empty parts are dropped, and trimming keeps a target without arguments from ending in a
        // space.
        return string.Join("\n", new[] { head, s.Tooltip, (s.Target + " " + s.Args).Trim() }.Where(x => x.Length > 0));
    }

    // ---- mouse, menus and launching ---------------------------------------------------------

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        _downAt = e.Location;
        _pressed = At(e.Location);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var c = At(e.Location);
        // The tooltip is set only when the cell changes, so moving within a cell does not restart
        // its delay.
        if (c != _hover)
        {
            _hover = c;
            _tip.SetToolTip(this, c is null ? "" : TipText(c));
        }
        var drag = SystemInformation.DragSize;
        // A drag starts only from a slot, once the mouse has moved past the system drag size on
        // either axis.
        if (e.Button == MouseButtons.Left && _pressed?.Slot != null &&
            (Math.Abs(e.X - _downAt.X) > drag.Width || Math.Abs(e.Y - _downAt.Y) > drag.Height))
        {
            // A slot dragged off the bar carries its own ini text, so it lands unchanged.
            _dragFrom = _pressed;
            _pressed = null;
            string raw = Ini.Load(_ini).Get(_dragFrom.Section, _dragFrom.Key);
            // DoDragDrop returns only when the drag ends, so _dragFrom is set exactly while a drop
            // on this window can use it.
            DoDragDrop(new DataObject(Drops.SlotFormat, raw), DragDropEffects.Move | DragDropEffects.Copy);
            _dragFrom = null;
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var c = At(e.Location);
        // A click launches only when the button is released over the cell it was pressed on. A
        // right click opens the app menu over the empty area and the slot menu over a cell.
        if (e.Button == MouseButtons.Left && c?.Slot is { } s && c == _pressed) Fire(s);
        else if (e.Button == MouseButtons.Right) (c is null ? _appMenu : SlotMenu(c)).Show(this, e.Location);
        _pressed = null;
    }

    /// <summary>Launches a slot and notes it for the recents menu, newest first, each once.</summary>
    internal void Fire(Slot s, bool asAdmin = false)
    {
        // The recents entry itself is not recorded, so the recents menu never lists itself.
        if (!s.Target.Equals("builtin:recents", StringComparison.OrdinalIgnoreCase))
        {
            // An earlier entry with the same target and arguments is removed, so the slot moves to
            // the top instead of appearing twice.
            Recent.RemoveAll(r => r.Target == s.Target && r.Args == s.Args);
            Recent.Insert(0, s);
        }
        Targets.Launch(s, asAdmin);
    }

    ContextMenuStrip SlotMenu(Cell c)
    {
        // A fresh menu is built per click, so each item captures this cell.
        var m = new ContextMenuStrip();
        if (c.Slot is { } s)
        {
            m.Items.Add("Properties...", null, (_, _) => Edit(c));
            m.Items.Add("Open file location", null, (_, _) => Targets.OpenLocation(s));
            m.Items.Add("Run as administrator", null, (_, _) => Fire(s, true));
            m.Items.Add("Delete", null, (_, _) => Delete(c));
        }
        else m.Items.Add("Add...", null, (_, _) => Edit(c));
        return m;
    }

    void Edit(Cell c)
    {
        // A key that is absent or does not parse starts the dialog with an empty slot.
        var data = SlotData.Parse(Ini.Load(_ini).Get(c.Section, c.Key)) ?? new SlotData();
        using var f = new SlotProps(data, c.Where);
        if (f.ShowDialog(this) == DialogResult.OK) Put(c, f.Result);
    }

    /// <summary>Writes a slot to its cell's own section and key, then reloads.</summary>
    internal void Put(Cell c, SlotData d)
    {
        // Ini.Set writes the value directly; the reload then redraws the bar from the file.
        Ini.Set(_ini, c.Section, c.Key, d.Format());
        Reload();
    }

    internal void Delete(Cell c)
    {
        // IniDoc is used to remove the key itself rather than write an empty value.
        var doc = IniDoc.Load(_ini);
        doc.Remove(c.Section, c.Key);
        doc.Save(_ini);
        Reload();
    }

    void FillAppMenu()
    {
        _appMenu.Items.Clear();
        // A startup entry that is enabled but stale shows unchecked, so clicking it calls
        // Startup.Set(true) and writes it again.
        bool startup = Startup.Enabled && !Startup.Stale;
        _appMenu.Items.Add("Settings...", null, (_, _) => AppAction("settings"));
        _appMenu.Items.Add("Edit settings file", null, (_, _) => AppAction("editini"));
        _appMenu.Items.Add("Reload", null, (_, _) => AppAction("reload"));
        _appMenu.Items.Add(new ToolStripSeparator());
        _appMenu.Items.Add("Find missing programs...", null, (_, _) => MissingForm.CheckAndAsk(_ini, true, Reload));
        _appMenu.Items.Add(new ToolStripMenuItem("Learn my programs", null, (_, _) => ToggleLearn()) { Checked = Learn.On(_ini) });
        _appMenu.Items.Add("What Learn has seen...", null, (_, _) => MessageBox.Show(Learn.Report(_ini), "JumpKeys - Learn"));
        _appMenu.Items.Add("Check for updates...", null, async (_, _) => await CheckForUpdates());
        _appMenu.Items.Add(new ToolStripMenuItem("Start with Windows", null, (_, _) => Startup.Set(!startup)) { Checked = startup });
        _appMenu.Items.Add(new ToolStripSeparator());
        // A greyed item that only shows the program's version text.
        _appMenu.Items.Add(new ToolStripMenuItem(Updater.Display) { Enabled = false });
        _appMenu.Items.Add("Exit", null, (_, _) => Close());
    }

    internal void AppAction(string name)
    {
        // Unknown names do nothing.
        switch (name)
        {
            case "reload": Reload(); break;
            case "editini": Open(_ini); break;
            case "settings":
                using (var f = new SetupForm(_ini))
                    if (f.ShowDialog(this) == DialogResult.OK) Reload();
                break;
            // The recents menu opens at the cursor, so it works from hot keys as well as from the
            // bar.
            case "recents": RecentsMenu().Show(Cursor.Position); break;
        }
    }

    /// <summary>Opens a file or address with the program the platform gives it; says so when it cannot.</summary>
    static void Open(string target)
    {
        // Shell execution lets files and web addresses open in their associated programs; the
        // process object is disposed at once, and failures are shown to the user.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { MessageBox.Show("Could not open " + target + "\n\n" + ex.Message, "JumpKeys"); }
    }

    internal ContextMenuStrip RecentsMenu()
    {
        var m = new ContextMenuStrip();
        // Each item launches through Fire, so choosing one moves it to the top for next time.
        foreach (var s in Recent.ToList()) m.Items.Add(s.Label, Targets.Icon(s, 16), (_, _) => Fire(s));
        if (m.Items.Count == 0) m.Items.Add(new ToolStripMenuItem("Nothing launched yet") { Enabled = false });
        return m;
    }

    // ---- showing and hiding -----------------------------------------------------------------

    /// <summary>The F12 toggle: switches the bar and its keys off, and on again.</summary>
    internal void Toggle()
    {
        // Disabled also stops HideTick and the show/hide hot key from showing the bar again.
        Hot.Disabled = !Hot.Disabled;
        Visible = !Hot.Disabled;
    }

    /// <summary>"Ctrl+Alt+J" as RegisterHotKey's modifiers and virtual key; null when it names no key.</summary>
    internal static (uint Mods, uint Vk)? ParseHotKey(string spec)
    {
        // For example, "Ctrl+Alt+J" gives MOD_CONTROL or MOD_ALT with Keys.J, and "Win+5" gives
        // MOD_WIN with Keys.D5. If several non-modifier parts are given, the last one wins. Any
        // unknown part, or modifiers without a key, gives null.
        uint mods = 0;
        Keys key = Keys.None;
        foreach (var part in spec.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": case "control": mods |= Native.MOD_CONTROL; break;
                case "alt": mods |= Native.MOD_ALT; break;
                case "shift": mods |= Native.MOD_SHIFT; break;
                case "win": mods |= Native.MOD_WIN; break;
                // A single digit names the digit key, not the key with that value.
                default: if (!Enum.TryParse(part.Length == 1 && char.IsDigit(part[0]) ? "D" + part : part, true, out key)) return null; break;
            }
        }
        return key == Keys.None ? null : (mods, (uint)key);
    }

    void RegisterShowHide()
    {
        // Unregistering first lets a changed key replace the old one; a spec naming no key leaves
        // no show/hide key at all.
        Native.UnregisterHotKey(Handle, ShowHideId);
        if (ParseHotKey(Config.ShowHideKey) is { } k) Native.RegisterHotKey(Handle, ShowHideId, k.Mods, k.Vk);
    }

    protected override void WndProc(ref Message m)
    {
        // Ignored while the bar is switched off. Resetting _leftAt makes AutoHide wait its full
        // delay after the key shows the bar.
        if (m.Msg == Native.WM_HOTKEY && (int)m.WParam == ShowHideId && !Hot.Disabled) { Visible = !Visible; _leftAt = DateTime.Now; }
        base.WndProc(ref m);
    }

    /// <summary>Whether the mouse touches the bar's edge in one of the Respond thirds.</summary>
    internal bool Touches(Point p)
    {
        if (Fit is not { } fit) return false;
        var w = fit.Work;
        // The cursor must be on or past the work area's edge line on the bar's side.
        bool edge = Config.Edge switch
        {
            Edge.Top => p.Y <= w.Top,
            Edge.Bottom => p.Y >= w.Bottom - 1,
            Edge.Left => p.X <= w.Left,
            _ => p.X >= w.Right - 1,
        };
        // The position along the edge picks a third: with a length of 1920 and the cursor at 1000,
        // 3000/1920 is 1, so C. The letter must be in Respond, and along staying below length
        // keeps the index at most 2.
        int along = fit.Vertical ? p.Y - w.Top : p.X - w.Left, length = fit.Vertical ? w.Height : w.Width;
        return edge && along >= 0 && along < length && Config.Respond.Contains("LCR"[along * 3 / length]);
    }

    void HideTick()
    {
        // A bar switched off by the toggle is neither shown nor hidden here.
        if (Hot.Disabled) return;
        var p = Cursor.Position;
        // Hidden, it shows when the edge is touched. Visible, the cursor on the bar or an open app
        // menu keeps it shown. Otherwise it hides once HideDelay milliseconds have passed, so 500
        // means after about five ticks.
        if (!Visible)
        {
            if (Touches(p)) { Show(); _leftAt = DateTime.Now; }
        }
        else if (Bounds.Contains(p) || _appMenu.Visible) _leftAt = DateTime.Now;
        else if ((DateTime.Now - _leftAt).TotalMilliseconds >= Config.HideDelay) Hide();
    }

    // ---- drag and drop ----------------------------------------------------------------------

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        // Only data Drops can use, over a cell, is accepted. Slots dragged from a bar show Move,
        // and anything else shows Copy.
        bool ok = e.Data != null && Drops.CanUse(e.Data) && At(PointToClient(new Point(e.X, e.Y))) != null;
        e.Effect = !ok ? DragDropEffects.None : e.Data!.GetDataPresent(Drops.SlotFormat) ? DragDropEffects.Move : DragDropEffects.Copy;
    }

    /// <summary>
    /// Entering is judged the same way as moving over, so the cursor is right from the first
    /// moment.
    /// </summary>
    protected override void OnDragEnter(DragEventArgs e) => OnDragOver(e);

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        if (e.Data == null || At(PointToClient(new Point(e.X, e.Y))) is not { } cell) return;
        // Only a drag started from this bar has _dragFrom set; slot data from elsewhere is placed
        // without removing anything.
        var from = e.Data.GetDataPresent(Drops.SlotFormat) ? _dragFrom : null;
        if (Drop(cell, Drops.FromData(e.Data), from, (moving, there, swap) => DropChoice.Ask(this, moving, there, swap)) is { } problem)
            MessageBox.Show(this, problem, "JumpKeys");
    }

    /// <summary>
    /// Puts the dropped slots on the cell and the cells after it. An occupied cell asks what to do;
    /// a slot moved from the bar leaves its old place. Returns what went wrong, or null.
    /// </summary>
    internal string? Drop(Cell cell, List<SlotData> items, Cell? from, Func<string, string, bool, DropKind> ask)
    {
        // ini keeps the values from before this drop for reading, while doc collects the edits
        // saved at the end.
        var ini = Ini.Load(_ini);
        var doc = IniDoc.Load(_ini);
        // The target's key split into its letters and number, for example L and 5.
        var (prefix, first) = DropChoice.Split(cell.Key);
        var placed = new List<(string Key, SlotData Data)>();
        // Slots go only onto keys that have a cell on the bar; the rest are not placed.
        bool onBar(int n) => Cells.Any(c => c.Section == cell.Section && c.Key == prefix + n);
        // Items go on consecutive numbers from the target and stop at the first number with no
        // cell. Three items dropped on L5 when L7 has no cell place two.
        for (int i = 0; i < items.Count && onBar(first + i); i++)
        {
            var d = items[i];
            string key = prefix + (first + i);
            // Dropping a slot on its own key returns before saving, so nothing changes.
            if (from != null && from.Section == cell.Section && from.Key == key) return null;
            var there = SlotData.Parse(ini.Get(cell.Section, key));
            // An empty key is filled without asking; the last argument says whether the slot comes
            // from the bar, so a swap can be offered.
            var kind = there is null ? DropKind.Replace : ask(d.Label, there.Label, from != null);
            // Cancel stops the remaining items, but those placed before it are still saved.
            if (kind == DropKind.Cancel) break;
            if (kind == DropKind.Insert)
            {
                // A move within the same section and prefix is handled inside the row, so its old
                // place is part of the rewrite.
                bool sameRow = from != null && from.Section == cell.Section && DropChoice.Split(from.Key).Prefix == prefix;
                int end = first + i;
                while (onBar(end + 1)) end++;
                // The row spans numbers 1 to end, where end is the last of the consecutive on-bar
                // numbers from the target.
                var row = Enumerable.Range(1, end).Select(n => SlotData.Parse(ini.Get(cell.Section, prefix + n))).ToList();
                // The origin's zero-based index is passed, or -1 when it is not on this row,
                // together with the target's zero-based index; null means no room.
                var moved = DropChoice.Insert(row, sameRow ? DropChoice.Split(from!.Key).Number - 1 : -1, first + i - 1, d);
                // Returning here skips the save, so nothing from this drop is written.
                if (moved == null) return $"There is no room on this line to insert \"{d.Label}\".";
                // The whole row is written back: a filled place sets its key, and an empty one
                // removes it.
                for (int n = 0; n < moved.Count; n++)
                {
                    if (moved[n] is { } m) doc.Set(cell.Section, prefix + (n + 1), m.Format());
                    else doc.Remove(cell.Section, prefix + (n + 1));
                }
                if (sameRow) from = null;
            }
            else
            {
                // Swap puts the occupant into the moved slot's old place, and clearing from keeps
                // that place from being removed below. Without a slot from the bar, a swap acts as
                // a replace.
                if (kind == DropKind.Swap && from != null) { doc.Set(from.Section, from.Key, there!.Format()); from = null; }
                doc.Set(cell.Section, key, d.Format());
            }
            placed.Add((key, d));
        }
        // A slot moved from elsewhere on the bar leaves its old place.
        if (from != null && placed.Count > 0) doc.Remove(from.Section, from.Key);
        // Saved once, then reloaded, so the bar shows all placements together.
        doc.Save(_ini);
        Reload();
        // Slots asking for a favicon are filled in the background after the save; the tasks are
        // not awaited.
        foreach (var (key, d) in placed.Where(p => p.Data.Icon.Equals("favicon", StringComparison.OrdinalIgnoreCase)))
            _ = FillFromWeb(cell.Section, key, d);
        return null;
    }

    /// <summary>A web slot is saved first, then filled from its page and saved again.</summary>
    async Task FillFromWeb(string section, string key, SlotData d)
    {
        // The label comes from the page only when the drag brought no title of its own.
        await Drops.FillFromWeb(d, d.Label == Drops.FromUrl(d.Target, "").Label);
        // Written after the page has been read, then a reload is queued on the window's thread to
        // redraw.
        Ini.Set(_ini, section, key, d.Format());
        BeginInvoke(new Action(Reload));
    }

    // ---- learn --------------------------------------------------------------------------------

    void ToggleLearn()
    {
        // Stopping unhooks first, which saves what was seen, before Learn is marked off; starting
        // marks it on before hooking.
        if (Learn.On(_ini))
        {
            LearnHook(false);
            Learn.TurnOff(_ini);
        }
        else
        {
            Learn.TurnOn(_ini);
            LearnHook(true);
        }
        Reload();
    }

    /// <summary>Starts or stops following the foreground window; stopping saves what was seen.</summary>
    internal void LearnHook(bool on)
    {
        // The checks on _fgHook keep a second call from hooking twice or unhooking nothing.
        if (on && _fgHook == IntPtr.Zero)
        {
            // Earlier data is loaded so counts continue across runs.
            _learned = Learn.LoadData(_ini);
            // Flags of 0 ask for out-of-context events for all processes and threads, delivered
            // through this thread's message loop to _fgProc.
            _fgHook = Learn.SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, _fgProc, 0, 0, 0);
            _learnTimer.Start();
        }
        else if (!on && _fgHook != IntPtr.Zero)
        {
            Learn.UnhookWinEvent(_fgHook);
            _fgHook = IntPtr.Zero;
            _learnTimer.Stop();
            Learn.SaveData(_ini, _learned);
        }
    }

    /// <summary>
    /// Counts a start for each new process of the program in front and adds the seconds while
    /// the user is there; each minute saves, fills the learn line and reloads.
    /// </summary>
    internal void LearnTick(int seconds)
    {
        // Past the Until date, Learn switches itself off and saves.
        if (Learn.Until(_ini) is { } until && DateTime.Today > until)
        {
            LearnHook(false);
            Learn.TurnOff(_ini);
            Reload();
            return;
        }
        // A window with no program path is not counted.
        var (pid, path) = Learn.WindowProgram(_fgWindow);
        if (path.Length > 0)
        {
            if (!_learned.TryGetValue(path, out var u)) _learned[path] = u = new Usage();
            // A start is counted only for a process id not seen before in this run.
            if (_pids.Add(pid)) u.Starts++;
            // Time counts only while the user has given input within the last minute.
            if (Learn.IdleSeconds() < 60) u.Seconds += seconds;
            u.Last = DateTime.Today;
        }
        // About once a minute of ticks, the data is saved, the learn line is filled from it and
        // the bar reloads.
        if ((_learnSeconds += seconds) < 60) return;
        _learnSeconds = 0;
        Learn.SaveData(_ini, _learned);
        Learn.Fill(_ini, _learned);
        Reload();
    }

    // ---- updates ----------------------------------------------------------------------------

    async Task CheckForUpdates()
    {
        // A manual check, so the user gets a message for every result.
        var (result, info, error) = await Updater.Check(_ini, manual: true);
        string v = info is null ? "" : "JumpKeys " + Updater.Short(info.Version);
        switch (result)
        {
            case Updater.Result.Ready:
                // The program closes only when the user agrees and Install reports success.
                if (MessageBox.Show(v + " is ready. Install it now?", "JumpKeys", MessageBoxButtons.YesNo) == DialogResult.Yes && Updater.Install(_ini)) Close();
                break;
            case Updater.Result.UpToDate: MessageBox.Show(Updater.Display + " is up to date.", "JumpKeys"); break;
            case Updater.Result.NotYet: MessageBox.Show(v + " is out, and comes to this PC soon.", "JumpKeys"); break;
            case Updater.Result.TooOld: MessageBox.Show(v + " " + error + ".", "JumpKeys"); break;
            case Updater.Result.Off: MessageBox.Show("Updates are off.", "JumpKeys"); break;
            default: MessageBox.Show("Could not update: " + error + ".", "JumpKeys"); break;
        }
    }

    /// <summary>Once a day the usage ping and a quiet update check; a staged update installs when the PC is idle.</summary>
    async Task DailyTick()
    {
        // Checked every minute; the daily work first runs about a minute after start and then a
        // day after each run.
        if (DateTime.Now >= _nextDaily)
        {
            _nextDaily = DateTime.Now.AddDays(1);
            Stats.Tick(_ini);
            // Remembers a ready update so the idle install below can be tried on every tick.
            _installWhenIdle = (await Updater.Check(_ini, false)).Result == Updater.Result.Ready;
        }
        // Tried each minute once the PC has been idle for more than ten minutes; a successful
        // install closes the bar.
        if (_installWhenIdle && Updater.Idle > TimeSpan.FromMinutes(10) && Updater.Install(_ini)) Close();
    }

    /// <summary>After an update: says whether it installed, once.</summary>
    void UpdateNotice()
    {
        // The From key names the version an update started from; with no key there is nothing to
        // report.
        string from = Ini.Load(_ini).Get("Update", "From");
        if (from.Length == 0) return;
        var doc = IniDoc.Load(_ini);
        // Removed and saved before any message, so the notice appears only once.
        doc.Remove("Update", "From");
        doc.Save(_ini);
        string failed = File.Exists(Updater.FailedMarker) ? File.ReadAllText(Updater.FailedMarker).Trim() : "";
        // The marker is removed even when deleting it fails.
        try { File.Delete(Updater.FailedMarker); } catch { }
        // Build is raised to at least 0 because a two-part version has Build -1, so "1.4" compares
        // as 1.4.0. Matching the current version means the update did not take.
        if (Version.TryParse(from, out var v) && new Version(v.Major, v.Minor, Math.Max(0, v.Build)) == Updater.Current)
        {
            MessageBox.Show("The update did not install; this is still " + Updater.Display + "." + (failed.Length > 0 ? "\n\n" + failed : ""), "JumpKeys");
            return;
        }
        // A small dialog built in code: the new version, a What's new link and an OK button.
        using var f = new Form { Text = "JumpKeys", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, TopMost = true };
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
        var link = new LinkLabel { Text = "What's new", AutoSize = true };
        link.LinkClicked += (_, _) => Open(Updater.WhatsNewUrl);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        panel.Controls.AddRange(new Control[] { new Label { Text = "JumpKeys was updated to " + Updater.Short(Updater.Current) + ".", AutoSize = true }, link, ok });
        f.Controls.Add(panel);
        f.AcceptButton = ok;
        f.ShowDialog(this);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stopping Learn saves its data. Then the hook, the show/hide key and any reserved strip
        // are released. The static display event is also unsubscribed, and the tray icon is hidden
        // before it is disposed.
        LearnHook(false);
        Hot.Dispose();
        Native.UnregisterHotKey(Handle, ShowHideId);
        if (_appBar) RemoveAppBar();
        SystemEvents.DisplaySettingsChanged -= ScreenChanged;
        _tray.Visible = false;
        _tray.Dispose();
        base.OnFormClosed(e);
    }
}
