/*
 * Rolls a launcher self-update back from its backup, using a recovery journal and a verified
 * context. Validate requires the journal to sit in the installation's recovery folder, still
 * marked Installing for the same package, and to list the two known executables once each, with
 * each backup and current destination hashing to an expected value. Restore repeats Validate
 * around each file, stages a copy, checks it, moves it into place and finally marks the journal
 * Recovered.
 */
using System.Security.Cryptography;
using ObsaTix;

namespace PrivoVo;

internal static class LauncherSelfUpdateRecovery
{
    /// <summary>
    /// Full path with any trailing separator removed, so paths compare equal with OrdinalIgnoreCase
    /// regardless of a trailing slash.
    /// </summary>
    internal static string Canonical(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    internal static string Hash(string path)
    {
        RecoverySafety.RejectReparsePoints(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// True only when the journal says Completed for this package and installation and lists two
    /// distinct files, and each file's recorded hash and on-disk hash both equal the hash taken
    /// from the package.
    /// </summary>
    internal static bool IsCompletedPair(string installation, RecoveryJournal journal, LauncherSelfUpdateRecoveryContext context)
    {
        if(journal.Status != "Completed" || !string.Equals(journal.PackageSha256, context.PackageHash, StringComparison.OrdinalIgnoreCase) ||
           !Canonical(journal.LauncherDirectory).Equals(Canonical(installation), StringComparison.OrdinalIgnoreCase) || journal.Files?.Count != 2)
            return false;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var file in journal.Files)
        {
            if(file is null || !seen.Add(file.RelativePath) ||
               !context.InstalledHashes.TryGetValue(file.RelativePath, out var hash) ||
               !string.Equals(file.InstalledSha256, hash, StringComparison.OrdinalIgnoreCase))
                return false;
            var path = RecoverySafety.ResolveFile(installation, file.RelativePath);
            if(!File.Exists(path) || !Hash(path).Equals(hash, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    internal static RecoveryJournal Validate(string installation, string journalPath, LauncherSelfUpdateRecoveryContext context)
    {
        installation = Canonical(installation);
        RecoverySafety.RejectReparsePoints(installation); RecoverySafety.RejectReparsePoints(journalPath);
        var root = RecoveryPaths.Installation(installation);
        // The journal must be recovery.json directly in the folder RecoveryPaths derives for this
        // installation, so a journal from elsewhere cannot drive a restore.
        if (!Canonical(journalPath).Equals(Path.Combine(root, "recovery.json"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unexpected recovery journal path.");
        var journal = RecoveryJournal.Load(journalPath);
        if(journal.Status != "Installing" || !Canonical(journal.LauncherDirectory).Equals(installation, StringComparison.OrdinalIgnoreCase) || !string.Equals(journal.PackageSha256, context.PackageHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unrecognized recovery transaction.");
        var backup = Canonical(journal.BackupDirectory);
        if (!string.Equals(Path.GetDirectoryName(backup), root, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(backup).StartsWith("backup-", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unexpected backup directory.");
        RecoverySafety.RejectReparsePoints(backup);
        if (journal.Files?.Count != 2) throw new InvalidDataException("Expected two journal entries.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var record in journal.Files)
        {
            // ExistedBefore must be true because recovery only puts back files that the backup
            // holds; an entry for a file the update created is unsupported.
            if(record is null || !LauncherSelfUpdateRecoveryContext.Names.Contains(record.RelativePath, StringComparer.OrdinalIgnoreCase) || !names.Add(record.RelativePath) || !record.ExistedBefore || !LauncherSelfUpdateRecoveryContext.IsHash(record.BackupSha256))
                throw new InvalidDataException("Unsupported or unsafe journal entry.");
            var expected = context.InstalledHashes[record.RelativePath];
            // A null InstalledSha256 skips this comparison; a present value must equal the
            // package's hash for that name.
            if(record.InstalledSha256 is not null && !string.Equals(record.InstalledSha256, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Journal new-file hash mismatch.");
            var resolvedBackup = RecoverySafety.ResolveFile(backup, record.RelativePath);
            if(!string.Equals(Hash(resolvedBackup), record.BackupSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Backup SHA256 mismatch.");
            var destination = RecoverySafety.ResolveFile(installation, record.RelativePath);
            RecoverySafety.RejectReparsePoints(destination);
            if(Directory.Exists(destination)) throw new InvalidDataException("Destination is a directory.");
            if(File.Exists(destination))
            {
                var current = Hash(destination);
                // The destination may hold the old bytes or the new bytes, or be absent; any other
                // content stops recovery so unknown files are not overwritten.
                if(!current.Equals(record.BackupSha256, StringComparison.OrdinalIgnoreCase) && !current.Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Unknown installed bytes; refusing overwrite.");
            }
        }
        return journal;
    }

    internal static void Restore(string installation, string journalPath, LauncherSelfUpdateRecoveryContext context)
    {
        var journal = Validate(installation, journalPath, context);
        foreach(var record in journal.Files)
        {
            // Validating again on each pass catches a journal, backup or destination that changed
            // after the first check or after the previous file was restored.
            Validate(installation, journalPath, context);
            var destination = RecoverySafety.ResolveFile(installation, record.RelativePath);
            var source = RecoverySafety.ResolveFile(journal.BackupDirectory, record.RelativePath);
            // The staging file is resolved in the installation directory next to the destination,
            // and its random name with CreateNew never reuses an existing file.
            var temp = RecoverySafety.ResolveFile(installation, ".veldabex-recovery-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using(var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using(var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { input.CopyTo(output); output.Flush(true); }
                // Off Windows the restored file takes the backup's mode, so the launcher stays executable.
                if(!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, File.GetUnixFileMode(source));
                if(!Hash(temp).Equals(record.BackupSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Recovery staging hash mismatch.");
                // A last Validate right before the overwrite shortens the window in which the
                // destination could change after it was checked.
                Validate(installation, journalPath, context);
                File.Move(temp, destination, true);
            }
            // A failure before the move deletes the staging file, so a retry leaves none behind.
            catch { File.Delete(temp); throw; }
            if(!Hash(destination).Equals(record.BackupSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Restored SHA256 mismatch.");
        }
        // The status is saved only after both files are restored and verified, so an interrupted
        // run leaves the journal Installing and a later Validate accepts a retry.
        journal.Status = "Recovered";
        RecoveryJournal.Save(journalPath, journal);
    }
}
