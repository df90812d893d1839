namespace JumpKeys;

/// <summary>What a Launcher slot holds, plus flags.</summary>
internal sealed class Slot {
    /// <summary>
    /// The value reads Label|Target|Args|flags|tooltip. All fields from the fifth on are joined
    /// back with pipes, so a tooltip may itself contain pipes. A literal \n in the tooltip becomes
    /// a line break. Returns null for a blank value or an empty target. An empty label falls back
    /// to the target's file name, so "|C:\Tools\Foo\" is labelled "Foo".
    /// </summary>
    public static Slot? Parse(string key, string value) {
        if (string.IsNullOrWhiteSpace(value)) {
            return null;
        }
        var p = value.Split('|');
        var s = new Slot {
            Key = key, Label = p[0].Trim(),
            Target = p.Length > 1 ? Environment.ExpandEnvironmentVariables(p[1].Trim()) : "",
            Args = p.Length > 2 ? p[2].Trim() : "",
            Tooltip = p.Length > 4 ? string.Join("|", p.Skip(4)).Trim().Replace("\\n", "\n") : "",
        };
        if (p.Length > 3) {
            foreach (var f in p[3].Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)) {
                switch (f.ToLowerInvariant()) {
                    case "jump": s.Jump = true; break;
                    case "admin": s.Admin = true; break;
                    case "min": s.Min = true; break;
                    case "max": s.Max = true; break;
                    case "hide": s.Hide = true; break;
                    default:
                        // The flags are split on commas, so "icon=app.dll,2" arrives as
                        // "icon=app.dll" and then "2". The bare number is appended back, giving
                        // IconSpec "app.dll,2". Numbers that come before any icon= flag are
                        // ignored.
                        if (f.ToLowerInvariant().StartsWith("icon=")) {
                            s.IconSpec = f[5..];
                        } else if (s.IconSpec.Length > 0 && int.TryParse(f, out _)) {
                            s.IconSpec += "," + f;
                        }
                        break;
                }
            }
        }
        if (s.Target.Length == 0) {
            return null;
        }
        if (s.Label.Length == 0) {
            s.Label = Path.GetFileNameWithoutExtension(s.Target.TrimEnd('\\', '/'));
        }
        return s;
    }

    public string Key = "", Label = "", Target = "", Args = "", Tooltip = "", IconSpec = "", HotKey = "";
    public bool Jump, Admin, Min, Max, Hide;
}

/// <summary>A row of up to 12 Launcher slots; holes are nulls.</summary>
internal sealed class IconLine {
    /// <summary>
    /// Key rows are told apart from icon lines only by a non-empty KeyPrefix.
    /// </summary>
    public bool IsKeys => KeyPrefix.Length > 0;      // the F/S/C/A/W keys rows
    public int Number;                               // 1-9, 0 for keys rows
    public Slot?[] Left = [], Right = [];
    public string KeyPrefix = "", KeyName = "";      // e.g. "F", "Shift+"
}

internal static class KeyLines {
    /// <summary>
    /// The three tables line up by index, and that index p is also the index into BarConfig.Keys.
    /// </summary>
    public static readonly string[] Prefix = ["F", "S", "C", "A", "W"];
    public static readonly string[] Name = ["", "Shift+", "Ctrl+", "Alt+", "Win+"];
    public static readonly string[] Short = ["", "S+", "C+", "A+", "W+"];
}

internal sealed class BarConfig {
    public const int MaxSlots = 12;
    public static readonly string[] ReadyMade = ["", "", "", "", "", "", "",
        "UserTools", "SystemTools", "UserToolX"];
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JumpKeys");
    public static string DefaultPath => Path.Combine(Folder, "jumpkeys.ini");

