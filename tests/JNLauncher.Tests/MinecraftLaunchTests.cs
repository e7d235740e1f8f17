/*
 * Tests MinecraftLaunch in a temporary profile folder. It checks which account name
 * MinecraftLaunch reports from its own saved account and from Prism's accounts.json. It also
 * checks how Start lays out a Prism instance before refusing a mod whose bytes no longer match the
 * release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class MinecraftLaunchTests
{
    /// <summary>
    /// Builds one account entry in the shape these tests save: an active MSA account with the
    /// sign-in client id, a fixed profile id and token fields.
    /// </summary>
    private static Dictionary<string, object> Account(string name)
    {
        return new Dictionary<string, object> {
            { "type", "MSA" }, { "active", true }, { "msa-client-id", MinecraftSignIn.ClientId },
            { "profile", new { id = "0123456789abcdef0123456789abcdef", name = name } },
            { "msa", new { accessToken = "a", refreshToken = "r", issuedAt = 1L, expiresAt = 2L } }
        };
    }

    [Fact]
    public void AccountNameReadsTheSavedAccountThenPrismsOwn()
    {
        using (TempFolder profile = new TempFolder())
        {
            MinecraftLaunch launch = new MinecraftLaunch(profile.Path);
            Assert.Null(launch.AccountName);
            // The first entry has no profile and is passed over; the third is marked active.
            string prismAccounts = "{\"formatVersion\":3,\"accounts\":[{\"type\":\"MSA\"},"
                + "{\"profile\":{\"id\":\"1\",\"name\":\"FirstPlayer\"}},"
                + "{\"active\":true,\"profile\":{\"id\":\"2\",\"name\":\"ActivePlayer\"}}]}";
            profile.File("game/prism-data/accounts.json", Encoding.UTF8.GetBytes(prismAccounts));
            // With an active entry present, its name wins over earlier entries.
            Assert.Equal("ActivePlayer", launch.AccountName);
            profile.File("game/prism-data/accounts.json", Encoding.UTF8.GetBytes(prismAccounts.Replace("\"active\":true,", "")));
            // Without an active flag, the first entry that has a profile is used, here
            // FirstPlayer.
            Assert.Equal("FirstPlayer", launch.AccountName);
            launch.SaveAccount(Account("JnPlayer"));
            // A saved account takes precedence over Prism's accounts.json.
            Assert.Equal("JnPlayer", launch.AccountName);
        }
    }

    [Fact]
    public async Task StartLaysOutTheInstanceAndStopsAtADamagedMod()
    {
        using (TempFolder profile = new TempFolder())
        {
            profile.File("game/prism-11.1.1/prismlauncher.exe", new byte[] { 0 });
            // Both jars are inspected while intact, so the release records the hashes of the
            // original bytes.
            byte[] good = Jars.Fabric("good"), bad = Jars.Fabric("bad");
            string installed = Path.GetDirectoryName(profile.File("installed/a-good.jar", good));
            ModRelease release = new ModRelease { Server = "test", Revision = 3, Mods = new List<ModFile> {
                ReleaseStore.InspectJar(Path.Combine(installed, "a-good.jar")),
                ReleaseStore.InspectJar(profile.File("installed/b-bad.jar", bad)) } };
            // Flipping one byte in the middle and rewriting b-bad.jar makes the installed file
            // differ from its recorded hash.
            bad[bad.Length / 2] ^= 0xFF;
            profile.File("installed/b-bad.jar", bad);
            string folder = Path.Combine(profile.Path, "CALSAVO Launcher");
            MinecraftLaunch launch = new MinecraftLaunch(profile.Path);
            ServerTarget target = new ServerTarget("127.0.0.1", 25565);
            Func<Task> start = () => launch.Start(target, release, installed, folder, new Recorder<string>(),
                new Recorder<PrismLaunchProgress.Update>(), CancellationToken.None);

            // With no saved account Start refuses with InvalidOperationException; after one is
            // saved, the same call gets further and stops at the damaged jar.
            await Assert.ThrowsAsync<InvalidOperationException>(start);
            launch.SaveAccount(Account("JnPlayer"));
            await Assert.ThrowsAsync<InvalidDataException>(start);

            // The instance folder name joins server and revision: Server test and Revision 3 give
            // jn-test-3.
            string instance = Path.Combine(folder, "instances", "jn-test-3");
            Assert.True(File.Exists(Path.Combine(instance, "instance.cfg")));
            Assert.Contains("1.21.11", File.ReadAllText(Path.Combine(instance, "mmc-pack.json")));
            Assert.Equal("lang:ko_kr\n", File.ReadAllText(Path.Combine(instance, ".minecraft", "options.txt")));
            Assert.Equal(good, File.ReadAllBytes(Path.Combine(instance, ".minecraft", "mods", "a-good.jar")));
            // The intact jar is copied into mods, but the damaged one is not.
            Assert.False(File.Exists(Path.Combine(instance, ".minecraft", "mods", "b-bad.jar")));
            Assert.Equal(folder, launch.InstallFolder);
            string settings = File.ReadAllText(Path.Combine(profile.Path, "game", "jn-prism-data", "prismlauncher.cfg"));
            // Prism's settings under game/jn-prism-data carry the sign-in client id as
            // MSAClientIDOverride.
            Assert.Contains("MSAClientIDOverride=" + MinecraftSignIn.ClientId + "\n", settings);
        }
    }
}
