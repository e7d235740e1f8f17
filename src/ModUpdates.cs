/*
 * Checks a remote release manifest against the pack recorded under a profile folder and installs
 * newer mod sets side by side. Latest fetches and parses the manifest. Apply compares its revision
 * with the one named in active.txt and downloads each listed jar into a fresh
 * packs/<revision>-<guid>/mods folder, checking size and hash, and only then rewrites active.txt
 * to that id. A failure before that write deletes the new folder, so the pointer keeps naming the
 * previous pack.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

/// <summary>모드팩 서버의 설치본을 갱신합니다.</summary>
internal sealed class ModUpdates : IDisposable
{
    /// <summary>
    /// Base address of the manifest; Download resolves object URLs relative to it.
    /// </summary>
    readonly Uri manifest;
    readonly string profile;
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of leading
    /// elsewhere.
    /// </summary>
    readonly HttpClient http = new HttpClient(new HttpClientHandler
    {
        AllowAutoRedirect = false
    });

    /// <summary>
    /// Names the active pack folder; Apply rewrites it only after every file of a new pack is in
    /// place.
    /// </summary>
    string Pointer { get { return Path.Combine(profile, "active.txt"); } }

    /// <summary>원격 주소가 TLS이거나 명시한 개발 loopback 검증일 때만 받습니다.</summary>
    internal ModUpdates(Uri manifest, string profile)
    {
        if (!manifest.IsAbsoluteUri || manifest.Scheme != Uri.UriSchemeHttps
            && (!manifest.IsLoopback || manifest.Scheme != Uri.UriSchemeHttp)
            || !String.IsNullOrEmpty(manifest.UserInfo) || !String.IsNullOrEmpty(manifest.Fragment))
            throw new ArgumentException("업데이트 주소를 확인해 주세요.");

        this.manifest = manifest;
        this.profile = profile;
        http.Timeout = TimeSpan.FromSeconds(25);
        // Caps buffered bodies such as the manifest at 1 MiB; Download reads with
        // ResponseHeadersRead and counts bytes itself.
        http.MaxResponseContentBufferSize = 1024 * 1024;
    }

    /// <summary>발행 서버의 최신 목록입니다.</summary>
    internal async Task<ModRelease> Latest(CancellationToken token)
    {
        using (var request = new HttpRequestMessage(HttpMethod.Get, manifest))
        {
            // Asks caches on the way to revalidate so a just-published revision is seen.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using (var response = await http.SendAsync(request, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (var output = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    return ReleaseStore.Parse(output);
            }
        }
    }

    /// <summary>현재 받은 묶음입니다. 보이지 않는 폴더를 서버 버전으로 추측하지 않습니다.</summary>
    internal int InstalledRevision()
    {
        string ignored;
        return InstalledVersion(out ignored);
    }

    /// <summary>
    /// A request for revision 0 always throws: either the installed revision differs, or nothing is
    /// installed and the folder is null.
    /// </summary>
    internal string InstalledMods(int revision)
    {
        string mods;
        if (InstalledVersion(out mods) != revision || mods == null)
            throw new InvalidDataException("현재 서버 모드를 다시 확인해 주세요.");
        return mods;
    }

    /// <summary>
    /// Parses active.txt as "&lt;revision&gt;-&lt;32 hex digits&gt;", e.g. "7-…" gives 7 and
    /// profile/packs/7-…/mods. A missing file or folder returns 0; a malformed pointer, signs or
    /// spaces (NumberStyles.None), a revision below 1 or a missing mods folder throw instead.
    /// </summary>
    int InstalledVersion(out string mods)
    {
        mods = null;
        string id;
        try { id = File.ReadAllText(Pointer).Trim(); }
        catch (FileNotFoundException) { return 0; }
        catch (DirectoryNotFoundException) { return 0; }

        string[] part = id.Split('-');
        int revision;
        Guid unique;
        if (part.Length != 2 || !Int32.TryParse(part[0], NumberStyles.None,
                CultureInfo.InvariantCulture, out revision)
            || revision < 1 || !Guid.TryParseExact(part[1], "N", out unique)
            || !Directory.Exists(Path.Combine(profile, "packs", id, "mods")))
            throw new InvalidDataException("설치된 모드 버전 정보를 확인할 수 없어요.");

        mods = Path.Combine(profile, "packs", id, "mods");
        return revision;
    }

    /// <summary>새 묶음을 별도 위치에 받은 뒤 한 번에 가리킵니다.</summary>
    internal async Task Apply(ModRelease release, IProgress<string> progress, CancellationToken token)
    {
        string packs = Path.Combine(profile, "packs");
        Directory.CreateDirectory(packs);
        // FileShare.None makes a second Apply on the same profile fail to open this file, so
        // installs cannot overlap; the lock holds until commit or discard.
        using (FileStream gate = File.Open(Path.Combine(profile, ".install.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // Read under the lock; an equal revision is a no-op and an older remote one is
            // refused.
            int installed = InstalledRevision();
            if (installed == release.Revision) return;
            if (installed > release.Revision)
                throw new InvalidDataException("발행 서버에 설치된 버전보다 오래된 업데이트가 있어요.");

            // A new GUID per attempt keeps retries of the same revision from colliding with
            // leftovers or the active pack.
            string id = release.Revision.ToString(CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N");
            string root = Path.Combine(packs, id), mods = Path.Combine(root, "mods");
            Directory.CreateDirectory(mods);

            bool committed = false;
            try
            {
                for (int i = 0; i < release.Mods.Count; i++)
                {
                    ModFile mod = release.Mods[i];
                    progress.Report((i + 1) + "/" + release.Mods.Count + " · " + mod.Name);
                    await Download(mod, ModPath(mods, mod), token).ConfigureAwait(false);
                }
                // A cancel arriving after the last download still stops before the pointer switch.
                token.ThrowIfCancellationRequested();

                string pointer = Pointer;
                // Commit point: until this write succeeds the pointer still names the old pack.
                ReleaseStore.AtomicWrite(pointer, output =>
                {
                    using (var writer = new StreamWriter(output, new System.Text.UTF8Encoding(false), 1024, true))
                        writer.Write(id);
                });
                committed = true;
            }
            finally
            {
                // Runs when a download, check, cancellation or the pointer write threw.
                if (!committed) Discard(root, mods);
            }
        }
    }

    async Task Download(ModFile mod, string destination, CancellationToken token)
    {
        Uri file = new Uri(manifest, "objects/" + mod.Sha256 + ".jar");
        using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // Each file gets at most three minutes, on top of the caller's token.
            cancel.CancelAfter(TimeSpan.FromMinutes(3));
            using (var response = await http.GetAsync(file,
                HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? declared = response.Content.Headers.ContentLength;
                // Rejects early when a length is declared; replies without one are checked by
                // counting below.
                if (declared.HasValue && declared.Value != mod.Size)
                    throw new InvalidDataException("모드 파일 크기가 발행 정보와 다릅니다. " + mod.Name);

                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(destination, FileMode.CreateNew,
                    FileAccess.ReadWrite, FileShare.None, 65536, true))
                {
                    var buffer = new byte[65536];
                    long copied = 0;
                    int size;
                    while ((size = await input.ReadAsync(buffer, 0, buffer.Length,
                        cancel.Token).ConfigureAwait(false)) > 0)
                    {
                        copied += size;
                        // Stops as soon as the body overruns the expected size, before writing the
                        // excess.
                        if (copied > mod.Size)
                            throw new InvalidDataException("모드 파일 크기가 발행 정보와 다릅니다. " + mod.Name);
                        await output.WriteAsync(buffer, 0, size, cancel.Token).ConfigureAwait(false);
                    }

                    // Rewinds the written file to hash it; the exact size check also catches short
                    // bodies.
                    output.Position = 0;
                    if (copied != mod.Size || ReleaseStore.Hash(output) != mod.Sha256)
                        throw new InvalidDataException("모드 파일이 발행 정보와 일치하지 않아요. " + mod.Name);
                }
            }
        }
    }

    /// <summary>
    /// "../a.jar" or an absolute name resolves outside the folder prefix and throws; "" or "."
    /// resolves to the folder itself and fails the length check. Case is ignored.
    /// </summary>
    static string ModPath(string mods, ModFile mod)
    {
        string folder = Path.GetFullPath(mods).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(mods, mod.Name));
        if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase) || full.Length == folder.Length)
            throw new InvalidDataException("모드 파일 이름을 확인할 수 없어요. " + mod.Name);
        return full;
    }

    /// <summary>
    /// Removes only top-level files, then both folders; IO and access errors are swallowed so the
    /// exception from Apply propagates instead.
    /// </summary>
    static void Discard(string pack, string mods)
    {
        try
        {
            foreach (string file in Directory.EnumerateFiles(mods))
                File.Delete(file);
            Directory.Delete(mods);
            Directory.Delete(pack);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public void Dispose() { http.Dispose(); }
}

/// <summary>
/// Members are marked required, so data contract deserialization rejects a manifest missing any of
/// them.
/// </summary>
[DataContract]
public sealed class ModRelease
{
    [DataMember(Name = "schema", IsRequired = true)] public int Schema { get; set; }
    [DataMember(Name = "server", IsRequired = true)] public string Server { get; set; }
    [DataMember(Name = "minecraft", IsRequired = true)] public string Minecraft { get; set; }
    [DataMember(Name = "loader", IsRequired = true)] public string Loader { get; set; }
    [DataMember(Name = "revision", IsRequired = true)] public int Revision { get; set; }
    [DataMember(Name = "publishedAt", IsRequired = true)] public string PublishedAt { get; set; }
    [DataMember(Name = "mods", IsRequired = true)] public System.Collections.Generic.List<ModFile> Mods { get; set; }
}

[DataContract]
public sealed class ModFile
{
    [DataMember(Name = "name", IsRequired = true)] public string Name { get; set; }
    [DataMember(Name = "sha256", IsRequired = true)] public string Sha256 { get; set; }
    [DataMember(Name = "bytes", IsRequired = true)] public long Size { get; set; }
    /// <summary>
    /// Has no DataMember, so data contract serialization neither reads nor writes it.
    /// </summary>
    public string SourcePath { get; set; }
    /// <summary>
    /// Divides by 1048576, so 5242880 bytes shows as "5.0 MB", with separators from the current
    /// culture.
    /// </summary>
    public string DisplaySize { get { return String.Format("{0:N1} MB", Size / 1048576.0); } }
}
