namespace JumpKeys;

/// <summary>Copies of the settings file taken before something rewrites many slots at once.</summary>
internal static class Presets
{
    /// <summary>Copies the ini into the history folder as name-yyyyMMdd-HHmmss.ini and returns that path.</summary>
    public static string Backup(string iniPath)
    {
        string folder = IniHistory.Folder(iniPath);
        Directory.CreateDirectory(folder);
        string copy = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(iniPath)}-{DateTime.Now:yyyyMMdd-HHmmss}.ini");
        File.Copy(iniPath, copy, true);
        return copy;
    }
}
