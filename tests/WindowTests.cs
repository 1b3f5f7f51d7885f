using System.IO;
using LiteBrowser;

namespace WhiteTide.Tests;

/// <summary>The jobs of BrowserTab, run through the window on the WebView2 stand-in.</summary>
public class WindowTests
{
    /// <summary>
    /// A random name, so the download can't collide with a file already in the user's Downloads
    /// folder; the download test deletes it afterwards.
    /// </summary>
    private static readonly string Zip = "data-" + Guid.NewGuid().ToString("N") + ".zip";
    /// <summary>
    /// Written once for the whole class: a.html holds a target _blank link to b.html, ads.html
    /// loads a script from a listed ad domain and an image.
    /// </summary>
    private static readonly Func<string, string> Site = Window.Site(
        ("a.html", Window.Page("A", "<a href=\"b.html\" target=\"_blank\">B in a new tab</a>")),
        ("b.html", Window.Page("B")),
        ("ads.html", Window.Page("Ads", "<script src=\"https://ads.doubleclick.net/ad.js\"></script><img src=\"pic.png\">")),
        (Zip, "zipped"));

    [Fact]
    public void AddressBoxOpensPagesAndBackAndForwardMoveBetweenThem() => Window.Run(async form =>
    {
        var tab = form.Current!;
        await Window.Open(tab, Site("a.html"));
        await Window.Open(tab, Site("b.html"));
        Assert.Equal(Site("b.html"), form.Address.Text);
        Assert.Equal("B - White Tide", form.Text);
        // Alt+Left goes back a page; Window.Load waits until that navigation has completed before
        // the title is read.
        await Window.Load(tab, () => form.Shortcut(Keys.Alt | Keys.Left));
        Assert.Equal(("A", Site("a.html")), (tab.Title, form.Address.Text));
        await Window.Load(tab, () => form.Shortcut(Keys.Alt | Keys.Right));
        Assert.Equal("B", tab.Title);
    });

    [Fact]
    public void CtrlTOpensTheStartPageWhoseCommandNavigatesAndCtrlWClosesIt() => Window.Run(async form =>
    {
        var first = form.Current!;
        Assert.True(form.TabShortcut(first, Keys.Control | Keys.T));
        await Window.Until(() => form.Current != first && form.Current is { Title: "White Tide", IsLoading: false });
        var tab = form.Current!;
        // The start page leaves the address box empty rather than showing its own address.
        Assert.Equal("", form.Address.Text);
        // The JSON command that the start page may send to navigate its tab to the given text.
        var navigate = "{\"wt\":\"navigate\",\"text\":\"" + Site("a.html") + "\"}";
        await Window.Load(tab, () => tab.WebView!.CoreWebView2.PagePostMessage(navigate));
        Assert.Equal("A", tab.Title);
        // Only the start page may send commands.
        tab.WebView!.CoreWebView2.PagePostMessage(navigate.Replace("a.html", "b.html"));
        // A refused command starts no navigation, so a fixed wait is used instead of Window.Load,
        // which would time out.
        await Task.Delay(300);
        Assert.Equal("A", tab.Title);
        Assert.True(form.TabShortcut(tab, Keys.Control | Keys.W));
        Assert.Equal([first], form.Tabs);
        Assert.Same(first, form.Current);
    });

    [Fact]
    public void TargetBlankLinkOpensANewSelectedTabOnItsPage() => Window.Run(async form =>
    {
        var opener = form.Current!;
        await Window.Open(opener, Site("a.html"));
        // Link 0 is the target _blank link; the control opens a window for it instead of
        // navigating this tab.
        opener.WebView!.ClickLink(0);
        await Window.Until(() => form.Current != opener && form.Current?.Title == "B");
        Assert.Equal(2, form.Tabs.Count);
        Assert.Equal(Site("b.html"), form.Address.Text);
    });

    [Fact]
    public void PageCloseRequestClosesItsTabAndTheLastOneTheWindow() => Window.Run(async form =>
    {
        var first = form.Current!;
        form.Shortcut(Keys.Control | Keys.T);
        await Window.Until(() => form.Current is { IsLoading: false } second && second != first);
        form.Current!.WebView!.CoreWebView2.PageClose();
        // Checked straight after PageClose with no waiting, so the tab closes and the selection
        // moves within that call.
        Assert.Same(first, form.Current);
        Assert.Single(form.Tabs);
        first.WebView!.CoreWebView2.PageClose();
        // Closing the only remaining tab closes and disposes the window.
        Assert.True(form.IsDisposed);
    });

