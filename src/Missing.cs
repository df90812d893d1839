/*
 * Scans every icon-line and F-key slot in the INI for rooted targets that exist neither as a file
 * nor as a folder, guesses a new location for each, and writes chosen replacements back. Find
 * parses the INI, collects the missing slots, then calls Locate on each. Locate tries PATH for
 * executables, then a shortcut index built once per process by IndexShortcuts, then a shallow
 * Search under the program folders. Apply is called separately with the pairs the user accepted,
 * and rewrites only those slots after a backup.
 */
using System.Runtime.InteropServices;

namespace JumpKeys;

// Finds programs and files the INI points to that are not on this PC (for example an imported preset),
// and rewrites those slots with where the program really is.
static class Missing
{
    // Lazily indexed on first use: every .lnk in the usual shortcut folders, target file name -> target path.
    static Dictionary<string, string>? _shortcutTargets;

    public static List<MissingSlot> Find(string iniPath)
    {
        var ini = Ini.Load(iniPath);
        var result = new List<MissingSlot>();

        void Check(string section, string key, string where)
        {
            var slot = SlotData.Parse(ini.Get(section, key, ""));
            if (slot is null)
                return;
            // The target is expanded first, so a value like %USERPROFILE%\x.exe is tested at its
            // real path.
            var path = Environment.ExpandEnvironmentVariables(slot.Target);
            // Relative paths and URLs are left alone because there is no file to test.
            if (!Path.IsPathRooted(path) || Targets.IsUrl(path) || File.Exists(path) || Directory.Exists(path))
                return;
            result.Add(new MissingSlot(section, key, where, slot));
        }

        for (var line = 1; line <= 6; line++)
            foreach (var side in new[] { "L", "R" })
                for (var n = 1; n <= BarConfig.MaxSlots; n++)
                    Check($"Icons.{line}", side + n, $"Line {line}, {side}{n}");

        foreach (var (prefix, label) in new[] { ("F", ""), ("S", "Shift+"), ("C", "Ctrl+"), ("A", "Alt+") })
            for (var n = 1; n <= BarConfig.MaxSlots; n++)
                Check("Keys", prefix + n, label + "F" + n);

        // Locating runs only after the whole scan, so the INI is fully read before any slow disk
        // or shortcut lookups start.
        foreach (var r in result)
            r.Found = Locate(Environment.ExpandEnvironmentVariables(r.Slot.Target));

        return result;
    }

    public static string? Locate(string missingPath)
    {
        // The trailing backslash is trimmed so a missing folder such as D:\Games\Foo\ still yields
        // "Foo". A bare root like C:\ gives an empty name and returns null.
        var fileName = Path.GetFileName(missingPath.TrimEnd('\\'));
        if (fileName.Length == 0)
            return null;

        // A missing .exe may still be on PATH somewhere else (another Python install and so on).
        if (fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && Targets.FilePath(fileName) is { } onPath)
            return onPath;

        // The index is built on first need and kept for the process. If WScript.Shell is
        // unavailable, an empty map is what gets kept.
        _shortcutTargets ??= IndexShortcuts();
        if (_shortcutTargets.TryGetValue(fileName, out var target))
            return target;

        // Same path shape under another profile or drive: hunt for C:\...\<parent folder>\<file name>.
        var folder = Path.GetFileName(Path.GetDirectoryName(missingPath) ?? "");
        // For D:\Old\Tools\app.exe the folder is "Tools", so each root is first tried as
        // <root>\Tools\app.exe before the deeper search.
        string[] roots = [Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)];
        // Distinct drops repeats, for example when ProgramFiles and ProgramFilesX86 resolve to the
        // same folder. Roots are tried in order and the first hit wins.
        foreach (var root in roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (folder.Length > 0 && File.Exists(Path.Combine(root, folder, fileName)))
                return Path.Combine(root, folder, fileName);
            if (Search(root, fileName, 3) is { } deep)
                return deep;
        }
        return null;
    }

    // Breadth is kept shallow on purpose: \<root>\*\<name> is a normal program layout.
    static string? Search(string dir, string name, int depth)
    {
        // With depth 3 it checks dir\name and then subfolders up to three levels down,
        // depth-first, returning the first match, which may be a file or a folder. An exception in
        // one folder ends that folder's search with null, and the caller's loop goes on to the
        // next sibling.
        try
        {
            var here = Path.Combine(dir, name);
            if (File.Exists(here) || Directory.Exists(here))
                return here;
            if (depth == 0)
                return null;
            foreach (var sub in Directory.EnumerateDirectories(dir))
            {
                var n = Path.GetFileName(sub);
                // Dot folders, WindowsApps and Temp are never descended into.
                if (n.StartsWith('.') || n.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase) || n.Equals("Temp", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (Search(sub, name, depth - 1) is { } found)
                    return found;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Maps each existing shortcut target's file name to its full path, case-insensitively. TryAdd
    /// keeps the first shortcut seen for a name, with the common Start menu searched before the
    /// user's and the desktops last.
    /// </summary>
    static Dictionary<string, string> IndexShortcuts()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var shellType = Native.ProgIdType("WScript.Shell");
        if (shellType is null)
            return map;
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            string[] roots =
            [
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            ];
            foreach (var root in roots.Where(Directory.Exists))
            {
                List<string> files;
                // A root that cannot be enumerated is skipped as a whole, while a single
                // unreadable shortcut is skipped below.
                try { files = Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories).ToList(); }
                catch { continue; }
                foreach (var lnk in files)
                {
                    try
                    {
                        var target = (string)shell.CreateShortcut(lnk).TargetPath;
                        if (!string.IsNullOrEmpty(target) && File.Exists(target))
                            map.TryAdd(Path.GetFileName(target), target);
                    }
                    catch { }
                }
            }
        }
        finally
        {
            // The COM object is released even if indexing throws.
            Marshal.FinalReleaseComObject(shell);
        }
        return map;
    }

    /// <summary>
    /// Nothing is backed up or written when the list is empty.
    /// </summary>
    public static void Apply(string iniPath, IEnumerable<(MissingSlot Slot, string NewPath)> fixes)
    {
        var list = fixes.ToList();
        if (list.Count == 0)
            return;
        Presets.Backup(iniPath);
        var doc = IniDoc.Load(iniPath);
        foreach (var (slot, newPath) in list)
        {
            // The slot is cloned so the MissingSlot held by the dialog keeps its original target.
            var data = slot.Slot.Clone();
            var oldPath = Environment.ExpandEnvironmentVariables(data.Target);
            // If the icon was D:\Tools\app.exe,0 and the old target D:\Tools\app.exe, the icon
            // becomes the new path plus ",0", keeping whatever followed the old path.
            data.Target = newPath;
            // Point the tile at the same place if it was the default "target's own icon" pair.
            if (data.Icon.StartsWith(oldPath, StringComparison.OrdinalIgnoreCase))
                data.Icon = newPath + data.Icon[oldPath.Length..];
            doc.Set(slot.Section, slot.Key, data.Format());
        }
        // All accepted slots are written in one save after every change is set.
        doc.Save(iniPath);
    }
}
