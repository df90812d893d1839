/*
 * Parses, writes back and draws "text:" icon specs. Parse skips the five-character prefix, takes
 * the first ';'-separated part as the letters and reads the rest as key=value pairs; unknown keys
 * or parts without '=' are ignored. ToString writes the same format, with letters passed through
 * Clean so the result parses again. Draw fills the shape, centres the letters and, if asked,
 * overlays a caller-supplied badge bitmap in the bottom-right corner.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace JumpKeys;

// A "custom icon": coloured rounded-square with 1-3 letters (and an optional badge), stored in
// a slot's IconSpec as  text:AB;bg=#FF2D55;fg=auto;shape=rounded|round|square[;badge=0|1]
sealed class TextIconSpec
{
    public string Letters = "";
    public Color Bg = Color.FromArgb(0x1E, 0x88, 0xE5);
    public Color? Fg;                          // null = auto (white on dark, near-black on light)
    public string Shape = "rounded";
    public bool Badge;

    public static bool Is(string spec) => spec.StartsWith("text:", StringComparison.OrdinalIgnoreCase);

    public static TextIconSpec Parse(string spec)
    {
        var t = new TextIconSpec();
        // Assumes Is(spec) is true; a spec shorter than five characters throws here.
        var parts = spec.Substring(5).Split(';');
        t.Letters = parts[0].Trim();
        foreach (var part in parts.Skip(1))
        {
            var kv = part.Split('=', 2);
            if (kv.Length < 2) continue;
            string val = kv[1].Trim();
            switch (kv[0].Trim().ToLowerInvariant())
            {
                case "bg": if (ParseColor(val) is Color bg) t.Bg = bg; break;
                // An unparseable fg value also becomes null, so it falls back to automatic
                // contrast.
                case "fg": t.Fg = val.Equals("auto", StringComparison.OrdinalIgnoreCase) ? null : ParseColor(val); break;
                // Any shape other than round or square becomes rounded.
                case "shape": t.Shape = val.ToLowerInvariant() is "round" or "square" ? val.ToLowerInvariant() : "rounded"; break;
                case "badge": t.Badge = val is "1" or "yes" or "on" or "true"; break;
            }
        }
        return t;
    }

    public override string ToString() =>
        $"text:{Clean(Letters)};bg={Hex(Bg)};fg={(Fg is Color f ? Hex(f) : "auto")};shape={Shape}" + (Badge ? ";badge=1" : "");

    /// <summary>
    /// Strips the separator characters and whitespace so the letters cannot break the spec, then
    /// keeps three: "A;B C D" gives "ABC".
    /// </summary>
    public static string Clean(string s) => new string(s.Where(c => !";|,=".Contains(c) && !char.IsWhiteSpace(c)).Take(3).ToArray());

    public static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    public static Color? ParseColor(string v)
    {
        v = v.Trim().TrimStart('#');
        // Only exactly six hex digits count, so "#FFF" returns null. "#FF2D55" gives n = 0xFF2D55,
        // so R 255, G 45, B 85.
        if (v.Length != 6 || !int.TryParse(v, System.Globalization.NumberStyles.HexNumber, null, out int n)) return null;
        return Color.FromArgb((n >> 16) & 255, (n >> 8) & 255, n & 255);
    }

    public static Color AutoFg(Color bg)
    {
        // The default bg (30,136,229) gives 8.97 + 79.83 + 26.11 ≈ 114.9, not above 150, so the
        // text is white.
        double luma = 0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B;   // perceptual luma
        return luma > 150 ? Color.FromArgb(25, 25, 25) : Color.White;
    }

    // a label's initial(s) as the default letters
    public static string LettersFor(string label)
    {
        // Words not starting with a letter or digit are dropped before initials are taken.
        var words = label.Split(new[] { ' ', '-', '_', '.', '/' }, StringSplitOptions.RemoveEmptyEntries).Where(w => char.IsLetterOrDigit(w[0])).ToArray();
        if (words.Length >= 2) return Clean(string.Concat(words.Take(2).Select(w => char.ToUpper(w[0]))));   // "FR" from Foxit Reader
        string w0 = words.Length > 0 ? words[0] : label;
        // An empty label leaves w0 empty and returns "".
        return Clean(w0.Length < 2 ? w0.ToUpper() : char.ToUpper(w0[0]) + w0.Substring(1, 1).ToLower());      // "Excel" -> "Ex"
    }

    public Bitmap Draw(int px, Bitmap? badge)
    {
        var bmp = new Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // The half-pixel inset keeps the antialiased edge inside the bitmap.
        var rect = new RectangleF(0.5f, 0.5f, px - 1.5f, px - 1.5f);
        using (var path = new GraphicsPath())
        {
            if (Shape == "round") path.AddEllipse(rect);
            else if (Shape == "square") path.AddRectangle(rect);
            else
            {
                // The corner arc diameter is 40% of px: 19.2 at 48 px.
                float r = px * 0.4f;
                path.AddArc(rect.Left, rect.Top, r, r, 180, 90); path.AddArc(rect.Right - r, rect.Top, r, r, 270, 90);
                path.AddArc(rect.Right - r, rect.Bottom - r, r, r, 0, 90); path.AddArc(rect.Left, rect.Bottom - r, r, r, 90, 90);
                path.CloseFigure();
            }
            using (var brush = new SolidBrush(Bg)) g.FillPath(brush, path);
        }
        string letters = Letters.Length > 0 ? Letters : "?";
        // The font shrinks as letters are added: two letters at 48 px give about 22 px.
        float fs = px * (letters.Length == 1 ? 0.62f : letters.Length == 2 ? 0.46f : 0.34f);
        using (var font = new Font("Segoe UI Semibold", fs, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var fgBrush = new SolidBrush(Fg ?? AutoFg(Bg)))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString(letters, font, fgBrush, new RectangleF(0, px * 0.02f, px, px), sf);
        if (Badge && badge != null)
        {
            // The badge takes 48% of the side, so 23 px at 48 px, placed flush bottom-right.
            int b = (int)(px * 0.48);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(badge, new Rectangle(px - b, px - b, b, b));
        }
        return bmp;
    }
}
