// Plain stand-in for the WebView2 runtime, which is Windows-only (see README): the environment,
// settings, event arguments and enums that LiteBrowser uses, with the real package's names.
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    /// <summary>
    /// browserExecutableFolder is ignored and no runtime is searched for, so this never fails for a
    /// missing runtime, as WebView2's CreateAsync can.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }

    /// <summary>
    /// ReasonPhrase and Headers are dropped in this stub; WebView2 sends both with the response.
    /// </summary>
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) =>
        new(Content, StatusCode);
}

public sealed class CoreWebView2Settings
{
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsReputationCheckingRequired { get; set; } = true;
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
}

public sealed class CoreWebView2SourceChangedEventArgs : EventArgs;

public sealed class CoreWebView2DOMContentLoadedEventArgs : EventArgs;

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
}

public sealed class CoreWebView2Deferral
{
    internal readonly TaskCompletionSource<bool> Done = new();
    public void Complete() => Done.TrySetResult(true);
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    internal CoreWebView2Deferral? Deferral;
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
    public CoreWebView2? NewWindow { get; set; }
    public CoreWebView2Deferral GetDeferral() => Deferral ??= new();
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
{
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = webMessageAsJson;
}

public sealed class CoreWebView2DownloadOperation(string resultFilePath)
{
    public string ResultFilePath { get; } = resultFilePath;
    public CoreWebView2DownloadState State { get; internal set; }
    public event EventHandler<object>? StateChanged;
    internal void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation downloadOperation) : EventArgs
{
    public CoreWebView2DownloadOperation DownloadOperation { get; } = downloadOperation;
}

public sealed class CoreWebView2WebResourceRequest(string uri)
{
    public string Uri { get; } = uri;
}

public sealed class CoreWebView2WebResourceResponse(Stream content, int statusCode)
{
    public Stream Content { get; } = content;
    public int StatusCode { get; } = statusCode;
}

public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext resourceContext) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceContext ResourceContext { get; } = resourceContext;
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted, CannotConnect, OperationCanceled }
public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Script }
public enum CoreWebView2FaviconImageFormat { Png, Jpeg }
public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }
public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
