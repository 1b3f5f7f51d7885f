// Plain stand-in for the WebView2 WinForms control (the runtime is Windows-only; see README): it
// shows the current document as plain text in which each link can be clicked.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly PageLabel _page = new() { AutoSize = true, Location = new Point(8, 8) };
    private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };

    public WebView2()
    {
        _scroll.Controls.Add(_page);
        Controls.Add(_scroll);
        _page.LinkClicked += (_, e) => Follow(e.Link);
        _page.MouseMove += (_, e) => CoreWebView2?.HoverLink(_page.At(e.Location)?.Name ?? "");
        _page.MouseLeave += (_, _) => CoreWebView2?.HoverLink("");
        // Keys pressed in the page reach KeyDown, as the real control's accelerator keys do.
        _page.KeyDown += (_, e) => OnKeyDown(e);
    }

    // Not annotated, as in the real package: null only until EnsureCoreWebView2Async completes.
#nullable disable annotations
    public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore annotations

    public Color DefaultBackgroundColor
    {
        get => _scroll.BackColor;
        set => _scroll.BackColor = _page.BackColor = value;
    }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) =>
        CoreWebView2 ??= new CoreWebView2(this, environment ?? await CoreWebView2Environment.CreateAsync());

    /// <summary>For tests: a click on the page's link number <paramref name="index"/>.</summary>
    public void ClickLink(int index) => Follow(_page.Links[index]);

    private void Follow(LinkLabel.Link link)
    {
        if (link.Tag is true) CoreWebView2?.OpenWindow(link.Name);
        else CoreWebView2?.Navigate(link.Name);
    }

    internal void Show(string text, List<(int Start, int Length, string Uri, bool Blank)> links)
    {
        // Text stays readable as the control's own, as what the page shows.
        Text = _page.Text = text;
        _page.Links.Clear();
        foreach (var (start, length, uri, blank) in links)
            _page.Links.Add(new LinkLabel.Link(start, length) { Name = uri, Tag = blank });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Stop();
        base.Dispose(disposing);
    }

    private sealed class PageLabel : LinkLabel
    {
        public Link? At(Point p) => PointInLink(p.X, p.Y);
    }
}
