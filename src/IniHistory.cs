using System.IO;
using System.Text.RegularExpressions;

namespace JumpKeys;

/// <summary>Rolling backup of an ini file: it is copied to a 'history' sibling
/// folder dated by day, and dated copies older than the configured number of
/// days are deleted.</summary>
internal static class IniHistory
{
  /// How many days of dated copies to keep when [Setup]History is missing or
  /// invalid; a History of 0 turns the backup off.
  public const int DefaultDays = 10;

  public static int Days(string iniPath) =>
    int.TryParse(Ini.Load(iniPath).Get("Setup", "History", "").Trim(), out int days) && days >= 0 ? days : DefaultDays;

  /// Where the history copies go: a 'history' sibling folder.
  public static string Folder(string iniPath) =>
    Path.Combine(Path.GetDirectoryName(Path.GetFullPath(iniPath))!, "history");

  /// Copy the file into the history folder as name-yyyyMMdd.ini (one per day;
  /// the last run overwrites) and prune dated copies older than the Days budget.
  /// Best-effort: any IO problem is ignored.
  public static void Keep(string iniPath, DateTime? now = null)
  {
    try
    {
      // The day budget is read from the very file being backed up.
      if (Days(iniPath) is int days && days > 0 && File.Exists(iniPath))
      {
        DateTime today = (now ?? DateTime.Now).Date;
        string folder = Folder(iniPath);
        Directory.CreateDirectory(folder);
        string name = Path.GetFileNameWithoutExtension(iniPath);
        // Overwrite is on, so a second run on the same day replaces that day's copy.
        File.Copy(iniPath, Path.Combine(folder, $"{name}-{today:yyyyMMdd}.ini"), true);
        // The file pattern also matches names like "name-x.ini"; only exactly eight digits count
        // as a dated copy.
        var dated = new Regex("^" + Regex.Escape(name) + @"-(\d{8})\.ini$", RegexOptions.IgnoreCase);
        foreach (string old in Directory.GetFiles(folder, name + "-*.ini"))
        {
          Match m = dated.Match(Path.GetFileName(old));
          // With days = 10 and today the 20th, copies up to the 9th are deleted and the 10th–20th,
          // eleven files, remain.
          if (m.Success && DateTime.TryParseExact(m.Groups[1].Value, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime when) && when < today.AddDays(-days))
            try { File.Delete(old); } catch { } //file in use, permissions... next run retries
        }
      }
    }
    catch { } //history is a backup: never let it break the boot
  }
}
