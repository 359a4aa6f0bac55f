using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObsaTix;

namespace PrivoVo;

/// <summary>
/// Applies a signed schema-2 manifest to the game folder as one transaction. Payloads are staged
/// beside their targets as ".veldabex-download", replaced or removed files are moved aside as
/// ".veldabex-backup", and ".veldabex-operations.json" records the run, so that Recover can put
/// the folder back after a failure or an interrupted run.
/// </summary>
public sealed class GameFileOperations
{
    private const string JournalName = ".veldabex-operations.json";
    private const string StagedSuffix = ".veldabex-download";
    private const string BackupSuffix = ".veldabex-backup";

    /// <summary>
    /// Property names match in any case. Actions are read by name (Add, Replace, Remove, Keep) or
    /// by number.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string root;
    private readonly Func<byte[], byte[], bool> verifier;

    public GameFileOperations(string gameDirectory, Func<byte[], byte[], bool> verifier)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameDirectory));
        this.verifier = verifier;
    }

    /// <summary>
    /// Reads either manifest form. JSON that gives no manifest, or a schema-2 manifest without
    /// Operations, throws InvalidDataException.
    /// </summary>
    public static PatchManifest Parse(byte[] manifestBytes)
    {
        PatchManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<PatchManifest>(manifestBytes, Options);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Манифест повреждён.", ex);
        }
        if (manifest is null)
            throw new InvalidDataException("Манифест пуст.");
        if (manifest.SchemaVersion == 2 && manifest.Operations is null)
            throw new InvalidDataException("Манифест схемы 2 не содержит операций.");
        return manifest;
    }

    /// <summary>
    /// Verifies the signature, checks every operation, stages and verifies every payload, and only
    /// then applies the operations. Any failure puts the folder back as it was and rethrows.
    /// </summary>
    public async Task ExecuteAsync(
        byte[] manifestBytes,
        byte[] signature,
        Func<GameFileOperation, CancellationToken, Task<Stream>> openPayload,
        CancellationToken ct)
    {
        // Verification runs before parsing, as in the Updater.
        if (!verifier(manifestBytes, signature))
            throw new CryptographicException("Manifest signature verification failed.");
        PatchManifest manifest = Parse(manifestBytes);
        if (manifest.SchemaVersion != 2)
            throw new InvalidDataException("Ожидался манифест схемы 2.");
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("Папка игры не найдена.");

        // Every operation is checked before any file changes.
        var journal = new OperationJournal { Status = "Staging" };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (GameFileOperation? op in manifest.Operations!)
        {
            if (op is null || !Enum.IsDefined(op.Action))
                throw new InvalidDataException("Недопустимая операция манифеста.");
            string target = ResolveTarget(op.Path);
            if (!seen.Add(target))
                throw new InvalidDataException("Повторяющийся путь в манифесте: " + op.Path);
            if (Directory.Exists(target))
                throw new InvalidDataException("Путь операции указывает на папку: " + op.Path);
            if (op.Action is FileOperationKind.Add or FileOperationKind.Replace &&
                (op.Size < 0 || !LauncherSelfUpdateRecoveryContext.IsHash(op.Sha256?.Trim()) || string.IsNullOrWhiteSpace(op.Url)))
                throw new InvalidDataException("Неверный хеш или размер.");
            journal.Operations.Add(new OperationRecord
            {
                Path = op.Path,
                Action = op.Action,
                ExistedBefore = File.Exists(target)
            });
        }

        string journalPath = JournalPath();
        RecoverySafety.RejectReparsePoints(journalPath);
        if (File.Exists(journalPath))
            throw new IOException("Предыдущее обновление не восстановлено.");
        // The journal is written before the first staged file, so an interrupted run is always
        // found by Recover.
        SaveJournal(journalPath, journal);
        try
        {
            foreach (GameFileOperation op in manifest.Operations!)
                if (op.Action is FileOperationKind.Add or FileOperationKind.Replace)
                    await StageAsync(op, openPayload, ct);

            journal.Status = "Applying";
            SaveJournal(journalPath, journal);
            foreach (GameFileOperation op in manifest.Operations!)
            {
                string target = ResolveTarget(op.Path);
                if (op.Action == FileOperationKind.Keep)
                    continue;
                // The current file is moved aside, which is both its backup and its removal.
                if (File.Exists(target))
                    File.Move(target, target + BackupSuffix);
                // Staging already made the target's folder.
                if (op.Action is FileOperationKind.Add or FileOperationKind.Replace)
                    File.Move(target + StagedSuffix, target);
            }

            // From here on the new state stands: Recover only removes the backups.
            journal.Status = "Committed";
            SaveJournal(journalPath, journal);
        }
        catch
        {
            Recover();
            throw;
        }
        Recover();
    }

    /// <summary>
    /// Finds what an interrupted ExecuteAsync left behind: before the commit it restores the
    /// backups and removes what that run added, after it only drops the backups. Staged files and
    /// the journal are removed in both cases. With no journal it does nothing.
    /// </summary>
    public void Recover()
    {
        string journalPath = JournalPath();
        RecoverySafety.RejectReparsePoints(journalPath);
        if (!File.Exists(journalPath))
            return;
        byte[] bytes = LauncherSelfUpdateRecoveryContext.ReadBounded(journalPath, 4 * 1024 * 1024);
        OperationJournal journal = JsonSerializer.Deserialize<OperationJournal>(bytes, Options)
            ?? throw new InvalidDataException("Журнал обновления пуст.");
        bool rollBack = journal.Status != "Committed";
        for (int i = journal.Operations.Count - 1; i >= 0; i--)
        {
            OperationRecord record = journal.Operations[i];
            string target = ResolveTarget(record.Path);
            string backup = target + BackupSuffix, staged = target + StagedSuffix;
            RecoverySafety.RejectReparsePoints(backup);
            RecoverySafety.RejectReparsePoints(staged);
            if (rollBack && journal.Status == "Applying")
            {
                if (File.Exists(backup))
                    File.Move(backup, target, overwrite: true);
                else if (!record.ExistedBefore && record.Action is FileOperationKind.Add or FileOperationKind.Replace &&
                         File.Exists(target))
                    File.Delete(target);
            }
            if (File.Exists(staged))
                File.Delete(staged);
            if (!rollBack && File.Exists(backup))
                File.Delete(backup);
        }
        File.Delete(journalPath);
    }

    /// <summary>
    /// Path rules of the Files form: relative, no empty, "." or ".." segment, inside the game
    /// folder, no PrivoVo.exe segment and no links.
    /// </summary>
    private string ResolveTarget(string relativePath)
    {
        string target = RecoverySafety.ResolveFile(root, relativePath ?? "");
        if (relativePath!.Split('/', '\\').Any(segment =>
            segment.Equals("PrivoVo.exe", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Обновление лаунчера через игровой манифест запрещено.");
        RecoverySafety.RejectReparsePoints(target);
        return target;
    }

    /// <summary>
    /// Downloads one payload beside its target. It must come to exactly Size bytes with that
    /// SHA-256.
    /// </summary>
    private async Task StageAsync(
        GameFileOperation op,
        Func<GameFileOperation, CancellationToken, Task<Stream>> openPayload,
        CancellationToken ct)
    {
        string staged = ResolveTarget(op.Path) + StagedSuffix;
        RecoverySafety.RejectReparsePoints(staged);
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        await using (Stream input = await openPayload(op, ct))
        await using (var output = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] buffer = new byte[81920];
            long count = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                count += read;
                if (count > op.Size)
                    throw new InvalidDataException("Размер патча превышает заявленный.");
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
            }
            if (count != op.Size)
                throw new InvalidDataException("Размер патча не совпадает.");
        }
        if (!LauncherSelfUpdateRecovery.Hash(staged).Equals(op.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SHA-256 не совпадает: " + op.Path);
    }

    private string JournalPath() => Path.Combine(root, JournalName);

    private static void SaveJournal(string path, OperationJournal journal)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(journal, Options));
        File.Move(temporary, path, overwrite: true);
    }

    private sealed class OperationJournal
    {
        public string Status { get; set; } = "";
        public List<OperationRecord> Operations { get; set; } = [];
    }

    private sealed class OperationRecord
    {
        public string Path { get; set; } = "";
        public FileOperationKind Action { get; set; }
        public bool ExistedBefore { get; set; }
    }
}
