/*
 * Tracks game start-up by polling a log file. Every 250 ms, Wait reads only the bytes appended
 * since the last complete line and advances through the fixed Stages table, reporting each Update
 * until the last stage is seen. ProcessIds finds processes by name and executable path. Wait uses
 * HasMinecraftProcess to tell a finished Prism whose game still runs from one that stopped early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Prism이 게임을 시작하는 과정을 latest.log로 따라가요.</summary>
internal sealed class PrismLaunchProgress
{
    internal sealed class Update
    {
        internal Update(string message, int? percent)
        {
            Message = message;
            Percent = percent;
        }

        internal string Message { get; private set; }
        internal int? Percent { get; private set; }
    }

    /// <summary>
    /// Ordered by progress; a stage is reported only when it lies beyond the current one.
    /// </summary>
    private static readonly Tuple<Regex, Update>[] Stages =
    {
        Tuple.Create(new Regex("Loading \\d+ mods"), new Update("Minecraft가 모드를 불러오고 있어요.", 25)),
        Tuple.Create(new Regex("Setting user: "), new Update("Microsoft 계정으로 로그인하고 있어요.", 50)),
        Tuple.Create(new Regex("Backend library: "), new Update("게임 화면을 준비하고 있어요.", 75)),
        Tuple.Create(new Regex("Sound engine started"), new Update("Minecraft를 시작했어요.", 100))
    };
    private readonly string prism;
    private readonly string latestLog;

    internal PrismLaunchProgress(string prism, string latestLog)
    {
        this.prism = prism;
        this.latestLog = latestLog;
    }

    /// <summary>이 런처의 Prism 폴더 옆에 둔 jn-java-bridge.exe가 실행 중이면 게임이 실행 중이에요.</summary>
    internal static bool HasMinecraftProcess(string prism)
    {
        // The root is the grandparent of the Prism path, so C:\L\prism\prismlauncher.exe gives
        // C:\L\. The trailing separator keeps C:\L2\ from matching.
        string root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(prism))) + Path.DirectorySeparatorChar;
        return ProcessIds("jn-java-bridge", executable => executable.StartsWith(root, StringComparison.OrdinalIgnoreCase)).Count > 0;
    }

    /// <summary>이름이 같은 프로세스 중 실행 파일 경로를 읽을 수 있고 조건에 맞는 것들의 ID예요.</summary>
    internal static List<int> ProcessIds(string name, Func<string, bool> matches)
    {
        List<int> found = new List<int>();
        foreach (Process process in Process.GetProcessesByName(name))
        using (process)
        {
            // MainModule throws Win32Exception when access is denied and InvalidOperationException
            // once the process has exited; such processes are skipped.
            try { if (matches(process.MainModule.FileName)) found.Add(process.Id); }
            catch (Win32Exception) { }
            catch (InvalidOperationException) { }
        }
        return found;
    }

    internal async Task Wait(Process prism, IProgress<Update> progress, CancellationToken token)
    {
        DateTime started = DateTime.UtcNow;
        long position = 0;
        int stage = -1;
        progress.Report(new Update("Prism이 Java와 게임 파일을 준비하고 있어요.", null));
        while (true)
        {
            // Sampled before reading so that output written just before Prism exits is still
            // scanned.
            bool exited = prism.HasExited;
            // A log last written before Wait began belongs to an earlier run and is ignored.
            if (File.Exists(latestLog) && File.GetLastWriteTimeUtc(latestLog) >= started)
            {
                using (FileStream log = new FileStream(latestLog, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    // A file shorter than the saved position has been replaced, so reading
                    // restarts from the beginning.
                    if (log.Length < position) position = 0;
                    log.Position = position;
                    byte[] added = new byte[log.Length - position];
                    int length = 0;
                    for (int read; length < added.Length && (read = log.Read(added, length, added.Length - length)) > 0; )
                        length += read;
                    // Only complete lines are consumed. For new bytes "abc\nde", end is 3,
                    // position advances by 4, and "de" is read again next round.
                    int end = length == 0 ? -1 : Array.LastIndexOf(added, (byte)'\n', length - 1);
                    position += end + 1;
                    foreach (string line in Encoding.UTF8.GetString(added, 0, end + 1).Split('\n'))
                    {
                        // Searches from the last stage down, so a line can jump ahead, for example
                        // from -1 straight to the 50% stage.
                        for (int next = Stages.Length - 1; next > stage; next--)
                        {
                            if (!Stages[next].Item1.IsMatch(line)) continue;
                            stage = next;
                            progress.Report(Stages[stage].Item2);
                            break;
                        }
                        if (stage == Stages.Length - 1) return;
                    }
                }
            }
            // Fails only when Prism has exited and no bridge process from this install remains.
            if (exited && !HasMinecraftProcess(this.prism))
                throw new IOException("Minecraft가 시작되기 전에 Prism이 종료됐어요. 잠시 후 다시 시도해 주세요.");
            await Task.Delay(250, token).ConfigureAwait(false);
        }
    }
}
