/*
 * Tests slot editing and drag-and-drop on MainForm and its helpers. Put and Delete write one slot
 * line and reload the bar. Drop places, moves, swaps or inserts items, returning null on success
 * or a "no room" message with the file untouched. DropChoice works on a single row, and Drops
 * turns folders, files, .url shortcuts and web pages into SlotData. Never stands in as the choice
 * callback wherever a drop must proceed without asking, and it fails the test if it is called.
 */
using System.Text;

namespace JumpKeys.Tests;

public class EditDropTests
{
    /// <summary>
    /// The drop asks this callback how to treat an occupied target, and the swap argument says
    /// whether a swap is possible.
    /// </summary>
    static DropKind Never(string moving, string there, bool swap) => throw new InvalidOperationException("asked about " + there);

    [Fact]
    public void EditingAKeySlotWritesKeysAndReloads()
    {
        string ini = Temp.Ini("[Keys]", "S5=Old|builtin:lock", "; keep me");
        using var bar = new MainForm(ini);
        var cell = bar.Cells.Single(c => c.Key == "S5");
        Assert.Equal("Shift+F5", cell.Where);
        bar.Put(cell, new SlotData { Label = "New", Target = "builtin:mute", Tooltip = "quiet" });
        // Empty fields stay as empty places between pipes, and the comment line after the key is
        // kept.
        Assert.Equal(["[Keys]", "S5=New|builtin:mute|||quiet", "; keep me"], File.ReadAllLines(ini));
        Assert.Equal("New", bar.Cells.Single(c => c.Key == "S5").Slot?.Label);
        bar.Delete(bar.Cells.Single(c => c.Key == "S5"));
        // Delete removes the key line altogether rather than leaving it blank.
        Assert.False(JumpKeys.Ini.Load(ini).Has("Keys", "S5"));
    }

    [Fact]
    public void DroppedFileLandsInItsCell()
    {
        string ini = Temp.Ini("[Icons.1]", "L1=Lock|builtin:lock");
        string file = Path.Combine(Path.GetDirectoryName(ini)!, "notes.txt");
        File.WriteAllText(file, "x");
        using var bar = new MainForm(ini);
        var data = new DataObject(DataFormats.FileDrop, new[] { file });
        Assert.True(Drops.CanUse(data));
        // A null source cell marks a drop from outside the bar, and a null result means it was
        // placed.
        Assert.Null(bar.Drop(bar.Cells.Single(c => c.Key == "L2"), Drops.FromData(data), null, Never));
        // The label is the file name without its extension, and the third field is left empty.
        Assert.Equal("notes|" + file + "|", JumpKeys.Ini.Load(ini).Get("Icons.1", "L2"));
        Assert.Equal("notes", bar.Cells.Single(c => c.Key == "L2").Slot?.Label);
    }

    [Fact]
    public void InsertIntoAFullRowChangesNothing()
    {
        // L1 to L12 are all taken, so an insert has nowhere to shift into.
        string ini = Temp.Ini(["[Icons.1]", .. Enumerable.Range(1, 12).Select(n => $"L{n}=S{n}|builtin:lock")]);
        string before = File.ReadAllText(ini);
        using var bar = new MainForm(ini);
        var items = new List<SlotData> { new() { Label = "New", Target = "builtin:mute" } };
        // The failed insert returns a message containing "no room" and leaves the file unchanged
        // byte for byte.
        Assert.Contains("no room", bar.Drop(bar.Cells.Single(c => c.Key == "L3"), items, null, (_, _, swap) => swap ? DropKind.Swap : DropKind.Insert));
        Assert.Equal(before, File.ReadAllText(ini));
    }

    [Fact]
    public void DropFillsOnlyTheCellsTheBarHas()
    {
        // 17 cells: L1-L5 on the left, R12 to R1 after them.
        string ini = Temp.Ini(["[Bar]", $"IconSize={Screen.PrimaryScreen!.WorkingArea.Width / 17 - 12}", "Labels=0", "[Icons.1]", .. Enumerable.Range(1, 4).Select(n => $"L{n}=S{n}|builtin:lock"), "R12=Far|builtin:mute"]);
        using var bar = new MainForm(ini);
        // free counts the empty left cells, and one more item than that is dropped at L5.
        int free = bar.Cells.Count(c => c.Key.StartsWith("L") && c.Slot is null);
        var items = Enumerable.Range(0, free + 1).Select(n => new SlotData { Label = "N" + n, Target = "builtin:lock" }).ToList();
        Assert.Null(bar.Drop(bar.Cells.Single(c => c.Key == "L5"), items, null, Never));
        // The extra item is discarded rather than written to a key beyond the last cell, and R12
        // keeps its slot.
        Assert.False(JumpKeys.Ini.Load(ini).Has("Icons.1", "L" + (5 + free)));
        Assert.Equal("Far", bar.Cells.Single(c => c.Key == "R12").Slot?.Label);
        // An insert shifts slots only within the cells too.
        Assert.Contains("no room", bar.Drop(bar.Cells.Single(c => c.Key == "L5"), items, null, (_, _, _) => DropKind.Insert));
    }

