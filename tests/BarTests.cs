/*
 * Drives MainForm end to end from ini text written by Temp.Ini. Keys and foreground changes are
 * sent with Feed.Say, and each test waits on Feed.Until before asserting. The tests cover
 * launching by key, ignored programs, the on/off toggle, recents, reload, cell layout per edge,
 * tooltips, auto-hide touch zones, the show/hide hot key and ParseHotKey. Each test builds and
 * disposes its own bar, and Launched tells whether a target ran by searching the bar's Recent
 * list.
 */
namespace JumpKeys.Tests;

public class BarTests
{
    /// <summary>
    /// F5 and F6 land at indexes 4 and 5 of key row 0, counting F1 as 0, which the recents test
    /// relies on.
    /// </summary>
    static readonly string[] Keys = ["[Keys]", "F5=Lock|builtin:lock", "F6=Mute|builtin:mute"];

    static bool Launched(MainForm bar, string target) => bar.Recent.Any(s => s.Target == target);

    [Fact]
    public void FedKeyLaunchesItsSlot()
    {
        using var bar = new MainForm(Temp.Ini(Keys));
        Feed.Say("key F5");
        Assert.True(Feed.Until(() => Launched(bar, "builtin:lock")));
    }

    [Fact]
    public void IgnoredKeyPassesThroughWhileItsProgramIsInFront()
    {
        using var bar = new MainForm(Temp.Ini([.. Keys, "[Ignore]", "F5=editor.exe"]));
        // The foreground program is reported by full path while [Ignore] names only the file, and
        // F5 must pass through only while that program is in front.
        Feed.Say("fg /opt/tools/editor.exe");
        Feed.Say("key F5");
        Feed.Say("key F6");
        // Waiting for F6 to launch first proves the earlier F5 was already handled before
        // asserting that it did not launch.
        Assert.True(Feed.Until(() => Launched(bar, "builtin:mute")));
        Assert.False(Launched(bar, "builtin:lock"));
        Feed.Say("fg /opt/tools/other.exe");
        Feed.Say("key F5");
        Assert.True(Feed.Until(() => Launched(bar, "builtin:lock")));
    }

    [Fact]
    public void ToggleKeySwitchesTheBarOffAndOn()
    {
        using var bar = new MainForm(Temp.Ini(Keys));
        bar.Show();
        // The test expects Ctrl+Alt+F12 to toggle the bar, disabling the keys and hiding it, with
        // no setting in the ini naming that combo.
        Feed.Say("key Ctrl+Alt+F12");
        Assert.True(Feed.Until(() => bar.Hot.Disabled && !bar.Visible));
        Feed.Say("key F6");
        Feed.Say("key Ctrl+Alt+F12");
        Assert.True(Feed.Until(() => !bar.Hot.Disabled && bar.Visible));
        // F6 was sent while the keys were off, so nothing may fire for it, even after the bar is
        // switched back on.
        Assert.False(Launched(bar, "builtin:mute"));
    }

    [Fact]
    public void RecentsListNewestFirstEachOnce()
    {
        using var bar = new MainForm(Temp.Ini(Keys));
        Slot lockSlot = bar.Config.Keys[0].Left[4]!, mute = bar.Config.Keys[0].Left[5]!;
        // Lock fired twice keeps a single entry, moved to the front, so the menu reads Lock then
        // Mute.
        bar.Fire(lockSlot);
        bar.Fire(mute);
        bar.Fire(lockSlot);
        Assert.Equal(["Lock", "Mute"], bar.RecentsMenu().Items.Cast<ToolStripItem>().Select(i => i.Text));
    }

    [Fact]
    public void ReloadPicksUpTheEditedIni()
    {
        string ini = Temp.Ini("[Icons.1]", "L1=Lock|builtin:lock");
        using var bar = new MainForm(ini);
        Assert.Null(bar.Cells.Single(c => c.Key == "L2").Slot);
        File.AppendAllLines(ini, ["L2=Mute|builtin:mute"]);
        // Reload is triggered through the builtin action, and the bar must pick up the appended L2
        // line without a new MainForm.
        Actions.Builtin("reload");
        Assert.Equal("Mute", bar.Cells.Single(c => c.Key == "L2").Slot?.Label);
    }

    [Fact]
    public void LeftEdgeLaysLinesOutAsColumns()
    {
        using var bar = new MainForm(Temp.Ini("[Bar]", "Edge=Left", "Mode=Overlay", "[Icons.1]", "L1=Lock|builtin:lock", "R1=Mute|builtin:mute"));
        var fit = bar.Fit!;
        Assert.True(fit.Vertical);
        // At the left edge in Overlay mode the bar spans the full work height, with the floor
        // width as its width.
        Assert.Equal(new Rectangle(fit.Work.Left, fit.Work.Top, fit.FloorW, fit.Work.Height), bar.Bounds);
        // Length is the number of whole cells along the edge. For example, a work height of 1040
        // with CellH 52 gives 20.
        Assert.Equal(fit.Length, fit.Work.Height / fit.CellH);
        var last = bar.Cells.Single(c => c.Key == "R1");
        // Cell bounds are in bar coordinates, and R1 is the last cell along the column, so its top
        // is (Length - 1) * CellH.
        Assert.Equal(new Rectangle(0, (fit.Length - 1) * fit.CellH, fit.CellW, fit.CellH), last.Bounds);
    }

