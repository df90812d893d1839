using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JumpKeys;

/// <summary>
/// Turning whatever is being dragged into slot definitions.  A desktop
/// shortcut contributes its target, arguments and icon; a browser tab
/// contributes its address and title; Explorer items contribute whatever
/// sits behind them.
/// </summary>
static class Drops
{
    public const string SlotFormat = "JumpKeys.Slot";

    // The well-known ones have nicer paths than their CSIDs.
    static readonly Dictionary<string, string> KnownShell = new(StringComparer.OrdinalIgnoreCase)
    {
        ["::{20D04FE0-3AEA-1069-A2D8-08002B30309D}"] = @"shell:MyComputerFolder",
        ["::{645FF040-5081-101B-9F08-00AA002F954E}"] = @"shell:RecycleBinFolder",
        ["::{26EE0668-A00A-44D7-9371-BEB064C98683}"] = @"shell:ControlPanelFolder",
        ["::{21EC2020-3AEA-1069-A2DD-08002B30309D}"] = @"shell:ControlPanelFolder",
        ["::{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}"] = @"shell:NetworkPlacesFolder",
        ["::{59031A47-3F72-44A7-89C5-5595FE6B30EE}"] = @"shell:UsersFilesFolder",
    };

    [DllImport("shell32.dll")]
    static extern IntPtr ILCombine(IntPtr a, IntPtr b);

    [DllImport("shell32.dll")]
    static extern void ILFree(IntPtr p);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHGetNameFromIDList(IntPtr pidl, int sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);

    // -----------------------------------------------------------------
    // What a drop yields
    // -----------------------------------------------------------------

    public static List<SlotData> FromData(IDataObject d)
    {
        var found = new List<SlotData>();

        // One of our own first; it carries everything, including what
        // no other format can.
        if (d.GetDataPresent(SlotFormat))
        {
            var own = SlotData.Parse(d.GetData(SlotFormat) as string ?? "");
            // Unparseable data falls through to the other formats instead of ending the drop.
            if (own != null) { found.Add(own); return found; }
        }

        if (d.GetDataPresent(DataFormats.FileDrop) &&
            d.GetData(DataFormats.FileDrop) is string[] paths)
        {
            foreach (var p in paths)
            {
                var s = FromPath(p);
                if (s != null) found.Add(s);
            }
            // Only an empty result lets the drop go on to Explorer's list and then to URLs.
            if (found.Count > 0) return found;
        }

        // What Explorer puts on the drag itself; it knows virtual
        // folders that never had a path, let alone an extension.
        if (d.GetDataPresent("Shell IDList Array") &&
            d.GetData("Shell IDList Array") is MemoryStream ms)
        {
            found.AddRange(FromIdList(ms));
            if (found.Count > 0) return found;
        }

        var url = UrlFrom(d);
        if (url != null) found.Add(FromUrl(url.Value.url, url.Value.title));
        return found;
    }

    /// <summary>
    /// Whether anything the drag carries is something we know what to do
    /// with, so that anything else can be declined at the border while the
    /// arrow still tells the user so.
    /// </summary>
    public static bool CanUse(IDataObject d)
    {
        // Presence alone is enough here, so FromData can still return an empty list for a drag
        // accepted by this check.
        if (d.GetDataPresent(SlotFormat)) return true;
        if (d.GetDataPresent(DataFormats.FileDrop)) return true;
        if (d.GetDataPresent("Shell IDList Array")) return true;

        return UrlFrom(d) != null;
    }

