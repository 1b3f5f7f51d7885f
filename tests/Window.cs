using System.IO;
using LiteBrowser;
using Microsoft.Web.WebView2.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhiteTide.Tests;

/// <summary>Runs each test on one shared UI thread (Mono's Windows Forms wants a single one), in
/// the window as Program shows it, once its first tab has loaded the start page.</summary>
internal static class Window
{
    private static readonly Lazy<Control> Ui = new(() =>
    {
        Control? ui = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ui = new Control();
            _ = ui.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ui!;
    });

    public static void Run(Func<MainForm, Task> test)
    {
        var result = new TaskCompletionSource<bool>();
        Ui.Value.BeginInvoke(new Action(async () =>
        {
            var form = new MainForm(false);
            try
            {
                form.Show();
                await Until(() => form.Current is { Title: "White Tide", IsLoading: false });
                await test(form);
                result.SetResult(true);
            }
            catch (Exception ex) { result.SetException(ex); }
            finally { if (!form.IsDisposed) form.Close(); }
        }));
        result.Task.GetAwaiter().GetResult();
    }

    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 250 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition(), "timed out");
    }

    /// <summary>Starts a navigation and waits until the tab's core has completed it.</summary>
    public static async Task Load(BrowserTab tab, Action start)
    {
        var done = false;
        EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = (_, _) => done = true;
        var core = tab.WebView!.CoreWebView2;
        core.NavigationCompleted += completed;
        start();
        await Until(() => done);
        core.NavigationCompleted -= completed;
    }

    public static Task Open(BrowserTab tab, string url) => Load(tab, () => MainForm.Go(tab, url));

    /// <summary>A folder of pages for one test; returns their file:// addresses by name.</summary>
    public static Func<string, string> Site(params (string Name, string Html)[] pages)
    {
        var dir = Path.Combine(Path.GetTempPath(), "wt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (var (name, html) in pages) File.WriteAllText(Path.Combine(dir, name), html);
        return name => new Uri(Path.Combine(dir, name)).AbsoluteUri;
    }

    public static string Page(string title, string body = "") => $"<html><head><title>{title}</title></head><body>{body}</body></html>";
}
