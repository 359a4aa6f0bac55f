/*
 * Downloads small self-update files into memory with a hard byte cap and a per-request deadline.
 * The shared client follows no redirects and has no timeout of its own, so the deadline built in
 * ReadAsync is the only time limit. ReadAsync accepts only URLs the update URL policy allows and
 * limits from 1 byte to 1 MiB.
 */
using System.IO;
using System.Net.Http;

namespace PrivoVo;

internal static class LauncherSelfUpdateHttp
{
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    internal static Task<byte[]> GetAsync(string url, int limit, CancellationToken cancellation = default)
        => ReadAsync(Client, url, limit, TimeSpan.FromSeconds(8), cancellation);

    internal static async Task<byte[]> ReadAsync(HttpClient client, string url, int limit, TimeSpan timeout, CancellationToken cancellation = default)
    {
        if (!LauncherUpdateUrlPolicy.IsAllowed(url, false) || limit is < 1 or > 1024 * 1024) throw new InvalidDataException("Invalid self-update request.");
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation); deadline.CancelAfter(timeout);
        using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length is allowed and left to the byte cap; a declared length of zero
        // or above the limit fails before the body is read.
        long? length = response.Content.Headers.ContentLength; if (length is <= 0 || length > limit) throw new InvalidDataException("Invalid response size.");
        using Stream input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using MemoryStream output = new(); byte[] buffer = new byte[Math.Min(8192, limit + 1)];
        while (true)
        {
            // Each read asks for at most one byte past the remaining allowance: with limit 100 and
            // 100 bytes held it asks for one byte, and any byte read throws.
            int read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, limit - output.Length + 1)), deadline.Token);
            if (read == 0) break;
            if (read > limit - output.Length) throw new InvalidDataException("Response limit exceeded.");
            output.Write(buffer, 0, read);
        }
        if (output.Length == 0 || (length is not null && output.Length != length)) throw new InvalidDataException("Empty or truncated response.");
        return output.ToArray();
    }
}