    /// <summary>
    /// What a dropped path amounts to here and now.  Shortcuts resolve
    /// to what they point at rather than at the shortcut itself.
    /// </summary>
    public static SlotData? FromPath(string path)
    {
        // A .url is Explorer's other kind of shortcut, and behaves the
        // same when opened.
        if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
            return FromShortcut(path);

        if (path.EndsWith(".url", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
        {
            // Multiline lets ^ and $ match each line, and the first URL= line wins. With CRLF
            // endings the capture keeps a trailing \r, which Trim removes.
            var m = Regex.Match(File.ReadAllText(path), @"^URL=(.+)$", RegexOptions.Multiline);
            if (m.Success) return FromUrl(m.Groups[1].Value.Trim(), Path.GetFileNameWithoutExtension(path));
        }

        // A .lnk or .url that no longer exists, or a .url without a URL= line, ends up here. The
        // latter becomes an ordinary file slot.
        if (!File.Exists(path) && !Directory.Exists(path)) return null;

        return new SlotData
        {
            Label = Directory.Exists(path) ? new DirectoryInfo(path).Name : Path.GetFileNameWithoutExtension(path),
            Target = Unexpand(path),
            Jump = path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || Directory.Exists(path),
        };
    }

    /// <summary>
    /// Read the shortcut itself through the Shell's own reader, since
    /// that is what knows how to parse one.  Falling back on recording
    /// the .lnk as the target where Explorer cannot be asked.
    /// </summary>
    public static SlotData FromShortcut(string lnk)
    {
        var slot = new SlotData { Label = Path.GetFileNameWithoutExtension(lnk), Target = Unexpand(lnk) };

        try
        {
            var shell = Type.GetTypeFromProgID("WScript.Shell");
            if (shell == null) return slot;

            // The COM object comes back as a plain object from a type
            // that only exists at run time, so every property read on it
            // goes through the dynamic binder.
            dynamic wshell = Activator.CreateInstance(shell)!;
            try
            {
                dynamic sc = wshell.CreateShortcut(lnk);
                string? target = sc.TargetPath;
                string? args = sc.Arguments;
                string? icon = sc.IconLocation;
                string? desc = sc.Description;

                // Only a target that exists on this machine replaces the .lnk. Otherwise the slot
                // keeps the shortcut itself, with no arguments or icon.
                if (!string.IsNullOrEmpty(target) && (File.Exists(target) || Directory.Exists(target)))
                {
                    slot.Target = Unexpand(target);
                    slot.Args = args ?? "";
                    slot.Jump = target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || Directory.Exists(target);
                    // The icon is kept only when it names a file and is not simply the target's
                    // own first icon. For example, "C:\app.exe,0" for target C:\app.exe is
                    // dropped.
                    if (!string.IsNullOrEmpty(icon) && !icon.StartsWith(",") && !icon.Equals(target + ",0", StringComparison.OrdinalIgnoreCase))
                        slot.Icon = Unexpand(icon);
                }

                slot.Tooltip = desc ?? "";

                // Strips the suffix Windows adds to copied shortcuts, so "Tool - Shortcut (2)"
                // becomes "Tool".
                slot.Label = Regex.Replace(slot.Label, @"\s*-\s*Shortcut(\s*\(\d+\))?$", "", RegexOptions.IgnoreCase);
            }
            finally { Marshal.FinalReleaseComObject(wshell); }
        }
        catch { }

        return slot;
    }

    private static string Unexpand(string p)
    {
        // The narrower folders first, since they live inside the profile.
        foreach (var v in new[] { "LOCALAPPDATA", "APPDATA", "USERPROFILE" })
        {
            var root = Environment.GetEnvironmentVariable(v);
            // The trailing backslash stops a profile at C:\Users\Ann from matching
            // C:\Users\Anne\x.
            if (!string.IsNullOrEmpty(root) && p.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase))
            {
                // For example, C:\Users\a\AppData\Roaming\x becomes %APPDATA%\x when APPDATA is
                // C:\Users\a\AppData\Roaming.
                return "%" + v + "%" + p[root.Length..];
            }
        }

        return p;
    }

    /// <summary>
    /// What Explorer names a dragged item by, in the parsing form that
    /// gives a path where there is one and a "::{CLSID}" name where there
    /// is not.
    /// </summary>
    static IEnumerable<SlotData> FromIdList(MemoryStream ms)
    {
        var buf = ms.ToArray();
        // Pinned so the addresses read out of the buffer stay valid through every shell call
        // below. The handle is freed in the finally whatever happens.
        var pin = GCHandle.Alloc(buf, GCHandleType.Pinned);

        var found = new List<SlotData>();
        try
        {
            IntPtr root = pin.AddrOfPinnedObject();
            // The buffer is a CIDA: a count, then count + 1 offsets from its start, the parent's
            // first. With two items the offsets sit at bytes 4, 8 and 12, and only the last two
            // are items.
            uint count = (uint)Marshal.ReadInt32(root);
            // The parent folder comes first; inside items are relative
            // to it, so it has to be combined back onto each one.
            IntPtr parent = root + Marshal.ReadInt32(root, sizeof(int));

            for (int i = 0; i < count; i++)
            {
                IntPtr off = root + Marshal.ReadInt32(root, 0x8 + 4 * i);
                // ILCombine hands back a new list that this code owns, so each one is freed in the
                // inner finally, including on a continue.
                IntPtr full = ILCombine(parent, off);

                try
                {
                    // A failing HRESULT means the item has no parsing name, and the item is
                    // dropped rather than ending the loop.
                    if (SHGetNameFromIDList(full, unchecked((int)0x80028000) /* SIGDN_DESKTOPABSOLUTEPARSING */, out string path) != 0)
                        continue;

                    // The result is not checked; a missing label falls back on the parsing name
                    // when the slot is built.
                    SHGetNameFromIDList(full, 0 /* SIGDN_NORMALDISPLAY */, out string label);

                    // The parsing name is the stable one; the display
                    // name belongs to whoever is reading it.
                    if (File.Exists(path) || Directory.Exists(path))
                    {
                        var slot = FromPath(path);
                        if (slot != null) found.Add(slot);
                        continue;
                    }

                    // Known CLSIDs map to their shell: names; any other "::{...}" becomes
                    // "shell:::{...}"; anything else is kept as Explorer gave it.
                    var stable = KnownShell.TryGetValue(path, out var known) ? known
                        : path.StartsWith("::") ? "shell:" + path
                        : path;

                    found.Add(new SlotData { Label = label ?? path, Target = stable });
                }
                finally { ILFree(full); }
            }
        }
        catch { }
        finally { pin.Free(); }

        return found;
    }

    /// <summary>
    /// Browsers put more than the address on a drag, and they do not agree
    /// on what it looks like: some arrive as a string, others as a stream
    /// of bytes.
    /// </summary>
    static string? ReadText(object? o) => o switch
    {
        string s => s,
        MemoryStream m => m.Length > 1 && m.ToArray()[1] == 0 ? Encoding.Unicode.GetString(m.ToArray()) : Encoding.UTF8.GetString(m.ToArray()),
        _ => null,
    };

    /// <summary>
    /// Only web addresses mean something in a bar slot.  A drag of source
    /// text, or arbitrary dragged text, should be declined at the border
    /// rather than become a nonsense slot.
    /// </summary>
    public static bool IsWeb(string t) =>
        Uri.TryCreate(t.Trim(), UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    static (string url, string title)? UrlFrom(IDataObject d)
    {
        string? Text(string f)
        {
            // Some formats throw when read; a throw counts the same as the format being absent.
            try { return d.GetDataPresent(f) ? ReadText(d.GetData(f)) : null; }
            catch { return null; }
        }

        // Firefox carries both the URL and the page title on one format.
        if (Text("text/x-moz-url") is { } moz)
        {
            // NULs are stripped first, since a UTF-16 stream read as UTF-8 keeps them. The URL is
            // the first line and the title the second. Split always yields at least one element,
            // so p[0] exists.
            var p = moz.Replace("\0", "").Split('\n');
            if (IsWeb(p[0])) return (p[0].Trim(), p.Length > 1 ? p[1].Trim() : "");
        }

        // Internet Explorer's own formats, then plain text.
        foreach (var f in new[] { "UniformResourceLocatorW", "UniformResourceLocator", DataFormats.UnicodeText, DataFormats.Text })
        {
            if (Text(f)?.Replace("\0", "").Trim() is { } url && IsWeb(url))
                return (url, "");
        }

        return null;
    }

    // -----------------------------------------------------------------
    // URLs: what becomes of a dragged link
    // -----------------------------------------------------------------

    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = true })
    {
        // The six seconds apply to each request, the page and every favicon attempt alike.
        Timeout = TimeSpan.FromSeconds(6),
    };

