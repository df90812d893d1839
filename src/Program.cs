namespace JumpKeys;

static class Program
{
    [STAThread]
    static void Main()
    {
        string ini = BarConfig.DefaultPath;
        Start(ini);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(ini));
    }

    /// <summary>What comes before the bar: the settings folder, the starter file on a first start, the daily copies, the ping.</summary>
    internal static void Start(string ini)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        if (!File.Exists(ini)) File.WriteAllText(ini, BarConfig.Starter);
        IniHistory.Keep(ini);
        Stats.Tick(ini);
    }
}
