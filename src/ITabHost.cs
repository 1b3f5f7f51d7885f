/*
 * Callbacks a browser tab makes to the window hosting it, covering changes, status text,
 * navigation, web messages, downloads, popups, close requests and shortcuts, plus the WebView2
 * environment the host exposes.
 */
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace LiteBrowser;

/// <summary>What a browser tab needs from the window that hosts it.</summary>
public interface ITabHost
{
    CoreWebView2Environment Environment { get; }

    void TabChanged(BrowserTab tab);
    void TabStatus(BrowserTab tab, string message);
    void TabNavigated(BrowserTab tab);
    void TabWebMessage(BrowserTab tab, string json);
    void TabDownload(BrowserTab tab, CoreWebView2DownloadOperation op);
    /// <summary>
    /// The host supplies, asynchronously, the tab that a popup opened from this tab goes into.
    /// </summary>
    Task<BrowserTab> TabPopupAsync(BrowserTab opener);
    void TabCloseRequested(BrowserTab tab);
    bool TabShortcut(BrowserTab tab, Keys keyData);
}
