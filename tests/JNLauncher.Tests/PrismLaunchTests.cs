/*
 * Tests PrismLaunchProgress.Wait, which follows the game log while a Prism process runs and
 * reports launch percentages. It also tests TestClientPack.Apply, which writes shipped client
 * files into a .minecraft folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class PrismLaunchTests
{
    [Fact]
    public async Task WaitFollowsTheGameLogUntilTheGameHasStarted()
    {
        using (TempFolder work = new TempFolder())
        {
            string log = Path.Combine(work.Path, "logs", "latest.log");
            Recorder<PrismLaunchProgress.Update> progress = new Recorder<PrismLaunchProgress.Update>();
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                // The current test process serves as the Prism process, so it stays alive; the log
                // file does not exist yet when Wait starts, so Wait has to cope with it appearing
                // later.
                Task wait = new PrismLaunchProgress(Path.Combine(work.Path, "prism", "prismlauncher.exe"), log)
                    .Wait(Process.GetCurrentProcess(), progress, timeout.Token);
                work.File("logs/latest.log", new byte[0]);
                File.AppendAllText(log, "[main/INFO] (FabricLoader) Loading 3 mods:\n[Render thread/INFO]: Setting user: Player\n");
                await Task.Delay(600);
                // After the first two lines the game has not started, so Wait is still pending 600
                // ms later.
                Assert.False(wait.IsCompleted);
                File.AppendAllText(log, "[Render thread/INFO]: Backend library: LWJGL\n[Render thread/INFO]: Sound engine started\n");
                // The last lines complete the start; the 20-second token cancels Wait if they are
                // never recognised.
                await wait;
            }
            // The first report carries no percent; the four log lines then give 25, 50, 75 and
            // 100.
            Assert.Null(progress.Reports[0].Percent);
            Assert.Equal(new int?[] { 25, 50, 75, 100 }, progress.Reports.Skip(1).Select(update => update.Percent));
        }
    }

    [Fact]
    public async Task WaitFailsWhenPrismExitsBeforeTheGame()
    {
        using (TempFolder work = new TempFolder())
        using (Process prism = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
        {
            prism.WaitForExit();
            // Wait turns a Prism exit before the game has started into IOException.
            await Assert.ThrowsAsync<IOException>(() => new PrismLaunchProgress(Path.Combine(work.Path, "prismlauncher.exe"),
                Path.Combine(work.Path, "latest.log")).Wait(prism, new Recorder<PrismLaunchProgress.Update>(), CancellationToken.None));
        }
    }

    [Fact]
    public async Task ClientPackWritesMissingOrChangedFiles()
    {
        using (TempFolder minecraft = new TempFolder())
        {
            string file = Path.Combine(minecraft.Path, "config", "jn-test-client.txt");
            Recorder<PrismLaunchProgress.Update> progress = new Recorder<PrismLaunchProgress.Update>();
            await TestClientPack.Apply(minecraft.Path, progress, CancellationToken.None);
            byte[] shipped = File.ReadAllBytes(file);
            Assert.NotEmpty(shipped);
            Assert.Equal(100, progress.Reports.Last().Percent);
            // Changing the file makes the next Apply write the shipped bytes back.
            File.WriteAllText(file, "changed");
            await TestClientPack.Apply(minecraft.Path, progress, CancellationToken.None);
            Assert.Equal(shipped, File.ReadAllBytes(file));
        }
    }
}
