/*
 * Applies a signed self-update to a launcher directory. Main picks a recovery-only mode, a
 * backup-cleanup preview or RunMain, which takes an archive, the launcher directory, the old
 * launcher's process id, and a manifest path and a signature path. RunMain waits for the old
 * process to exit, checks the manifest signature and the package SHA-256, and takes an exclusive
 * lock file. It then handles any interrupted or already completed install recorded in
 * recovery.json, validates the ZIP and extracts it to a temp folder. Next it backs up both
 * existing executables, records their hashes in a RecoveryJournal saved as Installing, replaces
 * each file through a temp-and-rename step and saves the journal as Completed. A failure during
 * replacement restores from the journal, and any exception in RunMain ends with exit code 1.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObsaTix;

/// <summary>
/// The exit code is the only result RunMain and CompleteAndRestart give their caller: 0 for
/// success, 1 for an unexpected exception, and 2 to 8 and 15 to 17 for specific refusals.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The first argument selects the mode. --recover-launcher passes the whole argument array on,
    /// --preview-backup-cleanup needs exactly one more argument, and anything else is treated as an
    /// update request.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length != 0 && args[0] == "--recover-launcher")
            return RecoveryOnlyEntry.Run(args);
        if (args.Length == 2 && args[0] == "--preview-backup-cleanup")
            return BackupCleanupPreview.Run(args[1]);
        return RunMain(args);
    }

    /// <summary>
    /// Runs the full update, or stops early when an interrupted install must be restored or the
    /// same package is already installed.
    /// </summary>
    private static int RunMain(string[] args)
    {
        try
        {
            // Exactly five arguments are required, in this order: archive, launcher directory, old
            // launcher pid, manifest path, signature path. Any other count returns 2 before the
            // disk is touched.
            if (args.Length != 5)
                return 2;

            // Both paths are made absolute, so later prefix checks and recovery paths are all
            // computed from the same form.
            var archive = Path.GetFullPath(args[0]);
            var directory = Path.GetFullPath(args[1]);
            if (!int.TryParse(args[2], out var pid))
                return 3;
            if (!File.Exists(archive))
                return 4;
            if (!Directory.Exists(directory))
                return 5;
            // A negative id returns the same code as an unparsable one. Zero means there is no
            // process to wait for.
            if (pid < 0)
                return 3;

            UpdateProgressWindow.Report("Подготовка установки", 5,
                "Ожидаем завершения старого процесса лаунчера.");
            // Waits up to 30 seconds for the old launcher to exit so its executables can be
            // replaced. If it is still running after that, the update stops with 6.
            if (pid > 0)
            {
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, and the
                    // catch treats that as the process having already exited.
                    using var oldLauncher = Process.GetProcessById(pid);
                    oldLauncher.WaitForExit(30000);
                    if (!oldLauncher.HasExited)
                        return 6;
                }
                catch (ArgumentException)
                {
                    // The old process is already gone.
                }
            }

            RecoverySafety.RejectReparsePoints(archive);
            RecoverySafety.RejectReparsePoints(directory);
            // The package is opened once with read sharing. The same stream is used for hashing
            // and for both ZIP passes, so its Position is reset to 0 before each pass.
            using var package = new FileStream(
                archive, FileMode.Open, FileAccess.Read, FileShare.Read);
            UpdateProgressWindow.Report("Проверка безопасности", 12,
                "Проверяем цифровую подпись и SHA-256 пакета.");
            // Returns the hex SHA-256 that matched the signed manifest. It is later stored in the
            // journal and compared against a completed journal's hash.
            var packageSha256 = VerifyPackage(
                args[3], args[4], package);
            // A recovery context pinned to the same archive, manifest and signature stays open for
            // the whole run. It is used to check whether an already completed pair is still
            // intact.
            using var pinnedContext = PrivoVo.
                LauncherSelfUpdateRecoveryContext.Open(
                    archive, args[3], args[4]);
            UpdateProgressWindow.Report("Проверка безопасности", 22,
                "Подпись и контрольная сумма подтверждены.");

            var installationRecovery =
                GetInstallationRecoveryDirectory(directory);
            RecoverySafety.RejectReparsePoints(installationRecovery);
            Directory.CreateDirectory(installationRecovery);
            // update.lock is opened with FileShare.None and held until RunMain returns. A second
            // updater on the same installation therefore fails to open it and ends in the outer
            // catch with code 1.
            var lockPath = Path.Combine(installationRecovery, "update.lock");
            RecoverySafety.RejectReparsePoints(lockPath);
            using var owner = new FileStream(
                lockPath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);

            var interruptedJournalPath = Path.Combine(
                GetInstallationRecoveryDirectory(directory), "recovery.json");
            if (File.Exists(interruptedJournalPath))
            {
                // A journal whose status is neither Completed nor Recovered means an earlier run
                // stopped partway.
                var interruptedJournal = RecoveryJournal.Load(interruptedJournalPath);
                if (interruptedJournal.Status != "Completed" &&
                    interruptedJournal.Status != "Recovered")
                {
                    // Only an Installing journal can be restored. Preparing or any unknown status
                    // returns 8 without changing any file.
                    if (interruptedJournal.Status == "Preparing")
                        return 8;
                    if (interruptedJournal.Status != "Installing")
                        return 8;

                    UpdateProgressWindow.Report("Восстановление установки", 35,
                        "Обнаружена незавершённая установка. Восстанавливаем безопасное состояние.");
                    // The interrupted run's package is found by the hash saved in its journal, not
                    // by the current archive, so the restore uses the context of the update that
                    // was in progress.
                    var interruptedContext = PrivoVo.
                        LauncherSelfUpdateContextLocator.FindContext(
                            interruptedJournal.PackageSha256);
                    using (var pinnedInterruptedContext = PrivoVo.
                        LauncherSelfUpdateRecoveryContext.Open(
                            interruptedContext.Package,
                            interruptedContext.Manifest,
                            interruptedContext.Signature))
                    {
                        // The method returns right after the restore, so the current package is
                        // neither installed nor launched in this run.
                        PrivoVo.LauncherSelfUpdateRecovery.Restore(
                            directory, interruptedJournalPath, pinnedInterruptedContext);
                        return 0;
                    }
                }
            }

            var completedJournalPath = Path.Combine(
                GetInstallationRecoveryDirectory(directory), "recovery.json");
            if (File.Exists(completedJournalPath))
            {
                var completedJournal = RecoveryJournal.Load(completedJournalPath);
                // When the last completed update used this same package (hashes compared
                // case-insensitively) and the installed pair still matches, installation is
                // skipped and the launcher is restarted directly. An empty stored hash never
                // matches.
                if (completedJournal.Status == "Completed" &&
                    !string.IsNullOrWhiteSpace(completedJournal.PackageSha256) &&
                    string.Equals(completedJournal.PackageSha256, packageSha256,
                        StringComparison.OrdinalIgnoreCase) &&
                    PrivoVo.LauncherSelfUpdateRecovery.IsCompletedPair(
                        directory, completedJournal, pinnedContext))
                {
                    return CompleteAndRestart(directory);
                }
            }

            UpdateProgressWindow.Report("Проверка архива", 28,
                "Проверяем состав архива и безопасность путей.");
            package.Position = 0;
            using (var archiveValidation = new ZipArchive(
                package, ZipArchiveMode.Read, leaveOpen: true))
            {
                // A trailing separator is appended so that a sibling folder such as C:\App2 does
                // not pass the prefix check for C:\App.
                var directoryPrefix = Path.GetFullPath(directory).
                    TrimEnd(Path.DirectorySeparatorChar) +
                    Path.DirectorySeparatorChar;
                if (archiveValidation.Entries.Count > 10000)
                    return 15;
                var totalEntrySize = 0L;
                // Both executables must be present under their exact, case-sensitive full names,
                // otherwise the method returns 16.
                if (!archiveValidation.Entries.Any(
                        entry => entry.FullName == "PrivoVo.exe") ||
                    !archiveValidation.Entries.Any(
                        entry => entry.FullName == "ObsaTix.exe"))
                    return 16;
                // Sums the declared uncompressed lengths. One entry may declare at most 2 GiB and
                // all entries together at most 8 GiB. The check subtracts from the cap instead of
                // adding, so the running sum cannot overflow: with 7 GiB already counted, a 1.5
                // GiB entry exceeds the remaining 1 GiB and returns 15.
                foreach (var validationEntry in archiveValidation.Entries)
                {
                    if (validationEntry.Length > 2147483648L ||
                        validationEntry.Length >
                            8589934592L - totalEntrySize)
                        return 15;

                    totalEntrySize += validationEntry.Length;
                }
                var allowedEntries = new HashSet<string>(
                    ["PrivoVo.exe", "ObsaTix.exe"],
                    StringComparer.OrdinalIgnoreCase);
                var seenEntries = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
                // There are only two allowed names and duplicates are refused below, so the
                // archive must hold exactly two entries.
                if (archiveValidation.Entries.Count < 2 ||
                    archiveValidation.Entries.Count > allowedEntries.Count)
                    return 16;
                foreach (var validationEntry in archiveValidation.Entries)
                {
                    var entryName = validationEntry.FullName;
                    // Returns 16 for any of these: a name outside the allowed set (compared
                    // case-insensitively), a repeated name, a directory entry (empty Name), Unix
                    // symlink type bits (0xA000 in the 0xF000 field of the upper 16 attribute
                    // bits), or the Windows reparse-point attribute 0x0400.
                    if (!allowedEntries.Contains(entryName) ||
                        !seenEntries.Add(entryName) ||
                        string.IsNullOrEmpty(validationEntry.Name) ||
                        ((validationEntry.ExternalAttributes >> 16) &
                            0xF000) == 0xA000 ||
                        (validationEntry.ExternalAttributes & 0x0400) != 0)
                    {
                        return 16;
                    }
                    // The resolved target of each entry must stay inside the launcher directory.
                    // An entry that escapes it returns 7.
                    var validationPath = Path.GetFullPath(
                        Path.Combine(directory, validationEntry.FullName));
                    if (!validationPath.StartsWith(
                        directoryPrefix,
                        StringComparison.OrdinalIgnoreCase))
                        return 7;
                }
            }

            // The staging folder gets a fresh GUID name under the system temp path. The finally
            // below deletes it whether or not the install succeeds.
            var tempDir = Path.Combine(Path.GetTempPath(),
                "VeldabexUpdate-" + Guid.NewGuid().ToString("N"));
            try
            {
                UpdateProgressWindow.Report("Подготовка файлов", 38,
                    "Распаковываем файлы во временную папку и проверяем целостность.");
                Directory.CreateDirectory(tempDir);
                long totalExtracted = 0;
                package.Position = 0;
                // This second pass extracts for real. It enforces the path rule and the size caps
                // again, this time on the bytes actually read rather than on the declared Length.
                using (var zip = new ZipArchive(
                    package, ZipArchiveMode.Read, leaveOpen: true))
                {
                    foreach (var entry in zip.Entries)
                    {
                        var dest = Path.GetFullPath(Path.Combine(
                            tempDir, entry.FullName));
                        var tempPrefix = Path.GetFullPath(tempDir).
                            TrimEnd(Path.DirectorySeparatorChar) +
                            Path.DirectorySeparatorChar;
                        // A path escape here throws instead of returning a code, so it reaches the
                        // outer catch and returns 1.
                        if (!dest.StartsWith(tempPrefix, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Unsafe ZIP path");
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(dest);
                            continue;
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        using (var entryStream = entry.Open())
                        using (var outStream = new FileStream(
                            dest, FileMode.CreateNew, FileAccess.Write))
                        {
                            var buffer = new byte[81920];
                            long written = 0;
                            int read;
                            while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // The per-file cap of 2 GiB and the total cap of 8 GiB are written
                                // as subtractions to avoid overflow. With 2147450000 bytes already
                                // written, only 33648 more fit, so a full 81920-byte read throws.
                                if (read > 2147483648L - written ||
                                    read > 8589934592L -
                                        totalExtracted)
                                {
                                    throw new InvalidDataException(
                                        "ZIP extraction size limit exceeded");
                                }
                                outStream.Write(buffer, 0, read);
                                written += read;
                                totalExtracted += read;
                            }
                        }

                        // The extracted file is reopened after its writer is closed, and its
                        // CRC-32 is compared with the value stored in the ZIP entry.
                        using var extractedStream = File.OpenRead(dest);
                        var actualCrc = Crc32Verifier.Compute(extractedStream);
                        if (actualCrc != entry.Crc32)
                            throw new InvalidDataException(
                                "ZIP CRC32 mismatch: " + entry.FullName);
                    }
                }

                // Each run backs up into a new backup-<guid> folder inside the installation's
                // recovery directory, so earlier backups are never overwritten.
                var backupDirectory = Path.Combine(
                    GetInstallationRecoveryDirectory(directory), "backup-" +
                        Guid.NewGuid().ToString("N"));
                // The journal stays in memory while it is Preparing. This method first writes it
                // to disk only after its status becomes Installing.
                var journal = new RecoveryJournal
                {
                    LauncherDirectory = directory,
                    BackupDirectory = backupDirectory,
                    Status = "Preparing",
                    PackageSha256 = packageSha256
                };
                foreach (var stagedFile in Directory.GetFiles(
                    tempDir, "*", SearchOption.AllDirectories))
                {
                    var relativePath = Path.GetRelativePath(tempDir, stagedFile);
                    var destination = Path.Combine(directory, relativePath);
                    journal.Files.Add(new RecoveryFile
                    {
                        RelativePath = relativePath,
                        ExistedBefore = File.Exists(destination)
                    });
                }
                // Exactly two staged files are required, and both must already exist in the
                // launcher directory. This guarantees every replaced file has a backup to roll
                // back to.
                if (journal.Files.Count != 2 ||
                    journal.Files.Any(file => !file.ExistedBefore))
                {
                    throw new InvalidDataException(
                        "Self-update requires both existing EXEs and backups.");
                }
                var installationRecoveryDirectory =
                    GetInstallationRecoveryDirectory(directory);
                // The recovery directories are checked both before and after creation, so a
                // reparse point at either path is refused in both cases.
                RecoverySafety.RejectReparsePoints(
                    RecoveryPaths.Root(directory));
                RecoverySafety.RejectReparsePoints(
                    installationRecoveryDirectory);
                Directory.CreateDirectory(installationRecoveryDirectory);
                RecoverySafety.RejectReparsePoints(
                    installationRecoveryDirectory);
                var journalPath = Path.Combine(
                    installationRecoveryDirectory, "recovery.json");
                RecoverySafety.RejectReparsePoints(journalPath);

                UpdateProgressWindow.Report("Создание резервной копии", 58,
                    "Сохраняем текущие файлы, чтобы можно было безопасно восстановиться.");
                // Copies each existing file into the backup folder and records the SHA-256 of the
                // copy as uppercase hex.
                foreach (var item in journal.Files)
                {
                    if (!item.ExistedBefore)
                        continue;
                    var source = Path.Combine(directory, item.RelativePath);
                    var backup = Path.Combine(backupDirectory, item.RelativePath);
                    if (!File.Exists(source))
                        throw new IOException("Source file missing: " + item.RelativePath);
                    RecoverySafety.RejectReparsePoints(directory);
                    RecoverySafety.RejectReparsePoints(source);
                    RecoverySafety.RejectReparsePoints(backup);
                    BackupFile(source, backup);
                    using var backupStream = File.OpenRead(backup);
                    item.BackupSha256 = Convert.ToHexString(
                        SHA256.HashData(backupStream));
                }
                // Confirms that every required backup exists before any live file is touched.
                foreach (var item in journal.Files)
                {
                    if (item.ExistedBefore &&
                        !File.Exists(Path.Combine(backupDirectory, item.RelativePath)))
                        throw new IOException("Required backup missing: " + item.RelativePath);
                }
                // Stores each staged file's hash in InstalledSha256. Before the journal is saved,
                // it therefore holds both the backup hashes and the expected installed hashes.
                foreach (var stagedFile in Directory.GetFiles(
                    tempDir, "*", SearchOption.AllDirectories))
                {
                    var stagedRelativePath = Path.GetRelativePath(
                        tempDir, stagedFile);
                    var journalItem = journal.Files.FirstOrDefault(
                        item => string.Equals(item.RelativePath,
                            stagedRelativePath, StringComparison.OrdinalIgnoreCase));
                    if (journalItem is null)
                        throw new InvalidDataException(
                            "Staged file missing from recovery journal: " +
                            stagedRelativePath);
                    RecoverySafety.RejectReparsePoints(stagedFile);
                    using var stagedStream = new FileStream(
                        stagedFile, FileMode.Open, FileAccess.Read,
                        FileShare.Read);
                    journalItem.InstalledSha256 = Convert.ToHexString(
                        SHA256.HashData(stagedStream));
                }
                // From this save on, an interruption leaves an Installing journal, which the next
                // run detects above and restores from.
                journal.Status = "Installing";
                RecoveryJournal.Save(journalPath, journal);
                var installedFiles = new List<(string Path, bool Existed)>();
                try
                {
                    var stagedFiles = Directory.GetFiles(
                        tempDir, "*", SearchOption.AllDirectories);
                    var stagedCount = 0;
                    // Files are replaced one at a time, and progress runs from 72 toward 92
                    // percent. After the first of two files, for example, it is 72 + round(20 × 1
                    // / 2) = 82.
                    foreach (var stagedFile in stagedFiles)
                    {
                        var relativePath = Path.GetRelativePath(
                            tempDir, stagedFile);
                        var destination = Path.Combine(directory, relativePath);
                        var destinationExisted = File.Exists(destination);
                        RecoverySafety.RejectReparsePoints(directory);
                        RecoverySafety.RejectReparsePoints(destination);
                        Directory.CreateDirectory(
                            Path.GetDirectoryName(destination)!);
                        RecoverySafety.RejectReparsePoints(directory);
                        RecoverySafety.RejectReparsePoints(destination);
                        ReplaceFileSafely(stagedFile, destination);
                        installedFiles.Add((destination, destinationExisted));
                        stagedCount++;
                        var installProgress = 72 +
                            (int)Math.Round(
                                20.0 * stagedCount /
                                Math.Max(1, stagedFiles.Length));
                        UpdateProgressWindow.Report("Установка обновления",
                            installProgress,
                            "Установлено файлов: " + stagedCount + " из " +
                            stagedFiles.Length + ".");

                        // After each replacement, the staged file and the installed file are
                        // hashed again. The two hashes must match each other and the journal, and
                        // any mismatch throws into the rollback below.
                        using var source = File.OpenRead(stagedFile);
                        var expected = Convert.ToHexString(
                            SHA256.HashData(source));
                        using var installed = File.OpenRead(destination);
                        var actual = Convert.ToHexString(
                            SHA256.HashData(installed));
                        if (!string.Equals(expected, actual,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException(
                                "Installed file SHA256 mismatch: " +
                                relativePath);
                        }
                        var installedItem = journal.Files.FirstOrDefault(
                            item => string.Equals(
                                item.RelativePath, relativePath,
                                StringComparison.OrdinalIgnoreCase));
                        if (installedItem is null)
                            throw new InvalidDataException(
                                "Installed file missing from recovery journal: " +
                                relativePath);
                        if (!string.Equals(
                                installedItem.InstalledSha256, actual,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException(
                                "Installed file differs from recovery journal: " +
                                relativePath);
                        }
                    }
                }
                catch
                {
                    // Any failure while replacing or verifying opens a fresh context for the
                    // current package, restores from the saved journal, and rethrows so the outer
                    // catch returns 1.
                    using var rollbackContext = PrivoVo.
                        LauncherSelfUpdateRecoveryContext.Open(
                            archive, args[3], args[4]);
                    PrivoVo.LauncherSelfUpdateRecovery.Restore(
                        directory, journalPath, rollbackContext);
                    throw;
                }

                UpdateProgressWindow.Report("Финальная проверка", 96,
                    "Проверяем установленные файлы и сохраняем результат.");
                // Completed is saved only after every file has been verified. A later run with the
                // same package hash uses this status to skip reinstalling.
                journal.Status = "Completed";
                RecoveryJournal.Save(journalPath, journal);

            }
            finally
            {
                // Keep backup files for rollback; only temp folder can be removed here.
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }

            // The receipt is written after the temp folder is removed and before the launcher is
            // started.
            LauncherCleanupReceiptWriter.WriteCompleted(
                archive, directory, packageSha256);

            return CompleteAndRestart(directory);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("UPDATER ERROR: " + ex.GetType().Name);
            UpdateProgressWindow.CloseWithError(
                "Установка остановлена. Резервные копии сохранены, если они были созданы.");
            return 1;
        }
    }


    /// <summary>
    /// Closes the progress window, then starts the installed launcher through the shell with the
    /// launcher directory as its working directory. A missing executable or a failed start returns
    /// 17 and leaves the installed files in place.
    /// </summary>
    private static int CompleteAndRestart(string launcherDirectory)
    {
        try
        {
            var launcherExecutable = Path.Combine(
                launcherDirectory,
                "PrivoVo.exe"
            );
            if (!File.Exists(launcherExecutable))
                throw new FileNotFoundException(
                    "Installed launcher executable not found.",
                    launcherExecutable
                );

            UpdateProgressWindow.CompleteAndClose();
            Process.Start(new ProcessStartInfo
            {
                FileName = launcherExecutable,
                WorkingDirectory = launcherDirectory,
                UseShellExecute = true
            });
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("UPDATER RESTART ERROR: " + ex.GetType().Name);
            UpdateProgressWindow.CloseWithError(
                "Файлы установлены, но автоматический запуск не удался. Запустите PrivoVo.exe вручную."
            );
            return 17;
        }
    }


    private static string GetRecoveryRoot()
    {
        return RecoveryPaths.Root("");
    }

    /// <summary>
    /// The lock, journal and backup paths of an installation are all derived from this directory.
    /// </summary>
    private static string GetInstallationRecoveryDirectory(string directory)
    {
        return RecoveryPaths.Installation(directory);
    }

    /// <summary>
    /// Reads a whole file into memory. An empty file or one longer than maxBytes is refused up
    /// front, and the check inside the loop also stops a file that grows past the limit while it is
    /// being read. With maxBytes 8192, for example, an 8193-byte file is refused.
    /// </summary>
    private static byte[] ReadBoundedSignedFile(string path, int maxBytes)
    {
        RecoverySafety.RejectReparsePoints(path);
        using var input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        if (input.Length <= 0 || input.Length > maxBytes)
            throw new InvalidDataException("Invalid signed file size.");
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
        {
            if (read > maxBytes - buffer.Length)
                throw new InvalidDataException(
                    "Signed file size limit exceeded.");
            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Verifies the manifest bytes against the signature before parsing them, so the expected hash
    /// comes only from signed content. The first property named sha256, in any letter case, is used
    /// and must be exactly 64 hex digits.
    /// </summary>
    private static string VerifyPackage(
        string manifestPath,
        string signaturePath,
        Stream package)
    {
        var manifestBytes = ReadBoundedSignedFile(
            manifestPath,
            1024 * 1024);
        var signatureBytes = ReadBoundedSignedFile(
            signaturePath,
            8192);

        if (!PrivoVo.LauncherManifestSignature.Verify(
                manifestBytes,
                signatureBytes))
        {
            throw new CryptographicException(
                "Manifest signature rejected.");
        }

        using var manifestDocument = JsonDocument.Parse(manifestBytes);
        var expected = manifestDocument.RootElement
            .EnumerateObject()
            .FirstOrDefault(
                property => property.Name.Equals(
                    "sha256",
                    StringComparison.OrdinalIgnoreCase))
            .Value.GetString();

        if (expected is null || expected.Length != 64 ||
            !expected.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Invalid SHA256.");
        }

        // Hashes the package from its current position to the end, then rewinds it so the caller
        // can read it again.
        var actual = Convert.ToHexString(SHA256.HashData(package));
        package.Position = 0;
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Package SHA256 mismatch.");
        return actual;
    }

    /// <summary>
    /// Does nothing when the source is missing. File.Copy without overwrite throws if a backup
    /// already exists at the target path.
    /// </summary>
    private static void BackupFile(string sourceFile, string backupFile)
    {
        if (!File.Exists(sourceFile))
            return;

        var targetDir = Path.GetDirectoryName(backupFile);
        if (targetDir is not null)
            Directory.CreateDirectory(targetDir);
        File.Copy(sourceFile, backupFile, overwrite: false);
    }

    /// <summary>
    /// Copies the source into a uniquely named .tmp file in the destination's own directory,
    /// flushes it to disk, then moves it over the destination. The destination is thus replaced by
    /// a rename on the same volume rather than written in place. The finally deletes the temp file
    /// if the move did not happen.
    /// </summary>
    private static void ReplaceFileSafely(
        string sourceFile,
        string destination)
    {
        RecoverySafety.RejectReparsePoints(sourceFile);
        RecoverySafety.RejectReparsePoints(destination);
        var destinationDirectory = Path.GetDirectoryName(destination);
        if (destinationDirectory is null)
            throw new IOException("Invalid destination directory.");
        var replacement = Path.Combine(
            destinationDirectory,
            ".veldabex-" + Guid.NewGuid().ToString("N") + ".tmp");
        RecoverySafety.RejectReparsePoints(destinationDirectory);
        try
        {
            using (var source = new FileStream(
                sourceFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            using (var temp = new FileStream(
                replacement,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                source.CopyTo(temp);
                temp.Flush(flushToDisk: true);
            }
            // Off Windows the replacement keeps the file mode, so an executable stays executable.
            if (!OperatingSystem.IsWindows() && File.Exists(destination))
                File.SetUnixFileMode(replacement, File.GetUnixFileMode(destination));

            RecoverySafety.RejectReparsePoints(destination);
            if (File.Exists(destination))
                File.Move(replacement, destination, overwrite: true);
            else
                File.Move(replacement, destination);
        }
        finally
        {
            if (File.Exists(replacement))
                File.Delete(replacement);
        }
    }
}

/// <summary>
/// JSON record of one update, kept as recovery.json. The status values checked in this file are
/// Preparing, Installing and Completed, and Recovered is also accepted as a finished state.
/// </summary>
internal sealed class RecoveryJournal
{
    public string LauncherDirectory { get; set; } = "";
    public string BackupDirectory { get; set; } = "";
    public string Status { get; set; } = "Preparing";
    public string? PackageSha256 { get; set; }
    public List<RecoveryFile> Files { get; set; } = [];

    /// <summary>
    /// Files of 0 bytes or more than 65536 bytes are refused before reading. A JSON null throws
    /// instead of producing a null journal.
    /// </summary>
    public static RecoveryJournal Load(string path)
    {
        RecoverySafety.RejectReparsePoints(path);
        using var input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        if (input.Length <= 0 || input.Length > 65536)
            throw new InvalidDataException(
                "Invalid recovery journal size.");
        var bytes = new byte[(int)input.Length];
        input.ReadExactly(bytes);
        return JsonSerializer.Deserialize<RecoveryJournal>(
                   Encoding.UTF8.GetString(bytes)) ??
               throw new InvalidDataException(
                   "Recovery journal is empty.");
    }

    /// <summary>
    /// Writes to a uniquely named temp file beside the journal, flushes it to disk, then renames it
    /// over the journal, so the journal is replaced by a rename rather than rewritten in place.
    /// </summary>
    public static void Save(string path, RecoveryJournal journal)
    {
        var json = JsonSerializer.Serialize(
            journal,
            new JsonSerializerOptions { WriteIndented = true });
        RecoverySafety.RejectReparsePoints(path);
        var tempJournalPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(
            tempJournalPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None))
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        File.Move(tempJournalPath, path, overwrite: true);
    }
}

/// <summary>
/// One entry per staged file. It holds the path relative to the launcher directory, whether that
/// file existed before the update, and the uppercase hex SHA-256 of both its backup and the new
/// staged file.
/// </summary>
internal sealed class RecoveryFile
{
    public string RelativePath { get; set; } = "";
    public bool ExistedBefore { get; set; }
    public string? BackupSha256 { get; set; }
    public string? InstalledSha256 { get; set; }
}
