namespace PrivoVo;

using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Judges one update folder from its cleanup receipt. Diagnostic only: it never deletes anything.
/// </summary>
internal static class LauncherTempCleanupDiagnosticController
{
    /// <summary>
    /// The receipt must be the Completed schema-1 receipt of this folder's update.zip, for this
    /// launcher directory, with a package hash that the package still has. The updater process it
    /// names must be gone. The recovery journal is then checked against the receipt's hash. The
    /// first rejection comes back unchanged.
    /// </summary>
    internal static LauncherTempCleanupValidation Validate(
        string updateDirectory,
        string expectedUpdateRoot,
        string expectedLauncherDirectory,
        ObsaTix.LauncherCleanupReceipt receipt)
    {
        try
        {
            LauncherTempCleanupValidation pathValidation =
                LauncherTempCleanupValidator.ValidatePath(
                    updateDirectory,
                    expectedUpdateRoot);

            if (!pathValidation.Allowed)
            {
                return pathValidation;
            }

            if (receipt.SchemaVersion != 1 ||
                !string.Equals(receipt.Status, "Completed", StringComparison.Ordinal))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Cleanup receipt is not a Completed schema-1 receipt.");
            }

            string package = Path.Combine(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(updateDirectory)),
                "update.zip");

            if (string.IsNullOrWhiteSpace(receipt.PackagePath) ||
                !string.Equals(
                    Path.GetFullPath(receipt.PackagePath),
                    package,
                    StringComparison.OrdinalIgnoreCase))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Cleanup receipt names another package.");
            }

            if (string.IsNullOrWhiteSpace(receipt.LauncherDirectory) ||
                !Path.IsPathFullyQualified(receipt.LauncherDirectory) ||
                !string.Equals(
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(receipt.LauncherDirectory)),
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(expectedLauncherDirectory)),
                    StringComparison.OrdinalIgnoreCase))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Cleanup receipt belongs to another launcher directory.");
            }

            if (!LauncherSelfUpdateRecoveryContext.IsHash(receipt.PackageSha256))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Cleanup receipt package SHA256 is invalid.");
            }

            if (!File.Exists(package))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Update package missing.");
            }

            if (!string.Equals(
                    LauncherSelfUpdateRecovery.Hash(package),
                    receipt.PackageSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Update package SHA256 mismatch.");
            }

            LauncherTempCleanupProcessState updater = GetProcessState(
                receipt.UpdaterProcessId,
                receipt.UpdaterStartTimeUtcTicks);

            if (updater is not (LauncherTempCleanupProcessState.Exited or
                LauncherTempCleanupProcessState.PidReused))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Updater process state: " + updater + ".");
            }

            return LauncherTempCleanupRecoveryValidator.Validate(
                expectedLauncherDirectory,
                receipt.PackageSha256);
        }
        catch (Exception ex)
        {
            return LauncherTempCleanupValidation.Reject(
                "Diagnostic validation failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// A process with that id whose start time differs by a second or more is another process
    /// that reused the id. No process with that id means the updater exited.
    /// </summary>
    private static LauncherTempCleanupProcessState GetProcessState(
        int processId,
        long startTimeUtcTicks)
    {
        if (processId <= 0 || startTimeUtcTicks <= 0)
        {
            return LauncherTempCleanupProcessState.Unknown;
        }

        try
        {
            using Process process = Process.GetProcessById(processId);
            long started = process.StartTime.ToUniversalTime().Ticks;
            return Math.Abs(started - startTimeUtcTicks) < TimeSpan.TicksPerSecond
                ? LauncherTempCleanupProcessState.Running
                : LauncherTempCleanupProcessState.PidReused;
        }
        catch (ArgumentException)
        {
            return LauncherTempCleanupProcessState.Exited;
        }
        catch (Exception)
        {
            return LauncherTempCleanupProcessState.Unknown;
        }
    }
}
