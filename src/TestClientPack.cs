/*
 * Copies every embedded resource under TestClientPack/ into the given folder, keeping its relative
 * path. A file is rewritten only when its length or ReleaseStore.Hash differs. The work runs
 * synchronously, and the returned task is already complete.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

/// <summary>테스트 서버용 클라이언트 파일을 인스턴스의 .minecraft 폴더에 맞춰요.</summary>
internal static class TestClientPack
{
    private const string Prefix = "TestClientPack/";

    internal static Task Apply(string minecraft, IProgress<PrismLaunchProgress.Update> progress, CancellationToken token)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string[] files = assembly.GetManifestResourceNames().Where(name => name.StartsWith(Prefix, StringComparison.Ordinal)).ToArray();
        for (int i = 0; i < files.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            // Both '/' and '\' in the resource name become path separators, so
            // TestClientPack/config/a.txt lands at <minecraft>/config/a.txt.
            string target = Path.Combine(minecraft, Path.Combine(files[i].Substring(Prefix.Length).Split('/', '\\')));
            using (Stream input = assembly.GetManifestResourceStream(files[i]))
            {
                bool same = false;
                if (File.Exists(target))
                {
                    using (FileStream existing = File.OpenRead(target))
                        same = existing.Length == input.Length && ReleaseStore.Hash(existing) == ReleaseStore.Hash(input);
                    // Hashing consumed the resource stream, so it is rewound before any copy.
                    input.Position = 0;
                }
                if (!same)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    ReleaseStore.AtomicWrite(target, output => input.CopyTo(output));
                }
            }
            // For example, three files report 33, 66 and 100; with no files, nothing is reported
            // and nothing is divided.
            progress.Report(new PrismLaunchProgress.Update("테스트 서버 클라이언트 파일을 맞추고 있어요.", (i + 1) * 100 / files.Length));
        }
        return Task.FromResult(0);
    }
}
