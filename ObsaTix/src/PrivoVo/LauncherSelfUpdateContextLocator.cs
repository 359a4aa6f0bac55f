/*
 * Finds the signed self-update context whose manifest names a given package hash by scanning
 * GUID-named directories under PrivoVo-SelfUpdate in the temp folder. A directory qualifies only
 * if it holds the package, manifest and signature files, the manifest and signature fit their size
 * bounds and verify, and the manifest's sha256 field matches the hash ignoring case.
 */
using System.Text.Json;

namespace PrivoVo;

internal static class LauncherSelfUpdateContextLocator
{
    internal static (string Package, string Manifest, string Signature) FindContext(string hash)
    {
        if(!LauncherSelfUpdateRecoveryContext.IsHash(hash)) throw new InvalidDataException("Invalid transaction hash.");
        var root = Path.Combine(Path.GetTempPath(), "PrivoVo-SelfUpdate");
        ObsaTix.RecoverySafety.RejectReparsePoints(root);
        if (!Directory.Exists(root)) throw new IOException("Signed recovery context is unavailable.");
        int visited = 0;
        foreach(var directory in Directory.EnumerateDirectories(root))
        {
            // The count covers every directory seen, GUID-named or not, so at most 256 entries are
            // examined before the search stops with an error.
            if(++visited > 256) throw new IOException("Too many recovery context directories; manual diagnosis required.");
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _)) continue;
            ObsaTix.RecoverySafety.RejectReparsePoints(directory);
            var package = Path.Combine(directory, "update.zip"); var manifest = Path.Combine(directory, "launcher-manifest.json"); var signature = Path.Combine(directory, "launcher-manifest.sig");
            if(!File.Exists(package) || !File.Exists(manifest) || !File.Exists(signature)) continue;
            byte[] manifestBytes, signatureBytes;
            // An empty or oversized manifest or signature, as an interrupted download leaves, is
            // skipped like an unsigned context.
            try { manifestBytes = LauncherSelfUpdateRecoveryContext.ReadBounded(manifest, 1024*1024); signatureBytes = LauncherSelfUpdateRecoveryContext.ReadBounded(signature, 8192); }
            catch(InvalidDataException) { continue; }
            if(!LauncherManifestSignature.Verify(manifestBytes, signatureBytes)) continue;
            using var document = JsonDocument.Parse(manifestBytes);
            var actual = document.RootElement.EnumerateObject().FirstOrDefault(p => p.Name.Equals("sha256", StringComparison.OrdinalIgnoreCase));
            // The sha256 key is matched ignoring case and the first such property wins; a
            // non-string value or a different hash moves on to the next directory.
            if(actual.Value.ValueKind == JsonValueKind.String && string.Equals(actual.Value.GetString(), hash, StringComparison.OrdinalIgnoreCase)) return (package, manifest, signature);
        }
        throw new IOException("Подписанный пакет незавершённого обновления не найден. Автоматическое восстановление остановлено.");
    }
}