    [Fact]
    public void SlotMovesByItsOwnFormat()
    {
        string ini = Temp.Ini("[Icons.1]", "L1=A|builtin:lock", "L2=B|builtin:mute", "L5=C|builtin:next");
        using var bar = new MainForm(ini);
        MainForm.Cell at(string key) => bar.Cells.Single(c => c.Key == key);
        // Carries a slot's stored line under Drops.SlotFormat, as a drag from a cell would, and
        // reads it back as items.
        List<SlotData> carried(string key) => Drops.FromData(new DataObject(Drops.SlotFormat, JumpKeys.Ini.Load(ini).Get("Icons.1", key)));
        // Moving L1 onto the empty L3 leaves L1 blank.
        bar.Drop(at("L3"), carried("L1"), at("L1"), Never);
        var now = JumpKeys.Ini.Load(ini);
        Assert.Equal(("", "A|builtin:lock|"), (now.Get("Icons.1", "L1"), now.Get("Icons.1", "L3")));
        // Onto an occupied cell the callback is asked with swap true, and choosing Swap exchanges
        // A and B.
        bar.Drop(at("L2"), carried("L3"), at("L3"), (_, _, swap) => swap ? DropKind.Swap : DropKind.Cancel);
        now = JumpKeys.Ini.Load(ini);
        Assert.Equal(("A|builtin:lock|", "B|builtin:mute|"), (now.Get("Icons.1", "L2"), now.Get("Icons.1", "L3")));
        // Inserting within the row shifts the slots between.
        bar.Drop(at("L2"), carried("L5"), at("L5"), (_, _, _) => DropKind.Insert);
        now = JumpKeys.Ini.Load(ini);
        // Inserting C at L2 pushes A and B one place along, and the gap left at L5 becomes empty.
        Assert.Equal(["C", "A", "B", ""], new[] { "L2", "L3", "L4", "L5" }.Select(k => now.Get("Icons.1", k).Split('|')[0]));
    }

    [Fact]
    public void InsertAndSplitFollowTheRow()
    {
        string?[] row = ["a", "b", null, "c"];
        // With no source (-1), m goes in at index 1 and pushes b into the null gap.
        Assert.Equal(["a", "m", "b", "c"], DropChoice.Insert(row, -1, 1, "m"));
        // Moving index 0 to index 1 pulls b back into the freed place.
        Assert.Equal(["b", "a", null, "c"], DropChoice.Insert(row, 0, 1, "a"));
        // An insert at index 3 would push c past the end with no gap, so the result is null.
        Assert.Null(DropChoice.Insert(row, -1, 3, "m"));
        Assert.Equal(("S", 12), DropChoice.Split("S12"));
        // Split needs a number after the letters, and a bare letter throws FormatException.
        Assert.Throws<FormatException>(() => DropChoice.Split("F"));
    }

    [Fact]
    public void PathsAndUrlsBecomeSlots()
    {
        string dir = Path.GetDirectoryName(Temp.Ini())!;
        string url = Path.Combine(dir, "News site.url");
        File.WriteAllText(url, "[InternetShortcut]\r\nURL=https://news.example.org/today\r\n");
        var folder = Drops.FromPath(dir)!;
        // A folder becomes a jump slot named after the folder.
        Assert.Equal((Path.GetFileName(dir), dir, true), (folder.Label, folder.Target, folder.Jump));
        var web = Drops.FromPath(url)!;
        // A .url shortcut takes its label from the file name and its target from the URL line, and
        // its icon is marked to come from the site.
        Assert.Equal(("News site", "https://news.example.org/today", "favicon"), (web.Label, web.Target, web.Icon));
        Assert.Null(Drops.FromPath(Path.Combine(dir, "gone.txt")));
        // Without a page title, the label comes from the host name and the query word.
        Assert.Equal("Example login", Drops.FromUrl("https://www.example.com/?login", "").Label);
        // A page title wins, cut to the part before its first " - ".
        Assert.Equal("Inbox", Drops.FromUrl("https://mail.example.com/", "Inbox - Mail for everyone at work").Label);
        // A query of the form key=value yields no page word.
        Assert.Null(Drops.PageWord(new Uri("https://example.com/?a=b")));
        Assert.True(Drops.IsWeb(" http://example.com "));
        Assert.False(Drops.IsWeb("ftp://example.com"));
        Assert.False(Drops.IsWeb("some words"));
        // The letter icon comes from the host and query, with fixed shape and colour settings.
        Assert.Equal("text:Lo;bg=#1E88E5;fg=auto;shape=rounded", Drops.LetterIcon(new Uri("https://example.com/?login")));
    }

    [Fact]
    public async Task FillFromWebReadsTitleDescriptionAndFavicon()
    {
        // The icon body served by the page; the saved file is later compared with it byte for
        // byte.
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, 1, 2, 3, 4, 5];
        var pages = new Dictionary<string, byte[]>
        {
            ["/"] = Encoding.UTF8.GetBytes("<html><head><title>Team board</title><meta content='Plans &amp; tasks' name=\"description\"><link rel=\"icon\" href=\"/i.png\"></head></html>"),
            ["/i.png"] = png,
            ["/signin"] = Encoding.UTF8.GetBytes("<title>Sign in to continue</title><meta name=description content=\"Use your account\">"),
        };
        var (http, root) = Web.Serve(pages);
        var board = new SlotData { Label = "127", Target = root };
        await Drops.FillFromWeb(board, true);
        // The title replaces the label, the &amp; entity in the description is decoded, and the
        // favicon is saved under the app folder, named by host.
        Assert.Equal(("Team board", "Plans & tasks", @"%APPDATA%\JumpKeys\icons\127.0.0.1.png"), (board.Label, board.Tooltip, board.Icon));
        Assert.Equal(png, File.ReadAllBytes(Path.Combine(BarConfig.Folder, "icons", "127.0.0.1.png")));
        var signin = new SlotData { Label = "Mine", Target = root + "signin" };
        await Drops.FillFromWeb(signin, true);
        // A sign-in page says nothing about the site: the label stays, and with no icon served it gets letters.
        Assert.Equal(("Mine", "", Drops.LetterIcon(new Uri(signin.Target))), (signin.Label, signin.Tooltip, signin.Icon));
        http.Stop();
    }
}
