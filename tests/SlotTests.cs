/*
 * Checks how single slot lines are read from and written back to settings text, and how
 * BarConfig.Load turns a whole INI file into icon lines, key lines and per-key ignore lists. Each
 * test feeds literal strings, or a throwaway INI built by Temp.Ini, and compares the parsed
 * fields, flags and slot positions.
 */
namespace JumpKeys.Tests;

public class SlotTests
{
    [Fact]
    public void ParseReadsFieldsFlagsAndIcon()
    {
        // Fields are split on pipes and trimmed, flags match regardless of case, icon= keeps its
        // comma-joined value, and everything after the fourth pipe becomes the tooltip, inner
        // pipes kept and backslash-n turned into a newline.
        var s = Slot.Parse("L1", " Tool | builtin:lock | -x | jump, MIN ,icon=shell32.dll,4, odd | tip|with pipe\\nline")!;
        Assert.Equal(("Tool", "builtin:lock", "-x"), (s.Label, s.Target, s.Args));
        Assert.True(s.Jump && s.Min && !s.Max);
        Assert.Equal("shell32.dll,4", s.IconSpec);
        Assert.Equal("tip|with pipe\nline", s.Tooltip);
        // With an empty label, the label comes from the last folder name of the target, the
        // trailing slash ignored.
        Assert.Equal("tools", Slot.Parse("L2", "|/opt/tools/")!.Label);
        // A line with no target, or only blanks, gives null rather than a slot.
        Assert.Null(Slot.Parse("L3", "Label only||args"));
        Assert.Null(Slot.Parse("L4", "  "));
    }

    [Fact]
    public void SlotDataRoundTrips()
    {
        var d = new SlotData { Label = "A|B", Target = "%APPDATA%\\x.exe", Args = "-q", Tooltip = "two\nlines", Icon = "text:AB;bg=#FF2D55", Learned = true, Hide = true };
        string raw = d.Format();
        // Format turns the pipe in the label into a slash so the field layout holds, writes the
        // flags in the order shown, and escapes the newline as backslash-n.
        Assert.Equal("A/B|%APPDATA%\\x.exe|-q|hide,learned,icon=text:AB;bg=#FF2D55|two\\nlines", raw);
        var back = SlotData.Parse(raw)!;
        Assert.Equal((back.Label, back.Target, back.Tooltip, back.Icon), ("A/B", d.Target, d.Tooltip, d.Icon));
        Assert.True(back.Learned && back.Hide && !back.Jump);
        // Empty Args still keeps its field so the flags stay fourth, and no tooltip field is
        // written when there is none.
        Assert.Equal("a|b||max", new SlotData { Label = "a", Target = "b", Max = true }.Format());
    }

    [Fact]
    public void LoadReadsShowFlagsKeysIgnoreAndHotKeys()
    {
        string path = Temp.Ini("[Bar]", "IconLines=2", "Mode=weird", "AutoHide=1", "Respond=rx",
            "[Show]", "Line2=0", "SystemTools=0", "ShiftKeys=0",
            "[Icons.1]", "L1=Lock|builtin:lock", "L3=Gone|/no/such/program.exe", "L4=Four|builtin:mute", "R1=Web|https://example.org",
            "[Icons.2]", "L1=Mute|builtin:mute", "[Icons.3]", "L1=Skipped|builtin:mute", "[Icons.8]", "L2=Tools|builtin:desktop",
            "[Keys]", "F1=Lock|builtin:lock", "F4=Four|builtin:mute", "F5=Five|builtin:volup", "A=same-as-F", "A5=Own|builtin:next", "S2=Shifted|builtin:prev",
            "[Ignore]", "F5=Editor.EXE, other.exe ,");
        var c = BarConfig.Load(path);
        Assert.Equal(BarMode.AutoHide, c.Mode);
        Assert.Equal("R", c.Respond);
        var line1 = Assert.Single(c.Lines, l => !l.IsKeys);
        Assert.Equal(1, line1.Number);
        Assert.Equal(["L1", null, null, "L4"], line1.Left.Select(s => s?.Key));
        // L1 and L4 match the F1 and F4 entries in [Keys] and take those keys as hot keys.
        Assert.Equal("F4", line1.Left[3]!.HotKey);
        Assert.Equal("F1", line1.Left[0]!.HotKey);
        // Alt copies F where it has no entry of its own, never F4.
        Assert.Equal("Lock", c.Keys[3].Left[0]!.Label);
        Assert.Null(c.Keys[3].Left[3]);
        Assert.Equal("Own", c.Keys[3].Left[4]!.Label);
        Assert.DoesNotContain(c.Lines, l => l.KeyPrefix == "S");
        // Only S2 defines a second position, so the S entries stay in c.Keys even though no S line
        // appears in Lines.
        Assert.NotNull(c.Keys[1].Left[1]);
        // The ignore key and program names are lowercased and trimmed, and the empty entry after
        // the trailing comma is dropped.
        Assert.Equal(["editor.exe", "other.exe"], c.Ignore["f5"].OrderBy(x => x));
    }
}
