/*
 * Keeps a content-addressed store of Fabric mod jars plus a JSON manifest describing one release
 * for a fixed server, game version and loader. Read loads and checks the manifest, then points
 * each mod at its object file. InspectJar turns a chosen jar into a ModFile with its hash and
 * size. Publish holds a lock file, checks the caller's base revision, copies each jar into objects
 * named by its SHA-256, optionally hands the release to an online publisher, and then replaces the
 * manifest. Objects and the manifest are written to a temporary file that is then moved or swapped
 * into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.IO.Compression;

public sealed class ReleaseStore
{
    public const string Server = "test";
    public const string Minecraft = "1.21.11";
    public const string Loader = "fabric";
    /// <summary>
    /// Accepts only 64 lowercase hex characters, the form Hash produces, so an uppercase digest in
    /// a manifest is rejected.
    /// </summary>
    static readonly Regex Digest = new Regex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    readonly string root;

    string ManifestPath { get { return Path.Combine(root, "release.json"); } }
    public string Root { get { return root; } }
    public static string LocalRoot()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JNLauncher", "operator", "releases", Server);
    }
    public ReleaseStore(string root) { this.root = root; }

    public ModRelease Read()
    {
        try
        {
            using (var file = File.Open(ManifestPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                var release = Parse(file);
                // SourcePath is rebuilt from the hash rather than taken from the JSON, so every
                // mod from a read release points into this store's objects folder.
                foreach (var mod in release.Mods) mod.SourcePath = ObjectPath(mod.Sha256);
                return release;
            }
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    internal static ModRelease Parse(Stream input)
    {
        var serializer = new DataContractJsonSerializer(typeof(ModRelease));
        var release = (ModRelease)serializer.ReadObject(input);
        // Any mismatch with this store's constants, a revision below 1 or a missing mod list
        // rejects the whole manifest.
        if (release == null || release.Schema != 1 || release.Server != Server ||
            release.Minecraft != Minecraft || release.Loader != Loader || release.Revision < 1 || release.Mods == null)
            throw new InvalidDataException("이 테스트 서버의 업데이트 정보 형식과 일치하지 않습니다.");
        ValidateMods(release.Mods);
        return release;
    }

    internal static void Write(ModRelease release, Stream output)
    {
        var serializer = new DataContractJsonSerializer(typeof(ModRelease));
        serializer.WriteObject(output, release);
    }

    public static ModFile InspectJar(string path)
    {
        var name = Path.GetFileName(path);
        ValidateName(name);
        using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                // Only checks that the entry exists at the archive root; its contents are not
                // read.
                if (archive.GetEntry("fabric.mod.json") == null)
                    throw new InvalidDataException("Fabric 모드 정보가 없는 파일입니다.");
            }
            // The archive was opened with leaveOpen and has moved the stream's position, so rewind
            // before hashing the whole file.
            stream.Position = 0;
            return new ModFile { Name = name, Sha256 = Hash(stream), Size = stream.Length, SourcePath = path };
        }
    }

    /// <summary>
    /// baseRevision is the revision the caller last saw. For example, passing 3 while the manifest
    /// holds 3 yields revision 4, but if another publish already made it 4, this throws.
    /// </summary>
    public ModRelease Publish(IEnumerable<ModFile> mods, int baseRevision, Action<ModRelease, string> publishOnline = null)
    {
        var sorted = mods.ToList();
        ValidateMods(sorted);
        // Case-insensitive ordering by name gives the manifest the same order whatever order the
        // mods arrive in.
        sorted.Sort((left, right) =>
        {
            return StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name);
        });
        Directory.CreateDirectory(Path.Combine(root, "objects"));
        // With FileShare.None, a second Publish on the same root cannot open the lock until this
        // one ends. The lock file is left on disk.
        using (File.Open(Path.Combine(root, ".publish.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            var current = Read();
            var currentRevision = current == null ? 0 : current.Revision;
            if (currentRevision != baseRevision)
                throw new InvalidOperationException("다른 창에서 업데이트를 발행했어요. 목록을 새로 불러온 뒤 다시 시도하세요.");

            foreach (var mod in sorted) StoreObject(mod);

            var release = new ModRelease
            {
                Schema = 1, Server = Server, Minecraft = Minecraft, Loader = Loader,
                Revision = checked(currentRevision + 1),
                PublishedAt = DateTime.UtcNow.ToString("o"),
                Mods = sorted
            };
            // Runs before the local manifest is written, so if it throws, the local revision stays
            // unchanged while already stored objects remain.
            if (publishOnline != null) publishOnline(release, Path.Combine(root, "objects"));
            AtomicWrite(ManifestPath, output => Write(release, output));
            return release;
        }
    }

    void StoreObject(ModFile mod)
    {
        var destination = ObjectPath(mod.Sha256);
        // Objects are named by hash, so an existing file is reused only when its size and hash
        // still match.
        if (File.Exists(destination))
        {
            using (var existing = File.OpenRead(destination))
            {
                if (existing.Length != mod.Size || Hash(existing) != mod.Sha256)
                    throw new InvalidDataException("발행 폴더의 파일이 손상됐습니다. " + mod.Name);
            }
            return;
        }

        AtomicWrite(destination, output =>
        {
            using (var source = File.Open(mod.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The source is hashed again at copy time, which catches a jar edited after
                // InspectJar.
                if (source.Length != mod.Size || Hash(source) != mod.Sha256)
                    throw new InvalidDataException("추가한 뒤 내용이 바뀐 파일입니다. 다시 추가해 주세요. " + mod.Name);
                // Hash read the stream to its end, so rewind before copying.
                source.Position = 0;
                source.CopyTo(output);
            }
        });
    }

    string ObjectPath(string sha256)
    {
        return Path.Combine(root, "objects", sha256 + ".jar");
    }

    static void ValidateMods(IEnumerable<ModFile> mods)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in mods)
        {
            if (mod == null) throw new InvalidDataException("업데이트 목록에 빈 항목이 있습니다.");
            ValidateName(mod.Name);
            if (mod.Size < 1 || mod.Sha256 == null || !Digest.IsMatch(mod.Sha256))
                throw new InvalidDataException("파일 정보가 잘못됐습니다. " + mod.Name);
            if (!names.Add(mod.Name)) throw new InvalidDataException("이름이 같은 파일이 두 개 있습니다. " + mod.Name);
        }
    }

    static void ValidateName(string name)
    {
        // Rejects blank names, names over 180 characters, invalid file-name characters, names not
        // ending in .jar, and reserved device names such as NUL.jar or COM1.jar.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 180 ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\.|$)",
                RegexOptions.IgnoreCase))
            throw new InvalidDataException("사용할 수 없는 모드 파일 이름입니다.");
    }

    internal static string Hash(Stream file)
    {
        using (var sha256 = SHA256.Create())
            return BitConverter.ToString(sha256.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
    }

    internal static void AtomicWrite(string destination, Action<Stream> write)
    {
        // The random suffix keeps concurrent writes to one destination apart, and CreateNew fails
        // instead of overwriting.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = File.Open(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(output);
                // Flushing through to disk before the rename means the destination never receives
                // a partly written file.
                output.Flush(true);
            }
            // File.Replace needs an existing destination, so a first write falls back to Move.
            if (File.Exists(destination)) File.Replace(temporary, destination, null);
            else File.Move(temporary, destination);
        }
        finally
        {
            // If the write or rename throws, the temporary file is removed. After a successful
            // move, it no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