    public string MonitorId = "";
    public int IconLines = 6, IconSize = 32;
    public bool Labels = true;
    public string Tooltips = "full";
    public int TooltipDelay = 500, HideDelay = 500;
    public string ShowHideKey = "Ctrl+Alt+J";
    /// <summary>
    /// Keeps L, C and R in that fixed order when each appears anywhere in v, ignoring case: "rl"
    /// gives "LR" and "xyz" gives "".
    /// </summary>
    public static string RespondParts(string v) => new(Enumerable.Where("LCR".ToCharArray(), ch => v.Contains(ch, StringComparison.OrdinalIgnoreCase)).ToArray());

    public string Respond = "LCR";
    public Edge Edge;
    public BarMode Mode;
    public int FKeyLines = 5;
    public bool LabelsVertical, ColumnNumbers, FKeyNoIcons;

    public static BarConfig Load(string path) {
        var ini = Ini.Load(path);
        // Mode is parsed from Mode when that works, otherwise from the AutoHide flag. Numeric
        // settings are clamped, so an IconLines of 12 becomes 9.
        var c = new BarConfig {
            MonitorId = ini.Get("Bar", "Monitor", ""),
            Edge = Enum.TryParse<Edge>(ini.Get("Bar", "Edge", "top"), true, out var e) ? e : Edge.Top,
            Mode = Enum.TryParse<BarMode>(ini.Get("Bar", "Mode", ""), true, out var m) ? m
                : ini.GetBool("Bar", "AutoHide", false) ? BarMode.AutoHide : BarMode.Overlay,
            IconLines = Math.Clamp(ini.GetInt("Bar", "IconLines", 6), 0, 9),
            IconSize = Math.Clamp(ini.GetInt("Bar", "IconSize", 32), 16, 96),
            Labels = ini.GetBool("Bar", "Labels", true),
            LabelsVertical = ini.GetBool("Bar", "LabelsVertical", false),
            Tooltips = ini.Get("Bar", "Tooltips", "full").ToLowerInvariant(),
            TooltipDelay = Math.Clamp(ini.GetInt("Bar", "TooltipDelay", 500), 0, 5000),
            FKeyLines = Math.Clamp(ini.GetInt("Bar", "FKeyLines", 5), 0, 5),
            ColumnNumbers = ini.GetBool("Bar", "ColumnNumbers", false),
            FKeyNoIcons = ini.GetBool("Bar", "FKeyNoIcons", false),
            HideDelay = Math.Clamp(ini.GetInt("Bar", "HideDelay", 500), 0, 10000),
            ShowHideKey = ini.Has("Bar", "ShowHideKey") ? ini.Get("Bar", "ShowHideKey", "") : "Ctrl+Alt+J",
            Respond = RespondParts(ini.Has("Bar", "Respond") ? ini.Get("Bar", "Respond", "") : "LCR"),
        };
        for (var n = 1; n <= 9; n++) {
            if (n <= 6 && n > c.IconLines) {
                continue;
            }
            if (!ini.GetBool("Show", n >= 7 ? ReadyMade[n] : $"Line{n}", true)) {
                continue;
            }
            var sec = $"Icons.{n}";
            var readyMade = n >= 7;        // a ready-made line keeps only what exists in it
            var line = new IconLine {
                Number = n,
                Left = Slots(ini, sec, "L", readyMade),
                Right = Slots(ini, sec, "R", readyMade),
            };
            if (!line.Left.Any(s => s != null) && !line.Right.Any(s => s != null)) {
                continue;                 // an empty line is no line
            }
            c.Lines.Add(line);
        }
        // "same-as-F" under Keys A gives the Alt row the F row's tools.
        var altSameAsF = ini.Get("Keys", "A", "").Equals("same-as-F", StringComparison.OrdinalIgnoreCase);
        var showWin = ini.GetBool("Show", "WinSystemKeys", true);
        for (var p = 0; p < 5; p++) {
            var line = new IconLine {
                KeyPrefix = KeyLines.Prefix[p], KeyName = KeyLines.Name[p],
                Left = new Slot[MaxSlots],
            };
            for (var n = 1; n <= MaxSlots; n++) {
                var key = $"{line.KeyPrefix}{n}";
                var v = ini.Get("Keys", key, "");
                // p 3 is the Alt row. Only Alt keys that are not set themselves are mirrored, and
                // n 4 is never copied.
                if (p == 3 && altSameAsF && !ini.Has("Keys", key) && n != 4) {
                    // mirror of F: same tools on both rows, Alt+F4 left alone
                    v = ini.Get("Keys", $"F{n}", "");
                }
                var s = Slot.Parse(key, v);
                if (s != null && Targets.Available(s)) {
                    // Every row binds to function keys, so "C5" on the Ctrl+ row gets hot key
                    // "Ctrl+F5".
                    s.HotKey = $"{line.KeyName}F{n}";
                    line.Left[n - 1] = s;
                }
            }
            // A hidden Win row is still stored in Keys, but with no slots.
            if (p == 4 && !showWin) {
                line.Left = new Slot[MaxSlots];
            }
            c.Keys[p] = line;
            // A key row joins the visible lines only if it is within the first FKeyLines rows, its
            // Show switch is on and it has a slot.
            if (p < c.FKeyLines && ini.GetBool("Show", SetupForm.ShowKeyRow[p], true)
                    && line.Left.Any(s => s != null)) {
                c.Lines.Add(line);
            }
        }
        // Each Ignore entry becomes a lowercase set from its comma list, with blanks dropped.
        foreach (var (k, v) in ini.Section("Ignore")) {
            c.Ignore[k] = new HashSet<string>(
                v.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)
                 .Select(x => x.ToLowerInvariant()));
        }
        // icon slots take the hot key of a key slot with the same target
        var byTarget = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first hot key per target, which comes from the earliest row (F before
        // S) and then the lowest number.
        foreach (var line in c.Keys) foreach (var s in line.Left) if (s != null) byTarget.TryAdd(s.Target, s.HotKey);
        foreach (var line in c.Lines.Where(l => !l.IsKeys))
            foreach (var s in line.Left.Concat(line.Right))
                if (s != null && byTarget.TryGetValue(s.Target, out var hk)) s.HotKey = hk;
        return c;
    }

