using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using static JumpKeys.Native;

namespace JumpKeys;

static class Targets
{
    /// <summary>
    /// Failed lookups are stored as null too, so a target with no icon is not searched again on
    /// disk, in the registry or the shell until ClearCache runs.
    /// </summary>
    static readonly Dictionary<string, Bitmap?> _cache = new Dictionary<string, Bitmap?>();   // "target|icon|px" -> bitmap (can be null)
    static string? _browser;

    public static bool IsUrl(string t) => t.Contains("://") || t.StartsWith("www.", StringComparison.OrdinalIgnoreCase);
    public static bool IsBuiltin(string t) => t.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase);
    public static bool IsShell(string t) => t.StartsWith("shell:", StringComparison.OrdinalIgnoreCase);      // e.g. shell:RecycleBinFolder, shell:AppsFolder\<AppUserModelID>

    // URL-protocol launches (steam://rungameid/730, spotify:track:…, ms-settings:…, msteams:…). A bare
    // letter prefix is treated as a Windows drive (C:\…), and anything containing a path is a file.
    public static bool IsProtocol(string t)
    {
        int i = t.IndexOf(':');
        // The scheme must be at least two characters, so "C:\x" (colon at index 1) is not a
        // protocol while "ms-settings:display" is. Any backslash rules it out.
        return i > 1 && t.Substring(0, i).All(c => char.IsLetterOrDigit(c) || c is '+' or '-' or '.') && !t.Contains('\\');
    }

    // Resolved existing location for the slot (an absolute path, or a name found via PATH / App Paths),
    // or null when there's nothing on disk behind it (URL, builtin:, shell: page, or a bare name we can't find —
    // shell:commands like shell:RecycleBinFolder may or may not have an icon).
    public static string? FilePath(string t)
    {
        // These forms never have a file behind them, so no disk or registry lookup is made for
        // them.
        if (IsUrl(t) || IsBuiltin(t) || IsShell(t) || IsProtocol(t)) return null;
        // A rooted path is only checked for existence, never searched for.
        if (Path.IsPathRooted(t)) return File.Exists(t) || Directory.Exists(t) ? t : null;
        var buf = new StringBuilder(1024);
        // SearchPath returns the number of characters copied, and 0 when the name is not found.
        if (SearchPath(null, t, null, buf.Capacity, buf, IntPtr.Zero) > 0) return buf.ToString();
        string sys = Path.Combine(Environment.SystemDirectory, t);                 // e.g. "charmap", "msinfo32"
        if (File.Exists(sys)) return sys;
        // HKCU is tried before HKLM, so a per-user App Paths entry takes precedence.
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })  // e.g. "acrobat": HKLM App Paths
        {
            using var k = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + t);
            // The key's default (unnamed) value holds the executable path.
            if (k?.GetValue("") is string v)
            {
                // The quotes are stripped before %variables% are expanded, because the stored
                // value may be quoted.
                v = Environment.ExpandEnvironmentVariables(v.Trim('"'));
                if (File.Exists(v)) return v;
            }
        }
        return null;
    }

    // Greyed-out in the panel when this is false.
    public static bool Available(Slot s) => Actions.IsAction(s.Target) || IsUrl(s.Target) || IsBuiltin(s.Target) || IsShell(s.Target) || IsProtocol(s.Target) || FilePath(s.Target) != null;

    public static Bitmap? Icon(Slot s, int px)
    {
        // The size is part of the key, so each pixel size of the same slot is cached separately.
        string key = $"{s.Target}|{s.IconSpec}|{px}";
        if (_cache.TryGetValue(key, out var hit)) return hit;
        Bitmap? bmp = null;
        try
        {
            if (TextIconSpec.Is(s.IconSpec))                   // text:AB;bg=…;fg=auto;shape=…[;badge=1]
            {
                var ts = TextIconSpec.Parse(s.IconSpec);
                // The badge is the target's own icon, fetched and cached under the key of a slot
                // that carries only the target.
                Bitmap? badge = ts.Badge ? Icon(new Slot { Target = s.Target }, px) : null;
                bmp = ts.Draw(px, badge);
            }
            else
            {
                // An empty spec or "favicon" falls through to the default lookup below.
                if (s.IconSpec.Length > 0 && !s.IconSpec.Equals("favicon", StringComparison.OrdinalIgnoreCase))
                    bmp = FromResource(s.IconSpec, px);        // explicit source: .ico/image file, "dll.dll,-59", or PNG/JPG file
                if (bmp == null && Actions.IsAction(s.Target)) bmp = Glyph(s.Target, px);   // built-ins & keys keep their own glyph
                if (bmp == null)
                {
                    // URLs take the default browser's icon, and shell: pages go straight to shell
                    // parsing. Actions and protocols have no path.
                    string? path = Actions.IsAction(s.Target) ? null : IsUrl(s.Target) ? BrowserExe() : IsShell(s.Target) ? s.Target : IsProtocol(s.Target) ? null : FilePath(s.Target);
                    // A .cpl file tries resource index 0 first, and only falls back to the shell
                    // when that gives nothing.
                    if (path != null && path.EndsWith(".cpl", StringComparison.OrdinalIgnoreCase)) bmp = FromResource(path + ",0", px);  // a Control Panel applet's own icon (Control Panel's, for every .cpl)
                    if (path != null && bmp == null) bmp = FromShell(path, px);
                    if (bmp == null && s.Target.Equals("builtin:lock", StringComparison.OrdinalIgnoreCase))
                        bmp = FromResource(Path.Combine(Environment.SystemDirectory, "imageres.dll") + ",-59", px);   // padlock (imageres #59)
                    // shell32 icon 0 is the last resort, so nearly every slot gets some icon,
                    // though this can still be null.
                    bmp ??= FromResource(Path.Combine(Environment.SystemDirectory, "shell32.dll") + ",0", px);
                }
            }
        }
        catch { bmp = null; }
        // Whatever the outcome, including null after an exception, is cached and returned.
        return _cache[key] = bmp;
    }

    // Simple white glyphs (Windows 11 Segoe Fluent Icons; Segoe MDL2 Assets as the fallback) on
    // a blue rounded square, for built-in actions / saved keystrokes.
    static Bitmap? Glyph(string target, int px)
    {
        string low = target.ToLowerInvariant();
        string glyph = low switch
        {
            "builtin:lock"       => "\uE72E",          // Lock
            "builtin:off" or "builtin:monitoroff" => "\uE7F4",   // Power
            "builtin:desktop"    => "\uE8FC",          // Show desktop
            "builtin:sleep"      => "\uE708",          // Sleep (a moon)
            "builtin:volup"      => "\uE995",          // Volume up
            "builtin:voldown"    => "\uE993",          // Volume down
            "builtin:mute"       => "\uE74F",          // Mute
            "builtin:playpause"  => "\uE768",          // Play/Pause
            "builtin:next"       => "\uE893",          // Skip ahead
            "builtin:prev"       => "\uE892",          // Skip back
            "builtin:reload"     => "\uE72C",          // Refresh (reload config)
            "builtin:editini" or "builtin:settings" => "\uE713",  // Settings cog
            "builtin:recents"    => "\uE81C",          // History ("JumpBack")
            _ when low.StartsWith("keys:") => "\uE765", // Keyboard
            _ when low.StartsWith("text:") => "\uE8D2", // Paste ("Type text")
            _ when low.StartsWith("cmd:")  => "\uE756", // Command Prompt
            _                    => "\uE945",          // Shortcut
        };
        string fontName = FontFamily.Families.Any(f => f.Name == "Segoe Fluent Icons") ? "Segoe Fluent Icons" : "Segoe MDL2 Assets";
        var bmp = new Bitmap(px, px, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // This is the corner arc diameter: it is even and at least 4. For example, px=32 gives
        // 6*2=12, and px=8 gives 4.
        int r = Math.Max(2, px / 5) * 2;
        using (var pathBg = new System.Drawing.Drawing2D.GraphicsPath())
        {
            // The right and bottom arcs end at px-1 so the shape stays inside the bitmap.
            pathBg.AddArc(0, 0, r, r, 180, 90); pathBg.AddArc(px - 1 - r, 0, r, r, 270, 90);
            pathBg.AddArc(px - 1 - r, px - 1 - r, r, r, 0, 90); pathBg.AddArc(0, px - 1 - r, r, r, 90, 90);
            pathBg.CloseFigure();
            using var brush = new SolidBrush(Color.FromArgb(0, 0x67, 0xC0));
            g.FillPath(brush, pathBg);
        }
        using (var font = new Font(fontName, px * 0.55f, GraphicsUnit.Pixel))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString(glyph, font, Brushes.White, new RectangleF(0, 0, px, px), sf);
        return bmp;
    }

    // drop all cached icons
    public static void ClearCache()
    {
        // Every bitmap handed out by Icon is disposed here, so callers must not keep using earlier
        // results after clearing.
        foreach (var b in _cache.Values) b?.Dispose();
        _cache.Clear();
    }

    static Bitmap? FromShell(string path, int px)
    {
        Guid iid = typeof(IShellItemImageFactory).GUID;
        // A non-zero HRESULT means the shell could not parse the path.
        if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var f) != 0 || f == null) return null;
        try
        {
            // SIIGBF_ICONONLY asks for the icon rather than a file thumbnail.
            if (f.GetImage(new SIZE(px, px), SIIGBF.SIIGBF_ICONONLY, out IntPtr hbm) != 0 || hbm == IntPtr.Zero) return null;
            // WithAlpha returns its own copy of the pixels, so the HBITMAP can be deleted right
            // after.
            try { return WithAlpha(hbm); }
            finally { DeleteObject(hbm); }
        }
        finally { Marshal.ReleaseComObject(f); }
    }

    // A specific resource: "path\to.dll,-37" (negative index → by resource id), a plain icon path,
    // or a PNG/JPG/BMP image file — scaled to the requested size.
    static Bitmap? FromResource(string spec, int px)
    {
        // LastIndexOf splits on the final comma, so commas earlier in the path survive. A comma at
        // position 0 is never treated as a separator.
        int comma = spec.LastIndexOf(',');
        string path = Environment.ExpandEnvironmentVariables(comma > 0 ? spec.Substring(0, comma) : spec).Trim();
        int index = 0;
        // For example, "%SystemRoot%\system32\shell32.dll,-37" gives the expanded dll path and
        // index -37.
        if (comma > 0 && int.TryParse(spec.Substring(comma + 1), out int n)) index = n;
        // With no comma, "x" fails to parse, so the whole spec is the path.
        if (!int.TryParse(comma > 0 ? spec.Substring(comma + 1) : "x", out _))
            path = Environment.ExpandEnvironmentVariables(spec).Trim();                 // plain path, no index: don't split on a ',' inside it
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Image files are stretched to a px square without keeping their aspect ratio. Image types
        // that don't exist on disk fall through to icon extraction.
        if ((ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif") && File.Exists(path))
        {
            using var img = Image.FromFile(path);
            var flat = new Bitmap(px, px, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(flat);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(img, new Rectangle(0, 0, px, px));
            return flat;
        }
        var h = new IntPtr[1];
        if (PrivateExtractIcons(path, index, px, px, h, null, 1, 0) == 0 || h[0] == IntPtr.Zero) return null;   // 0 = no such resource/index
        try
        {
            // Icon.FromHandle does not take ownership of the handle, hence the DestroyIcon below.
            // ToBitmap copies before that happens.
            using var ico = System.Drawing.Icon.FromHandle(h[0]);
            return ico.ToBitmap();
        }
        finally { DestroyIcon(h[0]); }
    }

    // shell icons usually arrive with a premultiplied alpha in the top byte only — rebuild as PARGB
    static Bitmap? WithAlpha(IntPtr hbm)
    {
        using var src = Image.FromHbitmap(hbm);
        // Below 32 bpp there is no alpha channel, so a plain copy is enough.
        if (Image.GetPixelFormatSize(src.PixelFormat) < 32) return new Bitmap(src);
        var rect = new Rectangle(0, 0, src.Width, src.Height);
        var data = src.LockBits(rect, ImageLockMode.ReadOnly, src.PixelFormat);
        try
        {
            // This wrapper reads the locked source memory directly, so the copy must be drawn
            // before UnlockBits runs.
            using var wrap = new Bitmap(data.Width, data.Height, data.Stride, PixelFormat.Format32bppPArgb, data.Scan0);
            // An independent PARGB copy, so the result outlives both src and the HBITMAP.
            var copy = new Bitmap(data.Width, data.Height, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(copy); g.DrawImageUnscaled(wrap, 0, 0);
            return copy;
        }
        finally { src.UnlockBits(data); }
    }

    static string? BrowserExe()
    {
        // Only a successful lookup is kept, so a failed one is retried on every call.
        if (_browser != null) return _browser;
        // On input, n is the buffer size in characters, and AssocQueryString updates it.
        uint n = 1024;
        var sb = new StringBuilder((int)n);
        // This is the executable registered for the "open" verb of https; 0 is S_OK.
        if (AssocQueryString(ASSOCF.ASSOCF_IS_PROTOCOL, ASSOCSTR.ASSOCSTR_EXECUTABLE, "https", "open", sb, ref n) == 0 && File.Exists(sb.ToString()))
            _browser = sb.ToString();
        return _browser;
    }

    public static void Launch(Slot s, bool asAdmin = false)
    {
        // 8 is the length of "builtin:".
        if (IsBuiltin(s.Target)) { Actions.Builtin(s.Target.Substring(8).Trim()); return; }
        if (Actions.IsKeys(s.Target)) { Actions.Keys(s.Target.Substring(5), sendText: false); return; }   // "keys:" = press the keystroke
        if (Actions.IsText(s.Target)) { Actions.Keys(s.Target.Substring(5), sendText: true); return; }     // "text:" = type the string
        if (Actions.IsCmd(s.Target)) { Actions.Cmd(s); return; }
        // Jump is not tried for admin launches, and when it returns false the slot is launched
        // normally.
        if (s.Jump && !asAdmin && Actions.Jump(s)) return;
        string target = IsUrl(s.Target) && !s.Target.Contains("://") ? "https://" + s.Target : s.Target;
        var psi = new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true, Arguments = s.Args };
        string? path = FilePath(s.Target);
        // Only files get a working directory; folders and other targets keep the default.
        if (path != null && File.Exists(path)) psi.WorkingDirectory = Path.GetDirectoryName(path);
        if (asAdmin || s.Admin) psi.Verb = "runas";
        if (s.Min) psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;
        // If both Min and Max are set, Max wins.
        if (s.Max) psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Maximized;
        try { System.Diagnostics.Process.Start(psi)?.Dispose(); }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { /* UAC cancelled */ }
        catch (Exception ex) { System.Windows.Forms.MessageBox.Show($"Could not open {s.Label}:\n{s.Target}\n\n{ex.Message}", "JumpKeys"); }
    }

    public static void OpenLocation(Slot s)      // reveal the target /  its folder in Explorer
    {
        string? path = FilePath(s.Target);
        // Targets with nothing on disk do nothing here.
        if (path == null) return;
        // The path is quoted so spaces in it survive the /select argument.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true })?.Dispose();
    }
}
