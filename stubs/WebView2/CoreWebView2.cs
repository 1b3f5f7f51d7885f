// Plain stand-in for the WebView2 runtime, which is Windows-only (see README): only the members
// LiteBrowser calls, with the real package's names and shapes. It loads documents for real and
// shows each as plain text, but runs no script; the Page* calls stand for what only a page script
// could start, for tests.
using System.Drawing.Imaging;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2
{
    private static readonly HttpClient Http = new();
    private static readonly Regex Tag = new(@"<!--.*?-->|<![^>]*>|<(/?)([a-zA-Z][\w-]*)([^>]*)>", RegexOptions.Singleline);
    private const string Blocks = " br p div li tr h1 h2 h3 h4 h5 h6 ul ol table form section article header footer nav main pre hr ";

    private readonly WinForms.WebView2 _view;
    private readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Uri, CoreWebView2WebResourceContext Context)> _filters = [];
    private readonly Dictionary<string, string> _scripts = [];
    private readonly List<string> _history = [];
    private int _index = -1;
    private CancellationTokenSource? _load;
    private string? _faviconUri;
    private byte[] _favicon = [];
    private string _html = "";

    internal CoreWebView2(WinForms.WebView2 view, CoreWebView2Environment environment)
    {
        _view = view;
        Environment = environment;
    }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = "";
    public string StatusBarText { get; private set; } = "";
    public bool CanGoBack => _index > 0;
    public bool CanGoForward => _index < _history.Count - 1;
    public bool IsSuspended { get; private set; }
    public bool IsDocumentPlayingAudio { get; private set; }
    public bool ContainsFullScreenElement { get; private set; }
    public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
    public event EventHandler<object>? DocumentTitleChanged;
    public event EventHandler<CoreWebView2DOMContentLoadedEventArgs>? DOMContentLoaded;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<object>? FaviconChanged;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<object>? StatusBarTextChanged;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<object>? ContainsFullScreenElementChanged;
    public event EventHandler<object>? WindowCloseRequested;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

    /// <summary>
    /// The access kind is ignored in this stub, which serves the folder to every request, whereas
    /// WebView2 applies the given kind.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
        _folders[hostName] = folderPath;
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) => _filters.Add((uri, ResourceContext));
    public void RemoveWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) => _filters.Remove((uri, ResourceContext));

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        var id = Guid.NewGuid().ToString("N");
        _scripts[id] = javaScript;
        return Task.FromResult(id);
    }
    public void RemoveScriptToExecuteOnDocumentCreated(string id) => _scripts.Remove(id);
    // No script runs here: every script's result is null, every DevTools call answers empty.
    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");
    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => Task.FromResult("{}");
    public void PostWebMessageAsJson(string webMessageAsJson) { }

    /// <summary>
    /// The format is ignored: the bytes are always PNG, converted in LoadFaviconAsync, unlike
    /// WebView2, which returns the requested format.
    /// </summary>
    public Task<Stream> GetFaviconAsync(CoreWebView2FaviconImageFormat format) => Task.FromResult<Stream>(new MemoryStream(_favicon));
    /// <summary>
    /// Always reports success in this stub, whereas WebView2's TrySuspendAsync can report false.
    /// </summary>
    public Task<bool> TrySuspendAsync() => Task.FromResult(IsSuspended = true);
    public void Resume() => IsSuspended = false;

    /// <summary>
    /// Shows the loaded source as read-only text instead of opening the real DevTools window.
    /// </summary>
    public void OpenDevToolsWindow() => new Form
    {
        Text = "DevTools - " + Source, Width = 700, Height = 500,
        Controls = { new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = _html } },
    }.Show();

    public void Navigate(string uri) => _ = LoadAsync(uri, true);
    public void Reload() => _ = LoadAsync(Source, false);
    public void Stop() => _load?.Cancel();
    public void GoBack() { if (CanGoBack) _ = LoadAsync(_history[--_index], false); }
    public void GoForward() { if (CanGoForward) _ = LoadAsync(_history[++_index], false); }

    // What only a page script could start, as plain calls.
    public void PagePostMessage(string json) => WebMessageReceived?.Invoke(this, new(Source, json));
    public void PageClose() => WindowCloseRequested?.Invoke(this, EventArgs.Empty);
    public void PagePlayAudio(bool playing) => IsDocumentPlayingAudio = playing;
    public void PageFullScreen(bool on)
    {
        ContainsFullScreenElement = on;
        ContainsFullScreenElementChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void HoverLink(string uri)
    {
        if (uri == StatusBarText) return;
        StatusBarText = uri;
        StatusBarTextChanged?.Invoke(this, EventArgs.Empty);
    }

    internal async void OpenWindow(string uri)
    {
        var e = new CoreWebView2NewWindowRequestedEventArgs(uri);
        NewWindowRequested?.Invoke(this, e);
        if (e.Deferral is { } deferral) await deferral.Done.Task;
        // When no handler sets NewWindow, nothing opens in this stub, whereas WebView2 opens its
        // own popup window unless Handled is set.
        e.NewWindow?.Navigate(uri);
    }

    /// <summary>Raises WebResourceRequested when a registered filter matches; the handler's
    /// response, if any, answers the request in place of the real one.</summary>
    private CoreWebView2WebResourceResponse? Answer(string uri, CoreWebView2WebResourceContext context)
    {
        if (!_filters.Any(f => (f.Context == CoreWebView2WebResourceContext.All || f.Context == context)
                && Regex.IsMatch(uri, "^" + Regex.Escape(f.Uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase)))
            return null;
        var e = new CoreWebView2WebResourceRequestedEventArgs(new(uri), context);
        WebResourceRequested?.Invoke(this, e);
        return e.Response;
    }

    private async Task<(int Status, string Type, byte[] Body)> FetchAsync(string uri, CancellationToken ct)
    {
        if (uri == "about:blank") return (200, "text/html", []);
        var u = new Uri(uri);
        if (u.Scheme is "http" or "https" && !_folders.ContainsKey(u.Host))
        {
            using var r = await Http.GetAsync(u, ct);
            var type = r.Content.Headers.ContentDisposition?.DispositionType == "attachment" ? "attachment"
                : r.Content.Headers.ContentType?.MediaType ?? "";
            return ((int)r.StatusCode, type, await r.Content.ReadAsByteArrayAsync());
        }
        var path = u.IsFile ? u.LocalPath
            : _folders.TryGetValue(u.Host, out var folder) ? Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/')))
            : throw new NotSupportedException(u.Scheme);
        ct.ThrowIfCancellationRequested();
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return (200, ext is ".html" or ".htm" ? "text/html" : ext == ".txt" ? "text/plain" : "application/octet-stream", File.ReadAllBytes(path));
    }

    /// <summary>One navigation, with the real control's events in its order.</summary>
    private async Task LoadAsync(string uri, bool newEntry)
    {
        _load?.Cancel();
        var cts = _load = new CancellationTokenSource();
        await Task.Yield();
        NavigationStarting?.Invoke(this, new(uri));
        bool ok = false;
        var error = CoreWebView2WebErrorStatus.Unknown;
        try
        {
            var answer = Answer(uri, CoreWebView2WebResourceContext.Document);
            // Only a handler response's status code is used here; its Content is dropped and the
            // page stays empty, whereas WebView2 renders the response body.
            var (status, type, body) = answer is null ? await FetchAsync(uri, cts.Token) : (answer.StatusCode, "text/plain", []);
            cts.Token.ThrowIfCancellationRequested();
            // Anything other than HTML or plain text becomes a download in this stub, whereas
            // WebView2 displays types such as images itself.
            if (type is not ("text/html" or "text/plain"))
            {
                // No page: the navigation becomes a download and ends aborted.
                error = CoreWebView2WebErrorStatus.ConnectionAborted;
                Download(uri, body);
                return;
            }
            if (newEntry)
            {
                _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                _history.Add(uri);
                _index++;
            }
            Source = uri;
            SourceChanged?.Invoke(this, new());
            _html = Encoding.UTF8.GetString(body);
            string? icon = null;
            if (type == "text/plain") _view.Show(_html, []);
            else icon = Render(uri);
            var title = Regex.Match(_html, @"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var newTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : uri;
            if (newTitle != DocumentTitle)
            {
                DocumentTitle = newTitle;
                DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
            }
            DOMContentLoaded?.Invoke(this, new());
            if (icon != _faviconUri) await LoadFaviconAsync(icon, cts.Token);
            ok = status < 400;
        }
        catch (Exception ex)
        {
            error = cts.IsCancellationRequested ? CoreWebView2WebErrorStatus.OperationCanceled
                : ex is HttpRequestException ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown;
        }
        finally
        {
            NavigationCompleted?.Invoke(this, new(ok, error));
        }
    }

    private async void Download(string uri, byte[] body)
    {
        var name = Path.GetFileName(new Uri(uri).LocalPath);
        var op = new CoreWebView2DownloadOperation(Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads",
            name.Length > 0 ? name : "download"));
        DownloadStarting?.Invoke(this, new(op));
        await Task.Yield();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(op.ResultFilePath)!);
            // A file with the same name is overwritten in this stub, whereas WebView2 picks a new
            // name with a number added.
            File.WriteAllBytes(op.ResultFilePath, body);
            op.State = CoreWebView2DownloadState.Completed;
        }
        catch (IOException) { op.State = CoreWebView2DownloadState.Interrupted; }
        catch (UnauthorizedAccessException) { op.State = CoreWebView2DownloadState.Interrupted; }
        op.RaiseStateChanged();
    }

    private async Task LoadFaviconAsync(string? uri, CancellationToken ct)
    {
        _faviconUri = uri;
        _favicon = [];
        try
        {
            if (uri != null)
            {
                using var image = Image.FromStream(new MemoryStream((await FetchAsync(uri, ct)).Body));
                using var png = new MemoryStream();
                image.Save(png, ImageFormat.Png);
                _favicon = png.ToArray();
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested) { /* a broken icon is no icon */ }
        FaviconChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Shows the page as plain text with its links, one line per image or media item that
    /// was not blocked; asks for each resource through the filters. Returns the favicon's URL.</summary>
    private string? Render(string baseUri)
    {
        var text = new StringBuilder();
        var links = new List<(int Start, int Length, string Uri, bool Blank)>();
        (int Start, string Uri, bool Blank)? open = null;
        string? skip = null, icon = null;
        int pos = 0;
        void Append(string s)
        {
            s = Regex.Replace(WebUtility.HtmlDecode(s), @"\s+", " ");
            text.Append(text.Length == 0 || text[text.Length - 1] == '\n' ? s.TrimStart() : s);
        }
        void Line() { if (text.Length > 0 && text[text.Length - 1] != '\n') text.Append('\n'); }
        string? Url(string attrs, string name)
        {
            var m = Regex.Match(attrs, $@"\b{name}\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
            return m.Success && Uri.TryCreate(new Uri(baseUri), WebUtility.HtmlDecode(m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value), out var u)
                ? u.AbsoluteUri : null;
        }

        foreach (Match m in Tag.Matches(_html))
        {
            if (skip == null) Append(_html.Substring(pos, m.Index - pos));
            pos = m.Index + m.Length;
            var end = m.Groups[1].Length > 0;
            var name = m.Groups[2].Value.ToLowerInvariant();
            var attrs = m.Groups[3].Value;
            if (skip != null) { if (end && name == skip) skip = null; continue; }
            if (name.Length == 0) continue;
            var rel = Regex.Match(attrs, @"\brel\s*=\s*[""']?([^""'>]*)", RegexOptions.IgnoreCase).Groups[1].Value.ToLowerInvariant();
            switch (name)
            {
                case "script" or "style" or "title" when !end:
                    if (name == "script" && Url(attrs, "src") is { } script) Answer(script, CoreWebView2WebResourceContext.Script);
                    skip = name;
                    break;
                case "link" when rel.Contains("stylesheet") && Url(attrs, "href") is { } css:
                    Answer(css, CoreWebView2WebResourceContext.Stylesheet);
                    break;
                case "link" when rel.Split(' ').Contains("icon"):
                    icon ??= Url(attrs, "href");
                    break;
                case "img" or "video" or "audio" or "source" when Url(attrs, "src") is { } src:
                    var image = name == "img";
                    if (Answer(src, image ? CoreWebView2WebResourceContext.Image : CoreWebView2WebResourceContext.Media) != null) break;
                    Line();
                    text.Append($"[{(image ? "image" : "media")}: {Path.GetFileName(new Uri(src).LocalPath)}]\n");
                    break;
                case "a" when !end:
                    open = Url(attrs, "href") is { } href
                        ? (text.Length, href, Regex.IsMatch(attrs, @"\btarget\s*=\s*[""']?_blank", RegexOptions.IgnoreCase)) : null;
                    break;
                case "a":
                    if (open is { } a && text.Length > a.Start) links.Add((a.Start, text.Length - a.Start, a.Uri, a.Blank));
                    open = null;
                    break;
                default:
                    if (Blocks.Contains(" " + name + " ")) Line();
                    break;
            }
        }
        if (skip == null) Append(_html.Substring(pos));
        _view.Show(text.ToString(), links);
        return icon;
    }
}