    /// <summary>Trailing holes are dropped; compact lines drop every hole.</summary>
    private static Slot?[] Slots(Ini ini, string sec, string side, bool compact) {
        // Without compact, holes stay, so slot n is at index n-1: L1 and L3 give [L1, null, L3],
        // and compact gives [L1, L3].
        var l = new List<Slot?>();
        for (var n = 1; n <= MaxSlots; n++) {
            var s = Slot.Parse($"{side}{n}", ini.Get(sec, $"{side}{n}", ""));
            if (s != null && !Targets.Available(s)) {
                s = null;                 // uninstalled apps stay out of the bar
            }
            if (s != null || !compact) {
                l.Add(s);                 // other lines keep their positions
            }
        }
        while (l.Count > 0 && l[^1] == null) {
            l.RemoveAt(l.Count - 1);
        }
        return l.ToArray();
    }

    // ---- starter file, read from base.ini at run time ---------------------

    /// <summary>Beside the program if the installer put one there, otherwise from inside it.</summary>
    public static string Starter {
        // A file beside the program that exists but cannot be read falls through to the copy built
        // into the assembly.
        get {
            try {
                var beside = Path.Combine(AppContext.BaseDirectory, "base.ini");
                if (File.Exists(beside)) {
                    return File.ReadAllText(beside);
                }
            } catch {
            }
            using var s = typeof(BarConfig).Assembly.GetManifestResourceStream("JumpKeys.base.ini");
            return new StreamReader(s!).ReadToEnd();
        }
    }

    public List<IconLine> Lines = [];
    /// <summary>
    /// Indexed like KeyLines.Prefix. Load fills all five, and Lines may hold the same IconLine
    /// objects.
    /// </summary>
    public IconLine[] Keys = new IconLine[5];
    /// <summary>
    /// Keys are matched without regard to case, and the values were lowercased by Load.
    /// </summary>
    public Dictionary<string, HashSet<string>> Ignore = new(StringComparer.OrdinalIgnoreCase);
}