    [Fact]
    public void DownloadLandsInDownloadsAndTheStatusLineSaysWhere() => Window.Run(async form =>
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", Zip);
        MainForm.Go(form.Current!, Site(Zip));
        await Window.Until(() => form.Status.Text.StartsWith("Downloaded to"));
        Assert.Equal("Downloaded to " + file, form.Status.Text);
        Assert.Equal("zipped", File.ReadAllText(file));
        File.Delete(file);
    });

    [Fact]
    public void BlockAdsAndBlockImagesBlockOnlyWhatTheyCoverUntilSwitchedOff() => Window.Run(async form =>
    {
        var tab = form.Current!;
        var blocked = new List<string>();
        // A request that received a Response counts as blocked, and only its file name is
        // recorded.
        tab.WebView!.CoreWebView2.WebResourceRequested += (_, e) => { if (e.Response != null) blocked.Add(Path.GetFileName(e.Request.Uri)); };
        async Task<string> Load()
        {
            blocked.Clear();
            await Window.Open(tab, Site("ads.html"));
            // Gives the blocked file names and whether the image placeholder text shows, e.g.
            // "ad.js|True" when only the script was blocked.
            return string.Join(",", blocked) + "|" + tab.WebView!.Text.Contains("[image: pic.png]");
        }
        form.BlockAds.Checked = true;
        Assert.Equal("ad.js|True", await Load());
        form.BlockAds.Checked = false;
        form.BlockImages.Checked = true;
        Assert.Equal("pic.png|False", await Load());
        form.BlockImages.Checked = false;
        // With both switched off nothing is blocked and the image placeholder shows again.
        Assert.Equal("|True", await Load());
    });

    [Fact]
    public void PageFullScreenHidesTheBarsAndBordersUntilItLeaves() => Window.Run(form =>
    {
        var core = form.Current!.WebView!.CoreWebView2;
        core.PageFullScreen(true);
        Assert.Equal((FormBorderStyle.None, false), (form.FormBorderStyle, form.Address.Visible));
        core.PageFullScreen(false);
        Assert.Equal((FormBorderStyle.Sizable, true), (form.FormBorderStyle, form.Address.Visible));
        return Task.CompletedTask;
    });

    [Fact]
    public void SavePasswordsOffReachesAnOpenTab() => Window.Run(form =>
    {
        // Taken before the change, so the assertion shows the switch updates the open tab's
        // existing settings object.
        var settings = form.Current!.WebView!.CoreWebView2.Settings;
        try
        {
            form.SavePasswords.Checked = false;
            Assert.False(settings.IsPasswordAutosaveEnabled || settings.IsGeneralAutofillEnabled);
        }
        finally { form.SavePasswords.Checked = true; }
        return Task.CompletedTask;
    });

    [Fact]
    public void SleepOtherTabsSuspendsABackgroundTabUnlessItPlaysAudioAndSelectingItWakesIt() => Window.Run(async form =>
    {
        var first = form.Current!;
        await Window.Open(first, Site("a.html"));
        form.Shortcut(Keys.Control | Keys.T);
        await Window.Until(() => form.Current != first && form.Current?.IsLoading == false);
        // A tab playing audio is kept awake by Sleep other tabs.
        first.WebView!.CoreWebView2.PagePlayAudio(true);
        form.SleepOtherTabs.PerformClick();
        Assert.False(first.IsSuspended);
        first.WebView!.CoreWebView2.PagePlayAudio(false);
        form.SleepOtherTabs.PerformClick();
        Assert.True(first.IsSuspended);
        Assert.False(form.Current!.IsSuspended);
        // Selecting the suspended tab wakes it; its page title is awaited because the page comes
        // back only after waking.
        await form.SelectAsync(first);
        await Window.Until(() => first.WebView?.CoreWebView2?.DocumentTitle == "A");
        Assert.Equal(Site("a.html"), form.Address.Text);
    });

    [Fact]
    public void FailedLoadShowsAnErrorThatTheNextGoodOneClearsAndACancelledLoadShowsNothing() => Window.Run(async form =>
    {
        var tab = form.Current!;
        await Window.Open(tab, Site("missing.html"));
        Assert.StartsWith("Couldn't load page", form.Status.Text);
        await Window.Open(tab, Site("a.html"));
        Assert.Equal("", form.Status.Text);
        // Stop right after Go cancels the load: the status stays empty, loading ends and the title
        // is still A.
        await Window.Load(tab, () => { MainForm.Go(tab, Site("b.html")); tab.Stop(); });
        Assert.Equal(("", false, "A"), (form.Status.Text, tab.IsLoading, tab.Title));
    });
}
