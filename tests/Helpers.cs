using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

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

static class Web
{
    /// <summary>Serves the files by path on a free port of 127.0.0.1 (404 for the rest) until stopped; returns the listener and its root address.</summary>
    public static (HttpListener Http, string Root) Serve(Dictionary<string, byte[]> files)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string root = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(root);
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                bool found = files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body);
                ctx.Response.StatusCode = found ? 200 : 404;
                if (found) ctx.Response.OutputStream.Write(body!, 0, body!.Length);
                ctx.Response.Close();
            }
        });
        return (http, root);
    }
}
