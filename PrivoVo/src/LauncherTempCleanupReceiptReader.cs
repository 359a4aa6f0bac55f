namespace PrivoVo;

using System.IO;
using System.Text.Json;

/// <summary>
/// Reads the cleanup receipt that ObsaTix leaves in an update folder. It never deletes anything.
/// </summary>
internal static class LauncherTempCleanupReceiptReader
{
    private const long MaximumReceiptBytes = 64 * 1024;

    /// <summary>
    /// Reads cleanup-receipt.json from the update folder. A missing, linked, empty, oversized or
    /// unreadable receipt is a rejection, and receipt stays null.
    /// </summary>
    internal static LauncherTempCleanupValidation TryRead(
        string updateDirectory,
        out ObsaTix.LauncherCleanupReceipt? receipt)
    {
        receipt = null;
        try
        {
            string receiptPath = Path.Combine(updateDirectory, "cleanup-receipt.json");

            if (!File.Exists(receiptPath))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Cleanup receipt missing.");
            }

            ObsaTix.RecoverySafety.RejectReparsePoints(receiptPath);

            using FileStream input = new(
                receiptPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);

            // The size is checked before the receipt is read into memory.
            if (input.Length <= 0 || input.Length > MaximumReceiptBytes)
            {
                return LauncherTempCleanupValidation.Reject(
                    "Cleanup receipt size is invalid.");
            }

            byte[] bytes = new byte[(int)input.Length];
            input.ReadExactly(bytes);
            receipt = JsonSerializer.Deserialize<ObsaTix.LauncherCleanupReceipt>(bytes);

            return receipt is null
                ? LauncherTempCleanupValidation.Reject("Cleanup receipt is empty.")
                : LauncherTempCleanupValidation.Permit();
        }
        catch (Exception ex)
        {
            receipt = null;
            return LauncherTempCleanupValidation.Reject(
                "Cleanup receipt unreadable: " + ex.GetType().Name);
        }
    }
}
