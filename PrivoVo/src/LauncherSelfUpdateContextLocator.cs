/*
 * Finds the stored self-update directory whose signed manifest names a given package SHA256, so an
 * interrupted update can be recovered. It scans GUID-named subfolders of the temp
 * PrivoVo-SelfUpdate folder and requires update.zip, the manifest and its signature in each. The
 * signature is verified before the manifest's sha256 field is compared ignoring case. The first
 * match is returned; finding none throws.
 */
using System.IO;
using System.Text.Json;

namespace PrivoVo;

internal static class LauncherSelfUpdateContextLocator
{
    internal static (string Package, string Manifest, string Signature) FindContext(string hash)
    {
        if (!LauncherSelfUpdateRecoveryContext.IsHash(hash)) throw new InvalidDataException("Invalid transaction hash.");
        string root = Path.Combine(Path.GetTempPath(), "PrivoVo-SelfUpdate");
        ObsaTix.RecoverySafety.RejectReparsePoints(root);
        if (!Directory.Exists(root)) throw new IOException("Signed recovery context is unavailable.");
        int count = 0;
        foreach (string dir in Directory.EnumerateDirectories(root))
        {
            // Skipped directories count too, so more than 256 subfolders of any name stop the
            // scan.
            if (++count > 256) throw new IOException("Too many recovery context directories; manual diagnosis required.");
            if (!Guid.TryParseExact(Path.GetFileName(dir), "N", out _)) continue;
            ObsaTix.RecoverySafety.RejectReparsePoints(dir);
            string package = Path.Combine(dir, "update.zip"), manifest = Path.Combine(dir, "launcher-manifest.json"), signature = Path.Combine(dir, "launcher-manifest.sig");
            if (!File.Exists(package) || !File.Exists(manifest) || !File.Exists(signature)) continue;
            byte[] data, sig;
            // An empty or oversized manifest or signature, as an interrupted download leaves, is
            // skipped like an unsigned directory.
            try { data = LauncherSelfUpdateRecoveryContext.ReadBounded(manifest, 1024 * 1024); sig = LauncherSelfUpdateRecoveryContext.ReadBounded(signature, 8192); }
            catch (InvalidDataException) { continue; }
            if (!LauncherManifestSignature.Verify(data, sig)) continue;
            using JsonDocument document = JsonDocument.Parse(data);
            // The first property named sha256 in any letter case is used; if there is none, the
            // check below fails and the directory is skipped.
            var property = document.RootElement.EnumerateObject().FirstOrDefault(p => p.Name.Equals("sha256", StringComparison.OrdinalIgnoreCase));
            if (property.Value.ValueKind == JsonValueKind.String && string.Equals(property.Value.GetString(), hash, StringComparison.OrdinalIgnoreCase))
                return (package, manifest, signature);
        }
        throw new IOException("Подписанный пакет незавершённого обновления не найден. Автоматическое восстановление остановлено.");
    }
}
