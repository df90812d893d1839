using Microsoft.Win32;
namespace JumpKeys;

/// <summary>Start JumpKeys with Windows - through that user's own Run key, no installer and no admin.</summary>
internal static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "JumpKeys";

    /// <summary>How the value should read: this exact program, in quotes - a path with spaces breaks without them.</summary>
    private static string Command => "\"" + Environment.ProcessPath + "\"";

    /// <summary>True when Windows will start us.</summary>
    public static bool Enabled
    {
        get
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing value, an empty string or a value of another type all count as off.
            return k?.GetValue(Name) is string s && s.Length > 0;
        }
    }
    /// <summary>The entry points at some other copy of the program.</summary>
    public static bool Stale
    {
        get
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing entry is not stale. The comparison ignores case and surrounding spaces, so
            // only a different path makes this true.
            return k?.GetValue(Name) is string s && !string.Equals(s.Trim(), Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Take it out - used when a test copy closes and leaves the real program's entry pointing at the wrong file.</summary>
    public static void Remove()
    {
        // Passing false means a missing value is not an error. Any other failure is ignored as
        // well.
        try { using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RunKey, true); k?.DeleteValue(Name, false); } catch { }
    }

    public static void Set(bool on)
    {
        try
        {
            using RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) k.SetValue(Name, Command);
            else k.DeleteValue(Name, false);
        }
        catch (Exception e) { MessageBox.Show("Could not change Start with Windows: " + e.Message, Name); }
    }
}
