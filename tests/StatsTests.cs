/*
 * Covers the daily usage ping, the dated INI history copies and drawing of text icons. Each test
 * builds a throwaway INI with Temp.Ini and passes explicit days, so the results do not depend on
 * the clock.
 */
namespace JumpKeys.Tests;

public class StatsTests
{
    [Fact]
    public void PingIsDueOnceADayUnlessOptedOut()
    {
        string ini = Temp.Ini("[Stats]", "Url=https://127.0.0.1/ping");
        var day = new DateTime(2026, 3, 4);
        // The first call writes an Id into the INI, which the URL then carries, and marks the
        // event as install.
        string url = Stats.DueUrl(ini, day)!;
        string id = JumpKeys.Ini.Load(ini).Get("Stats", "Id");
        Assert.StartsWith($"https://127.0.0.1/ping?id={id}&v={Updater.Current}&ev=install&os=", url);
        // The day already handled is remembered, so asking again on the same day gives null.
        Assert.Null(Stats.DueUrl(ini, day));
        Assert.Contains("&ev=day&", Stats.DueUrl(ini, day.AddDays(1)));
        Assert.Null(Stats.DueUrl(Temp.Ini("[Stats]", "Off=1"), day));
        // A Url that is not https is replaced by DefaultUrl.
        Assert.StartsWith(Stats.DefaultUrl + "?", Stats.DueUrl(Temp.Ini("[Stats]", "Url=http://plain.example/"), day));
    }

    [Fact]
    public void HistoryKeepsTodayAndPrunesOldCopies()
    {
        string ini = Temp.Ini("[Setup]", "History=2");
        string folder = IniHistory.Folder(ini);
        Directory.CreateDirectory(folder);
        // Only names of the form jumpkeys-yyyyMMdd.ini count as history; the backup and
        // time-stamped names must survive pruning.
        foreach (var name in new[] { "jumpkeys-20260301.ini", "jumpkeys-20260308.ini", "jumpkeys-backup.ini", "jumpkeys-20260301-101010.ini" })
            File.WriteAllText(Path.Combine(folder, name), "old");
        // With History=2, adding the copy for the given day leaves two dated copies, so the oldest
        // plain dated one is removed.
        IniHistory.Keep(ini, new DateTime(2026, 3, 10, 15, 0, 0));
        Assert.Equal(["jumpkeys-20260301-101010.ini", "jumpkeys-20260308.ini", "jumpkeys-20260310.ini", "jumpkeys-backup.ini"],
            Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
        Assert.Equal(File.ReadAllText(ini), File.ReadAllText(Path.Combine(folder, "jumpkeys-20260310.ini")));
        string off = Temp.Ini("[Setup]", "History=0");
        // History=0 keeps no copies and does not even create the folder.
        IniHistory.Keep(off);
        Assert.False(Directory.Exists(IniHistory.Folder(off)));
    }

    [Fact]
    public void TextIconSlotIsDrawnInItsColours()
    {
        var slot = BarConfig.Load(Temp.Ini("[Icons.1]", "L1=Mail|https://mail.example.org||icon=text:Ab;bg=#FF2D55;shape=square")).Lines[0].Left[0]!;
        using var bmp = Targets.Icon(slot, 32)!;
        // Pixel 3,3 lies inside the square shape, so it shows the bg colour.
        Assert.Equal(Color.FromArgb(255, 0xFF, 0x2D, 0x55).ToArgb(), bmp.GetPixel(3, 3).ToArgb());
        var spec = TextIconSpec.Parse(Drops.LetterIcon(new Uri("https://www.github.com/")));
        // The letters come from the host with the www prefix dropped, the first one upper-cased.
        Assert.Equal("Gi", spec.Letters);
        Assert.Equal(Color.White, TextIconSpec.AutoFg(spec.Bg));
    }
}
