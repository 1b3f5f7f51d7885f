/*
 * Wraps one WebView2 control as a browser tab and reports title, URL, loading, favicon, status,
 * popup, download and message changes back to an ITabHost. InitializeAsync creates the control,
 * maps the start-page folder, wires events and applies settings. ConfigureResourceBlocking then
 * registers a single request handler, whose filter set SyncFilters keeps in step with four
 * blocking switches, while SyncYouTubeScriptAsync adds or removes an injected page script.
 * SetForeground lowers memory and later freezes hidden tabs through a cancellable timer. Suspend
 * goes further by disposing the control and keeping only the URL, which ResumeAsync rebuilds and
 * reloads.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LiteBrowser;

/// <summary>
/// A tab moves between three states: not yet initialized (WebView null), live, and suspended
/// (WebView disposed, URL kept); the container panel in View survives all three.
/// </summary>
public sealed class BrowserTab : IDisposable
{
    /// <summary>Global switch for password autosave and general autofill.</summary>
    public static bool SavePasswords = true;

    /// <summary>URL fragments that mark YouTube and Google ad traffic.</summary>
    private static readonly string[] YouTubeAdMarkers =
    [
        "youtube.com/api/stats/ads",
        "youtube.com/pagead/",
        "youtube.com/ptracking",
        "youtube.com/get_midroll_info",
        "youtube.com/youtubei/v1/player/ad_break",
        "youtube.com/pcs/activeview",
        "youtube.com/api/stats/atr",
        "googleads.g.doubleclick.net",
        "static.doubleclick.net",
        "imasdk.googleapis.com",
        "googlesyndication.com",
        "/pagead/viewthroughconversion",
    ];

    /// <summary>Sites whose tabs keep running in the background — notifications, calls, audio.
    /// Other background tabs are frozen once they have been hidden for a while.</summary>
    private static readonly string[] StayAwakeHosts =
    [
        "discord.com", "web.whatsapp.com", "web.telegram.org", "messages.google.com",
        "mail.google.com", "outlook.live.com", "outlook.office.com", "outlook.office365.com",
        "app.slack.com", "teams.microsoft.com", "teams.live.com", "meet.google.com",
        "zoom.us", "music.youtube.com", "open.spotify.com", "music.apple.com",
        "soundcloud.com", "twitch.tv", "messenger.com",
    ];

    /// <summary>
    /// Receives every change notification; the tab never updates UI outside its own panel directly.
    /// </summary>
    private readonly ITabHost _host;
    /// <summary>
    /// Set before the first await in InitializeAsync, so a second call made during initialization
    /// returns instead of creating a second control; Suspend clears it so the tab can be rebuilt.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// True once the WebResourceRequested handler is attached to the current core, which keeps a
    /// second call from attaching a duplicate handler; reset by Suspend because the handler dies
    /// with the disposed core.
    /// </summary>
    private bool _filterRegistered;
    /// <summary>
    /// The four blocking switches, kept even while suspended so ResumeAsync can reapply them to the
    /// new core.
    /// </summary>
    private bool _blockAds, _blockImages, _blockMedia, _blockYouTube;
    private string? _ytScriptId;      // AddScript... registration id while the cleaner is live
    /// <summary>
    /// Set while SyncYouTubeScriptAsync is running; a call arriving meanwhile only raises
    /// _ytScriptDirty, so the running loop makes one more pass.
    /// </summary>
    private bool _ytScriptBusy;
    private bool _ytScriptDirty;
    /// <summary>
    /// Time of the last accepted skip request, used for the 350 ms throttle; starts at
    /// DateTime.MinValue, so the first request always passes.
    /// </summary>
    private DateTime _lastSkipClick;

    /// <summary>Cancels the pending background slim-down and freeze when the tab returns
    /// to the foreground.</summary>
    private CancellationTokenSource? _bgCts;

    /// <summary>
    /// Always present and always in the host's layout; the WebView2 control is added to and removed
    /// from it as the tab is created, suspended and resumed.
    /// </summary>
    public Panel View { get; }
    public WebView2? WebView { get; private set; }
    public Image? Favicon { get; private set; }
    public string Title { get; private set; } = "New Tab";
    public string Url { get; private set; } = "about:blank";
    public bool IsLoading { get; private set; }
    /// <summary>
    /// Means the WebView2 control has been disposed by Suspend, not the lighter freeze done by
    /// BackgroundAsync, which leaves the control in place and shows only as the core's own
    /// IsSuspended.
    /// </summary>
    public bool IsSuspended { get; private set; }

    /// <summary>The start page, served from the local web folder under its own virtual
    /// https origin.</summary>
    public const string HomeHost = "home.whitetide";
    public const string HomeOrigin = "https://home.whitetide/";
    public const string HomeUrl = HomeOrigin + "start.html";
    /// <summary>
    /// True for any URL under the start-page origin, so subpages and query strings of the start
    /// page count as home too.
    /// </summary>
    public bool IsHome => IsHomeUrl(Url);
    public static bool IsHomeUrl(string? url) =>
        url is not null && url.StartsWith(HomeOrigin, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// URL to load when the control is created again; set by Suspend, and also by Navigate when no
    /// core exists yet.
    /// </summary>
    private string _suspendedUrl = "about:blank";

    public BrowserTab(ITabHost host)
    {
        _host = host;
        View = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Field, Visible = false };
    }

    public async Task InitializeAsync()
    {
        // ResumeAsync clears IsSuspended before calling here, so a suspended tab is only rebuilt
        // through ResumeAsync.
        if (_isInitialized || IsSuspended) return;
        _isInitialized = true;

        var wv = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Theme.Field };
        WebView = wv;
        View.Controls.Add(wv);

        // CoreWebView2 is null until this completes, so event wiring and settings must follow it;
        // every tab shares the host's environment.
        await wv.EnsureCoreWebView2Async(_host.Environment);
        var core = wv.CoreWebView2;

        // Map the start-page folder to a virtual https host; no file:// URL ever reaches Navigate.
        core.SetVirtualHostNameToFolderMapping(
            HomeHost, Path.Combine(AppContext.BaseDirectory, "web"),
            CoreWebView2HostResourceAccessKind.DenyCors);

        // Events are wired before any navigation is issued, so the first title, source and favicon
        // changes already reach the host.
        WireEvents(wv);
        ApplySettings(core);
    }

    private void WireEvents(WebView2 webView)
    {
        var core = webView.CoreWebView2;

        // The host gets first say on keyboard shortcuts even while a page has keyboard focus.
        webView.KeyDown += (_, e) =>
        {
            // Handled and SuppressKeyPress together stop the key from also reaching the page when
            // the host claims it.
            if (_host.TabShortcut(this, e.KeyData))
            { e.Handled = true; e.SuppressKeyPress = true; }
        };
        core.DocumentTitleChanged += (_, _) =>
        {
            Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "New Tab" : core.DocumentTitle;
            _host.TabChanged(this);
        };
        core.SourceChanged += (_, _) =>
        {
            Url = core.Source ?? "about:blank";
            _host.TabChanged(this);
        };
        core.NavigationStarting += (_, e) =>
        {
            // White suits ordinary pages while they paint; the start page keeps the theme colour
            // so it does not flash. Setting the colour can fail during teardown, which is why it
            // is wrapped.
            try { webView.DefaultBackgroundColor = IsHomeUrl(e.Uri) ? Theme.Field : Color.White; }
            catch { /* not actionable */ }
            IsLoading = true;
            Trace("nav start " + e.Uri);
            _host.TabChanged(this);
        };
        // The start page clears its loading state as soon as its document is ready.
        core.DOMContentLoaded += (_, _) =>
        {
            Trace("dom ready " + Url);
            // Other pages stay loading until NavigationCompleted, but the start page is shown as
            // ready as soon as its DOM is parsed.
            if (IsLoading && IsHome) { IsLoading = false; _host.TabChanged(this); }
        };
        core.NavigationCompleted += (_, e) =>
        {
            Trace($"nav done {Url} ok={e.IsSuccess}");
            IsLoading = false;
            _host.TabChanged(this);
            // Cancelled and aborted navigations, such as one interrupted by a new navigation or by
            // Stop, end silently; every other failure shows its error status to the user.
            if (e.IsSuccess)
                _host.TabNavigated(this);
            else if (e.WebErrorStatus is not CoreWebView2WebErrorStatus.OperationCanceled
                                       and not CoreWebView2WebErrorStatus.ConnectionAborted)
                _host.TabStatus(this, $"Couldn't load page ({e.WebErrorStatus})");
        };
        core.FaviconChanged += async (_, _) =>
        {
            try
            {
                // An empty stream means the page has no icon, and the favicon is then cleared to
                // null.
                using var stream = await core.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
                Image? image = null;
                if (stream is { Length: > 0 })
                {
                    // The copy is left open because Image.FromStream needs its stream for the
                    // whole life of the image, while the source stream is disposed at the end of
                    // this block.
                    var copy = new MemoryStream();
                    await stream.CopyToAsync(copy);
                    copy.Position = 0;
                    image = Image.FromStream(copy);
                }
                var old = Favicon;
                Favicon = image;
                // The old image is disposed only after the property points at the new one.
                old?.Dispose();
                _host.TabChanged(this);
            }
            catch { /* favicon retrieval is best-effort */ }
        };
        core.NewWindowRequested += async (_, e) =>
        {
            // Hold the request until the host has created the popup tab.
            var deferral = e.GetDeferral();
            try
            {
                // On success, the popup's core becomes the new window, so the opener keeps its
                // script link to it; if the popup has no core, the request is still marked handled
                // and no window opens.
                var popup = await _host.TabPopupAsync(this);
                if (popup.WebView?.CoreWebView2 is { } popupCore)
                    e.NewWindow = popupCore;
                e.Handled = true;
            }
            catch
            {
                // Without a popup tab the link opens in this tab.
                e.Handled = true;
                // On failure the URL, if there is one, loads in this tab rather than being
                // dropped.
                if (!string.IsNullOrWhiteSpace(e.Uri)) core.Navigate(e.Uri);
            }
            finally
            {
                deferral.Complete();
            }
        };
        core.StatusBarTextChanged += (_, _) => _host.TabStatus(this, core.StatusBarText ?? "");
        core.WebMessageReceived += (_, e) =>
        {
            // Sender checks rest on e.Source, the page's origin URL: only the start page reaches
            // TabWebMessage, and only https YouTube pages reach the skip path.
            if (IsHomeUrl(e.Source))
            {
                // Only the start page may send commands to the host.
                try { _host.TabWebMessage(this, e.WebMessageAsJson); } catch { }
            }
            // The injected YouTube cleaner asks for a skip click.
            else if (_blockYouTube && IsYouTubeHost(e.Source)
                && e.WebMessageAsJson == "{\"wt\":\"yt-skip\"}")
                _ = ClickYouTubeSkipAsync(core);
        };
        core.DownloadStarting += (_, e) =>
            _host.TabDownload(this, e.DownloadOperation);
        core.ContainsFullScreenElementChanged += (_, _) => _host.TabChanged(this);
        core.WindowCloseRequested += (_, _) => _host.TabCloseRequested(this);
    }

    /// <summary>Applies the current password setting to an already-open tab.</summary>
    public void ApplyPasswordSaving()
    {
        try
        {
            var core = WebView?.CoreWebView2; if (core == null) return;
            // Both settings follow one switch, so turning off password saving also turns off
            // general autofill.
            core.Settings.IsPasswordAutosaveEnabled = SavePasswords;
            core.Settings.IsGeneralAutofillEnabled = SavePasswords;
        }
        catch { /* settings handle not ready yet */ }
    }

    private static void ApplySettings(CoreWebView2 core)
    {
        var s = core.Settings;
        // The built-in status bubble is off because StatusBarTextChanged forwards link text to the
        // host instead.
        s.IsStatusBarEnabled = false;
        s.AreDefaultScriptDialogsEnabled = true;
        s.IsWebMessageEnabled = true;
        s.AreDevToolsEnabled = true;
        s.IsSwipeNavigationEnabled = true;
        s.IsPasswordAutosaveEnabled = SavePasswords;
        s.IsGeneralAutofillEnabled = SavePasswords;
        s.IsZoomControlEnabled = true;
        s.AreBrowserAcceleratorKeysEnabled = true;
        try { s.IsReputationCheckingRequired = false; } catch { /* webview2 build without this knob */ }
    }

    /// <summary>
    /// The switches are stored and synced first; on a later call with the handler already attached,
    /// only that sync happens. Without a core it does nothing more, and ResumeAsync calls it again
    /// once a core exists.
    /// </summary>
    public void ConfigureResourceBlocking(bool blockAds, bool blockImages, bool blockMedia, bool blockYouTube)
    {
        UpdateBlocking(blockAds, blockImages, blockMedia, blockYouTube);
        if (WebView?.CoreWebView2 is not { } core || _filterRegistered) return;

        _filterRegistered = true;
        // Requests matching no filter never reach this handler. A blocked request gets an empty
        // 403 response, so the page sees a failed load rather than a hang.
        core.WebResourceRequested += (_, e) =>
        {
            var uri = e.Request.Uri ?? string.Empty;
            // The start page's own styles/scripts/images stay served regardless of the filters.
            if (IsHomeUrl(uri)) return;
            if (!ShouldBlock(uri, e.ResourceContext)) return;
            e.Response = core.Environment.CreateWebResourceResponse(Stream.Null, 403, "Blocked", "Content-Type: text/plain");
        };
        // The handler is new, so the filter set is synced again: UpdateBlocking's earlier sync did
        // nothing because _filterRegistered was still false.
        SyncFilters();
    }

    /// <summary>Brings the registered request filters in line with the current blocking
    /// switches; <see cref="ShouldBlock"/> makes the final decision per request.</summary>
    private void SyncFilters()
    {
        var core = WebView?.CoreWebView2;
        if (core is null || !_filterRegistered) return;

        // Desired filters keyed by pattern and context. For example, with only image blocking on,
        // the set is just ("*", Image), and turning it off removes that one filter while leaving
        // ad patterns untouched.
        var want = new HashSet<(string, CoreWebView2WebResourceContext)>();
        if (_blockAds)
            foreach (var pattern in AdBlockList.FilterPatterns())
                want.Add((pattern, CoreWebView2WebResourceContext.All));
        if (_blockYouTube)
            foreach (var marker in YouTubeAdMarkers)
                want.Add(("*" + marker + "*", CoreWebView2WebResourceContext.All));
        if (_blockImages) want.Add(("*", CoreWebView2WebResourceContext.Image));
        if (_blockMedia) want.Add(("*", CoreWebView2WebResourceContext.Media));

        // Filters are diffed against what the core already has, so toggling one switch adds or
        // removes only its own patterns instead of re-registering hundreds.
        foreach (var stale in _filters.Except(want).ToList())
        {
            try
            {
                core.RemoveWebResourceRequestedFilter(stale.Item1, stale.Item2);
                _filters.Remove(stale);
            }
            catch { /* a corrupt pattern must not take the whole filter set down with it */ }
        }
        foreach (var fresh in want.Except(_filters).ToList())
        {
            try
            {
                core.AddWebResourceRequestedFilter(fresh.Item1, fresh.Item2);
                _filters.Add(fresh);
            }
            catch { /* a corrupt pattern must not take the whole filter set down with it */ }
        }
    }

    /// <summary>
    /// Mirrors exactly the filters registered on the current core; it is cleared with the core in
    /// Suspend.
    /// </summary>
    private readonly HashSet<(string, CoreWebView2WebResourceContext)> _filters = [];

    /// <summary>Flips request-level blocking on a running tab — the settings switches must not
    /// read as dead until the next navigation happens to rebuild the filter set.</summary>
    public void UpdateBlocking(bool blockAds, bool blockImages, bool blockMedia, bool blockYouTube)
    {
        _blockAds = blockAds; _blockImages = blockImages; _blockMedia = blockMedia; _blockYouTube = blockYouTube;
        SyncFilters();
        // Fire-and-forget: the script update is async and guarded by its own busy flag.
        _ = SyncYouTubeScriptAsync();
    }

    /// <summary>
    /// Filters only decide which requests raise the event; this repeats the per-switch checks,
    /// because a filter added for one switch can match requests another switch would let through.
    /// </summary>
    private bool ShouldBlock(string uri, CoreWebView2WebResourceContext context)
    {
        if (_blockImages && context == CoreWebView2WebResourceContext.Image) return true;
        if (_blockMedia && context == CoreWebView2WebResourceContext.Media) return true;
        if (_blockYouTube && IsYouTubeAd(uri)) return true;
        return _blockAds && AdBlockList.IsBlocked(uri);
    }

    private static bool IsYouTubeAd(string uri)
    {
        // Lower-cased because the markers are lower case and Contains is ordinal.
        var u = uri.ToLowerInvariant();
        foreach (var marker in YouTubeAdMarkers)
            if (u.Contains(marker)) return true;
        return false;
    }

    private static bool IsYouTubeHost(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https"
        && (uri.Host == "youtube.com" || uri.Host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>Registers the cosmetic YouTube cleaner (youtube-adblock.js) to run as each
    /// document is created, and removes it again when YouTube blocking is switched off.</summary>
    private async Task SyncYouTubeScriptAsync()
    {
        var core = WebView?.CoreWebView2;
        if (core == null) return;
        // If a call is already running, this one is merged into it, and the loop repeats with the
        // latest switch value. So two quick toggles still end with the registration matching
        // _blockYouTube.
        if (_ytScriptBusy) { _ytScriptDirty = true; return; }
        _ytScriptBusy = true;
        try
        {
            do
            {
                _ytScriptDirty = false;
                bool want = _blockYouTube;
                // With no script file, nothing is registered, and the cosmetic part of YouTube
                // blocking does nothing.
                if (want && _ytScriptId == null && YouTubeScript is { } src)
                    _ytScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(src);
                else if (!want && _ytScriptId != null)
                {
                    // The script stays registered until removed, but pages already running keep
                    // what it did until they reload.
                    core.RemoveScriptToExecuteOnDocumentCreated(_ytScriptId);
                    _ytScriptId = null;
                }
            } while (_ytScriptDirty);
        }
        catch { /* a tab torn down mid-call is not actionable */ }
        finally { _ytScriptBusy = false; }
    }

    /// <summary>Clicks the visible skip button with DevTools input events, at most once
    /// every 350 ms.</summary>
    private async Task ClickYouTubeSkipAsync(CoreWebView2 core)
    {
        // The page may ask repeatedly while one ad is on screen; requests within 350 ms of the
        // last accepted one are dropped.
        if ((DateTime.UtcNow - _lastSkipClick).TotalMilliseconds < 350) return;
        _lastSkipClick = DateTime.UtcNow;
        try
        {
            // Only while a real ad is on screen.
            var json = await core.ExecuteScriptAsync(
                "(() => { const p = document.querySelector('#movie_player');" +
                " if (!p || !p.classList.contains('ad-showing')) return null;" +
                " const b = [...document.querySelectorAll('.ytp-skip-ad-button, .ytp-ad-skip-button," +
                " .ytp-ad-skip-button-modern, .ytp-ad-skip-button-slot button')].find(e => e.getClientRects().length);" +
                " if (!b) return null;" +
                " const r = b.getBoundingClientRect(); return [r.left + r.width / 2, r.top + r.height / 2]; })()");
            // The page script returns either null or the button's centre in viewport coordinates,
            // such as [812.5, 540]; a null result parses as a Null value and stops here.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return;
            double x = doc.RootElement[0].GetDouble(), y = doc.RootElement[1].GetDouble();
            // Invariant formatting keeps the decimal point as a dot, so 812.5 is not written as
            // "812,5" under cultures that use a comma, which would break the JSON.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Move, press and release are sent in order, which the page receives as a real left
            // click at the button's centre.
            foreach (var type in new[] { "mouseMoved", "mousePressed", "mouseReleased" })
                await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                    $"{{\"type\":\"{type}\",\"x\":{x.ToString(inv)},\"y\":{y.ToString(inv)}," +
                    "\"button\":\"left\",\"clickCount\":1}");
        }
        catch { /* renderer mid-navigation */ }
    }

    /// <summary>The cosmetic cleaner, loaded from disk on first use.</summary>
    private static string? _ytScript;
    private static string? YouTubeScript
    {
        get
        {
            // Once the file is read, its text is cached for every tab. A missing or unreadable
            // file yields null, and each later call checks the disk again.
            if (_ytScript != null) return _ytScript;
            try
            {
                var file = Path.Combine(AppContext.BaseDirectory, "web", "inject", "youtube-adblock.js");
                if (File.Exists(file)) _ytScript = File.ReadAllText(file);
            }
            catch { /* missing file just means no cleaning */ }
            return _ytScript;
        }
    }

    /// <summary>True when leaving this tab running clearly serves the user — audio already
    /// playing, or a site for calls, chat or music. Everything else is frozen after it has
    /// been hidden for a while.</summary>
    public bool ShouldStayAwake
    {
        get
        {
            // Audio playing on any site keeps the tab awake; reading the property can throw before
            // the core is ready.
            try { if (WebView?.CoreWebView2?.IsDocumentPlayingAudio == true) return true; }
            catch { /* core not ready yet; host match below is enough */ }
            if (!Uri.TryCreate(Url, UriKind.Absolute, out var uri)) return false;
            foreach (var host in StayAwakeHosts)
                if (uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
                    || uri.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }

    public void SetForeground(bool foreground)
    {
        // Any pending slim-down or freeze from an earlier hide is cancelled on every call, so a
        // tab shown again within a minute is never frozen.
        _bgCts?.Cancel();
        _bgCts = null;
        var core = WebView?.CoreWebView2;
        if (core is null) return;
        try
        {
            WebView!.Visible = foreground;
            if (foreground)
            {
                core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal;
                // Covers the case where the freeze already happened before the tab came back.
                if (core.IsSuspended) { core.Resume(); Trace("wake (frozen) " + Url); }
                // Nothing to undo for a merely cancelled background job: if the timer
                // already ran, the resume above will bring the tab back.
            }
            else
            {
                Trace("to background " + Url);
                _bgCts = new CancellationTokenSource();
                // A fresh token per hide, so each hide starts its own timeline from zero.
                _ = BackgroundAsync(core, _bgCts.Token);
            }
        }
        catch { /* core may be mid-teardown */ }
    }

    /// <summary>After ten hidden seconds the renderer's memory target is lowered; after a
    /// minute the tab is frozen, unless it should stay awake or is still loading.</summary>
    private async Task BackgroundAsync(CoreWebView2 core, CancellationToken ct)
    {
        try
        {
            // Under ten seconds is "just an alt-tab away" — keep playback, polling and
            // scroll positions exactly as the user left them.
            await Task.Delay(TimeSpan.FromSeconds(10), ct);
            // At 10 seconds the memory target drops; the stay-awake check is made again at each
            // step because audio or the URL may have changed meanwhile.
            if (!ShouldStayAwake)
                core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;

            await Task.Delay(TimeSpan.FromSeconds(50), ct);
            // At 60 seconds in total the tab is frozen. A loading tab is left running, and is not
            // checked again until it is next hidden.
            if (!ShouldStayAwake && !IsLoading)
            {
                bool ok = await core.TrySuspendAsync();
                Trace($"freeze {Url}: {ok}");
            }
            else Trace($"stay awake {Url} (loading={IsLoading})");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Trace("freeze failed " + Url + ": " + (ex.InnerException?.Message ?? ex.Message)); }
    }

    /// <summary>Opt-in trace log, written to whitetide-trace.log in the folder named by the
    /// WHITETIDE_TRACE environment variable. Silent by default.</summary>
    internal static void Trace(string msg)
    {
        // Each call reads the environment variable, so logging starts or stops without a restart;
        // write failures are ignored.
        var dir = Environment.GetEnvironmentVariable("WHITETIDE_TRACE");
        if (string.IsNullOrEmpty(dir)) return;
        try { File.AppendAllText(Path.Combine(dir, "whitetide-trace.log"),
            $"{DateTime.Now:HH:mm:ss.fff} {msg}{Environment.NewLine}"); } catch { }
    }

    public void Navigate(string input, string searchTemplate)
    {
        var url = NormalizeInput(input, searchTemplate);
        // Before the core exists, the URL is only remembered for a later rebuild, and Url is left
        // unchanged.
        if (WebView?.CoreWebView2 is null) { _suspendedUrl = url; return; }
        // Url is set before Navigate so the host sees the target at once, before SourceChanged
        // fires.
        Url = url;
        WebView.CoreWebView2.Navigate(url);
    }

    public static string NormalizeInput(string input, string searchTemplate)
    {
        var text = (input ?? string.Empty).Trim();
        // Empty or whitespace input opens the start page.
        if (text.Length == 0) return HomeUrl;
        var hasScheme = text.Contains("://", StringComparison.Ordinal)
            || text.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("edge:", StringComparison.OrdinalIgnoreCase);
        var looksUrl = !text.Contains(' ')
            && (text.Contains('.') || text.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("localhost:", StringComparison.OrdinalIgnoreCase));
        if (hasScheme) return text;
        if (looksUrl) return "https://" + text;
        // Anything else is a search: "hello world" with no template becomes the DuckDuckGo URL
        // ending in "hello%20world".
        if (string.IsNullOrWhiteSpace(searchTemplate))
            searchTemplate = "https://duckduckgo.com/?q=";
        return searchTemplate + Uri.EscapeDataString(text);
    }

    /// <summary>
    /// Back and forward check the history first, so they do nothing at either end of it.
    /// </summary>
    public void GoBack() { if (WebView?.CoreWebView2?.CanGoBack == true) WebView.CoreWebView2.GoBack(); }
    public void GoForward() { if (WebView?.CoreWebView2?.CanGoForward == true) WebView.CoreWebView2.GoForward(); }
    public void Reload() => WebView?.CoreWebView2?.Reload();
    public void Stop() => WebView?.CoreWebView2?.Stop();
    public void OpenDevTools() => WebView?.CoreWebView2?.OpenDevToolsWindow();
    public bool CanGoBack => WebView?.CoreWebView2?.CanGoBack == true;
    public bool CanGoForward => WebView?.CoreWebView2?.CanGoForward == true;

    /// <summary>Posts a JSON web message to the page.</summary>
    public void PostJson(string json)
    {
        // Posting fails silently when there is no page or the core is being torn down.
        try { WebView?.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
    }

    public void Suspend()
    {
        // Only a live, unsuspended tab can be suspended; calling it twice does nothing.
        if (IsSuspended || WebView is null) return;
        _bgCts?.Cancel();
        _bgCts = null;
        // The current URL is kept so ResumeAsync can reload the same page.
        _suspendedUrl = Url;
        IsSuspended = true;
        IsLoading = false;
        // These flags and caches describe the core about to be disposed; clearing them lets
        // InitializeAsync and ConfigureResourceBlocking rebuild everything on the next core.
        _isInitialized = false;
        _filterRegistered = false;
        _filters.Clear();
        _ytScriptId = null;
        try
        {
            // WebView is cleared before disposal so no other call reaches a disposed control.
            var wv = WebView; WebView = null;
            View.Controls.Remove(wv);
            wv.Dispose();
        }
        catch { /* control tree already torn down */ }
        _host.TabChanged(this);
    }

    public async Task ResumeAsync()
    {
        if (!IsSuspended) return;
        IsSuspended = false;
        Trace("wake (discarded) " + _suspendedUrl);
        // InitializeAsync reuses the host's shared environment, and the blocking switches saved
        // before the suspend are applied to the new core.
        await InitializeAsync();
        ConfigureResourceBlocking(_blockAds, _blockImages, _blockMedia, _blockYouTube);
        if (WebView?.CoreWebView2 is not null)
        {
            // Url is set to the saved address before the navigation, so the host shows it at once.
            Url = _suspendedUrl;
            WebView.CoreWebView2.Navigate(_suspendedUrl);
        }
        _host.TabChanged(this);
    }

    /// <summary>
    /// The control is detached before it is disposed, then the favicon and panel follow; any
    /// failure during teardown is ignored.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (WebView is not null)
            {
                var wv = WebView; WebView = null;
                View.Controls.Remove(wv);
                wv.Dispose();
            }
            Favicon?.Dispose();
            View.Dispose();
        }
        catch { /* already disposed / detached */ }
    }
}
