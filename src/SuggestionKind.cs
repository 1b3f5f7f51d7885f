/*
 * Three kinds of suggestion: visited pages, bookmarks and searches.
 */
namespace LiteBrowser;

public enum SuggestionKind
{
    Visited,
    Bookmark,
    Search
}
