namespace LiteBrowser;

/// <summary>A short built-in list of well-known ad and tracking domains.</summary>
public static class AdBlockList
{
    private static readonly string[] Domains =
    [
        "doubleclick.net", "googlesyndication.com", "googleadservices.com", "google-analytics.com",
        "googletagmanager.com", "googletagservices.com", "adnxs.com", "amazon-adsystem.com",
        "adsrvr.org", "criteo.com", "criteo.net", "taboola.com", "outbrain.com", "pubmatic.com",
        "rubiconproject.com", "openx.net", "moatads.com", "scorecardresearch.com", "quantserve.com",
    ];

    /// <summary>True when the URL's host is a listed domain or lies under one.</summary>
    public static bool IsBlocked(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u)
        && Domains.Any(d => u.Host.Equals(d, StringComparison.OrdinalIgnoreCase)
                            || u.Host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));

    /// <summary>One WebView2 filter per domain; each matches every URL that names the domain, a
    /// superset of what IsBlocked accepts, which makes the final decision.</summary>
    public static IEnumerable<string> FilterPatterns() => Domains.Select(d => "*" + d + "*");
}
