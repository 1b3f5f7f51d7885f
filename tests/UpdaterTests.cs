/*
 * Drives Updater on manifests written into a fresh temporary folder for each test, which Dispose
 * deletes with everything in it. CheckAsync reads update.json from a folder feed and returns null
 * when its version equals CurrentVersion. StageAsync and RunInstallerAsync are shown refusing
 * packages by checksum and by content. ApplyAndRestart is shown putting back an original whose
 * replacement can't be moved in.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using LiteBrowser;

namespace WhiteTide.Tests;

/// <summary>Updater as Settings > Updates calls it, on feeds written in a temp folder.</summary>
public class UpdaterTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wt-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Returns the folder itself, not the file, so CheckAsync is exercised as a folder feed.
    /// </summary>
    private string Feed(string manifest)
    {
        File.WriteAllText(Path.Combine(_dir, "update.json"), manifest);
        return _dir;
    }

    [Fact]
    public async Task FolderFeedWithANewerVersionGivesItsPackageBesideTheManifest()
    {
        var info = await Updater.CheckAsync(Feed("{\"version\":\"1.1.0\",\"package\":\"wt.zip\",\"notes\":\"Faster\"}"));
        Assert.Equal(new UpdateInfo("1.1.0", Path.Combine(_dir, "wt.zip"), null, "Faster", null), info);
    }

    [Fact]
    public async Task TheSameVersionGivesNoUpdate() =>
        Assert.Null(await Updater.CheckAsync(Feed("{\"version\":\"" + Updater.CurrentVersion + "\",\"package\":\"wt.zip\"}")));

    [Fact]
    public async Task AManifestWithoutPackageOrInstallerAMissingFileAnEmptyFeedAndPlainHttpThrow()
    {
        // One failure per line: no package or installer, a missing manifest, a blank feed, and a
        // plain http address.
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.CheckAsync(Feed("{\"version\":\"9.0\"}")));
        await Assert.ThrowsAsync<FileNotFoundException>(() => Updater.CheckAsync(Path.Combine(_dir, "none.json")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.CheckAsync(" "));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.CheckAsync("http://localhost:9/update.json"));
    }

    [Fact]
    public async Task StagingAndTheInstallerRefuseAWrongOrMissingChecksumAndAPackageWithoutTheProgram()
    {
        var zip = Path.Combine(_dir, "wt.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntry("readme.txt");
        // The archive holds only readme.txt, and the test expects StageAsync to refuse this
        // checksum.
        var info = new UpdateInfo("1.1.0", zip, new string('0', 64), "", null);
        var bad = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.StageAsync(info, null));
        Assert.Contains("checksum", bad.Message);
        // A refused checksum leaves no staged files folder under the program's directory.
        Assert.False(Directory.Exists(Path.Combine(AppContext.BaseDirectory, ".update", "files")));
        var none = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.StageAsync(info with { Sha256 = null }, null));
        Assert.Contains("no checksum", none.Message);
        // This info still carries the Sha256 set above, yet the installer is refused for having no
        // checksum.
        var setup = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.RunInstallerAsync(info with { InstallerLocation = zip }, null));
        Assert.Contains("no checksum", setup.Message);
        // Uppercase hex of the archive's real SHA-256, so this attempt gets past the checksum and
        // fails only on the missing program.
        var sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
        var noExe = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.StageAsync(info with { Sha256 = sha256 }, null));
        Assert.Contains("does not contain", noExe.Message);
    }

    [Fact]
    public void AFileThatCannotBeMovedInPutsTheOriginalBack()
    {
        // Named like the staged file and placed in the program's folder, so ApplyAndRestart has an
        // original to replace.
        var dest = Path.Combine(AppContext.BaseDirectory, "wt-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(dest, "old");
        var staged = Directory.CreateDirectory(Path.Combine(_dir, "files")).FullName;
        var src = Path.Combine(staged, Path.GetFileName(dest));
        File.WriteAllText(src, "new");
        try
        {
            var chattr = Process.Start("chattr", "+i " + src)!; // an immutable file can't be moved, even by root
            chattr.WaitForExit();
            Assert.Equal(0, chattr.ExitCode);
            Assert.Throws<UnauthorizedAccessException>(() => Updater.ApplyAndRestart(staged));
            // After the failed move, dest keeps its old text and no .old file is left beside it.
            Assert.Equal("old", File.ReadAllText(dest));
            Assert.False(File.Exists(dest + ".old"));
        }
        finally
        {
            // The flag must be cleared before Dispose, or Directory.Delete can't remove the file.
            Process.Start("chattr", "-i " + src)!.WaitForExit();
            File.Delete(dest);
            File.Delete(dest + ".old");
        }
    }
}
