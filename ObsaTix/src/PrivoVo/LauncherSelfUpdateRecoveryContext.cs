/*
 * Loads a self-update package only after its manifest's signature verifies, and keeps the package
 * open for the object's lifetime. The constructor reads the bounded manifest and signature,
 * requires unique version, url and sha256 fields, and checks the package's size and SHA-256
 * against the manifest. It then inspects the ZIP, which must hold exactly two entries, one for
 * each name in Names; each is hashed by streaming its bytes and cross-checked against its stored
 * CRC-32. The resulting hashes in InstalledHashes are what recovery compares installed and backup
 * files against.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrivoVo;

internal sealed class LauncherSelfUpdateRecoveryContext : IDisposable
{
    internal static readonly string[] Names = ["PrivoVo.exe", "ObsaTix.exe"];
    /// <summary>
    /// Opened for reading with FileShare.Read, so others can only read it while the context is
    /// alive; Dispose closes it.
    /// </summary>
    internal FileStream Package { get; }
    internal string PackageHash { get; }
    internal Dictionary<string, string> InstalledHashes { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal string PackagePath { get; }
    internal string ManifestPath { get; }
    internal string SignaturePath { get; }

    /// <summary>
    /// The verify delegate is how Open supplies the real signature check. Any failure after the
    /// package stream opens disposes it before rethrowing.
    /// </summary>
    private LauncherSelfUpdateRecoveryContext(string package, string manifest, string signature, Func<byte[], byte[], bool> verify)
    {
        PackagePath = Path.GetFullPath(package);
        ManifestPath = Path.GetFullPath(manifest);
        SignaturePath = Path.GetFullPath(signature);
        var manifestBytes = ReadBounded(ManifestPath, 1024 * 1024);
        var signatureBytes = ReadBounded(SignaturePath, 8192);
        if(!verify(manifestBytes, signatureBytes))
            throw new CryptographicException("Recovery signature rejected.");
        using var document = JsonDocument.Parse(manifestBytes);
        var root = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // Field names are compared ignoring case, so sha256 and SHA256 together count as a
        // duplicate and are rejected.
        foreach(var property in document.RootElement.EnumerateObject())
            if(!root.TryAdd(property.Name, property.Value))
                throw new InvalidDataException("Duplicate manifest field.");
        if(!root.TryGetValue("version", out var versionElement) || !Version.TryParse(versionElement.GetString(), out _) ||
           !root.TryGetValue("url", out var urlElement) || !LauncherUpdateUrlPolicy.IsAllowed(urlElement.GetString()!) ||
           !root.TryGetValue("sha256", out var hashElement) || !IsHash(hashElement.GetString()))
            throw new InvalidDataException("Invalid signed recovery context.");
        ObsaTix.RecoverySafety.RejectReparsePoints(PackagePath);
        Package = new FileStream(PackagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if(Package.Length == 0 || Package.Length > 512L * 1024 * 1024) throw new InvalidDataException("Package size.");
            PackageHash = Convert.ToHexString(SHA256.HashData(Package));
            // Hashing reads the stream to its end, so the position is rewound before the ZIP
            // reader uses the same stream.
            Package.Position = 0;
            if(!PackageHash.Equals(hashElement.GetString(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package SHA256 mismatch.");
            using var archive = new ZipArchive(Package, ZipArchiveMode.Read, leaveOpen: true);
            if(archive.Entries.Count != 2) throw new InvalidDataException("Expected two EXEs.");
            long total = 0;
            foreach(var entry in archive.Entries)
            {
                if(!Names.Contains(entry.FullName, StringComparer.OrdinalIgnoreCase) || InstalledHashes.ContainsKey(entry.FullName) ||
                   entry.Length <= 0 || entry.Length > 512L * 1024 * 1024 || ((entry.ExternalAttributes >> 16) & 0xF000) == 40960 || ((FileAttributes)entry.ExternalAttributes & FileAttributes.Directory) != 0)
                    throw new InvalidDataException("Unsafe ZIP entry.");
                // checked makes an overflowing total throw. The running total caps the whole
                // archive at 1 GiB, while each entry is capped at 512 MiB.
                total = checked(total + entry.Length);
                if(total > 1024L * 1024 * 1024) throw new InvalidDataException("ZIP size.");
                using var input = entry.Open();
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[81920];
                long observed = 0;
                int read;
                while((read = input.Read(buffer)) != 0)
                {
                    observed += read;
                    // The declared length is enforced while reading, so an entry that yields more
                    // or fewer bytes than it declares is rejected.
                    if(observed > entry.Length) throw new InvalidDataException("ZIP length.");
                    hash.AppendData(buffer, 0, read);
                }
                if(observed != entry.Length) throw new InvalidDataException("Truncated ZIP entry.");
                InstalledHashes.Add(entry.FullName, Convert.ToHexString(hash.GetHashAndReset()));
                using var crcInput = entry.Open();
                if(ObsaTix.Crc32Verifier.Compute(crcInput) != entry.Crc32) throw new InvalidDataException("ZIP CRC mismatch.");
            }
        }
        catch { Package.Dispose(); throw; }
    }

    internal static LauncherSelfUpdateRecoveryContext Open(string package, string manifest, string signature) =>
        new(package, manifest, signature, LauncherManifestSignature.Verify);

    /// <summary>
    /// True for exactly 64 hex digits in either case, the length of a SHA-256 in hex; null yields
    /// false.
    /// </summary>
    internal static bool IsHash(string? hash) => hash?.Length == 64 && hash.All(Uri.IsHexDigit);

    internal static byte[] ReadBounded(string path, int limit)
    {
        ObsaTix.RecoverySafety.RejectReparsePoints(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Zero-length and over-limit files throw, so callers never receive an empty buffer.
        if(stream.Length <= 0 || stream.Length > limit) throw new InvalidDataException("Invalid context size.");
        var value = new byte[(int)stream.Length];
        stream.ReadExactly(value);
        return value;
    }

    public void Dispose() => Package.Dispose();
}
