/*
 * Runs the diagnostic checks on an update directory in a fixed order: the path policy first, then
 * reading the cleanup receipt from that directory, then the diagnostic controller with that
 * receipt. A rejection from any stage is returned unchanged, so later stages run only when the
 * earlier ones pass. Exceptions become a rejection that names the exception type.
 */
namespace PrivoVo;


/// <summary>
/// Diagnostic scan entry point.
/// </summary>
internal static class LauncherTempCleanupScanCoordinator
{
    internal static LauncherTempCleanupValidation Inspect(
        string updateDirectory,
        string expectedUpdateRoot,
        string expectedLauncherDirectory)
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

            LauncherTempCleanupValidation receiptValidation =
                LauncherTempCleanupReceiptReader.TryRead(
                    updateDirectory,
                    out ObsaTix.LauncherCleanupReceipt? receipt);

            if (!receiptValidation.Allowed)
            {
                return receiptValidation;
            }

            // Covers a reader that reports success but hands back no receipt.
            if (receipt is null)
            {
                return LauncherTempCleanupValidation.Reject(
                    "Receipt reader returned null.");
            }

            return LauncherTempCleanupDiagnosticController.Validate(
                updateDirectory,
                expectedUpdateRoot,
                expectedLauncherDirectory,
                receipt);
        }
        catch (Exception ex)
        {
            return LauncherTempCleanupValidation.Reject(
                "Diagnostic scan failed: " + ex.GetType().Name);
        }
    }
}
