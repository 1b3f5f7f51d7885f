/*
 * Checks two rules without a window: how BrowserTab.NormalizeInput turns typed text into an
 * address or a search, and which URLs AdBlockList.IsBlocked matches.
 */
using LiteBrowser;

namespace WhiteTide.Tests;

public class RuleTests
{
    [Fact]
    public void NormalizeInputTellsAddressesFromSearches()
    {
        Assert.Equal("http://example.com/a?b=1", BrowserTab.NormalizeInput("http://example.com/a?b=1", ""));
        Assert.Equal("https://example.com", BrowserTab.NormalizeInput("  example.com ", ""));
        Assert.Equal("https://localhost:8080", BrowserTab.NormalizeInput("localhost:8080", ""));
        Assert.Equal("https://duckduckgo.com/?q=hello%20world", BrowserTab.NormalizeInput("hello world", ""));
        // A space makes this a search despite the dot, and a non-empty second argument replaces
        // the default search prefix.
        Assert.Equal("https://search.test/?s=a.b%20c", BrowserTab.NormalizeInput("a.b c", "https://search.test/?s="));
        Assert.Equal(BrowserTab.HomeUrl, BrowserTab.NormalizeInput(" ", ""));
    }

    [Fact]
    public void AdBlockListBlocksListedDomainsAndTheirSubdomainsOnly()
    {
        Assert.True(AdBlockList.IsBlocked("https://doubleclick.net/x"));
        Assert.True(AdBlockList.IsBlocked("https://stats.g.doubleclick.net/x"));
        // A listed domain must match whole labels, and a listed name in the query string doesn't
        // count.
        Assert.False(AdBlockList.IsBlocked("https://notdoubleclick.net/x"));
        Assert.False(AdBlockList.IsBlocked("https://example.com/?ref=doubleclick.net"));
    }
}
