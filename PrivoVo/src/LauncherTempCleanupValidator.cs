/*
 * Defines the pass-or-reject result shared by the cleanup checks, together with the path check
 * used as their first stage. A result can only be built through Reject, which carries the caller's
 * reason, or Permit, whose fixed reason says cleanup is not authorized. ValidatePath normalizes
 * both paths before comparing them and turns any exception into a rejection.
 */
namespace PrivoVo;

using System.IO;

/// <summary>
/// Diagnostic validation result only.  It never permits deletion.
/// </summary>
internal sealed class LauncherTempCleanupValidation
{
    public bool Allowed { get; }
    public string Reason { get; }

    /// <summary>
    /// Private, so every instance comes from Reject or Permit.
    /// </summary>
    private LauncherTempCleanupValidation(bool allowed, string reason)
    {
        Allowed = allowed;
        Reason = reason;
    }

    internal static LauncherTempCleanupValidation Reject(string reason) => new(false, reason);

    internal static LauncherTempCleanupValidation Permit() =>
        new(true, "Path validation passed only; cleanup is not authorized.");
}

/// <summary>
/// Pure path policy guard.  It is not connected to any mutating command.
/// </summary>
internal static class LauncherTempCleanupValidator
{
    /// <summary>
    /// Checks that the directory is an existing, GUID-named immediate child
    /// of the update root and that no element of its path is a reparse point.
    /// </summary>
    internal static LauncherTempCleanupValidation ValidatePath(
        string updateDirectory, string expectedRoot)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(updateDirectory) ||
                string.IsNullOrWhiteSpace(expectedRoot))
            {
                return LauncherTempCleanupValidation.Reject("Empty path.");
            }

            // GetFullPath resolves segments such as "..", and trimming the separator makes
            // "C:\Updates\" and "C:\Updates" compare equal.
            string root = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(expectedRoot));
            string candidate = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(updateDirectory));

            string? parent = Path.GetDirectoryName(candidate);

            // Only the direct parent is compared, so C:\Updates\x\<guid> is rejected even though
            // it lies under the root.
            if (parent is null ||
                !string.Equals(parent, root, StringComparison.OrdinalIgnoreCase))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Directory is not an immediate child of update root.");
            }

            string leaf = Path.GetFileName(candidate);

            // Format "N" is 32 hex digits without hyphens, so the 36-character hyphenated form
            // fails the length test.
            if (leaf.Length != 32 ||
                !Guid.TryParseExact(leaf, "N", out _))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Invalid update directory GUID.");
            }

            // Existence is checked only after the pure string rules have passed.
            if (!Directory.Exists(root) || !Directory.Exists(candidate))
            {
                return LauncherTempCleanupValidation.Reject(
                    "Update directory does not exist.");
            }

            // The walk covers the candidate and every ancestor up to the volume root, the update
            // root included.
            string? current = candidate;

            while (!string.IsNullOrEmpty(current))
            {
                FileAttributes attributes = File.GetAttributes(current);

                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return LauncherTempCleanupValidation.Reject(
                        "Reparse point detected.");
                }

                string? next = Path.GetDirectoryName(current);

                // Ends at the root, where no distinct parent exists.
                if (string.IsNullOrEmpty(next) ||
                    string.Equals(next, current, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                current = next;
            }

            return LauncherTempCleanupValidation.Permit();
        }
        catch (Exception ex)
        {
            // For example, an UnauthorizedAccessException from GetAttributes becomes "Path
            // validation failed: UnauthorizedAccessException".
            return LauncherTempCleanupValidation.Reject(
                "Path validation failed: " + ex.GetType().Name);
        }
    }
}