    [Fact]
    public void CellsPlaceLeftFromTheStartRightFromTheEndAndTwelveKeys()
    {
        using var bar = new MainForm(Temp.Ini("[Bar]", "Edge=Bottom", "[Icons.1]", "L2=Lock|builtin:lock", "R2=Mute|builtin:mute",
            "[Icons.8]", "L3=Desk|builtin:desktop", "[Keys]", "S5=Lock|builtin:lock"));
        int n = bar.Fit!.Length;
        var line1 = bar.Cells.Where(c => c.Section == "Icons.1").ToList();
        Assert.Equal(["L1", "L2"], line1.Take(2).Select(c => c.Key));
        // Right keys count back from the far end: R2 is cell n - 2, so with n = 20 and CellW 40
        // its X is 720.
        Assert.Equal(bar.Fit.CellW * (n - 2), line1.Single(c => c.Key == "R2").Bounds.X);
        // A ready-made line is compact: its slot comes first, its empty cells take unused keys.
        Assert.Equal(["L3", "L1", "L2"], bar.Cells.Where(c => c.Section == "Icons.8").Take(3).Select(c => c.Key));
        var keys = bar.Cells.Where(c => c.Section == "Keys").ToList();
        // The key row always has twelve cells, F1 to F12, and index 4 is F5, named with its Shift
        // modifier.
        Assert.Equal(12, keys.Count);
        Assert.Equal("Shift+F5", keys[4].Where);
        Assert.Equal("Line 1, R2", line1.Single(c => c.Key == "R2").Where);
        // Past F12 a key row is the bar's empty area.
        Assert.Null(bar.At(new Point(bar.Fit.CellW * 12 + 1, bar.Fit.CellH * 2 + 1)));
    }

    [Fact]
    public void TooltipsFollowTheirSetting()
    {
        string[] slot = ["[Icons.1]", "L1=Lock|builtin:lock|now||Locks it", "[Keys]", "F5=Lock|builtin:lock"];
        using (var full = new MainForm(Temp.Ini(slot)))
            Assert.Equal("Lock  (F5)\nLocks it\nbuiltin:lock now", full.TipText(full.Cells[0]));
        using (var brief = new MainForm(Temp.Ini(["[Bar]", "Tooltips=short", .. slot])))
            Assert.Equal("Lock  (F5)", brief.TipText(brief.Cells[0]));
        using (var off = new MainForm(Temp.Ini(["[Bar]", "Tooltips=off", .. slot])))
            Assert.Equal("", off.TipText(off.Cells[0]));
    }

    [Fact]
    public void AutoHideRespondsOnlyInItsThirdsOfTheEdge()
    {
        using var bar = new MainForm(Temp.Ini("[Bar]", "Mode=AutoHide", "Respond=LR", "[Icons.1]", "L1=Lock|builtin:lock"));
        var w = bar.Fit!.Work;
        // With Respond=LR only the left and right thirds of the top work edge react. The middle,
        // and any point five pixels in from the edge, do not.
        Assert.True(bar.Touches(new Point(w.Left + 2, w.Top)));
        Assert.True(bar.Touches(new Point(w.Right - 2, w.Top)));
        Assert.False(bar.Touches(new Point(w.Left + w.Width / 2, w.Top)));
        Assert.False(bar.Touches(new Point(w.Left + 2, w.Top + 5)));
    }

    [Fact]
    public void AutoHiddenBarShowsByItsKeyAndOutOfAutoHide()
    {
        string ini = Temp.Ini("[Bar]", "Mode=AutoHide", "HideDelay=1000", "[Icons.1]", "L1=Lock|builtin:lock");
        using var bar = new MainForm(ini);
        var w = bar.Fit!.Work;
        // The cursor is parked at the bottom middle, away from any touch zone, so the bar hides.
        Cursor.Position = new Point(w.Left + w.Width / 2, w.Bottom - 1);
        bar.Show();
        Assert.True(Feed.Until(() => !bar.Visible));
        // The show/hide key as RegisterHotKey delivers it: the hide delay starts afresh.
        typeof(MainForm).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(bar, [Message.Create(bar.Handle, Native.WM_HOTKEY, (IntPtr)1, IntPtr.Zero)]);
        // With HideDelay=1000 the bar must stay visible for the whole 600 ms wait, and hide only
        // afterwards.
        Assert.False(Feed.Until(() => !bar.Visible, 600));
        Assert.True(Feed.Until(() => !bar.Visible));
        JumpKeys.Ini.Set(ini, "Bar", "Mode", "Overlay");
        bar.Reload();
        // Switching from AutoHide to Overlay on reload shows the bar at once.
        Assert.True(bar.Visible);
    }

    [Fact]
    public void ShowHideKeyParses()
    {
        Assert.Equal((Native.MOD_CONTROL | Native.MOD_ALT, (uint)System.Windows.Forms.Keys.J), MainForm.ParseHotKey("Ctrl+Alt+J"));
        Assert.Equal((Native.MOD_WIN, (uint)System.Windows.Forms.Keys.F2), MainForm.ParseHotKey("win + f2"));
        // A digit maps to its virtual key code, which is the character code of '5', 0x35.
        Assert.Equal((Native.MOD_CONTROL | Native.MOD_ALT, 0x35u), MainForm.ParseHotKey("Ctrl+Alt+5"));
        // Empty text, or an unknown key name after a valid modifier, yields null rather than a
        // partial result.
        Assert.Null(MainForm.ParseHotKey(""));
        Assert.Null(MainForm.ParseHotKey("Ctrl+Nokey"));
    }
}
