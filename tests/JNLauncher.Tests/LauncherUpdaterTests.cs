/*
 * Tests the launcher self-update path against a local HTTP folder server. Publish writes a signed
 * launcher.json manifest into that folder, and LauncherUpdater reads it back through the server.
 * One test checks that Latest offers only a newer, correctly signed version. The other checks that
 * Stage rejects a served exe whose bytes do not match the manifest hash, and that it leaves no
 * partial update file beside the running assembly.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EltevelStudioOnboardingLauncher;
using Xunit;

public class LauncherUpdaterTests
{
    /// <summary>
    /// Signing key, read as base64 from LauncherPrivateKey.txt in the test output folder; if the
    /// file is not copied there, every test in the class fails when the type is initialised.
    /// </summary>
    private static readonly byte[] PrivateKey = Convert.FromBase64String(
        File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LauncherPrivateKey.txt")).Trim());

    /// <summary>
    /// Hashes the exe bytes into the manifest and signs it before writing, so the signature covers
    /// size, version and hash; it creates the launchers folder but puts no exe in it, leaving that
    /// to callers.
    /// </summary>
    private static LauncherManifest Publish(string folder, string version, byte[] exe)
    {
        LauncherManifest manifest = new LauncherManifest { VersionText = version, Size = exe.Length };
        using (MemoryStream bytes = new MemoryStream(exe)) manifest.Sha256 = ReleaseStore.Hash(bytes);
        manifest.Sign(PrivateKey);
        Directory.CreateDirectory(Path.Combine(folder, "launchers"));
        using (FileStream output = File.Create(Path.Combine(folder, "launcher.json"))) manifest.Write(output);
        return manifest;
    }

    [Fact]
    public async Task LatestOffersOnlyASignedNewerLauncher()
    {
        using (TempFolder publish = new TempFolder())
        using (FolderServer server = new FolderServer(publish.Path))
        using (LauncherUpdater updater = new LauncherUpdater(new Uri(server.Address, "release.json")))
        {
            // No launcher.json is served yet, so the server answers 404 and Latest gives null
            // instead of throwing.
            Assert.Null(await updater.Latest(CancellationToken.None));
            Publish(publish.Path, "1.0.1.0", new byte[] { 1, 2, 3 });
            Assert.Equal(new Version(1, 0, 1, 0), (await updater.Latest(CancellationToken.None)).Version);
            Publish(publish.Path, "1.0.0.0", new byte[] { 1, 2, 3 });
            Assert.Null(await updater.Latest(CancellationToken.None));
            string signed = File.ReadAllText(Path.Combine(publish.Path, "launcher.json"));
            // Raising the version in the text without signing again must fail the signature check,
            // which Latest reports as InvalidDataException.
            File.WriteAllText(Path.Combine(publish.Path, "launcher.json"), signed.Replace("1.0.0.0", "9.0.0.0"));
            await Assert.ThrowsAsync<InvalidDataException>(() => updater.Latest(CancellationToken.None));
        }
    }

    [Fact]
    public async Task StageRefusesADownloadThatIsNotThePublishedExe()
    {
        using (TempFolder publish = new TempFolder())
        using (FolderServer server = new FolderServer(publish.Path))
        using (LauncherUpdater updater = new LauncherUpdater(new Uri(server.Address, "release.json")))
        {
            LauncherManifest manifest = Publish(publish.Path, "1.0.1.0", new byte[] { 1, 2, 3, 4 });
            // Serves bytes that differ from the hashed ones, at the name the manifest hash points
            // to.
            File.WriteAllBytes(Path.Combine(publish.Path, "launchers", manifest.Sha256 + ".exe"), new byte[] { 4, 3, 2, 1 });
            await Assert.ThrowsAsync<InvalidDataException>(() => updater.Stage(manifest, CancellationToken.None));
            string exe = typeof(LauncherUpdater).Assembly.Location;
            // A failed Stage must not leave any .update-* file next to the launcher assembly.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(exe), Path.GetFileName(exe) + ".update-*"));
        }
    }
}
