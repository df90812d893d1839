using System.Diagnostics;

// The bar, its keyboard hook and the stand-in's feed are one per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JumpKeys.Tests;

static class Temp
{
    /// <summary>A fresh folder with jumpkeys.ini holding the given lines.</summary>
    public static string Ini(params string[] lines)
    {
        string dir = Path.Combine(Path.GetTempPath(), "jk-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "jumpkeys.ini");
        File.WriteAllLines(path, lines);
        return path;
    }
}

static class Feed
{
    /// <summary>Appends a line to the stand-in's feed file (WIN32_STANDIN_FEED), which its thread acts on.</summary>
    public static void Say(string line) =>
        File.AppendAllText(Environment.GetEnvironmentVariable("WIN32_STANDIN_FEED") ?? throw new InvalidOperationException("WIN32_STANDIN_FEED is not set"), line + "\n");

    /// <summary>Pumps the UI thread's messages until the condition holds or the time (five seconds) passes.</summary>
    public static bool Until(Func<bool> done, int milliseconds = 5000)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(20); }
        return done();
    }
}
