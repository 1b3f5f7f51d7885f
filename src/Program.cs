using System.Diagnostics;

namespace LiteBrowser;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Updater.ApplyAndRestart starts the new build with "--wait-pid N --updated": the old
        // process must be gone before its replaced files can be removed.
        var wait = Array.IndexOf(args, "--wait-pid");
        if (wait >= 0 && wait + 1 < args.Length && int.TryParse(args[wait + 1], out var pid))
        {
            try { using var old = Process.GetProcessById(pid); old.WaitForExit(); }
            catch (ArgumentException) { /* already gone */ }
        }
        Updater.CleanupOldFiles();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(args.Contains("--updated")));
    }
}
