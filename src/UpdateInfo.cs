namespace LiteBrowser;

/// <summary>A newer version found by Updater.CheckAsync. PackageLocation is empty when the
/// manifest names only an installer.</summary>
public sealed record UpdateInfo(
    string Version, string PackageLocation, string? Sha256, string Notes, string? InstallerLocation,
    string? InstallerSha256 = null);
