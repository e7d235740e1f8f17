/*
 * Describes a signed launcher release as JSON holding a version, a SHA-256 hex digest, a byte size
 * and an RSA signature. Reading deserializes the manifest and immediately checks its signature
 * against a public key embedded in the assembly. The signature covers a fixed text block built
 * from the three other fields, and that block is built only after those fields pass strict format
 * checks. VerifyFile then matches a downloaded file against the signed size and hash.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

[DataContract]
internal sealed class LauncherManifest {
    internal const string PublicUrl = "https://launcher-updates.example/launcher.json";
    /// <summary>
    /// Largest allowed value for Size, enforced in Fields.
    /// </summary>
    internal const int MaximumSize = 26214400;

    [DataMember(Name = "version", IsRequired = true)] public string VersionText { get; set; }
    [DataMember(Name = "sha256", IsRequired = true)] public string Sha256 { get; set; }
    [DataMember(Name = "bytes", IsRequired = true)] public long Size { get; set; }
    [DataMember(Name = "signature", IsRequired = true)] public string Signature { get; set; }

    /// <summary>
    /// Throws if VersionText cannot be parsed.
    /// </summary>
    internal Version Version { get { return Version.Parse(VersionText); } }

    internal static LauncherManifest Read(Stream input) {
        LauncherManifest manifest = (LauncherManifest)new DataContractJsonSerializer(
            typeof(LauncherManifest)).ReadObject(input);
        // A manifest is returned only after its signature verifies; any failure throws to the
        // caller.
        manifest.Verify();
        return manifest;
    }

    internal void Write(Stream output) {
        new DataContractJsonSerializer(typeof(LauncherManifest)).WriteObject(output, this);
    }

    internal void Sign(byte[] privateBlob) {
        using (RSACryptoServiceProvider rsa = Key()) {
            rsa.ImportCspBlob(privateBlob);
            Signature = Convert.ToBase64String(rsa.SignData(Fields(), "SHA256"));
        }
        // Re-verifies against the embedded public key, so signing with a private key that does not
        // match it throws instead of producing an unusable manifest.
        Verify();
    }

    internal void Verify() {
        using (StreamReader key = new StreamReader(Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("LauncherPublicKey.txt")))
        using (RSACryptoServiceProvider rsa = Key()) {
            rsa.ImportCspBlob(Convert.FromBase64String(key.ReadToEnd().Trim()));
            // Fields runs before the signature check, so a malformed field throws a format error
            // even when the signature would otherwise match.
            if (!rsa.VerifyData(Fields(), "SHA256", Convert.FromBase64String(Signature))) {
                throw new InvalidDataException("런처 업데이트 서명을 확인할 수 없어요.");
            }
        }
    }

    internal void VerifyFile(string path) {
        using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            // The size check comes before hashing, so a file of the wrong length is rejected
            // without being hashed.
            if (file.Length != Size || ReleaseStore.Hash(file) != Sha256) {
                throw new InvalidDataException("다운로드한 런처 파일이 발행된 파일과 일치하지 않아요.");
            }
        }
    }

    private byte[] Fields() {
        Version parsed;
        if (!Version.TryParse(VersionText, out parsed) || parsed.Revision < 0 ||
            parsed.ToString() != VersionText || Size < 1 || Size > MaximumSize ||
            Sha256 == null || !Regex.IsMatch(Sha256, "\\A[a-f0-9]{64}\\z")) {
            throw new InvalidDataException("런처 업데이트 정보가 잘못됐어요.");
        }
        // Signing and verification both use these newline-terminated lines, in this order, with an
        // invariant-culture size, so both sides produce identical bytes.
        return Encoding.UTF8.GetBytes("jn-launcher\n" + VersionText + "\n" +
            Sha256 + "\n" + Size.ToString(CultureInfo.InvariantCulture) + "\n");
    }

    private static RSACryptoServiceProvider Key() {
        // Keys are imported into a throwaway container and are not kept in the key store.
        return new RSACryptoServiceProvider(new CspParameters(24)) { PersistKeyInCsp = false };
    }
}
