/*
 * Enumerates icon names, including paired states such as Star and StarFilled, or Maximize and
 * Restore.
 */
namespace LiteBrowser;

public enum IconKind
{
    Back,
    Forward,
    Reload,
    Stop,
    Home,
    Star,
    StarFilled,
    Download,
    Update,
    Moon,
    Menu,
    Search,
    Plus,
    Close,
    Minimize,
    Maximize,
    Restore,
    History
}
