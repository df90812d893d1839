using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace JumpKeys;

/// <summary>Learn mode: record which programs you really use and show the best ones
/// on the icon row. Only the displayed row is rewritten, never hand-made slots.</summary>
static class Learn
{
    static readonly HashSet<string> SkipNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "jumpkeys.exe", "applicationframehost.exe", "searchhost.exe", "searchapp.exe",
        "searchui.exe", "startmenuexperiencehost.exe", "shellexperiencehost.exe", "lockapp.exe",
        "logonui.exe", "taskmgr.exe", "systemsettings.exe", "dwm.exe", "consent.exe", "rundll32.exe",
        "dllhost.exe", "msiexec.exe", "werfault.exe", "textinputhost.exe", "sihost.exe", "ctfmon.exe",
        "conhost.exe", "openwith.exe", "pickerhost.exe", "credentialuibroker.exe", "useroobebroker.exe",
        "mmc.exe"
    };

    // Windows apps worth showing even though they live under \Windows\ (system tools are not).
    static readonly HashSet<string> SystemKeep = new(StringComparer.OrdinalIgnoreCase)
    { "notepad.exe", "cmd.exe", "mspaint.exe", "calc.exe", "mstsc.exe", "snippingtool.exe",
      "wordpad.exe", "charmap.exe" };

    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO lii);

    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO { public uint cbSize, dwTime; }

    // Foreground tracking plumbing shared with MainForm's hook.
    public delegate void WinEventProc(IntPtr hook, uint ev, IntPtr hwnd, int obj, int child,
        uint thread, uint time);
    [DllImport("user32.dll")] public static extern IntPtr SetWinEventHook(uint min, uint max,
        IntPtr mod, WinEventProc proc, uint pid, uint tid, uint flags);
    [DllImport("user32.dll")] public static extern bool UnhookWinEvent(IntPtr hook);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();

    /// <summary>Settings read fresh from a loaded Ini each call (never cached).</summary>
    public static bool On(string ini) => Ini.Load(ini).GetBool("Learn", "On", false);
    public static int Line(string ini) => Num(ini, "Line", 1, 1, 9);
    /// <summary>How many slots the display fills.</summary>
    public static int Top(string ini) => Num(ini, "Top", 10, 1, BarConfig.MaxSlots);
    /// <summary>
    /// 0 means no end date, and TurnOn then removes Until.
    /// </summary>
    public static int Days(string ini) => Num(ini, "Days", 7, 0, 365);

    /// <summary>
    /// A value outside lo..hi falls back to the default and is not clamped: Top=20 gives 10.
    /// </summary>
    static int Num(string ini, string key, int def, int lo, int hi)
        => int.TryParse(Ini.Load(ini).Get("Learn", key).Trim(), out int n) && n >= lo && n <= hi ? n : def;

    /// <summary>Session ends when this time passes (and learn turns off).</summary>
    public static DateTime? Until(string ini)
        => DateTime.TryParseExact(Ini.Load(ini).Get("Learn", "Until").Trim(), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    public static string DataPath(string ini) => Path.Combine(
        Path.GetDirectoryName(Path.GetFullPath(ini))!, "learn.txt");

    /// <summary>exe path to (starts, foreground seconds) from learn.txt.</summary>
    public static Dictionary<string, Usage> LoadData(string ini)
    {
        var d = new Dictionary<string, Usage>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(DataPath(ini))) return d;
            foreach (var line in File.ReadAllLines(DataPath(ini)))
            {
                var f = line.Split('|');
                // Lines with fewer than three fields or an empty path are ignored. Counts that do
                // not parse become 0.
                if (f.Length < 3 || f[0].Length == 0) continue;
                _ = int.TryParse(f[1], out int starts);
                _ = long.TryParse(f[2], out long secs);
                // A line without a valid date is treated as used today.
                var last = f.Length > 3 && DateTime.TryParseExact(f[3], "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : DateTime.Today;
                // Paths compare case-insensitively, so a later duplicate line replaces an earlier
                // one.
                d[f[0]] = new Usage { Starts = starts, Seconds = secs, Last = last };
            }
        }
        catch { }
        return d;
    }

    public static void SaveData(string ini, Dictionary<string, Usage> d)
    {
        // The file is written busiest first.
        try { File.WriteAllLines(DataPath(ini), d.OrderByDescending(kv => kv.Value.Seconds)
            .Select(kv => $"{kv.Key}|{kv.Value.Starts}|{kv.Value.Seconds}|{kv.Value.Last:yyyy-MM-dd}")); }
        catch { }
    }

    /// <summary>Programs the learner should never suggest: Windows shell, tools,
    /// installers, anything inside Windows / WindowsApps / Temp.</summary>
    public static bool Skip(string path)
    {
        if (string.IsNullOrEmpty(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return true;
        var name = Path.GetFileName(path);
        if (SkipNames.Contains(name)) return true;
        // This matches anywhere in the file name, so "myupdater.exe" is skipped as well.
        if (Regex.IsMatch(name, @"(?i)(setup|install|unins|update)")) return true;   // casual installers and updaters
        var p = path.ToLowerInvariant();
        if (p.Contains(@"\windowsapps\") || p.Contains(@"\temp\") || p.Contains(@"\tmp\")) return true;
        // The trailing backslash stops a sibling folder whose name only begins with the Windows
        // folder name from matching.
        var sys = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant() + @"\";
        if (p.StartsWith(sys) && !SystemKeep.Contains(name)) return true;
        return false;
    }

    /// <summary>Display label: the program's own name, title cased, short
    /// enough for the row. Used for slots learn fills at its request; slots
    /// with a hand made label (not carrying "learned") are left alone.</summary>
    public static string LabelFor(string path)
    {
        string name = "";
        try
        {
            var v = FileVersionInfo.GetVersionInfo(path);
            name = (v.FileDescription ?? "").Trim();
            if (name.Length == 0) name = (v.ProductName ?? "").Trim();
        }
        catch { }
        // An empty description or one over 24 characters falls back to the file name. Only its
        // first letter is raised.
        if (name.Length == 0 || name.Length > 24)
        {
            var b = Path.GetFileNameWithoutExtension(path);
            name = b.Length == 0 ? b : char.ToUpper(b[0]) + b[1..];
        }
        return name;
    }

    public static List<string> Ranked(Dictionary<string, Usage> d)
        => d.Where(kv => !Skip(kv.Key) && (kv.Value.Seconds >= 60 || kv.Value.Starts >= 2))
            .OrderByDescending(kv => kv.Value.Seconds).ThenByDescending(kv => kv.Value.Starts)
            .Select(kv => kv.Key).ToList();

    static bool IsLearned(string raw)
    {
        var f = raw.Split('|');
        return f is { Length: > 3 } && f[3].Split(',').Any(o => o.Trim().Equals("learned", StringComparison.OrdinalIgnoreCase));
    }

    static string Exe(string target)
    {
        try { return Path.GetFileName(Environment.ExpandEnvironmentVariables(target.Trim('"'))); }
        catch { return target; }
    }

    /// <summary>Fill the empty or learned slots of the row with the most-used programs
    /// (at most Top), never duplicating a program already on this row.
    /// Returns how many were filled.</summary>
    public static int Fill(string ini, Dictionary<string, Usage> data, Func<string, string>? label = null)
    {
        label ??= LabelFor;
        int line = Line(ini), top = Top(ini);
        var sec = $"Icons.{line}";
        var loaded = Ini.Load(ini);
        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var slots = new List<int>();                              // empty or learned slots, left to right
        var was = new Dictionary<int, string>();                  // original content of those slots
        // A row always has twelve slots on each side, L1..L12 and R1..R12.
        for (int i = 1; i <= BarConfig.MaxSlots; i++)
        {
            var raw = loaded.Get(sec, $"L{i}");
            if (raw.Length == 0 || IsLearned(raw))
            { slots.Add(i); was[i] = raw; continue; }             // learned slots sit anywhere, outside [top] too
            var fields = raw.Split('|');
            if (fields.Length > 1) have.Add(Exe(fields[1]));      // a hand made slot always stays wherever it is
        }
        for (int i = 1; i <= BarConfig.MaxSlots; i++)
        {
            var fields = loaded.Get(sec, $"R{i}").Split('|');
            if (fields.Length > 1) have.Add(Exe(fields[1]));
        }
        // Programs already on the row are matched by file name only, so the same exe in another
        // folder still counts as present. At most Top entries are used, and never more than there
        // are free or learned slots.
        var ranked = Ranked(data).Where(p => !have.Contains(Path.GetFileName(p))).Take(Math.Min(top, slots.Count)).ToList();
        var want = new Dictionary<int, string>();
        for (int i = 0; i < slots.Count; i++)
            want[slots[i]] = i < ranked.Count ? label(ranked[i]).Replace("|", "/") + "|" + ranked[i] + "||jump,learned" : "";
        // Nothing is saved when every slot already holds what it would get. The count is still
        // returned.
        if (want.All(kv => kv.Value == was[kv.Key])) return ranked.Count;    // unchanged: nothing to write
        var doc = IniDoc.Load(ini);
        foreach (var (i, v) in want)
        {
            // A learned slot with no program left is removed. A slot that was already empty is not
            // written at all.
            if (v.Length == 0) { if (was[i].Length > 0) doc.Remove(sec, $"L{i}"); }   // free the slot for a hand made one; untouched empties stay empty
            else doc.Set(sec, $"L{i}", v);
        }
        doc.Save(ini);
        return ranked.Count;
    }

    public static void TurnOn(string ini)
    {
        var doc = IniDoc.Load(ini);
        doc.Set("Learn", "On", "1");
        int days = Days(ini);
        if (days > 0) doc.Set("Learn", "Until", DateTime.Today.AddDays(days).ToString("yyyy-MM-dd"));
        else doc.Remove("Learn", "Until");
        doc.Save(ini);
    }

    public static void TurnOff(string ini)
    {
        var loaded = Ini.Load(ini);
        var doc = IniDoc.Load(ini);
        doc.Set("Learn", "On", "0");
        doc.Remove("Learn", "Until");
        // Line is read before the save, so this is the row that is still configured.
        var sec = $"Icons.{Line(ini)}";
        for (int i = 1; i <= BarConfig.MaxSlots; i++)
        {                                                         // the whole row, not just what the display last shaped
            var raw = loaded.Get(sec, $"L{i}");
            if (!IsLearned(raw)) continue;
            var f = raw.Split('|');
            // IsLearned guarantees at least four fields, so f[3] exists. Only the "learned" option
            // is dropped, so the program stays in its slot as a hand made one.
            f[3] = string.Join(",", f[3].Split(',').Where(o => !o.Trim().Equals("learned", StringComparison.OrdinalIgnoreCase)));
            doc.Set(sec, $"L{i}", string.Join("|", f));
        }
        doc.Save(ini);
    }

    public static string Report(string ini, int n = 15)
    {
        var d = LoadData(ini);
        var top = Ranked(d).Take(n).ToList();
        if (top.Count == 0) return "Nothing learned yet. Use your programs as usual; JumpKeys counts the time each one is in front.";
        var sb = new StringBuilder();
        int i = 1;
        // Minutes are whole minutes, so 119 seconds shows as 1 min.
        foreach (var p in top) sb.AppendLine($"{i++}. {LabelFor(p)}  -  {(d[p].Seconds / 60)} min, started {d[p].Starts}x");
        return sb.ToString().TrimEnd();
    }

    /// <summary>exe path of the process owning a window, or "".</summary>
    public static (uint Pid, string Path) WindowProgram(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return (0, "");
        GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == 0) return (0, "");
        // Limited query access can be opened on more processes than full access. When it fails,
        // the pid is still returned with an empty path.
        var p = OpenProcess(0x1000, false, pid);                  // PROCESS_QUERY_LIMITED_INFORMATION
        if (p == IntPtr.Zero) return (pid, "");
        try
        {
            // sz goes in as the buffer size in characters and comes back as the length written.
            var sb = new StringBuilder(1024); int sz = sb.Capacity;
            return (pid, QueryFullProcessImageName(p, 0, sb, ref sz) ? sb.ToString() : "");
        }
        finally { CloseHandle(p); }
    }

    /// <summary>Seconds since the last keyboard or mouse input, whole machine.</summary>
    public static double IdleSeconds()
    {
        var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // The subtraction is unchecked in uint so it stays right when the tick count wraps: a tick
        // of 5 against a dwTime of 4294967291 gives 10 ms. A failed call reports 0 idle seconds.
        return GetLastInputInfo(ref li) ? unchecked((uint)Environment.TickCount - li.dwTime) / 1000.0 : 0;
    }
}
