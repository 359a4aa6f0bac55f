/*
 * Verifies and rolls back an interrupted launcher self-update. LauncherSelfUpdateRecoveryContext
 * is opened first: it checks the signed manifest, keeps the package ZIP open, confirms the ZIP's
 * SHA256 equals the manifest's, and records the SHA256 of each executable inside.
 * LauncherSelfUpdateRecovery then compares those hashes with a recovery journal. IsCompletedPair
 * tells whether an installation already holds the new files, Validate checks an Installing journal
 * against the installation and its backup folder, and Restore copies each backed-up executable
 * back through a staging file before marking the journal Recovered.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ObsaTix;

namespace PrivoVo;

internal sealed class LauncherSelfUpdateRecoveryContext : IDisposable
{
    internal static readonly string[] Names = ["PrivoVo.exe", "ObsaTix.exe"];
    /// <summary>
    /// Opened with FileShare.Read and kept until Dispose, so other processes cannot open the
    /// package for writing while it is in use.
    /// </summary>
    internal FileStream Package { get; }
    internal string PackageHash { get; }
    /// <summary>
    /// Keyed by ZIP entry name ignoring case and filled only by the constructor, one hash per
    /// executable.
    /// </summary>
    internal Dictionary<string, string> InstalledHashes { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal string PackagePath { get; }
    internal string ManifestPath { get; }
    internal string SignaturePath { get; }

    /// <summary>
    /// The signature check is passed in, and Open supplies LauncherManifestSignature.Verify. Any
    /// failed check throws, so a constructed instance has passed every check below.
    /// </summary>
    private LauncherSelfUpdateRecoveryContext(string package, string manifest, string signature,
        Func<byte[], byte[], bool> verify)
    {
        PackagePath = Path.GetFullPath(package);
        ManifestPath = Path.GetFullPath(manifest);
        SignaturePath = Path.GetFullPath(signature);
        byte[] manifestBytes = ReadBounded(ManifestPath, 1024 * 1024), signatureBytes = ReadBounded(SignaturePath, 8192);
        if (!verify(manifestBytes, signatureBytes)) throw new CryptographicException("Recovery signature rejected.");
        using JsonDocument document = JsonDocument.Parse(manifestBytes);
        // Names are gathered ignoring case, so fields such as sha256 and SHA256 count as
        // duplicates and are rejected rather than letting one of them win.
        var root = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in document.RootElement.EnumerateObject())
            if (!root.TryAdd(property.Name, property.Value)) throw new InvalidDataException("Duplicate manifest field.");
        // version must parse as a Version, url must pass the update URL policy and sha256 must be
        // 64 hex digits; a value that is not a JSON string or null makes GetString throw.
        if (!root.TryGetValue("version", out var version) || !Version.TryParse(version.GetString(), out _)
            || !root.TryGetValue("url", out var url) || !LauncherUpdateUrlPolicy.IsAllowed(url.GetString(), false)
            || !root.TryGetValue("sha256", out var hash) || !IsHash(hash.GetString()))
            throw new InvalidDataException("Invalid signed recovery context.");

        RecoverySafety.RejectReparsePoints(PackagePath);
        Package = new FileStream(PackagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // 512L << 20 is 512 MiB.
            if (Package.Length == 0 || Package.Length > 512L << 20) throw new InvalidDataException("Package size.");
            // Hashing reads to the end of the stream, so the position goes back to zero for the
            // ZIP reader.
            PackageHash = Convert.ToHexString(SHA256.HashData(Package)); Package.Position = 0;
            if (!PackageHash.Equals(hash.GetString(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package SHA256 mismatch.");
            using ZipArchive archive = new(Package, ZipArchiveMode.Read, true);
            // With the name and duplicate checks below, two entries means the archive holds
            // exactly the two names in Names.
            if (archive.Entries.Count != 2) throw new InvalidDataException("Expected two EXEs.");
            long total = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // An entry is refused if its name is not in Names, repeats an earlier one, is
                // empty or over 512 MiB, has the Unix symlink type (mask 0xF000 equal to 0xA000)
                // in the high attribute word, or has the Windows reparse-point attribute.
                if (!Names.Contains(entry.FullName, StringComparer.OrdinalIgnoreCase)
                    || InstalledHashes.ContainsKey(entry.FullName) || entry.Length <= 0 || entry.Length > 512L << 20
                    || ((entry.ExternalAttributes >> 16) & 61440) == 40960 || ((FileAttributes)entry.ExternalAttributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Unsafe ZIP entry.");
                // checked makes an overflowing sum throw; the two entries together may hold at
                // most 1 GiB.
                total = checked(total + entry.Length); if (total > 1L << 30) throw new InvalidDataException("ZIP size.");
                using Stream stream = entry.Open(); using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[81920]; long length = 0; int read;
                while ((read = stream.Read(buffer)) != 0)
                {
                    // The declared length is enforced while reading, so an entry that inflates
                    // past it stops before the excess is hashed.
                    length += read; if (length > entry.Length) throw new InvalidDataException("ZIP length.");
                    sha.AppendData(buffer, 0, read);
                }
                if (length != entry.Length) throw new InvalidDataException("Truncated ZIP entry.");
                InstalledHashes.Add(entry.FullName, Convert.ToHexString(sha.GetHashAndReset()));
                using Stream crcStream = entry.Open();
                if (Crc32Verifier.Compute(crcStream) != entry.Crc32) throw new InvalidDataException("ZIP CRC mismatch.");
            }
        }
        catch { Package.Dispose(); throw; }
    }
    internal static LauncherSelfUpdateRecoveryContext Open(string package, string manifest, string signature)
        => new(package, manifest, signature, LauncherManifestSignature.Verify);

    /// <summary>
    /// Only exactly 64 hex characters, the length of a SHA256 digest in hex, pass; null fails.
    /// </summary>
    internal static bool IsHash(string? hash) => hash is { Length: 64 } && hash.All(Uri.IsHexDigit);
    internal static byte[] ReadBounded(string path, int limit)
    {
        RecoverySafety.RejectReparsePoints(path);
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files over the limit are rejected; since limit is an int, the length
        // fits the cast below.
        if (stream.Length <= 0 || stream.Length > limit) throw new InvalidDataException("Invalid context size.");
        byte[] data = new byte[(int)stream.Length]; stream.ReadExactly(data); return data;
    }
    public void Dispose() => Package.Dispose();
}

internal static class LauncherSelfUpdateRecovery
{
    /// <summary>
    /// Full path without a trailing separator, so a folder path written with and without a final
    /// slash compares equal.
    /// </summary>
    internal static string Canonical(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    internal static string Hash(string path)
    {
        RecoverySafety.RejectReparsePoints(path);
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }


    /// <summary>
    /// True only when a Completed journal names this package and installation and lists two
    /// distinct files whose recorded hashes match the package, and each file on disk hashes to that
    /// same value; any mismatch gives false rather than throwing.
    /// </summary>
    internal static bool IsCompletedPair(string installation, RecoveryJournal journal, LauncherSelfUpdateRecoveryContext context)
    {
        if (journal.Status != "Completed" || !string.Equals(journal.PackageSha256, context.PackageHash, StringComparison.OrdinalIgnoreCase)
            || !Canonical(journal.LauncherDirectory).Equals(Canonical(installation), StringComparison.OrdinalIgnoreCase)
            || journal.Files is not { Count: 2 })
            return false;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (RecoveryFile entry in journal.Files)
        {
            if (entry is null || !seen.Add(entry.RelativePath)
                || !context.InstalledHashes.TryGetValue(entry.RelativePath, out string? installedHash)
                || !string.Equals(entry.InstalledSha256, installedHash, StringComparison.OrdinalIgnoreCase))
                return false;
            string path = RecoverySafety.ResolveFile(installation, entry.RelativePath);
            if (!File.Exists(path) || !Hash(path).Equals(installedHash, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Every check throws InvalidDataException, so callers get either a journal that matches on
    /// every point or an exception. The journal must be recovery.json in the folder RecoveryPaths
    /// gives for this installation, have status Installing, and name the same installation and
    /// package. The backup folder must sit directly in that folder with a name starting with
    /// backup-.
    /// </summary>
    internal static RecoveryJournal Validate(string installation, string journalPath, LauncherSelfUpdateRecoveryContext context)
    {
        installation = Canonical(installation);
        RecoverySafety.RejectReparsePoints(installation); RecoverySafety.RejectReparsePoints(journalPath);
        string expectedInstallation = RecoveryPaths.Installation(installation);
        if (!Canonical(journalPath).Equals(Path.Combine(expectedInstallation, "recovery.json"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unexpected recovery journal path.");
        RecoveryJournal journal = RecoveryJournal.Load(journalPath);
        if (journal.Status != "Installing" || !Canonical(journal.LauncherDirectory).Equals(installation, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(journal.PackageSha256, context.PackageHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unrecognized recovery transaction.");
        string backup = Canonical(journal.BackupDirectory);
        if (!string.Equals(Path.GetDirectoryName(backup), expectedInstallation, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(backup).StartsWith("backup-", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unexpected backup directory.");
        RecoverySafety.RejectReparsePoints(backup);
        if (journal.Files is not { Count: 2 }) throw new InvalidDataException("Expected two journal entries.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (RecoveryFile entry in journal.Files)
        {
            if (entry is null || !LauncherSelfUpdateRecoveryContext.Names.Contains(entry.RelativePath, StringComparer.OrdinalIgnoreCase)
                || !seen.Add(entry.RelativePath) || !entry.ExistedBefore || !LauncherSelfUpdateRecoveryContext.IsHash(entry.BackupSha256))
                throw new InvalidDataException("Unsupported or unsafe journal entry.");
            // The names were checked above and the context holds exactly those two, so the indexer
            // finds each key.
            string expectedNew = context.InstalledHashes[entry.RelativePath];
            // A null InstalledSha256 is accepted; only a value that is present must match the
            // package.
            if (entry.InstalledSha256 is not null && !string.Equals(entry.InstalledSha256, expectedNew, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Journal new-file hash mismatch.");
            if (!string.Equals(Hash(RecoverySafety.ResolveFile(backup, entry.RelativePath)), entry.BackupSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Backup SHA256 mismatch.");
            string dest = RecoverySafety.ResolveFile(installation, entry.RelativePath);
            RecoverySafety.RejectReparsePoints(dest);
            if (Directory.Exists(dest)) throw new InvalidDataException("Destination is a directory.");
            // A missing destination is allowed, but an existing one must hold either the backed-up
            // bytes or the new bytes, so a file changed by anything else is never overwritten.
            if (File.Exists(dest))
            {
                string current = Hash(dest);
                if (!current.Equals(entry.BackupSha256, StringComparison.OrdinalIgnoreCase)
                    && !current.Equals(expectedNew, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Unknown installed bytes; refusing overwrite.");
            }
        }
        return journal;
    }

    internal static void Restore(string installation, string journalPath, LauncherSelfUpdateRecoveryContext context)
    {
        // Validate runs before the loop, before each file and again just before each move, so a
        // change to the journal, backup or destination between steps stops the restore.
        RecoveryJournal journal = Validate(installation, journalPath, context);
        foreach (RecoveryFile entry in journal.Files)
        {
            Validate(installation, journalPath, context);
            string dest = RecoverySafety.ResolveFile(installation, entry.RelativePath);
            string source = RecoverySafety.ResolveFile(journal.BackupDirectory, entry.RelativePath);
            // The staging file lives in the installation folder, so the move below replaces the
            // destination within that same folder.
            string staging = RecoverySafety.ResolveFile(installation, ".veldabex-recovery-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream output = new(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { input.CopyTo(output); output.Flush(true); }
                if (!Hash(staging).Equals(entry.BackupSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Recovery staging hash mismatch.");
                Validate(installation, journalPath, context);
                File.Move(staging, dest, true);
            }
            // A failure before the move deletes the staging file, so a later run leaves none behind.
            catch { File.Delete(staging); throw; }
            // The destination is hashed again after the move, so the restore checks the file that
            // now sits in place.
            if (!Hash(dest).Equals(entry.BackupSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Restored SHA256 mismatch.");
        }
        // Status changes only after every file is restored and checked; an exception leaves the
        // journal Installing, and Validate accepts restored files, so a later run can repeat the
        // restore.
        journal.Status = "Recovered";
        RecoveryJournal.Save(journalPath, journal);
    }
}
