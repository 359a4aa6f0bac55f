namespace PrivoVo;

/// <summary>
/// Structure check of a recovery journal read for diagnostics. It never permits deletion.
/// </summary>
internal static class LauncherTempCleanupJournalValidator
{
    /// <summary>
    /// The journal must be there, Completed, name a launcher directory and list files.
    /// </summary>
    internal static LauncherTempCleanupValidation ValidateStructure(
        ObsaTix.RecoveryJournal? journal)
    {
        if (journal is null)
        {
            return LauncherTempCleanupValidation.Reject(
                "Recovery journal is null.");
        }

        if (!string.Equals(journal.Status, "Completed", StringComparison.Ordinal))
        {
            return LauncherTempCleanupValidation.Reject(
                "Recovery journal is not Completed.");
        }

        if (string.IsNullOrWhiteSpace(journal.LauncherDirectory))
        {
            return LauncherTempCleanupValidation.Reject(
                "Recovery journal has no launcher directory.");
        }

        if (journal.Files is null || journal.Files.Count == 0)
        {
            return LauncherTempCleanupValidation.Reject(
                "Recovery journal file list is empty.");
        }

        return LauncherTempCleanupValidation.Permit();
    }
}
