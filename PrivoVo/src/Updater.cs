/*
 * Brings a game directory up to date from a manifest fetched over HTTPS and checked against RSA
 * public keys embedded in the assembly. RunAsync downloads the manifest and its sibling
 * manifest.sig and verifies the pair. For schema version 2 it hands the work to
 * GameFileOperations. Otherwise it walks the file list itself: it validates each path and hash,
 * skips files whose size and SHA-256 already match, and streams the rest to a temporary file that
 * replaces the target only after its hash checks out. ProcessLegacyLoginFiles then renames
 * matching legacy login files aside and undoes the renames if a later step fails.
 * UpdateDiagnostics appends timestamped lines to a local log file.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace PrivoVo;

/// <summary>
/// Lightweight diagnostics for the patch pipeline.
/// </summary>
public static class UpdateDiagnostics
{
    /// <summary>
    /// Recreates the log folder under local application data on every call if it is missing. It
    /// appends one line prefixed with a round-trip UTC timestamp, and any I/O error is swallowed.
    /// </summary>
    public static void Write(string message)
    {
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PrivoVo-Diagnostics");
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, "updater-diagnostics.log"),
                $"{DateTimeOffset.UtcNow:O} | {message}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never block launch or update.
        }
    }
}

/// <summary>
/// Every instance uses the static Client. The constructor binds the signature verifier and the
/// diagnostics sink, and the same verifier is later handed to GameFileOperations.
/// </summary>
public sealed class Updater
{
    /// <summary>
    /// RSA public key matching the operator-held manifest private key. Updating this key changes launcher signer trust.
    /// </summary>
    private const string PublicKeyResourceName = "PrivoVo.veldabex-manifest-public.pem";

    // HttpClient is shared across updater instances.
    private readonly HttpClient transport;
    private readonly Action<string> diagnostics;
    /// <summary>
    /// Takes the manifest bytes and the detached signature and returns whether any trusted key
    /// accepts them.
    /// </summary>
    private readonly Func<byte[], byte[], bool> verifier;
    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode and every request
    /// stays on the URL that HttpsUri and the origin checks approved. At most two connections per
    /// server are used, and a zero pooled lifetime keeps connections from being reused over time.
    /// </summary>
    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.Zero,
        MaxConnectionsPerServer = 2,
        AllowAutoRedirect = false
    })
    {
        // The same 15-minute limit applies to the manifest, signature and payload requests.
        Timeout = TimeSpan.FromMinutes(15)
    };

    public Updater()
    {
        transport = Client;
        verifier = VerifyManifestSignature;
        diagnostics = UpdateDiagnostics.Write;
    }

    /// <summary>
    /// Delegates to GameLaunchPolicy. The answer decides whether GlueXML entries are skipped and
    /// whether legacy login files are processed.
    /// </summary>
    private static bool IsVerifiedVeldabexClient(string gameDirectory)
    {
        return GameLaunchPolicy.IsVerifiedPatchedClient(gameDirectory);
    }

    /// <summary>
    /// Returns manifest.Version on success. Any validation failure throws, and files installed
    /// before the failure stay in place.
    /// </summary>
    public async Task<string> RunAsync(
        string gameDirectory,
        string manifestUrl,
        IProgress<(double percent, string status)> progress,
        CancellationToken ct)
    {
        // Checked before any network request, so a wrong directory costs no download.
        if (!Directory.Exists(gameDirectory))
            throw new DirectoryNotFoundException("Папка игры не найдена.");

        diagnostics("UPDATE START");
        // The URL must be absolute https with no user info in it.
        Uri manifestUri = HttpsUri(manifestUrl);
        using HttpResponseMessage response = await transport.GetAsync(
            manifestUri, HttpCompletionOption.ResponseContentRead, ct);
        response.EnsureSuccessStatusCode();
        byte[] manifestBytes = await response.Content.ReadAsByteArrayAsync(ct);
        // The 1 MiB ceiling matches the bound in VerifyManifestSignature, so an oversized manifest
        // fails here with a size message instead of a signature failure.
        if (manifestBytes.Length == 0 || manifestBytes.Length > 1024 * 1024)
            throw new InvalidDataException("Manifest has an invalid size.");
        Uri signatureUri = HttpsUri(new Uri(manifestUri, "manifest.sig").AbsoluteUri);
        using HttpResponseMessage signatureResponse = await transport.GetAsync(
            signatureUri, HttpCompletionOption.ResponseContentRead, ct);
        signatureResponse.EnsureSuccessStatusCode();
        byte[] signature = await signatureResponse.Content.ReadAsByteArrayAsync(ct);
        if (signature.Length == 0 || signature.Length > 4096) throw new InvalidDataException("Manifest signature has an invalid size.");
        // Verification comes before parsing, so unverified bytes never reach
        // GameFileOperations.Parse.
        if (!verifier(manifestBytes, signature)) throw new CryptographicException("Manifest signature verification failed.");
        PatchManifest manifest = GameFileOperations.Parse(manifestBytes);
        var operationEngine = new GameFileOperations(gameDirectory, verifier);
        // Recover runs before any schema 2 work and again after ExecuteAsync finishes.
        operationEngine.Recover();
        if (manifest.SchemaVersion == 2)
        {
            foreach (GameFileOperation op in manifest.Operations!)
                if (op.Action is FileOperationKind.Add or FileOperationKind.Replace)
                {
                    Uri payloadUri = HttpsUri(new Uri(manifestUri, op.Url).AbsoluteUri);
                    // Every Add and Replace URL is checked for the manifest's host and port before
                    // ExecuteAsync starts. One foreign URL therefore stops the run before any
                    // operation executes.
                    if (payloadUri.Host != manifestUri.Host || payloadUri.Port != manifestUri.Port) throw new InvalidDataException("Payload must use the manifest HTTPS origin.");
                }
            // The engine receives the raw manifest bytes and signature together with a download
            // delegate. That delegate re-resolves each operation URL against the manifest URI and
            // re-applies the HTTPS check.
            await operationEngine.ExecuteAsync(manifestBytes, signature,
                (op, token) => transport.GetStreamAsync(HttpsUri(new Uri(manifestUri, op.Url).AbsoluteUri), token), ct);
            operationEngine.Recover();
            // On this path the only progress report is the final 100%.
            progress.Report((100, "Client updated: " + manifest.Version));
            return manifest.Version;
        }
        // Caps the list at 5,000 entries before any per-file work begins.
        if (manifest.Files.Count > 5_000)
            throw new InvalidDataException("Слишком большой манифест.");
        // Normalizes the root to end in exactly one separator: C:\Game and C:\Game\ both become
        // C:\Game\. A later StartsWith check therefore cannot match a sibling such as
        // C:\GameX\file.
        string root = Path.GetFullPath(gameDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Progress is measured in bytes. With files of 300 and 700 bytes, installing the first
        // reports 30%, and 350 bytes into the second reports 100*(300+350)/1000 = 65%.
        long total = manifest.Files.Sum(f => Math.Max(0L, f.Size));
        long done = 0;

        foreach (PatchFile file in manifest.Files)
        {
            // This runs before path validation. The skipped size still counts toward done, so the
            // percentage can still reach 100.
            if (!IsVerifiedVeldabexClient(gameDirectory) && file.Path.Replace('\\', '/').StartsWith("Data/Interface/GlueXML/", StringComparison.OrdinalIgnoreCase))
            {
                diagnostics("SKIPPED INCOMPATIBLE GLUEXML: " + file.Path);
                done += Math.Max(0, file.Size);
                continue;
            }
            // Cancellation is observed once per file here and again on every read during a
            // download.
            ct.ThrowIfCancellationRequested();
            string rel = file.Path.Replace('/', Path.DirectorySeparatorChar);
            // Rejects an empty path, a rooted path, and any ".", ".." or empty segment. For
            // example, Data//a.mpq and Data/../x both fail.
            if (string.IsNullOrWhiteSpace(rel) || Path.IsPathRooted(rel) ||
                rel.Split(Path.DirectorySeparatorChar).Any(p => p is ".." or "." or ""))
                throw new InvalidDataException("Недопустимый путь файла.");
            // A second guard after normalization: the full path must still start with the
            // separator-terminated root.
            string target = Path.GetFullPath(Path.Combine(root, rel));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Выход за папку клиента.");
            // Any path segment equal to PrivoVo.exe is refused, whatever folder it sits in.
            if (target.Split(Path.DirectorySeparatorChar).Any(segment =>
                segment.Equals("PrivoVo.exe", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Обновление лаунчера через игровой манифест запрещено.");
            // The hash must be 64 hex characters, which is 32 bytes of SHA-256, after trimming and
            // lowercasing. A negative size is rejected here as well.
            string hash = file.Sha256.Trim().ToLowerInvariant();
            if (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)) || file.Size < 0)
                throw new InvalidDataException("Неверный хеш или размер.");

            // The length is compared first, so the file is hashed only when its size already
            // matches.
            if (File.Exists(target) && new FileInfo(target).Length == file.Size && await HashMatches(target, hash, ct))
            {
                done += file.Size;
                progress.Report((total == 0 ? 100 : 100.0 * done / total, "Уже актуален: " + file.Path));
                continue;
            }

            // Each file URL gets the same HTTPS and same-host-and-port check as the schema 2
            // payloads.
            Uri url = HttpsUri(new Uri(manifestUri, file.Url).AbsoluteUri);
            if (url.Host != manifestUri.Host || url.Port != manifestUri.Port)
                throw new InvalidDataException("Патч должен находиться на том же HTTPS-хосте, что и манифест.");
            // Reject links that already exist before opening any payload stream. Reparse points could redirect
            // downloads or file operations outside the selected client directory.
            string pathRoot = Path.GetPathRoot(root)!;
            // Walks from the drive root down to the game root. For C:\Games\Client it checks
            // C:\Games and then C:\Games\Client, and a non-null LinkTarget means a symlink or
            // junction.
            foreach (string segment in root[pathRoot.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                pathRoot = Path.Combine(pathRoot, segment);
                if (new DirectoryInfo(pathRoot).LinkTarget is not null)
                    throw new InvalidDataException("Папка игры содержит символическую ссылку или junction.");
            }
            // Then walks from the root into the target's folder. Segments that do not exist yet
            // are skipped, because CreateDirectory makes them below.
            string directory = Path.GetDirectoryName(target)!;
            string relativeDirectory = Path.GetRelativePath(root, directory);
            string checkedDirectory = root;
            foreach (string segment in relativeDirectory.Split(
                Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                checkedDirectory = Path.Combine(checkedDirectory, segment);
                if (Directory.Exists(checkedDirectory) && new DirectoryInfo(checkedDirectory).LinkTarget is not null)
                    throw new InvalidDataException("Путь патча содержит символическую ссылку или junction.");
            }
            // The target file itself must not be a reparse point, and neither may a leftover temp
            // file.
            if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Файл патча является символической ссылкой.");
            // The temp file sits beside the target, so the final File.Move stays within one
            // directory.
            string tempPath = target + ".veldabex-download";
            if (File.Exists(tempPath) && (File.GetAttributes(tempPath) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Временный файл является символической ссылкой.");
            // Folders are created only after every link check has passed.
            Directory.CreateDirectory(directory);

            diagnostics("DOWNLOAD START: " + file.Path);
            try
            {
                using HttpResponseMessage dl = await transport.GetAsync(
                    url, HttpCompletionOption.ResponseHeadersRead, ct);
                // The status is logged before EnsureSuccessStatusCode, so failing codes are
                // recorded too.
                diagnostics("HTTP RESPONSE: " + ((int)dl.StatusCode).ToString() + " | " + file.Path);
                dl.EnsureSuccessStatusCode();
                // FileMode.Create truncates any leftover temp file, and FileShare.None keeps other
                // openers out while it is written.
                await using (Stream input = await dl.Content.ReadAsStreamAsync(ct))
                await using (var output = new FileStream(tempPath, FileMode.Create,
                    FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                {
                    byte[] buffer = new byte[81920];
                    long count = 0;
                    long nextLogBytes = 65_536;
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        count += read;
                        // Stops as soon as the body exceeds the declared size. With Size 1000 and
                        // two 800-byte reads, the count reaches 1600 and throws before the second
                        // chunk is written.
                        if (count > file.Size)
                            throw new InvalidDataException("Размер патча превышает заявленный.");
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        // Logs roughly every 64 KiB. With 81920-byte reads, the first read logs
                        // and sets the next threshold to 147456, and the second read, at 163840,
                        // logs again.
                        if (count >= nextLogBytes)
                        {
                            diagnostics("DOWNLOAD PROGRESS: " + count.ToString() + "/" + file.Size.ToString() + " | " + file.Path);
                            nextLogBytes = count + 65_536;
                        }
                        // Partial bytes of the current file are included in the percentage. When
                        // total is 0 this report shows 0.
                        progress.Report((total == 0 ? 0 : 100.0 * (done + count) / total, "Загрузка: " + file.Path));
                    }
                    diagnostics("BYTES RECEIVED: " + count.ToString() + "/" + file.Size.ToString() + " | " + file.Path);
                    // A body shorter than the declared size is rejected after the stream ends.
                    if (count != file.Size) throw new InvalidDataException("Размер патча не совпадает.");
                }

                diagnostics("DOWNLOAD COMPLETE; VERIFY SHA256: " + file.Path);
                // The hash is computed after the write stream is disposed, so every written byte
                // is covered.
                if (!await HashMatches(tempPath, hash, ct))
                    throw new InvalidDataException("SHA-256 не совпадает: " + file.Path);

                // Each replacement is small and transactional enough for a manual launcher updater.
                // A failed hash leaves the current client file untouched.
                File.Move(tempPath, target, overwrite: true);
                // done grows only after the move, so the percentage reflects installed files.
                done += file.Size;
                diagnostics("FILE INSTALLED: " + file.Path);
                progress.Report((total == 0 ? 100 : 100.0 * done / total, "Готово: " + file.Path));
            }
            finally
            {
                // After a successful move the temp file no longer exists. On failure or
                // cancellation the partial download is removed here and the exception continues.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }

        // Runs only after every listed file is in place.
        ProcessLegacyLoginFiles(gameDirectory, manifest, ct);

        progress.Report((100, "Клиент обновлён. Версия патчей: " + manifest.Version));
        return manifest.Version;
    }

    /// <summary>
    /// Disables the known legacy login files as one transactional outcome: signed deletions are
    /// authorized by the already verified manifest and a fixed hash policy, and every renamed file
    /// is restored if any later step fails.
    /// </summary>
    private void ProcessLegacyLoginFiles(string gameDirectory, PatchManifest manifest, CancellationToken ct)
    {
        // Unverified clients keep their login files untouched.
        if (!IsVerifiedVeldabexClient(gameDirectory))
            return;

        if (manifest.RemoveFiles is null) throw new InvalidDataException("RemoveFiles cannot be null.");
        var policy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Data/Interface/GlueXML/AccountLogin.lua"] = "17ABA21C4EDEDFCB3707A39C37BFDA57BD3ACC8AAAB30C0321B9ED9944E5475F",
            ["Data/Interface/GlueXML/AccountLogin.xml"] = "880BC803987658CDF45127E36F448397EE48EDD1D7AE1DEA3DC0B47EFF28C0FA"
        };
        // No more entries are allowed than the policy knows, which is two.
        if (manifest.RemoveFiles.Count > policy.Count) throw new InvalidDataException("Too many RemoveFiles entries.");
        // The first pass validates every entry before any file is touched. Each path must be in
        // the policy with the same hash, compared without regard to case. Slashes are normalized
        // before the duplicate check, so Data\Interface\GlueXML\AccountLogin.lua and
        // Data/Interface/GlueXML/AccountLogin.lua count as one.
        var requested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (RemoveFileEntry entry in manifest.RemoveFiles)
        {
            ct.ThrowIfCancellationRequested();
            if (entry is null || string.IsNullOrWhiteSpace(entry.Path) || string.IsNullOrWhiteSpace(entry.Sha256))
                throw new InvalidDataException("Invalid RemoveFiles entry.");
            string normalized = entry.Path.Replace('\\', '/');
            if (!policy.TryGetValue(normalized, out string? expected) ||
                !string.Equals(entry.Sha256, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Unauthorized RemoveFiles entry.");
            if (!requested.Add(normalized)) throw new InvalidDataException("Duplicate RemoveFiles entry.");
        }
        string fullGameDirectory = Path.GetFullPath(gameDirectory);
        // Separator-terminated, so the containment check cannot accept a sibling folder whose name
        // shares the prefix.
        string containmentRoot = Path.TrimEndingDirectorySeparator(fullGameDirectory) + Path.DirectorySeparatorChar;
        var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Records each completed rename, in order, for the rollback in the catch block.
        var backups = new List<(string Original, string Backup)>();
        try
        {
            // The second pass repeats the checks and performs the renames.
            foreach (RemoveFileEntry entry in manifest.RemoveFiles)
            {
                ct.ThrowIfCancellationRequested();
                if (entry is null || string.IsNullOrWhiteSpace(entry.Path) || string.IsNullOrWhiteSpace(entry.Sha256))
                    throw new InvalidDataException("Invalid RemoveFiles entry.");

                string normalized = entry.Path.Replace('\\', '/');
                if (!policy.TryGetValue(normalized, out string? expectedSha) ||
                    !string.Equals(entry.Sha256, expectedSha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Unauthorized RemoveFiles entry.");
                if (!processed.Add(normalized)) throw new InvalidDataException("Duplicate RemoveFiles entry.");

                string relativePath = normalized.Replace('/', Path.DirectorySeparatorChar);
                string fullGamePath = Path.GetFullPath(Path.Combine(fullGameDirectory, relativePath));

                if (!fullGamePath.StartsWith(containmentRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("RemoveFiles path escape.");
                // Walks every segment from the drive root to the file. The file segment itself
                // fails Directory.Exists, so its own link check is the attribute test below.
                string checkedRoot = Path.GetPathRoot(fullGamePath)!;
                foreach (string segment in fullGamePath[checkedRoot.Length..]
                    .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
                {
                    checkedRoot = Path.Combine(checkedRoot, segment);
                    if (Directory.Exists(checkedRoot) && new DirectoryInfo(checkedRoot).LinkTarget is not null)
                        throw new InvalidDataException("RemoveFiles directory link detected.");
                }

                // An absent file is not an error; it is simply skipped.
                if (File.Exists(fullGamePath))
                {
                    if ((File.GetAttributes(fullGamePath) & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException("RemoveFiles symbolic link detected.");

                    string actualSha;
                    using (FileStream fs = File.OpenRead(fullGamePath))
                    {
                        // Convert.ToHexString yields uppercase hex, and the comparison ignores
                        // case.
                        actualSha = Convert.ToHexString(SHA256.HashData(fs));
                    }

                    // Third-party loaders commonly replace these resources. Never rename an unknown customized file away.
                    if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
                    {
                        diagnostics("LEGACY LOGIN PRESERVED (HASH MISMATCH): " + normalized);
                        continue;
                    }

                    // Rename rather than delete: if the gameplay launcher cannot start, the login file can be restored manually.
                    // Use an available suffix if this same backup already exists, and never treat absence as an update error.
                    string backupBase = fullGamePath + ".veldabex-legacy-backup";
                    // Tries the base name first, then .001 through .100. If all 101 names are
                    // taken, the loop throws once the counter passes 100.
                    string backup = backupBase;
                    int suffix = 1;
                    while (File.Exists(backup) || Directory.Exists(backup))
                    {
                        if (suffix > 100) throw new IOException("Too many legacy login backups: " + normalized);
                        backup = backupBase + "." + suffix.ToString("D3");
                        suffix++;
                    }
                    // File.Move without overwrite throws if the backup name appeared meanwhile,
                    // and that triggers the rollback.
                    File.Move(fullGamePath, backup);
                    // Recorded only after a successful move, so the rollback undoes only renames
                    // that really happened.
                    backups.Add((fullGamePath, backup));
                    diagnostics("LEGACY LOGIN DISABLED: " + normalized);
                }
            }
        }
        catch (Exception failure)
        {
            // Undoes the renames newest first, attempting every one even if some fail.
            var rollbackErrors = new List<Exception>();
            for (int i = backups.Count - 1; i >= 0; i--)
            {
                var (original, backup) = backups[i];
                try
                {
                    // A file that reappeared at the original path is never overwritten; the
                    // conflict is collected as a rollback error.
                    if (File.Exists(original) || Directory.Exists(original)) throw new IOException("Rollback target already exists: " + original);
                    File.Move(backup, original);
                    diagnostics("LEGACY LOGIN RESTORED: " + original);
                }
                catch (Exception rollback)
                {
                    rollbackErrors.Add(rollback);
                }
            }
            // The original failure goes first in the AggregateException, followed by each rollback
            // error.
            if (rollbackErrors.Count > 0)
            {
                rollbackErrors.Insert(0, failure);
                throw new AggregateException("Legacy login update and rollback failed.", rollbackErrors);
            }
            // With a clean rollback, the original exception is rethrown with its stack.
            throw;
        }
    }

    /// <summary>
    /// Returns false on out-of-range sizes, using the same bounds as RunAsync. The keys are then
    /// tried in order, and the first that verifies accepts the manifest.
    /// </summary>
    private static bool VerifyManifestSignature(byte[] manifestBytes, byte[] signature)
    {
        if (manifestBytes is null || manifestBytes.Length == 0 || manifestBytes.Length > 1024 * 1024 ||
            signature is null || signature.Length == 0 || signature.Length > 4096) return false;
        // A missing resource throws instead of returning false, and keys listed after it are not
        // tried.
        foreach (string keyResource in new[]
        {
            PublicKeyResourceName,
            "PrivoVo.veldabex-manifest-legacy-public.pem",
            "PrivoVo.veldabex-manifest-v102-public.pem",
            "PrivoVo.veldabex-manifest-ve1-rotation-public.pem"
        })
        {
            using Stream keyStream = typeof(Updater).Assembly.GetManifestResourceStream(keyResource)
                ?? throw new InvalidOperationException("Trusted game public key missing: " + keyResource);
            using var reader = new StreamReader(keyStream);
            string publicKeyPem = reader.ReadToEnd();
            using RSA publicKey = RSA.Create();
            publicKey.ImportFromPem(publicKeyPem);
            // RSA-PSS over SHA-256 of the manifest bytes. A failure with one key moves on to the
            // next.
            if (publicKey.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) return true;
        }
        return false;
    }

    /// <summary>
    /// Requires an absolute https URI with no user info and throws otherwise.
    /// </summary>
    private static Uri HttpsUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidDataException("Требуется корректный HTTPS-адрес.");
        return uri;
    }

    /// <summary>
    /// Streams the file through SHA-256. Because ToHexString gives uppercase and the comparison
    /// ignores case, a lowercase expected hash matches.
    /// </summary>
    private static async Task<bool> HashMatches(string path, string expected, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 81920, FileOptions.Asynchronous);
        byte[] hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
}
