namespace JumpKeys;

static class Program
{
    [STAThread]
    static void Main()
    {
        string ini = BarConfig.DefaultPath;
        Directory.CreateDirectory(BarConfig.Folder);
        // A first start gets the starter file, a working sample to edit.
        if (!File.Exists(ini)) File.WriteAllText(ini, BarConfig.Starter);
        IniHistory.Keep(ini);
        Stats.Tick(ini);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(ini));
    }
}
