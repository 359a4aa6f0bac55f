/*
 * Downloads an update package over HTTPS into a fresh temporary directory. The file is hashed
 * while it streams to disk, a 512 MiB limit is enforced, and the path is returned only when the
 * SHA-256 matches the expected value. Progress snapshots go to an optional IProgress about every
 * 256 KiB and once at the end. On any failure the temporary directory is deleted and the exception
 * rethrown. The URL policy admits one fixed public HTTPS host on its default port, or localhost on
 * port 18443 in local test mode.
 */
namespace PrivoVo;

using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

/// <summary>
/// Immutable snapshot of an in-flight package download.  Speed is the
/// transfer's own arithmetic mean to date; ETA is undefined when the
/// server omitted Content-Length.
/// </summary>
internal readonly record struct LauncherDownloadProgress(
    long BytesReceived,
    long? TotalBytes,
    double BytesPerSecond,
    TimeSpan? EstimatedRemaining)
{
    /// <summary>
    /// Zero when the total is unknown or zero. For example, 128 of 512 bytes gives 25, and 600 of
    /// 500 is clamped to 100.
    /// </summary>
    public double Percent => TotalBytes is > 0
        ? Math.Clamp(BytesReceived * 100.0 / TotalBytes.Value, 0.0, 100.0)
        : 0.0;
}

internal static class LauncherUpdateDownloader
{
    /// <summary>
    /// 536,870,912 bytes, checked against the header and again against the running count.
    /// </summary>
    private const long MaxPackageBytes = 512L * 1024 * 1024;

    public static async Task<string> DownloadAsync(
        string url,
        string expectedSha256,
        CancellationToken cancellationToken = default,
        IProgress<LauncherDownloadProgress>? progress = null)
    {
        if (!LauncherUpdateUrlPolicy.IsAllowed(url))
        {
            throw new InvalidDataException("Update URL must be HTTPS.");
        }

        using CancellationTokenSource deadline = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels when the caller cancels or after five minutes overall;
        // swapping the token makes every later await honour both.
        deadline.CancelAfter(TimeSpan.FromMinutes(5));
        cancellationToken = deadline.Token;

        Uri source = new(url, UriKind.Absolute);
        // With \A and \z anchors, all 64 trimmed characters must be hex digits.
        expectedSha256 = expectedSha256.Trim();

        if (expectedSha256.Length != 64 ||
            !Regex.IsMatch(expectedSha256, @"\A[0-9a-fA-F]{64}\z"))
        {
            throw new InvalidDataException("Invalid update SHA-256.");
        }

        // A new GUID directory for each call keeps concurrent downloads apart and lets cleanup
        // delete only this call's files.
        string directory = Path.Combine(
            Path.GetTempPath(),
            "PrivoVo-SelfUpdate",
            Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(directory);

        string packagePath = Path.Combine(
            directory,
            "update.zip");

        try
        {
            using HttpClientHandler handler = new();
            // A 3xx response is not followed, so EnsureSuccessStatusCode throws instead of
            // reaching a host the URL policy never checked.
            handler.AllowAutoRedirect = false;

            using HttpClient client = new(
                handler,
                disposeHandler: false);

            client.Timeout = TimeSpan.FromMinutes(5);

            using HttpResponseMessage response = await client
                .GetAsync(
                    source,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);

            response.EnsureSuccessStatusCode();

            // An early reject from the header; the running count below still applies when the
            // header is absent or understated.
            if (response.Content.Headers.ContentLength is long expected &&
                expected > MaxPackageBytes)
            {
                throw new InvalidDataException(
                    "Update package exceeds size limit.");
            }

            using Stream input = await response.Content
                .ReadAsStreamAsync(cancellationToken);

            // CreateNew throws if the file already exists, and FileShare.None keeps other handles
            // out while it is written.
            await using FileStream output = new(
                packagePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                useAsync: true);

            using SHA256 sha = SHA256.Create();
            byte[] buffer = new byte[81920];
            long total = 0;

            long? expectedLength =
                response.Content.Headers.ContentLength;

            Stopwatch stopwatch = Stopwatch.StartNew();
            long lastReportAt = 0;

            while (true)
            {
                int read = await input.ReadAsync(buffer, cancellationToken);

                if (read == 0)
                {
                    break;
                }

                total += read;

                // The chunk that crosses the limit is neither hashed nor written.
                if (total > MaxPackageBytes)
                {
                    throw new InvalidDataException(
                        "Update package exceeds size limit.");
                }

                sha.TransformBlock(
                    buffer,
                    0,
                    read,
                    null,
                    0);

                await output.WriteAsync(
                    buffer.AsMemory(0, read),
                    cancellationToken);

                // Skips the report unless 262,144 bytes have arrived since the last one, or the
                // declared length has been reached. With 81,920-byte reads, the first report comes
                // after the fourth chunk, at 327,680 bytes.
                if (total - lastReportAt < 256 * 1024 &&
                    !(expectedLength is > 0 &&
                      total >= expectedLength.Value))
                {
                    continue;
                }

                // A 1 ms floor avoids dividing by zero on a very fast first chunk.
                double elapsedSeconds = Math.Max(
                    stopwatch.Elapsed.TotalSeconds,
                    0.001);

                double bytesPerSecond =
                    total / elapsedSeconds;

                // Remaining bytes over the mean rate; 10 MB expected, 4 MB received at 2 MB/s
                // gives 3 s. Null without a declared length.
                TimeSpan? remaining =
                    expectedLength is > 0 && bytesPerSecond > 0
                        ? TimeSpan.FromSeconds(
                            Math.Max(0, expectedLength.Value - total) /
                                bytesPerSecond)
                        : null;

                progress?.Report(
                    new LauncherDownloadProgress(
                        total,
                        expectedLength,
                        bytesPerSecond,
                        remaining));

                lastReportAt = total;
            }

            stopwatch.Stop();

            // The final report is sent even when throttling skipped the last chunk, with zero
            // remaining time.
            progress?.Report(
                new LauncherDownloadProgress(
                    total,
                    expectedLength,
                    total / Math.Max(
                        stopwatch.Elapsed.TotalSeconds,
                        0.001),
                    TimeSpan.Zero));

            // Hash is readable only after this final transform.
            sha.TransformFinalBlock(
                Array.Empty<byte>(),
                0,
                0);

            await output.FlushAsync(cancellationToken);

            // ToHexString gives upper case, so the comparison ignores case.
            string actual = Convert.ToHexString(sha.Hash!);

            if (!string.Equals(
                    actual,
                    expectedSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Update SHA-256 mismatch.");
            }

            return packagePath;
        }
        catch
        {
            // Delete errors are swallowed so that the original exception, cancellation included,
            // is the one rethrown.
            try
            {
                Directory.Delete(directory, true);
            }
            catch
            {
            }

            throw;
        }
    }
}

internal static class LauncherUpdateUrlPolicy
{
    public static bool IsAllowed(string? url, bool localTestMode = false)
    {
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out Uri? source))
        {
            return false;
        }

        bool isPublic = source.Scheme == Uri.UriSchemeHttps &&
            source.Host.Equals("api.launcher-updates.example", StringComparison.OrdinalIgnoreCase) &&
            source.IsDefaultPort;

        bool isLocalTest = localTestMode &&
            source.Scheme == Uri.UriSchemeHttps &&
            source.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) &&
            source.Port == 18443;

        return (isPublic || isLocalTest) &&
            string.IsNullOrEmpty(source.UserInfo) &&
            string.IsNullOrEmpty(source.Fragment);
    }
}
