/*
 * Tests Learn, which records how long each foreground program is used and fills a configured line
 * with the top ones, marking those slots "learned". The tests cover how ticks accrue, switching
 * off past Until while keeping slots, ranking and skip rules, Fill's replacement of only learned
 * slots, and the data file round trip.
 */
namespace JumpKeys.Tests;

public class LearnTests
{
    /// <summary>
    /// Usage rows keyed case-insensitively by path, all last used today.
    /// </summary>
    static Dictionary<string, Usage> Data(params (string Path, int Starts, long Seconds)[] rows) =>
        rows.ToDictionary(r => r.Path, r => new Usage { Starts = r.Starts, Seconds = r.Seconds, Last = DateTime.Today }, StringComparer.OrdinalIgnoreCase);

    [Fact]
    public void BarLearnsTheProgramsInFront()
    {
        string ini = Temp.Ini("[Learn]", "On=1", "Line=2", $"Until={DateTime.Today.AddDays(3):yyyy-MM-dd}", "[Icons.2]", "L1=Mine|builtin:lock");
        string dir = Path.GetDirectoryName(ini)!;
        string editor = Path.Combine(dir, "editor.exe"), viewer = Path.Combine(dir, "viewer.exe");
        File.WriteAllText(editor, "");
        File.WriteAllText(viewer, "");
        using var bar = new MainForm(ini);
        Feed.Say("idle 0");
        Feed.Say("fg " + editor);
        // A wait whose condition is never true, just so the feed's foreground change is handled
        // before the ticks.
        Feed.Until(() => false, 300);
        // Ticks add seconds to the program in front: 30 + 40 gives the editor 70 seconds and one
        // start.
        bar.LearnTick(30);
        bar.LearnTick(40);
        Feed.Say("fg " + viewer);
        Feed.Until(() => false, 300);
        bar.LearnTick(60);
        // The learned programs fill the free cells after the hand-made Mine, in the order they
        // were used.
        Assert.Equal(["Mine", "Editor", "Viewer"], bar.Cells.Where(c => c.Section == "Icons.2" && c.Slot != null).Select(c => c.Slot!.Label));
        // The label is the capitalised file name, and the flags are jump and learned.
        Assert.Equal($"Viewer|{viewer}||jump,learned", JumpKeys.Ini.Load(ini).Get("Icons.2", "L3"));
        var seen = Learn.LoadData(ini);
        Assert.Equal((1, 70L), (seen[editor].Starts, seen[editor].Seconds));
        // 60 seconds is reported as 1 min.
        Assert.Contains("Viewer  -  1 min, started 1x", Learn.Report(ini));
    }

    [Fact]
    public void LearnEndsItselfPastUntilKeepingItsSlots()
    {
        string ini = Temp.Ini("[Learn]", "On=1", "Until=2020-01-01", "[Icons.1]", "L1=Ed|/opt/ed.exe||jump,learned", "L2=Mine|builtin:lock");
        using var bar = new MainForm(ini);
        bar.LearnTick(1);
        // A past Until turns learning off on the first tick, strips "learned" from the slot but
        // keeps it, and blanks Until.
        Assert.False(Learn.On(ini));
        Assert.Equal(("Ed|/opt/ed.exe||jump", ""), (JumpKeys.Ini.Load(ini).Get("Icons.1", "L1"), JumpKeys.Ini.Load(ini).Get("Learn", "Until")));
    }

    [Fact]
    public void RankedSkipsAndOrders()
    {
        var d = Data(("/a/busy.exe", 1, 500), ("/a/often.exe", 3, 10), ("/a/rare.exe", 1, 59), ("/a/setup.exe", 9, 900), ("/a/explorer.exe", 9, 900), ("/a/doc.txt", 9, 900));
        // rare.exe, with one start and 59 seconds, is left out while often.exe, with three starts
        // and 10 seconds, stays. setup, explorer and non-.exe paths are skipped, and busy ranks
        // first.
        Assert.Equal(["/a/busy.exe", "/a/often.exe"], Learn.Ranked(d));
        Assert.True(Learn.Skip("/x/MyUpdater.exe"));
        Assert.True(Learn.Skip(@"C:\Users\a\AppData\Local\Temp\x.exe"));
        Assert.False(Learn.Skip("/opt/tools/editor.exe"));
    }

    [Fact]
    public void FillReplacesLearnedSlotsAndKeepsHandMadeOnes()
    {
        string ini = Temp.Ini("[Learn]", "Line=1", "Top=2", "[Icons.1]", "L1=Old|/a/old.exe||learned", "L2=Mine|/b/busy.exe", "L4=Gone|/a/gone.exe||jump,learned");
        var d = Data(("/a/busy.exe", 5, 900), ("/a/second.exe", 2, 100), ("/a/third.exe", 2, 90));
        // Fill writes two programs. Learned slots are replaced, or cleared like L4, while the
        // hand-made L2 stays where it is.
        Assert.Equal(2, Learn.Fill(ini, d, p => Path.GetFileNameWithoutExtension(p)));
        var now = JumpKeys.Ini.Load(ini);
        Assert.Equal(["second|/a/second.exe||jump,learned", "Mine|/b/busy.exe", "third|/a/third.exe||jump,learned", ""],
            new[] { "L1", "L2", "L3", "L4" }.Select(k => now.Get("Icons.1", k)));
    }

    [Fact]
    public void TurnOnOffAndDataRoundTrip()
    {
        string ini = Temp.Ini("[Learn]", "Days=3", "Line=1", "[Icons.1]", "L1=Ed|/a/ed.exe||jump,learned");
        Learn.TurnOn(ini);
        Assert.True(Learn.On(ini));
        // Until is today plus Days.
        Assert.Equal(DateTime.Today.AddDays(3), Learn.Until(ini));
        Learn.TurnOff(ini);
        Assert.False(Learn.On(ini));
        // TurnOff strips the learned flag and keeps the slot.
        Assert.Equal("Ed|/a/ed.exe||jump", JumpKeys.Ini.Load(ini).Get("Icons.1", "L1"));
        var d = Data(("/a/one.exe", 2, 30), ("/a/two.exe", 1, 90));
        d["/a/one.exe"].Last = new DateTime(2026, 1, 2);
        Learn.SaveData(ini, d);
        // Lines are path|starts|seconds|date, with the row that has more seconds written first.
        Assert.Equal(["/a/two.exe|1|90|" + DateTime.Today.ToString("yyyy-MM-dd"), "/a/one.exe|2|30|2026-01-02"], File.ReadAllLines(Learn.DataPath(ini)));
        var back = Learn.LoadData(ini);
        // Paths are read back case-insensitively.
        Assert.Equal((2, 30L, new DateTime(2026, 1, 2)), (back["/A/ONE.EXE"].Starts, back["/a/one.exe"].Seconds, back["/a/one.exe"].Last));
    }
}
