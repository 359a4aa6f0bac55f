/*
 * Prints a read-only preview of which backup directories under a launcher's recovery folder could
 * be removed, and deletes nothing. Run canonicalizes the launcher path, derives the recovery
 * folder from a SHA-256 of its upper-cased form, loads the journal there and checks that it names
 * the same launcher. Only a journal in the Completed or Recovered state goes further. Then every
 * backup-* directory is checked for reparse points at any depth and sorted newest first, and all
 * but the three newest and the journal's active backup are listed as candidates. Every outcome,
 * including an exception, reports zero files deleted.
 */
using System.Security.Cryptography;
using System.Text;

namespace ObsaTix;

internal static class BackupCleanupPreview
{
    /// <summary>
    /// Walks the tree depth-first with an explicit stack and throws on the first reparse point
    /// found below root. Root itself is not tested here, and a directory is pushed only after
    /// passing the test, so no link is ever followed.
    /// </summary>
    private static void ValidateNoNestedReparsePoints(string root)
    {
        var pending = new Stack<string>(); pending.Push(root);
        while (pending.Count > 0)
            foreach (var path in Directory.EnumerateFileSystemEntries(pending.Pop()))
            {
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Nested reparse point detected: " + path);
                if ((attributes & FileAttributes.Directory) != 0) pending.Push(path);
            }
    }

    /// <summary>
    /// Returns 0 when the preview or the blocked-state notice is printed, and 1 when any check
    /// throws; the catch turns every exception into a message on standard error.
    /// </summary>
    public static int Run(string launcherDirectory)
    {
        try
        {
            // Trimming trailing separators lets this path compare equal to the journal's launcher
            // directory, which is trimmed the same way before the comparison.
            var launcher = Path.GetFullPath(launcherDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(launcher)) throw new DirectoryNotFoundException("Launcher directory not found.");
            RecoverySafety.RejectReparsePoints(launcher);
            // Upper-casing before hashing gives one recovery folder for paths that differ only in
            // case, e.g. C:\Games\App and c:\games\app map to the same 64-hex-digit folder name.
            var normalized = launcher.ToUpperInvariant();
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
            var root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivoVo", "UpdaterRecovery", hash));
            RecoverySafety.RejectReparsePoints(root);
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Recovery directory not found.");
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Recovery directory is a reparse point.");
            var journalPath = Path.Combine(root, "recovery.json");
            if (!File.Exists(journalPath)) throw new InvalidDataException("Recovery journal is missing.");
            if ((File.GetAttributes(journalPath) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Recovery journal is a reparse point.");
            var journal = RecoveryJournal.Load(journalPath);
            if (!string.Equals(Path.GetFullPath(journal.LauncherDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), launcher, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Journal belongs to another installation.");

            Console.WriteLine("===== BACKUP CLEANUP PREVIEW =====");
            Console.WriteLine("JOURNAL STATUS: " + journal.Status);
            // Any other status, such as an update still in progress, stops before backups are
            // enumerated, and still returns 0 because nothing failed.
            if (journal.Status != "Completed" && journal.Status != "Recovered")
            {
                Console.WriteLine("CLEANUP BLOCKED: update is not in a safe terminal state.");
                Console.WriteLine("FILES DELETED: 0");
                return 0;
            }
            var active = Path.GetFullPath(journal.BackupDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The active backup must sit directly in the recovery folder and be named backup-*, so
            // the journal cannot point the keep set at an outside path.
            if (!string.Equals(Path.GetDirectoryName(active), root, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(active).StartsWith("backup-", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Active backup is outside the recovery directory.");
            RecoverySafety.RejectReparsePoints(active);
            if (!Directory.Exists(active)) throw new InvalidDataException("Active backup directory is missing.");
            if ((File.GetAttributes(active) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Active backup directory is a reparse point.");

            var backups = new List<DirectoryInfo>();
            foreach (var directory in Directory.GetDirectories(root, "backup-*"))
            {
                var info = new DirectoryInfo(directory);
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Backup directory is a reparse point.");
                var candidate = Path.GetFullPath(info.FullName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!string.Equals(Path.GetDirectoryName(candidate), root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unexpected backup directory location.");
                ValidateNoNestedReparsePoints(candidate);
                backups.Add(info);
            }
            // Ties on creation time fall back to descending name order, so the choice of the three
            // kept backups does not depend on enumeration order.
            backups = backups.OrderByDescending(d => d.CreationTimeUtc).ThenByDescending(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var backup in backups.Take(3)) keep.Add(Path.GetFullPath(backup.FullName));
            // The active backup is kept even when it is older than the three newest. With five
            // backups and the active one fourth-newest, only the fifth becomes a candidate.
            keep.Add(active);
            var preview = backups.Where(d => !keep.Contains(Path.GetFullPath(d.FullName))).ToList();
            Console.WriteLine("BACKUP COUNT: " + backups.Count);
            Console.WriteLine("KEEP RULE: newest 3 plus active journal backup");
            Console.WriteLine("ACTIVE BACKUP: " + active);
            foreach (var backup in backups)
            {
                var normalizedBackup = Path.GetFullPath(backup.FullName);
                Console.WriteLine((keep.Contains(normalizedBackup) ? "KEEP: " : "PREVIEW CANDIDATE: ") + backup.Name);
            }
            Console.WriteLine("CANDIDATE COUNT: " + preview.Count);
            Console.WriteLine("FILES DELETED: 0");
            Console.WriteLine("PREVIEW ONLY: True");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("CLEANUP PREVIEW BLOCKED: " + ex.Message);
            Console.Error.WriteLine("FILES DELETED: 0");
            return 1;
        }
    }
}
