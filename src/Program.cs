namespace LiteBrowser;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Updater.CleanupOldFiles();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
