using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace LiteBrowser;

/// <summary>
/// Self-updating from a JSON manifest (update.json). The feed can be a web address, a local
/// file or a local folder; web addresses must use https. The manifest names a version, a package
/// (ZIP) and/or an installer, each with its SHA-256 checksum ("sha256", "installerSha256").
/// </summary>
public static class Updater
{
    const string StagingFolder = ".update";

    public static string CurrentVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }

    /// <summary>
    /// The update feed compiled into this build (an "UpdateFeed" assembly metadata attribute).
    /// Empty when the build has none.
    /// </summary>
    public static string DefaultFeed =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "UpdateFeed")?.Value ?? "";

    static string AppDir => AppContext.BaseDirectory;

    /// <summary>True when <paramref name="latest"/> is a newer version than <paramref name="current"/>.</summary>
    public static bool IsNewer(string latest, string current)
    {
        var a = Parse(latest);
        var b = Parse(current);
        return a is not null && b is not null && a > b;
    }

    static bool IsWeb(string s) =>
        s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        s.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves the feed address to the specific JSON to read. Accepts:
    ///  - a web URL ending in .json -> used as-is
    ///  - a web URL -> treated as the hosting folder, so "/update.json" is added
    ///  - a local file path -> used as-is
    ///  - a local folder -> "update.json" is added
    /// </summary>
    static string ManifestLocation(string feed)
    {
        feed = feed.Trim().Trim('"');
        if (IsWeb(feed))
        {
            return feed.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? feed
                : feed.TrimEnd('/') + "/update.json";
        }
        return Directory.Exists(feed) ? Path.Combine(feed, "update.json") : feed;
    }

    /// <summary>Turns a manifest address into an absolute one, relative to that manifest.</summary>
    static string Resolve(string manifestLocation, string relative)
    {
        if (IsWeb(relative) || Path.IsPathRooted(relative))
        {
            return relative;
        }
        if (IsWeb(manifestLocation))
        {
            return new Uri(new Uri(manifestLocation), relative).AbsoluteUri;
        }
        return Path.Combine(Path.GetDirectoryName(manifestLocation) ?? "", relative);
    }

    static HttpClient NewHttp(string location)
    {
        if (!location.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Updates are only downloaded over https: " + location);
        }
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("WhiteTide/" + CurrentVersion);
        return c;
    }

    /// <summary>
    /// Checks the feed for a newer version. Returns the update, or null if there is none.
    /// Throws if the feed can't be read or the manifest names nothing to install.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(string feed)
    {
        if (string.IsNullOrWhiteSpace(feed))
        {
            throw new InvalidOperationException("No update source is set. Add one in Settings > Updates.");
        }

        var manifestLoc = ManifestLocation(feed);
        string raw;
        if (IsWeb(manifestLoc))
        {
            using var http = NewHttp(manifestLoc);
            http.Timeout = TimeSpan.FromSeconds(15);
            raw = await http.GetStringAsync(manifestLoc);
        }
        else
        {
            if (!File.Exists(manifestLoc))
            {
                throw new FileNotFoundException("Update file not found: " + manifestLoc);
            }
            raw = await File.ReadAllTextAsync(manifestLoc);
        }

        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        var version = Text(root, "version");
        if (!IsNewer(version, CurrentVersion))
        {
            return null;
        }

        var pkg = Text(root, "package");
        var installer = Text(root, "installer");
        if (string.IsNullOrEmpty(pkg) && string.IsNullOrEmpty(installer))
        {
            throw new InvalidDataException("update.json has no \"package\" or \"installer\" entry.");
        }

        return new UpdateInfo(
            Version: version,
            PackageLocation: string.IsNullOrEmpty(pkg) ? "" : Resolve(manifestLoc, pkg),
            Sha256: string.IsNullOrEmpty(Text(root, "sha256")) ? null : Text(root, "sha256"),
            Notes: Text(root, "notes"),
            InstallerLocation: string.IsNullOrEmpty(installer) ? null : Resolve(manifestLoc, installer),
            InstallerSha256: string.IsNullOrEmpty(Text(root, "installerSha256")) ? null : Text(root, "installerSha256"));
    }

    /// <summary>
    /// True if the app can overwrite its own files and restart - i.e. it's NOT sitting in
    /// somewhere like Program Files. A silent updater in that spot would only fail later,
    /// after the download, so we check up front.
    /// </summary>
    public static bool CanSelfUpdate()
    {
        try
        {
            var test = Path.Combine(AppDir, ".write-test-" + Environment.ProcessId);
            File.WriteAllText(test, "");
            File.Delete(test);
            return true;
        }
        catch
        {
            return false;
        }
    }

    static async Task CopyToFileAsync(string location, string dest, IProgress<int>? progress)
    {
        if (IsWeb(location))
        {
            using var http = NewHttp(location);
            using var resp = await http.GetAsync(location, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? -1;
            using var src = await resp.Content.ReadAsStreamAsync();
            using var dst = File.Create(dest);
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                if (total > 0)
                {
                    progress?.Report((int)(done * 100 / total));
                }
            }
        }
        else
        {
            if (!File.Exists(location))
            {
                throw new FileNotFoundException("Update package not found: " + location);
            }
            using var src = File.OpenRead(location);
            using var dst = File.Create(dest);
            await src.CopyToAsync(dst);
            progress?.Report(100);
        }
    }

    static void VerifyHash(string file, string? expected)
    {
        if (string.IsNullOrWhiteSpace(expected))
        {
            throw new InvalidDataException("The update has no checksum in update.json. It was not installed.");
        }
        using var fs = File.OpenRead(file);
        var actual = Convert.ToHexString(SHA256.HashData(fs));
        if (!actual.Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The update package failed its checksum. It was not installed.");
        }
    }

    public static async Task<string> StageAsync(UpdateInfo info, IProgress<int>? progress)
    {
        var staging = Path.Combine(AppDir, StagingFolder);
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, true);
        }
        Directory.CreateDirectory(staging);

        var zip = Path.Combine(Path.GetTempPath(), $"WhiteTide-{info.Version}-{Guid.NewGuid():N}.zip");
        try
        {
            await CopyToFileAsync(info.PackageLocation, zip, progress);
            VerifyHash(zip, info.Sha256);

            var filesDir = Path.Combine(staging, "files");
            ZipFile.ExtractToDirectory(zip, filesDir);

            var exeName = Path.GetFileName(Environment.ProcessPath ?? "WhiteTide.exe");
            if (!File.Exists(Path.Combine(filesDir, exeName)))
            {
                throw new InvalidDataException($"The update package does not contain {exeName}.");
            }

            return filesDir;
        }
        finally
        {
            try { File.Delete(zip); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Swaps the downloaded files into the app folder, keeping the replaced ones as .old
    /// backups, then starts the new build, which waits for this process to exit. If a swap
    /// fails, the originals are put back before rethrowing.
    /// </summary>
    public static void ApplyAndRestart(string stagedFiles)
    {
        var rollback = new List<(string dest, string? backup)>();

        try
        {
            foreach (var src in Directory.GetFiles(stagedFiles, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(stagedFiles, src);
                var dest = Path.Combine(AppDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

                string? backup = null;
                if (File.Exists(dest))
                {
                    backup = dest + ".old";
                    try
                    {
                        if (File.Exists(backup))
                        {
                            File.Delete(backup);
                        }
                    }
                    catch
                    {
                        backup = dest + "." + Guid.NewGuid().ToString("N") + ".old";
                    }
                    File.Move(dest, backup);
                }
                rollback.Add((dest, backup));
                File.Move(src, dest);
            }
        }
        catch
        {
            for (var i = rollback.Count - 1; i >= 0; i--)
            {
                var (dest, backup) = rollback[i];
                try
                {
                    if (File.Exists(dest))
                    {
                        File.Delete(dest);
                    }
                    if (backup is not null)
                    {
                        File.Move(backup, dest);
                    }
                }
                catch { /* best effort */ }
            }
            throw;
        }

        var exe = Environment.ProcessPath ?? Path.Combine(AppDir, "WhiteTide.exe");
        Process.Start(new ProcessStartInfo
        {
            FileName = exe,
            Arguments = "--wait-pid " + Environment.ProcessId + " --updated",
            UseShellExecute = false,
            WorkingDirectory = AppDir
        });
    }

    /// <summary>
    /// Fallback when the install folder isn't writable: download the installer to a temp
    /// file, check its checksum and run it with /SILENT /CLOSEAPPLICATIONS.
    /// </summary>
    public static async Task RunInstallerAsync(UpdateInfo info, IProgress<int>? progress)
    {
        if (info.InstallerLocation is null)
        {
            throw new InvalidOperationException(
                "White Tide is installed in a folder it can't write to, and this update has no installer.\n" +
                "Reinstall White Tide for the current user only to get one-click updates.");
        }
        var exe = Path.Combine(Path.GetTempPath(), "WhiteTide-Setup-" + info.Version + ".exe");
        await CopyToFileAsync(info.InstallerLocation, exe, progress);
        VerifyHash(exe, info.InstallerSha256);
        Process.Start(new ProcessStartInfo
        {
            FileName = exe,
            Arguments = "/SILENT /CLOSEAPPLICATIONS",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Runs after a successful update: removes the .old backups and the staging folder.
    /// Safe to call on every start; does nothing when there's nothing to clean up.
    /// </summary>
    public static void CleanupOldFiles()
    {
        try
        {
            foreach (var old in Directory.GetFiles(AppDir, "*.old", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(old);
                }
                catch
                {
                    // still in use
                }
            }
            var staging = Path.Combine(AppDir, StagingFolder);
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }
        }
        catch
        {
            // best effort
        }
    }

    // ---------- versions ----------

    internal static Version? Parse(string s)
    {
        s = (s ?? "").Trim().TrimStart('v', 'V');
        return System.Version.TryParse(s, out var v) ? v : null;
    }

    // ---------- tiny JSON reads ----------

    static string Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "")
            : "";
}
