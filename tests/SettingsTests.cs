/*
 * Tests the settings dialog's Save, Startup's handling of the run entry, Missing's search for
 * moved targets with backup and rewrite, and Monitors' matching. PATH and the registry value are
 * restored in finally blocks so later tests see them unchanged.
 */
namespace JumpKeys.Tests;

public class SettingsTests
{
    [Fact]
    public void DialogOkWritesTheChosenValuesAndKeepsOtherLines()
    {
        // The padded Edge line with its comment lets the test check that Save keeps the comment
        // column.
        string ini = Temp.Ini("; my notes", "[Bar]", "Edge=Top                            ; where", "Tooltips=short", "[Show]", "Line2=1", "[Keys]", "F1=Lock|builtin:lock");
        using (var f = new SetupForm(ini))
        {
            // With no Monitor key the dialog selects the primary screen.
            Assert.Equal("Primary screen", f.Monitor.SelectedItem);
            f.EdgeBox.SelectedItem = "Left";
            f.ModeBox.SelectedItem = "AutoHide";
            f.IconSize.Value = 48;
            f.ShowBoxes["Line2"].Checked = false;
            f.ShowBoxes["ShiftKeys"].Checked = false;
            f.Save();
        }
        var lines = File.ReadAllLines(ini);
        Assert.Equal("; my notes", lines[0]);
        Assert.Equal("Edge=Left".PadRight(36) + "; where", lines[2]);
        var cfg = BarConfig.Load(ini);
        // Tooltips is not shown in the dialog and must survive the save.
        Assert.Equal((Edge.Left, BarMode.AutoHide, 48, "short"), (cfg.Edge, cfg.Mode, cfg.IconSize, cfg.Tooltips));
        var saved = JumpKeys.Ini.Load(ini);
        // Cleared boxes write "0", untouched flags write "1", the primary screen writes a blank
        // id, and the [Keys] line stays last.
        Assert.Equal(("", "0", "0", "1", "F1=Lock|builtin:lock"), (saved.Get("Bar", "Monitor"), saved.Get("Show", "Line2"), saved.Get("Show", "ShiftKeys"), saved.Get("Show", "CtrlKeys"), lines.Last()));
    }

    [Fact]
    public void StartWithWindowsSetsAndClearsTheRunValue()
    {
        try
        {
            Startup.Set(true);
            Assert.True(Startup.Enabled && !Startup.Stale);
            Startup.Set(false);
            Assert.False(Startup.Enabled || Startup.Stale);
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                k.SetValue("JumpKeys", "\"C:\\Other copy\\JumpKeys.exe\"");
            Assert.True(Startup.Enabled && Startup.Stale);
        }
        finally { Startup.Remove(); }
    }

    [Fact]
    public void MovedProgramIsFoundOnPathAndRewrittenAfterABackup()
    {
        // Only absolute paths that are gone count as missing; the URL, the existing folder and the
        // bare name are not reported.
        string ini = Temp.Ini("[Icons.1]", "L1=Tool|/nowhere/old/jk-moved-tool.exe||jump,icon=/nowhere/old/jk-moved-tool.exe,2",
            "L2=Web|https://example.org", "L3=Here|" + Path.GetTempPath(), "L4=Named|jk-unknown.exe",
            "[Keys]", "S5=Gone|/nowhere/else/jk-lost-file.txt");
        string bin = Path.Combine(Path.GetDirectoryName(ini)!, "bin");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "jk-moved-tool.exe"), "");
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // bin is put first on PATH so the moved tool can be found by its file name.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            string before = File.ReadAllText(ini);
            var missing = Missing.Find(ini);
            Assert.Equal(["Line 1, L1", "Shift+F5"], missing.Select(m => m.Where));
            Assert.Equal(Path.Combine(bin, "jk-moved-tool.exe"), missing[0].Found);
            Assert.Null(missing[1].Found);
            // Apply backs up the file before rewriting every occurrence of the old path, the icon
            // path included.
            Missing.Apply(ini, missing.Where(m => m.Found != null).Select(m => (m, m.Found!)));
            var backup = Assert.Single(Directory.GetFiles(IniHistory.Folder(ini)));
            // The backup is named with a date and time stamp.
            Assert.Matches(@"jumpkeys-\d{8}-\d{6}\.ini$", backup);
            Assert.Equal(before, File.ReadAllText(backup));
            string moved = Path.Combine(bin, "jk-moved-tool.exe");
            Assert.Equal($"Tool|{moved}||jump,icon={moved},2", JumpKeys.Ini.Load(ini).Get("Icons.1", "L1"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void MonitorsMatchByIdThenModel()
    {
        // Model is the second '#' field of the device path, and fewer fields give "".
        Assert.Equal("DEL40F2", Monitors.Model(@"\\?\DISPLAY#DEL40F2#5&1a2b&0&UID4352#{e6f07b5f}"));
        Assert.Equal("", Monitors.Model("A#B"));
        Assert.Null(Monitors.Find(""));
        Assert.Null(Monitors.Find(@"\\?\DISPLAY#NOPE#1#{x}"));
        var first = Monitors.All()[0];
        // Find matches the id ignoring case.
        Assert.Same(first.Screen, Monitors.Find(first.Id.ToLowerInvariant())!.Screen);
        // Describe prefixes "Primary - " only for the primary screen.
        Assert.StartsWith(first.Screen.Primary ? "Primary - " : "", Monitors.Describe(first));
    }
}
