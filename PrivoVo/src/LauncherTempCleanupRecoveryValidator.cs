/*
 * Checks the recovery journal kept in the installation directory that is derived from the expected
 * launcher directory. The journal must exist, have no reparse point anywhere on its path, fit the
 * size limit, parse as JSON, pass the structural checks and record the expected package hash. Each
 * failure, including any exception, comes back as a rejection with a reason instead of being
 * thrown.
 */
namespace PrivoVo;

using System.IO;
using System.Text.Json;

/// <summary>
/// Validates recovery journal before installation boundary crossing.
/// </summary>
internal static class LauncherTempCleanupRecoveryValidator
{
    /// <summary>
    /// Upper bound of 4 × 1024 × 1024 = 4,194,304 bytes, checked before the whole file is read into
    /// memory.
    /// </summary>
    private const long MaximumJournalBytes = 4L * 1024 * 1024;

    internal static LauncherTempCleanupValidation Validate(
        string expectedLauncherDirectory,
        string expectedPackageSha256)
    {
        try
        {
            // A relative value such as "Launcher" is rejected, so the installation path is never
            // resolved against the current working directory.
            if (string.IsNullOrWhiteSpace(expectedLauncherDirectory) ||
                !Path.IsPathFullyQualified(expectedLauncherDirectory))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Invalid expected launcher directory.");
            }

            // A SHA-256 digest is 32 bytes, which is 64 hex characters; case is left open because
            // the later comparison ignores it.
            if (string.IsNullOrWhiteSpace(expectedPackageSha256) ||
                expectedPackageSha256.Length != 64 ||
                !expectedPackageSha256.All(Uri.IsHexDigit))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Invalid expected package SHA256.");
            }

            string installDir =
                ObsaTix.RecoveryPaths
                    .Installation(expectedLauncherDirectory);

            string journalPath =
                Path.Combine(
                    installDir,
                    "recovery.json");

            if (!File.Exists(journalPath))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Recovery journal missing.");
            }

            // Walks from the journal file up through each ancestor to the volume root, rejecting
            // any symbolic link or junction. For example, C:\a\b\recovery.json, then C:\a\b, C:\a
            // and C:\ are each checked.
            string? walkPath = journalPath;

            while (!string.IsNullOrEmpty(walkPath))
            {
                FileAttributes attributes =
                    File.GetAttributes(walkPath);

                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return LauncherTempCleanupValidation.Reject(
                        "Recovery journal path contains reparse point.");
                }

                string? parent = Path.GetDirectoryName(walkPath);

                // At the root, GetDirectoryName gives null, or the same path, so the loop ends
                // there instead of repeating.
                if (string.IsNullOrEmpty(parent) ||
                    string.Equals(
                        parent,
                        walkPath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                walkPath = parent;
            }

            FileInfo journalInfo =
                new(journalPath);

            // An empty file is rejected as well as an oversized one, so a 4,194,305-byte journal
            // fails here.
            if (journalInfo.Length <= 0 ||
                journalInfo.Length > MaximumJournalBytes)
            {
                return LauncherTempCleanupValidation.Reject(
                    "Recovery journal size is invalid.");
            }

            string journalJson =
                File.ReadAllText(journalPath);

            // The JSON literal null deserializes to a null journal, which goes to the structure
            // check first.
            ObsaTix.RecoveryJournal? journal =
                JsonSerializer.Deserialize<ObsaTix.RecoveryJournal>(journalJson);

            LauncherTempCleanupValidation structureValidation =
                LauncherTempCleanupJournalValidator
                    .ValidateStructure(journal);

            if (!structureValidation.Allowed)
            {
                return structureValidation;
            }

            // Guards the member access below, whatever ValidateStructure accepted.
            if (journal is null)
            {
                return LauncherTempCleanupValidation.Reject(
                    "Recovery journal is null.");
            }

            // Comparison ignores case, so a journal hash in upper-case hex matches the same digest
            // passed in lower case.
            if (string.IsNullOrWhiteSpace(
                    journal.PackageSha256) ||
                !string.Equals(
                    journal.PackageSha256,
                    expectedPackageSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Recovery journal package SHA256 mismatch.");
            }

            ObsaTix.LauncherCleanupInstalledFilesValidator.Validate(
                expectedLauncherDirectory,
                journal);

            return LauncherTempCleanupValidation.Permit();
        }
        catch (Exception ex)
        {
            // An I/O, access or JSON error becomes a rejection naming only its type, for example
            // "Recovery validation failed: JsonException".
            return LauncherTempCleanupValidation.Reject(
                "Recovery validation failed: " + ex.GetType().Name);
        }
    }
}
