namespace LiteBrowser;

/// <summary>The window's colours.</summary>
public static class Theme
{
    /// <summary>Tab panels and the start page (web/start.html uses the same #eef3f7).</summary>
    public static readonly Color Field = Color.FromArgb(0xEE, 0xF3, 0xF7);
}
