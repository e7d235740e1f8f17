/*
 * Prepares and starts a Fabric Minecraft instance through a portable Prism Launcher kept under the
 * profile's "game" directory. Each public entry point that touches launcher files first takes an
 * exclusive lock file, so only one sign-in or launch prepares files at a time. Start then reads
 * the stored account and downloads and verifies Prism if needed. It closes a leftover launcher,
 * rewrites prismlauncher.cfg, syncs hash-checked mod files into the instance and runs Prism with a
 * Java wrapper pointing back at this executable. Settings and account files are written through
 * ReleaseStore.AtomicWrite as BOM-less UTF-8.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class MinecraftLaunch
{
    private const string PrismVersion = "11.1.1";
    /// <summary>
    /// Expected SHA-256 of the downloaded archive; EnsurePrism compares it with ReleaseStore.Hash
    /// of the zip before extracting anything.
    /// </summary>
    private const string PrismSha = "ab35a770fb06d89d2ccc098079db5db329fb4e68f42b72babd8b095efde3d2d7";
    private const string ArchiveUrl = "https://github.com/PrismLauncher/PrismLauncher/releases/download/" + PrismVersion + "/PrismLauncher-Windows-MSVC-Portable-" + PrismVersion + ".zip";
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    private readonly string home;
    /// <summary>
    /// Sign-in through OpenPrismSignIn uses this data directory, while SaveAccount writes to
    /// JnDataDirectory; readers prefer the latter when it holds an account.
    /// </summary>
    private string LegacyDataDirectory { get { return Path.Combine(home, "prism-data"); } }
    private string JnDataDirectory { get { return Path.Combine(home, "jn-prism-data"); } }
    private string JnAccountFile { get { return Path.Combine(JnDataDirectory, "accounts.json"); } }
    private string LocationFile { get { return Path.Combine(home, "install-folder.txt"); } }
    private string PrismExecutable { get { return Path.Combine(home, "prism-" + PrismVersion, "prismlauncher.exe"); } }

    internal MinecraftLaunch(string profileRoot)
    {
        home = Path.Combine(profileRoot, "game");
    }

    internal string AccountName
    {
        // Falls back to the legacy accounts file only when the JN file yields null.
        get { return GameAccount.Read(JnAccountFile) ?? GameAccount.Read(Path.Combine(LegacyDataDirectory, "accounts.json")); }
    }

    internal bool GameIsRunning { get { return PrismLaunchProgress.HasMinecraftProcess(PrismExecutable); } }

    internal void SaveAccount(Dictionary<string, object> account)
    {
        // The directory must exist before the lock is taken, because the lock only guards the
        // write.
        Directory.CreateDirectory(JnDataDirectory);
        using (FileStream launchLock = OpenLaunchLock())
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Always replaces the whole file with a one-account list, so any account saved before
            // is dropped.
            Dictionary<string, object>[] accounts = new Dictionary<string, object>[] { account };
            var state = new Dictionary<string, object> { { "formatVersion", 3 }, { "accounts", accounts } };
            WriteText(JnAccountFile, serializer.Serialize(state));
        }
    }

    internal string InstallFolder
    {
        get
        {
            // Returns the saved path without trailing newlines, or null when the file or the game
            // directory does not exist yet.
            try { return File.ReadAllText(LocationFile).TrimEnd('\r', '\n'); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
    }

    internal async Task<bool> OpenPrismSignIn(IProgress<string> progress, CancellationToken token)
    {
        Directory.CreateDirectory(home);
        string prism;
        using (FileStream launchLock = OpenLaunchLock())
        {
            // Download, settings and window opening happen under the lock; the lock is released
            // before waiting on the account chooser, so a long sign-in does not block a launch.
            prism = await EnsurePrism(progress, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            PrepareSettings(LegacyDataDirectory, InstallFolder, false);
            OpenPrism(prism, LegacyDataDirectory, "--show-window");
        }
        return await PrismLogin.OpenAccountChooser(prism, token).ConfigureAwait(false);
    }

    internal async Task Start(ServerTarget target, ModRelease release, string installedMods, string installFolder,
        IProgress<string> progress, IProgress<PrismLaunchProgress.Update> prismProgress, CancellationToken token)
    {
        Directory.CreateDirectory(home);
        using (FileStream launchLock = OpenLaunchLock())
        {
            string profile = GameAccount.Read(JnAccountFile);
            // Choosing the data directory by which file has an account keeps Prism's --dir, its
            // settings and the wrapper copy in the same place the profile came from.
            bool jnAccount = profile != null;
            string dataDirectory = jnAccount ? JnDataDirectory : LegacyDataDirectory;
            if (!jnAccount)
            {
                profile = GameAccount.Read(Path.Combine(dataDirectory, "accounts.json"));
            }
            if (profile == null)
            {
                throw new InvalidOperationException("Microsoft 계정을 먼저 연결해 주세요.");
            }
            string prism = await EnsurePrism(progress, token).ConfigureAwait(false);
            // The instance name carries the release revision, so each revision gets its own
            // instance folder and an earlier one is left untouched.
            string instance = "jn-test-" + release.Revision;
            string folder = Path.Combine(installFolder, "instances", instance);
            string minecraft = Path.Combine(folder, ".minecraft");
            string mods = Path.Combine(minecraft, "mods");
            progress.Report("Minecraft 1.21.11과 Fabric 모드를 준비하는 중이에요.");
            Directory.CreateDirectory(mods);
            // Checked after the mods folder exists but before CloseIdlePrism, so a running game is
            // reported instead of its launcher being killed.
            if (GameIsRunning)
            {
                throw new InvalidOperationException("Minecraft가 이미 실행 중이에요.");
            }
            CloseIdlePrism(prism, token);
            PrepareSettings(dataDirectory, installFolder, jnAccount);
            // The install folder is persisted only when it differs, to avoid rewriting an
            // unchanged file on every launch.
            if (InstallFolder != installFolder)
            {
                WriteText(LocationFile, installFolder);
            }

            // CreateIfMissing leaves existing instance files alone, so edits Prism or the user
            // made to them survive later launches.
            CreateIfMissing(Path.Combine(folder, "instance.cfg"), "name=CALSAVO 테스트 서버\nInstanceType=OneSix\niconKey=default\n");
            CreateIfMissing(Path.Combine(folder, "mmc-pack.json"),
                "{\"formatVersion\":1,\"components\":[{\"uid\":\"net.minecraft\",\"version\":\"1.21.11\",\"important\":true},{\"uid\":\"net.fabricmc.fabric-loader\",\"version\":\"0.20.1\"}]}");
            CreateIfMissing(Path.Combine(minecraft, "options.txt"), "lang:ko_kr\n");
            foreach (ModFile mod in release.Mods)
            {
                token.ThrowIfCancellationRequested();
                string source = Path.Combine(installedMods, mod.Name);
                string destination = Path.Combine(mods, mod.Name);
                using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The installed copy must match the release's size and SHA-256; a mismatch
                    // stops the launch rather than copying a damaged mod.
                    if (input.Length != mod.Size || ReleaseStore.Hash(input) != mod.Sha256)
                    {
                        throw new InvalidDataException("설치한 모드가 손상됐어요. " + mod.Name);
                    }
                    if (File.Exists(destination))
                    {
                        using (FileStream existing = File.OpenRead(destination))
                        {
                            // A destination that already matches is skipped, so unchanged mods are
                            // not rewritten on each launch.
                            if (existing.Length == mod.Size && ReleaseStore.Hash(existing) == mod.Sha256) continue;
                        }
                    }
                    // Rewinds the source in case hashing moved its position, so the copy starts at
                    // byte 0.
                    input.Position = 0;
                    ReleaseStore.AtomicWrite(destination, output => input.CopyTo(output));
                }
            }
            if (release.Server == ReleaseStore.Server)
            {
                await TestClientPack.Apply(minecraft, prismProgress, token).ConfigureAwait(false);
            }
            token.ThrowIfCancellationRequested();
            // Copies the running executable next to the Prism settings so the wrapper command
            // below can invoke it.
            string bridgeExe = Path.Combine(dataDirectory, "jn-java-bridge.exe");
            using (FileStream input = File.OpenRead(Assembly.GetExecutingAssembly().Location))
            {
                ReleaseStore.AtomicWrite(bridgeExe, output => input.CopyTo(output));
            }
            string settings = Path.Combine(dataDirectory, "prismlauncher.cfg");
            // Builds an ini value with escaped inner quotes; for bridge path
            // C:\d\jn-java-bridge.exe the value is "\"C:/d/jn-java-bridge.exe\" --jn-java-bridge".
            string wrapper = "\"\\\"" + bridgeExe.Replace('\\', '/') + "\\\" --jn-java-bridge\"";
            // Rereads the file PrepareSettings just wrote, so WrapperCommand is set on top of
            // those settings.
            WriteText(settings, Setting(File.ReadAllText(settings), "WrapperCommand", wrapper));
            PrismLaunchProgress monitor = new PrismLaunchProgress(prism, Path.Combine(minecraft, "logs", "latest.log"));
            using (PrismDesktop desktop = new PrismDesktop())
            using (Process process = desktop.StartPrism(prism, "--dir " + Quote(dataDirectory) + " --launch " + Quote(instance) + " --profile " + Quote(profile) + " --server " + Quote(target.Address), Path.GetDirectoryName(prism)))
            {
                try
                {
                    await desktop.Observe(() => monitor.Wait(process, prismProgress, token)).ConfigureAwait(false);
                }
                catch
                {
                    // On failure or cancellation, Prism is killed only while it is still running
                    // and no Minecraft process exists, so a game that already started keeps
                    // running.
                    if (!process.HasExited && !GameIsRunning) { process.Kill(); }
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Quotes one argument for the Windows command line: backslashes before a quote are doubled and
    /// the quote escaped, and trailing backslashes are doubled; C:\a\ becomes "C:\a\\" and a"b
    /// becomes "a\"b". Null becomes "".
    /// </summary>
    internal static string Quote(string value)
    {
        string escaped = Regex.Replace(value ?? "", "(\\\\*)\"", "$1$1\\\"");
        escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
        return "\"" + escaped + "\"";
    }

    private FileStream OpenLaunchLock()
    {
        // FileShare.None makes a second open fail with an IOException while the stream is held,
        // which serializes launches across threads and processes.
        return File.Open(Path.Combine(home, ".launch.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    private static void OpenPrism(string prism, string dataDirectory, string arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(prism, "--dir \"" + dataDirectory + "\" " + arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(prism)
        };
        // The process handle is released at once; Prism keeps running and is not waited on.
        using (Process.Start(startInfo)) { }
    }

    private static void CloseIdlePrism(string prism, CancellationToken token)
    {
        // Only launcher processes whose main module path equals this Prism executable are handled;
        // processes whose module cannot be read are skipped.
        foreach (Process process in Process.GetProcessesByName("prismlauncher"))
        using (process)
        {
            string executable;
            try { executable = process.MainModule.FileName; }
            catch (Win32Exception) { continue; }
            catch (InvalidOperationException) { continue; }
            if (!string.Equals(executable, prism, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                // A visible window on the input desktop is asked to close and given 80 waits of
                // 100 ms (about 8 seconds), after which the user is asked to finish sign-in and
                // close it.
                if (PrismDesktop.HasVisibleWindowOnInputDesktop((uint)process.Id))
                {
                    process.CloseMainWindow();
                    for (int attempt = 0; !process.WaitForExit(100); attempt++)
                    {
                        token.ThrowIfCancellationRequested();
                        if (attempt >= 79)
                        {
                            throw new IOException("Microsoft 계정 연결을 완료하고 로그인 창을 닫아 주세요.");
                        }
                    }
                    continue;
                }
                // A windowless Prism gets 500 ms to exit on its own before being treated as stuck.
                if (process.WaitForExit(500)) continue;
                token.ThrowIfCancellationRequested();
                if (PrismLaunchProgress.HasMinecraftProcess(prism))
                    throw new InvalidOperationException("Minecraft가 이미 실행 중이에요.");
                if (PrismDesktop.HasVisibleWindowOnInputDesktop((uint)process.Id))
                {
                    throw new IOException("Microsoft 계정 연결을 완료하고 로그인 창을 닫아 주세요.");
                }
                // Killed only after ruling out a running game and a newly visible window; it then
                // has 3 seconds to exit.
                process.Kill();
                if (!process.WaitForExit(3000))
                    throw new IOException("이전 게임 실행을 정리하지 못했어요. 잠시 후 다시 시도해 주세요.");
            }
            catch (InvalidOperationException)
            {
                // Any InvalidOperationException here, including the running-game one above, is
                // dropped only when the process has already exited; otherwise it propagates.
                if (!process.HasExited) throw;
            }
        }
    }

    private static void PrepareSettings(string dataDirectory, string folder, bool jnAccount)
    {
        Directory.CreateDirectory(dataDirectory);
        string settings = Path.Combine(dataDirectory, "prismlauncher.cfg");
        // A missing settings file starts from a minimal [General] section.
        string original = File.Exists(settings) ? File.ReadAllText(settings) : "[General]\nConfigVersion=1.3\n";
        string content = original;
        content = Setting(content, "Language", "ko");
        content = Setting(content, "ApplicationTheme", "dark");
        content = Setting(content, "IconTheme", "pe_colored");
        content = Setting(content, "AutomaticJavaSwitch", "true");
        content = Setting(content, "AutomaticJavaDownload", "true");
        content = Setting(content, "UserAskedAboutAutomaticJavaDownload", "true");
        content = Setting(content, "QuitAfterGameStop", "true");
        if (jnAccount)
        {
            // Only a profile stored in the JN account file overrides the launcher's Microsoft
            // client id.
            content = Setting(content, "MSAClientIDOverride", MinecraftSignIn.ClientId);
        }
        // With no known install folder, InstanceDir and JavaDir keep whatever Prism already has.
        if (folder != null)
        {
            content = Setting(content, "InstanceDir", IniPath(Path.Combine(folder, "instances")));
            content = Setting(content, "JavaDir", IniPath(Path.Combine(folder, "java")));
        }
        // The file is rewritten only when some value actually changed.
        if (content != original) WriteText(settings, content);
    }

    private static string IniPath(string path)
    {
        // Forward slashes avoid ini backslash escapes, # is escaped, and values with ; = or , are
        // quoted; D:\G;x becomes "D:/G;x".
        string escaped = path.Replace('\\', '/').Replace("#", "\\#");
        if (escaped.IndexOfAny(new char[] { ';', '=', ',' }) >= 0) return "\"" + escaped + "\"";
        return escaped;
    }

    private static string Setting(string content, string key, string value)
    {
        // Multiline anchor: only a line starting with exactly key= matches, and only the first
        // such line is replaced.
        Regex pattern = new Regex("(?m)^" + Regex.Escape(key) + "=[^\\r\\n]*");
        if (pattern.IsMatch(content))
        {
            return pattern.Replace(content, match => key + "=" + value, 1);
        }
        // A missing key is inserted right after the [General] header line, or a new section is
        // prepended when there is none.
        int section = content.IndexOf("[General]", StringComparison.Ordinal);
        if (section < 0)
        {
            return "[General]\n" + key + "=" + value + "\n" + content;
        }
        int line = content.IndexOf('\n', section);
        if (line < 0)
        {
            // A header at the very end with no newline gets the key appended on a new line.
            return content + "\n" + key + "=" + value + "\n";
        }
        return content.Insert(line + 1, key + "=" + value + "\n");
    }

    private async Task<string> EnsurePrism(IProgress<string> progress, CancellationToken token)
    {
        string directory = Path.Combine(home, "prism-" + PrismVersion);
        string executable = PrismExecutable;
        // An existing executable is trusted as installed; the directory name carries the version,
        // so a version change downloads anew.
        if (File.Exists(executable)) return executable;
        progress.Report("Prism Launcher를 내려받고 있어요. 처음 한 번만 진행돼요.");
        // A unique staging name keeps a failed or parallel attempt from colliding with leftover
        // files.
        string staging = Path.Combine(home, "prism-stage-" + Guid.NewGuid().ToString("N"));
        string archive = staging + ".zip";
        try
        {
            using (HttpClient client = new HttpClient())
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The linked source ends the download after three minutes or when the caller
                // cancels, whichever comes first.
                timeout.CancelAfter(TimeSpan.FromMinutes(3));
                using (HttpResponseMessage response = await client.GetAsync(ArchiveUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                    {
                        await input.CopyToAsync(output, 65536, timeout.Token).ConfigureAwait(false);
                    }
                }
            }
            using (FileStream input = File.OpenRead(archive))
            {
                if (ReleaseStore.Hash(input) != PrismSha)
                    throw new InvalidDataException("Prism Launcher 파일의 SHA-256이 일치하지 않아요.");
            }
            progress.Report("다운로드 파일을 확인했어요. 압축을 푸는 중이에요.");
            // Extraction happens only after the hash check, into staging, so the versioned
            // directory appears only once its executable has been confirmed.
            ZipFile.ExtractToDirectory(archive, staging);
            if (!File.Exists(Path.Combine(staging, "prismlauncher.exe")))
                throw new InvalidDataException("압축 안에서 Prism 실행 파일을 찾지 못했어요.");
            // After this move the staging path no longer exists, so the finally block only deletes
            // the archive.
            Directory.Move(staging, directory);
            return executable;
        }
        finally
        {
            // Cleanup runs on success and failure alike, removing the zip and any partial
            // extraction.
            if (File.Exists(archive)) File.Delete(archive);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    private static void CreateIfMissing(string file, string content)
    {
        // Existence is checked before writing; an existing file is never compared or updated.
        if (!File.Exists(file)) WriteText(file, content);
    }

    private static void WriteText(string file, string content)
    {
        ReleaseStore.AtomicWrite(file, stream =>
        {
            byte[] bytes = Utf8.GetBytes(content);
            stream.Write(bytes, 0, bytes.Length);
        });
    }
}
