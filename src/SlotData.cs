/*
 * Editable form of a slot that reads and writes the same pipe-separated string as Slot.Parse.
 * Unlike Slot, it keeps Target unexpanded, knows a learned flag and adds no label fallback. ToSlot
 * runs Format and then Slot.Parse, so a slot always comes from the text that would be saved.
 */
namespace JumpKeys;

/// <summary>What a slot holds, editable.</summary>
internal sealed class SlotData {
    public bool Jump, Admin, Min, Max, Hide, Learned;
    /// <summary>
    /// Every field is a bool or a string, so the shallow copy can be edited without touching the
    /// original.
    /// </summary>
    public SlotData Clone() => (SlotData)MemberwiseClone();

    public static SlotData? Parse(string raw) {
        if (string.IsNullOrWhiteSpace(raw)) {
            return null;
        }
        var p = raw.Split('|');
        var d = new SlotData {
            Label = p[0].Trim(),
            Target = p.Length > 1 ? p[1].Trim() : "",
            Args = p.Length > 2 ? p[2].Trim() : "",
            Tooltip = p.Length > 4 ? string.Join("|", p.Skip(4)).Trim().Replace("\\n", "\n") : "",
        };
        if (p.Length > 3) {
            foreach (var f in p[3].Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)) {
                switch (f.ToLowerInvariant()) {
                    case "jump": d.Jump = true; break;
                    case "admin": d.Admin = true; break;
                    case "min": d.Min = true; break;
                    case "max": d.Max = true; break;
                    case "hide": d.Hide = true; break;
                    case "learned": d.Learned = true; break;
                    default:
                        if (f.StartsWith("icon=", StringComparison.OrdinalIgnoreCase)) {
                            d.Icon = f[5..];
                        } else if (d.Icon.Length > 0 && int.TryParse(f, out _)) {
                            // This lets "icon=app.dll,2" survive the comma split as "app.dll,2".
                            d.Icon += "," + f;          // further number of a multi-number spec
                        }
                        break;
                }
            }
        }
        // An entry with no target is dropped, even if it has a label or flags.
        return d.Target.Length > 0 ? d : null;
    }

    /// <summary>Label|target|args|flags|tooltip, the job file's format.</summary>
    public string Format() {
        // Flags come out in a fixed order. For example, Jump with Icon "app.dll,2" and no tooltip
        // gives "Label|Target|Args|jump,icon=app.dll,2", which Parse reads back the same way.
        var f = new List<string>();
        if (Jump) {
            f.Add("jump");
        }
        if (Admin) {
            f.Add("admin");
        }
        if (Min) {
            f.Add("min");
        }
        if (Max) {
            f.Add("max");
        }
        if (Hide) {
            f.Add("hide");
        }
        if (Learned) {
            f.Add("learned");
        }
        if (Icon.Length > 0) {
            f.Add("icon=" + Icon);
        }
        // Line breaks become a literal \n, the inverse of Parse.
        var tip = Tooltip.Replace("\r", "").Replace("\n", "\\n").Trim();
        var s = $"{Clean(Label)}|{Clean(Target)}|{Clean(Args)}";
        // The flags field is written even when empty if there is a tooltip, so the tooltip stays
        // in the fifth field.
        if (f.Count > 0 || tip.Length > 0) {
            s += "|" + string.Join(",", f);
        }
        return tip.Length > 0 ? s + "|" + tip : s;
    }

    /// <summary>Pipes are the format's own delimiter and become /, line breaks a
    /// space; a ; after a tab or several spaces keeps a single space before it.</summary>
    private static string Clean(string v) => System.Text.RegularExpressions.Regex.Replace(v.Replace("|", "/")
        .Replace("\r", "").Replace("\n", " "), @"(\s{2,}|\t);", " ;").Trim();

    /// <summary>A slot goes to a key the same way the job file says it.</summary>
    public Slot? ToSlot(string key = "") => Slot.Parse(key, Format());

    public string Label = "", Target = "", Args = "", Tooltip = "", Icon = "";
}
