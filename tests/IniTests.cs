/*
 * Checks the reader Ini.Parse and the in-place editor IniDoc. Keys before the first section are
 * dropped, names ignore case and repeated sections merge, and ';' starts a comment only after
 * whitespace. Edits keep the comments, padding and blank lines around them.
 */
namespace JumpKeys.Tests;

public class IniTests
{
    [Fact]
    public void ParseReadsSectionsKeysAndComments()
    {
        var ini = JumpKeys.Ini.Parse([
            "Top=dropped", "; a comment", "[Bar]", "Edge = Left  ; where", "Path=a;b", "N=7\t; tab comment",
            "[bar]", "Mode=Docked", "[Empty]"]);
        // Top came before any section, so it was dropped and reads as empty.
        Assert.Equal("", ini.Get("Bar", "Top"));
        Assert.Equal("Left", ini.Get("BAR", "edge"));
        // A ';' with no whitespace before it stays part of the value.
        Assert.Equal("a;b", ini.Get("Bar", "Path"));
        Assert.Equal(7, ini.GetInt("Bar", "N", 0));
        Assert.Equal("Docked", ini.Get("Bar", "Mode"));
        Assert.True(ini.HasSection("Empty"));
        // A value that is not a number falls back to the default.
        Assert.Equal(3, ini.GetInt("Bar", "Edge", 3));
        Assert.True(ini.GetBool("Bar", "Missing", true));
        // "off" reads as false.
        Assert.False(JumpKeys.Ini.Parse(["[S]", "B=off"]).GetBool("S", "B", true));
    }

    [Fact]
    public void SetRewritesInPlaceAndKeepsComments()
    {
        string path = Temp.Ini("; head", "[Bar]", "Delay=5    ; ms", "Other=1", "", "[Keys]", "F1=a|b");
        var doc = IniDoc.Load(path);
        doc.Set("Bar", "Delay", "7");
        doc.Set("Bar", "New", "x");
        doc.Set("Stats", "Off", "1");
        doc.Save(path);
        // The rewritten value is padded to 36 columns so its comment keeps its place. A new key
        // goes after the section's last key, before the blank line, and a new section is appended
        // after a blank line.
        Assert.Equal(["; head", "[Bar]", "Delay=7".PadRight(36) + "; ms", "Other=1", "New=x", "", "[Keys]", "F1=a|b", "", "[Stats]", "Off=1"],
            File.ReadAllLines(path));
    }

    [Fact]
    public void RemoveDeletesKeyOrSection()
    {
        string path = Temp.Ini("[A]", "K=1", "L=2", "", "[B]", "X=1", "[C]", "Y=1");
        var doc = IniDoc.Load(path);
        doc.Remove("A", "K");
        doc.Remove("A", "Nope");
        doc.RemoveSection("B");
        // Removing an absent key does nothing, while RemoveSection takes the header, its keys and
        // the blank line before it.
        Assert.Equal(["[A]", "L=2", "[C]", "Y=1"], doc.Lines);
    }
}
