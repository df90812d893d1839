namespace JumpKeys;

/// <summary>Counts how many copies are in use - it just reports "someone is running JumpKeys today".</summary>
internal static class Stats
{
    public const string DefaultUrl = "https://stats.example/jumpkeys/ping";

    /// <summary>The URL to report with, or null if this copy is opted out or already counted today.</summary>
    internal static string? DueUrl(string iniPath, DateTime today)
    {
        Ini ini = Ini.Load(iniPath);
        if (ini.GetBool("Stats", "Off", false)) return null;              // [Stats] Off=1 opts out
        // This uses the same yyyy-MM-dd text that is written below, so the two must stay in the
        // same format.
        if (ini.Get("Stats", "Last", "").Trim() == today.ToString("yyyy-MM-dd"))
            return null;                                                  // already counted today
        // An id that isn't a valid GUID is replaced with a fresh one and counts as an install; a valid one counts as a day.
        string id = ini.Get("Stats", "Id", "").Trim();
        string kind = "day";
        if (!Guid.TryParse(id, out _))
        {
            id = Guid.NewGuid().ToString("D");
            kind = "install";
        }

        // The date is saved before the request is sent. A failed ping therefore still marks the
        // day as counted and is not retried.
        IniDoc doc = IniDoc.Load(iniPath);            // save to the same configuration this copy reads
        doc.Set("Stats", "Id", id);
        doc.Set("Stats", "Last", today.ToString("yyyy-MM-dd"));
        doc.Save(iniPath);

        string url = ini.Get("Stats", "Url", "").Trim();
        // An empty or non-https Url setting falls back to DefaultUrl.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) url = DefaultUrl;
        Version os = Environment.OSVersion.Version;
        // Example of a built query: id=…&v=…&ev=day&os=10.0.19045.
        return $"{url}?id={id}&v={Updater.Current}&ev={kind}&os={os.Major}.{os.Minor}.{os.Build}";
    }

    /// <summary>Reports at most once a day, and only in the background - failing to report never matters.</summary>
    public static void Tick(string iniPath)
    {
        string? url;
        // Any failure reading or writing the settings skips the report for this run.
        try { url = DueUrl(iniPath, DateTime.Today); } catch { return; }
        if (url == null) return;
        Task.Run(async () =>
        {
            try
            {
                using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(3) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd(Updater.UserAgent);
                using (await http.GetAsync(url)) { }        // we only count that it was asked - the reply is nothing
            }
            catch { /* offline, server down - not our problem */ }
        });
    }
}
