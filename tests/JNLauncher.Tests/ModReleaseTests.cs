/*
 * Tests the mod release store and the client updater. ReleaseStore.InspectJar and Publish write a
 * release and hash-named objects into a publish folder. ModUpdates downloads that release through
 * a loopback folder server into a profile folder. PublishTwo sets up the two-jar release that four
 * of the tests build on, and the checks cover ordering, revision rules, damaged downloads and
 * plain HTTP.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ModReleaseTests
{
    /// <summary>
    /// Inspects b-mod before a-mod, so any sorted order read back comes from the store; it
    /// publishes against base revision 0, giving revision 1.
    /// </summary>
    private static ModRelease PublishTwo(TempFolder work, ReleaseStore store)
    {
        ModFile first = ReleaseStore.InspectJar(work.File("in/b-mod.jar", Jars.Fabric("b")));
        ModFile second = ReleaseStore.InspectJar(work.File("in/a-mod.jar", Jars.Fabric("a")));
        return store.Publish(new[] { first, second }, 0);
    }

    [Fact]
    public void PublishWritesReleaseAndObjectsThatReadBack()
    {
        using (TempFolder work = new TempFolder())
        {
            ReleaseStore store = new ReleaseStore(Path.Combine(work.Path, "publish"));
            ModRelease published = PublishTwo(work, store);
            ModRelease read = store.Read();
            Assert.Equal(1, read.Revision);
            // Mods come back sorted by name, whatever order they were published in.
            Assert.Equal(new[] { "a-mod.jar", "b-mod.jar" }, read.Mods.Select(mod => mod.Name));
            // SourcePath of a read mod points at the stored object, whose hash must equal the
            // recorded one.
            foreach (ModFile mod in read.Mods)
                using (FileStream stored = File.OpenRead(mod.SourcePath))
                    Assert.Equal(mod.Sha256, ReleaseStore.Hash(stored));
            Assert.Equal(published.PublishedAt, read.PublishedAt);
        }
    }

    [Fact]
    public void InspectAndPublishRefuseWhatDoesNotFit()
    {
        using (TempFolder work = new TempFolder())
        {
            // A jar without fabric.mod.json is refused as not being a Fabric mod.
            Assert.Throws<InvalidDataException>(() => ReleaseStore.InspectJar(work.File("plain.jar", Jars.Fabric("x", false))));
            ReleaseStore store = new ReleaseStore(Path.Combine(work.Path, "publish"));
            PublishTwo(work, store);
            ModFile again = ReleaseStore.InspectJar(work.File("in/c-mod.jar", Jars.Fabric("c")));
            // The second argument is the revision the caller expects to replace: 0 is stale once
            // revision 1 exists, so publishing fails, while 1 yields revision 2.
            Assert.Throws<InvalidOperationException>(() => store.Publish(new[] { again }, 0));
            Assert.Equal(2, store.Publish(new[] { again }, 1).Revision);
        }
    }

    [Fact]
    public async Task UpdatesDownloadThePublishedPackAndPointAtIt()
    {
        using (TempFolder work = new TempFolder())
        using (FolderServer server = new FolderServer(Path.Combine(work.Path, "publish")))
        {
            PublishTwo(work, new ReleaseStore(Path.Combine(work.Path, "publish")));
            using (ModUpdates updates = new ModUpdates(new Uri(server.Address, "release.json"), Path.Combine(work.Path, "profile")))
            {
                // A fresh profile reports revision 0.
                Assert.Equal(0, updates.InstalledRevision());
                ModRelease latest = await updates.Latest(CancellationToken.None);
                await updates.Apply(latest, new Recorder<string>(), CancellationToken.None);
                Assert.Equal(1, updates.InstalledRevision());
                // InstalledMods gives the folder of the pack for a revision; asking for a revision
                // that was never installed throws.
                string mods = updates.InstalledMods(1);
                Assert.Equal(Jars.Fabric("a"), File.ReadAllBytes(Path.Combine(mods, "a-mod.jar")));
                Assert.Throws<InvalidDataException>(() => updates.InstalledMods(2));
            }
        }
    }

    [Fact]
    public async Task DamagedObjectIsRefusedAndNoPackBecomesActive()
    {
        using (TempFolder work = new TempFolder())
        using (FolderServer server = new FolderServer(Path.Combine(work.Path, "publish")))
        {
            ModRelease release = PublishTwo(work, new ReleaseStore(Path.Combine(work.Path, "publish")));
            // Objects are stored as the sha256 plus .jar under objects; damaging only the second
            // one means Apply must refuse the release even though the other object is good.
            string damaged = Path.Combine(work.Path, "publish", "objects", release.Mods[1].Sha256 + ".jar");
            byte[] bytes = File.ReadAllBytes(damaged);
            bytes[bytes.Length / 2] ^= 0xFF;
            File.WriteAllBytes(damaged, bytes);
            string profile = Path.Combine(work.Path, "profile");
            using (ModUpdates updates = new ModUpdates(new Uri(server.Address, "release.json"), profile))
            {
                ModRelease latest = await updates.Latest(CancellationToken.None);
                await Assert.ThrowsAsync<InvalidDataException>(() => updates.Apply(latest, new Recorder<string>(), CancellationToken.None));
                // The failed Apply leaves the revision at 0 and packs empty; GetDirectories would
                // throw if packs did not exist, so Apply has created that folder.
                Assert.Equal(0, updates.InstalledRevision());
                Assert.Empty(Directory.GetDirectories(Path.Combine(profile, "packs")));
            }
        }
    }

    [Fact]
    public void UpdatesRefusePlainHttpAwayFromLoopback()
    {
        Assert.Throws<ArgumentException>(() => new ModUpdates(new Uri("http://updates.example/release.json"), Path.GetTempPath()));
    }
}
