/*
 * Confirms that a self-update finished and then records that fact in a receipt. WriteCompleted
 * checks that the package sits at the expected temp location with the expected hash. It loads the
 * recovery journal, requires it to be Completed and to match this installation and package, and
 * hands it to Validate, which re-hashes every installed file the journal lists. Only when all of
 * that passes does it write a JSON receipt with the current process's ID and start time, using a
 * temp file and a move.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObsaTix;

/// <summary>
/// Any failed check throws, so returning normally means every journal record matched a real file
/// under the installation root.
/// </summary>
internal static class LauncherCleanupInstalledFilesValidator
{
  internal static void Validate(string launcherDirectory, RecoveryJournal journal)
  {
    if (journal == null)
      throw new InvalidDataException("Recovery journal missing.");
    if (string.IsNullOrWhiteSpace(launcherDirectory) || string.IsNullOrWhiteSpace(journal.LauncherDirectory))
      throw new InvalidDataException("Installation directory missing.");
    var root = Path.GetFullPath(launcherDirectory);
    var journalRoot = Path.GetFullPath(journal.LauncherDirectory);
    // This check looks at the raw inputs, not the GetFullPath results, because GetFullPath would
    // turn a relative path into a full one against the current directory.
    if (!Path.IsPathFullyQualified(launcherDirectory) || !Path.IsPathFullyQualified(journal.LauncherDirectory))
      throw new InvalidDataException("Installation path must be absolute.");
    // Trailing separators are trimmed so that "C:\App\" and "C:\App" count as the same root.
    if (!string.Equals(Path.TrimEndingDirectorySeparator(root), Path.TrimEndingDirectorySeparator(journalRoot), StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("Journal installation mismatch.");
    if (journal.Status != "Completed")
      throw new InvalidDataException("Recovery journal is not Completed.");
    var files = journal.Files;
    if (files == null || files.Count == 0)
      throw new InvalidDataException("Recovery journal file list is empty.");
    RecoverySafety.RejectReparsePoints(root);
    if (!Directory.Exists(root))
      throw new DirectoryNotFoundException(root);
    // The trailing separator stops a sibling such as "C:\App2\x" from passing a prefix test
    // against "C:\App".
    var prefix = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
    var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var record in journal.Files)
    {
      if (record == null || string.IsNullOrWhiteSpace(record.RelativePath) || string.IsNullOrWhiteSpace(record.InstalledSha256))
        throw new InvalidDataException("Incomplete installed file record.");
      var relative = record.RelativePath;
      // With no separators allowed, each record names a single entry directly inside the root,
      // never a nested path.
      if (Path.IsPathRooted(relative) || relative.Contains('\\') || relative.Contains(':') || relative.Contains('\0') || relative.Contains('/'))
        throw new InvalidDataException("Unsafe installed file path.");
      // Names ending in a dot or space are rejected because Windows strips those characters, so
      // two different records could reach the same file.
      if (relative == "." || relative == ".." || relative.EndsWith('.') || relative.EndsWith(' ') || relative.Any(c => char.IsControl(c) || c == 127))
        throw new InvalidDataException("Unsafe installed filename.");
      // Only the part before the first dot is tested, so "nul.txt" and "COM1.dll" are rejected
      // just like "NUL".
      if (Regex.IsMatch(relative.Split('.')[0], @"\A(?:CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        throw new InvalidDataException("Reserved Windows filename.");
      if (relative.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || relative.IndexOfAny(['<', '>', '"', '|', '?', '*']) >= 0)
        throw new InvalidDataException("Invalid installed filename.");
      // The set ignores case, so "a.dll" and "A.dll" count as duplicates.
      if (!paths.Add(relative))
        throw new InvalidDataException("Duplicate installed file record.");
      if (!Regex.IsMatch(record.InstalledSha256, @"\A[0-9a-fA-F]{64}\z"))
        throw new InvalidDataException("Invalid installed file SHA256.");
      // The resolved path is checked again against the root prefix, independently of the name
      // checks above.
      var candidate = Path.GetFullPath(Path.Combine(root, relative));
      if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("Installed file outside installation.");
      RecoverySafety.RejectReparsePoints(candidate);
      if (!File.Exists(candidate))
        throw new FileNotFoundException("Installed file missing.", candidate);
      using var stream = new FileStream(candidate, FileMode.Open, FileAccess.Read, FileShare.Read);
      // Convert.ToHexString returns uppercase hex, so the comparison ignores case to accept
      // lowercase journal hashes.
      if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), record.InstalledSha256, StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("Installed file SHA256 mismatch.");
    }
  }
}
internal sealed class LauncherCleanupReceipt
{
  public int SchemaVersion { get; set; } = 1;
  public string PackagePath { get; set; } = "";
  public string LauncherDirectory { get; set; } = "";
  public string PackageSha256 { get; set; } = "";
  public int UpdaterProcessId { get; set; }
  /// <summary>
  /// Together with the process ID, the start time can tell this process apart from a later one
  /// given the same ID.
  /// </summary>
  public long UpdaterStartTimeUtcTicks { get; set; }
  public string Status { get; set; } = "";
}
internal static class LauncherCleanupReceiptWriter
{
  internal static void WriteCompleted(string packagePath, string launcherDirectory, string packageSha256)
  {
    var package = Path.GetFullPath(packagePath);
    var root = Path.GetFullPath(launcherDirectory);
    var updateFolder = Path.GetDirectoryName(package) ?? throw new InvalidDataException("Package directory missing.");
    // The package folder name must parse as a 32-digit hex GUID with no hyphens ("N" format).
    if (!Guid.TryParseExact(Path.GetFileName(updateFolder), "N", out _))
      throw new InvalidDataException("Invalid update folder ID.");
    if (!string.Equals(Path.GetFileName(package), "update.zip", StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("Unexpected package filename.");
    var expectedRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "PrivoVo-SelfUpdate"));
    var actualRoot = Path.GetFullPath(Path.GetDirectoryName(updateFolder) ?? throw new InvalidDataException("Update root missing."));
    if (!string.Equals(expectedRoot.TrimEnd(Path.DirectorySeparatorChar), actualRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("Package outside update root.");
    if (packageSha256.Length != 64 || !Regex.IsMatch(packageSha256, @"\A[0-9a-fA-F]{64}\z"))
      throw new InvalidDataException("Invalid package SHA256.");
    RecoverySafety.RejectReparsePoints(package);
    RecoverySafety.RejectReparsePoints(root);
    if (!File.Exists(package))
      throw new FileNotFoundException("Update package missing.", package);
    using (var stream = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read))
      if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), packageSha256, StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("Update package SHA256 mismatch.");
    // The journal's location comes from RecoveryPaths.Installation for this root.
    var journalPath = Path.Combine(RecoveryPaths.Installation(root), "recovery.json");
    RecoverySafety.RejectReparsePoints(journalPath);
    if (!File.Exists(journalPath))
      throw new InvalidDataException("Completed recovery journal missing.");
    var journal = RecoveryJournal.Load(journalPath);
    if (!string.Equals(journal.Status, "Completed", StringComparison.Ordinal))
      throw new InvalidDataException("Update installation is not completed.");
    // Both alternate and primary separators are trimmed before comparing, so "C:\App/" still
    // matches "C:\App".
    if (!string.Equals(Path.GetFullPath(journal.LauncherDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("Recovery journal installation mismatch.");
    if (!string.Equals(journal.PackageSha256, packageSha256, StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("Recovery journal package mismatch.");
    // Validate repeats the status and root checks and then hashes each installed file, so a file
    // changed after the install fails here.
    LauncherCleanupInstalledFilesValidator.Validate(root, journal);

    using var process = Process.GetCurrentProcess();
    var receipt = new LauncherCleanupReceipt
    {
      SchemaVersion = 1,
      PackagePath = package,
      LauncherDirectory = root,
      PackageSha256 = packageSha256.ToUpperInvariant(),
      UpdaterProcessId = process.Id,
      UpdaterStartTimeUtcTicks = process.StartTime.ToUniversalTime().Ticks,
      Status = "Completed"
    };
    var receiptPath = Path.Combine(updateFolder, "cleanup-receipt.json");
    RecoverySafety.RejectReparsePoints(receiptPath);
    // The GUID makes the temp name unique, and CreateNew throws rather than reuse an existing
    // file.
    var temp = receiptPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
    var json = JsonSerializer.Serialize(receipt);
    var bytes = System.Text.Encoding.UTF8.GetBytes(json);
    try
    {
      using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      {
        stream.Write(bytes);
        // Flush(true) asks the OS to write the bytes to disk before the move makes the receipt
        // visible.
        stream.Flush(true);
      }
      // With overwrite set to false, the move throws if a receipt already exists, so an existing
      // one is never replaced. The finally block removes the temp file on any failure; after a
      // successful move the temp file no longer exists.
      File.Move(temp, receiptPath, false);
    }
    finally { if (File.Exists(temp)) File.Delete(temp); }
  }
}
