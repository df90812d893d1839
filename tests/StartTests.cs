/*
 * Checks that a first start creates the settings file from the starter text, makes today's history
 * copy and records today's date under Stats.
 */
namespace JumpKeys.Tests;

public class StartTests
{
    [Fact]
    public void FirstStartWritesTheStarterAndTodaysCopy()
    {
        string ini = Path.Combine(Path.GetTempPath(), "jk-" + Guid.NewGuid().ToString("N"), "JumpKeys", "jumpkeys.ini");
        Program.Start(ini);
        // Starter split into lines without carriage returns or trailing newlines so it matches
        // ReadAllLines; only that many lines are compared, since the file may hold more after
        // them.
        var starter = BarConfig.Starter.Replace("\r", "").TrimEnd('\n').Split('\n');
        Assert.Equal(starter, File.ReadAllLines(ini).Take(starter.Length));
        Assert.True(File.Exists(Path.Combine(IniHistory.Folder(ini), $"jumpkeys-{DateTime.Today:yyyyMMdd}.ini")));
        // The ping ran too: today is counted.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Ini.Load(ini).Get("Stats", "Last"));
        Assert.Contains(BarConfig.Load(ini).Lines, l => l.Number == 8 && l.Left.Any(s => s?.Target == "builtin:lock"));
    }
}