    /// <summary>
    /// Set once on the shared client, so every request carries the same agent.
    /// </summary>
    static Drops() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) JumpKeys/0.1");

    public static SlotData FromUrl(string url, string title)
    {
        // The address must be absolute; new Uri throws otherwise.
        var u = new Uri(url);

        return new SlotData
        {
            // The title where the drag brought one; otherwise the site's
            // name, with the page word behind it where there is one.
            Label = title.Length > 0 ? Shorten(title) : $"{SiteName(u)}{(PageWord(u) is { } t ? " " + t : "")}",
            Target = url, Icon = "favicon",
        };
    }

    /// <summary>
    /// The single word a query consists of, such as "?login", or null
    /// where the query is anything else.
    /// </summary>
    /// <param name="u">The address whose page word is wanted.</param>
    internal static string? PageWord(Uri u) =>
        Regex.Match(u.Query, @"^\?([a-z][a-z0-9_-]{1,15})$", RegexOptions.IgnoreCase) is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>
    /// Whether a page's title reads like a sign-in or error page rather
    /// than content.
    /// </summary>
    /// <param name="t">The title to test.</param>
    /// <returns><c>true</c> where the title is a stand-in for content.</returns>
    internal static bool StandInTitle(string t) =>
        Regex.IsMatch(t, @"(?i)\b(log\s*-?\s*in|sign\s*-?\s*in|sign\s*-?\s*up|registration|register|access denied|forbidden|not found|404|403)\b");

    /// <summary>
    /// A lettered icon for a site that offers none of its own: two letters,
    /// the first upper-cased and the second lower-cased, taken from the
    /// page word or else from the site's name.
    /// </summary>
    /// <param name="u">The address whose icon is wanted.</param>
    internal static string LetterIcon(Uri u)
    {
        var name = PageWord(u) ?? SiteName(u);
        // "github" gives "Gi"; a one-letter name is just upper-cased.
        var letters = name.Length >= 2 ? char.ToUpper(name[0]) + name.Substring(1, 1).ToLowerInvariant() : name.ToUpperInvariant();

        return new TextIconSpec { Letters = letters }.ToString();
    }

    static string SiteName(Uri u)
    {
        var host = u.Host.StartsWith("www.") ? u.Host[4..] : u.Host;
        var root = host.Split('.')[0];
        return root.Length > 0 ? char.ToUpper(root[0]) + root[1..] : host;
    }

    /// <summary>
    /// Titles are written for search engines, not for slot labels: a long
    /// one is cut back to the part before its first separator, and to
    /// forty characters at most.
    /// </summary>
    static string Shorten(string t)
    {
        t = Regex.Replace(WebUtility.HtmlDecode(t), @"\s+", " ").Trim();

        // The lazy 3 to 40 characters take the shortest lead before a spaced dash, bar or long
        // dash. "Inbox - Mail for everyone at work" (33 characters) becomes "Inbox".
        var m = Regex.Match(t, @"^(.{3,40}?)\s+[-|–—]\s+");
        if (t.Length > 30 && m.Success) t = m.Groups[1].Value;

        // The cut at 40 can leave a trailing space, which Trim removes.
        return t.Length <= 40 ? t : t[..40].Trim();
    }

    /// <summary>
    /// Ask the page itself for its title, description and icon, falling
    /// back on a lettered icon where the site has nothing to offer.
    /// </summary>
    /// <param name="s">The slot to label and icon.</param>
    /// <param name="setLabel">Whether the slot's label should be taken from the page's title.</param>
    public static async Task FillFromWeb(SlotData s, bool setLabel)
    {
        var page = new Uri(s.Target);

        string html = "";
        try { html = await Http.GetStringAsync(page); }
        catch { }

        var t = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // SSO and login redirects say what the user did but not what was
        // arrived at -- treat the stand-in's own meta description as part
        // of the shell to be discarded wholesale, rather than recording a
        // slot labelled with someone else's sign-in instructions.
        if (t.Success && StandInTitle(t.Groups[1].Value))
            html = "";

        if (html.Length > 0)
        {
            if (setLabel && t.Success && t.Groups[1].Value.Trim().Length > 0)
                s.Label = Shorten(t.Groups[1].Value);

            // Only where the drag brought nothing of its own; a link that
            // arrived carrying its own description is kept as it was sent.
            var d = Meta(html, "description") ?? Meta(html, "og:description");
            if (s.Tooltip.Length == 0 && d != null)
            {
                d = Regex.Replace(WebUtility.HtmlDecode(d), @"\s+", " ").Trim();
                // 297 characters plus the three dots keep the tooltip at 300.
                s.Tooltip = d.Length > 300 ? d[..297] + "..." : d;
            }
        }

        // This runs even with no page, in which case only /favicon.ico is tried.
        var saved = await SaveFavicon(page, html);
        s.Icon = saved ?? LetterIcon(page);
    }

    /// <summary>The content of a named meta tag, in either attribute order.</summary>
    static string? Meta(string html, string name)
    {
        foreach (Match m in Regex.Matches(html, @"<meta\b[^>]*>", RegexOptions.IgnoreCase))
        {
            var t = m.Value;
            if (!Regex.IsMatch(t, @"(name|property)\s*=\s*[""']" + Regex.Escape(name) + @"[""']", RegexOptions.IgnoreCase)) continue;

            var c = Regex.Match(t, @"content\s*=\s*(""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
            // Group 2 holds double-quoted content and group 3 single-quoted; an empty content
            // attribute gives "", not null.
            if (c.Success) return c.Groups[2].Success && c.Groups[2].Length > 0 ? c.Groups[2].Value : c.Groups[3].Value;
        }
        return null;
    }

    static async Task<string?> SaveFavicon(Uri page, string html)
    {
        var candidates = new List<Uri>();

        foreach (var link in Regex.Matches(html, @"<link\b[^>]*>", RegexOptions.IgnoreCase).Cast<Match>().Select(m => m.Value)
            .Where(t => Regex.IsMatch(t, @"rel\s*=\s*[""'][^""']*icon[^""']*[""']", RegexOptions.IgnoreCase))
            // Apple's touch icon is always a PNG and always the site's own
            // square logo, where .ico is often a 16px afterthought.
            .OrderByDescending(t => t.Contains("apple-touch", StringComparison.OrdinalIgnoreCase) || t.Contains(".png", StringComparison.OrdinalIgnoreCase)))
        {
            var m = Regex.Match(link, @"href\s*=\s*(""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
            if (!m.Success) continue;

            var href = WebUtility.HtmlDecode(m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2].Value : m.Groups[3].Value);
            // Only PNG and ICO are kept further down, so inline data and SVG are not worth
            // fetching.
            if (href.StartsWith("data:") || href.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) continue;
            if (Uri.TryCreate(page, href, out var u)) candidates.Add(u);
        }

        // And the ones that are never advertised.
        candidates.Add(new Uri(page, "/favicon.ico"));

        var dir = Path.Combine(BarConfig.Folder, "icons");

        // Distinct keeps an advertised /favicon.ico from being fetched twice.
        foreach (var src in candidates.Distinct())
        {
            try
            {
                var bytes = await Http.GetByteArrayAsync(src);
                // Anything this short cannot hold a real image, and the checks below read up to
                // three bytes.
                if (bytes.Length < 16) continue;

                // PNG's signature starts 0x89 'P'. An ICO header starts with a zero reserved word
                // and type 1.
                var isPng = bytes[0] == 0x89 && bytes[1] == 'P';
                var isIco = bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 1;
                if (!isPng && !isIco) continue;

                Directory.CreateDirectory(dir);
                // The name depends only on the host, so every page of one site shares, and
                // overwrites, a single icon.
                var file = Path.Combine(dir, Regex.Replace(page.Host, @"[^a-zA-Z0-9.-]", "_") + (isPng ? ".png" : ".ico"));
                await File.WriteAllBytesAsync(file, bytes);

                // Through %APPDATA%, so the bar travels between machines
                // whose home directories are not the same place.
                return @"%APPDATA%\JumpKeys\icons\" + Path.GetFileName(file);
            }
            catch { }
        }

        return null;
    }
}
