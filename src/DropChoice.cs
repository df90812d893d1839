/*
 * Asks in a small modal form near the mouse pointer what a dropped slot should do to the slot
 * under it, and rearranges a slot row for an insert. Ask builds the form through Window, shows it
 * and reads the choice back from the form's Tag, which every button sets before closing the form.
 * Split turns a slot key into its letter prefix and trailing number.
 */
namespace JumpKeys;

/// <summary>Replace or insert? One screen, one question.</summary>
internal static class DropChoice {
    public static DropKind Ask(IWin32Window owner, string moving, string there, bool canSwap = true) {
        using var f = Window(moving, there, canSwap);
        f.StartPosition = FormStartPosition.Manual;
        var c = Cursor.Position;
        var w = Screen.FromPoint(c).WorkingArea;
        // Centres the form horizontally on the pointer and 16 pixels below it, clamped so it stays
        // inside the working area of the pointer's screen.
        f.Location = new Point(Math.Clamp(c.X - f.Width / 2, w.Left, w.Right - f.Width),
            Math.Clamp(c.Y + 16, w.Top, w.Bottom - f.Height));
        f.ShowDialog(owner);
        // Tag starts as Cancel, so closing the form from its title bar counts as Cancel.
        return f.Tag is DropKind k ? k : DropKind.Cancel;
    }

    /// <summary>The question as a small form: your text, Replace, Insert, Swap, Cancel.</summary>
    internal static Form Window(string moving, string there, bool canSwap) {
        // Strings over 30 characters keep their first 28 plus "...", so a 35-character name shows
        // as 31 characters.
        static string Cut(string s) => s.Length > 30 ? s[..28] + "..." : s;
        var font = new Font("Segoe UI", 9.5f);
        var f = new Form { Text = "JumpKeys", FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, TopMost = true,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            AutoScaleMode = AutoScaleMode.Dpi, Font = font,
            Tag = DropKind.Cancel };
        // The font belongs to this form and is released with it, which the using in Ask triggers.
        f.Disposed += (_, _) => font.Dispose();
        var top = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
            Padding = new Padding(10, 8, 10, 8) };
        top.Controls.Add(new Label { Text = $"\"{Cut(moving)}\" onto \"{Cut(there)}\":",
            AutoSize = true, Margin = new Padding(3, 0, 3, 8) });
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        Button AddButton(string text, DropKind k) {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (_, _) => { f.Tag = k; f.Close(); };
            row.Controls.Add(b);
            return b;
        }
        AddButton("Replace", DropKind.Replace);
        var ins = AddButton("Insert", DropKind.Insert);    // focused: Enter inserts
        if (canSwap) AddButton("Swap", DropKind.Swap);
        f.CancelButton = AddButton("Cancel", DropKind.Cancel);
        f.AcceptButton = ins;
        f.Shown += (_, _) => ins.Focus();
        top.Controls.Add(row);
        f.Controls.Add(top);
        return f;
    }

    /// <summary>
    /// With from at 0 or more this is a move within one list: the item at from is removed, then the
    /// mover goes in at to. With a negative from the mover comes from outside, so the first hole at
    /// or after to is removed to make room. For example, [a, null, b] with to 0 and mover x loses
    /// index 1 and becomes [x, a, b]. Returns null when no hole follows to.
    /// </summary>
    public static List<T>? Insert<T>(IList<T?> row, int from, int to, T mover) where T : class {
        var l = row.ToList();
        if (from >= 0) {                                   // sort within a list
            l.RemoveAt(from);
            l.Insert(to, mover);
            return l;
        }
        var hole = -1;                                     // Make list: first hole after
        for (var i = to; i < l.Count; i++) {
            if (l[i] == null) {
                hole = i;
                break;
            }
        }
        if (hole < 0) {
            return null;
        }
        l.RemoveAt(hole);
        l.Insert(to, mover);
        return l;
    }

    /// <summary>
    /// Peels trailing digits off the key, so "L12" gives ("L", 12). A key with no trailing digits
    /// makes int.Parse throw.
    /// </summary>
    public static (string Prefix, int Number) Split(string key) {
        var i = key.Length;
        while (i > 0 && char.IsDigit(key[i - 1])) {
            i--;
        }
        return (key[..i], int.Parse(key[i..]));
    }
}
