/*
 * Checks a launcher manifest against an RSA-PSS signature over SHA256, using public keys embedded
 * as assembly resources. An empty manifest or one over 1 MiB, and an empty signature or one over
 * 8192 bytes, are rejected before any key is loaded. Keys are tried in order and the first that
 * verifies returns true, so the second key is read only when the first fails.
 */
using System.IO;
using System.Security.Cryptography;

namespace PrivoVo;

internal static class LauncherManifestSignature
{
    private static readonly string[] TrustedPublicKeys =
    [
        "PrivoVo.launcher-signing-public.pem",
        "PrivoVo.launcher-signing-legacy-public.pem"
    ];

    public static bool Verify(byte[] manifestBytes, byte[] signatureBytes)
    {
        if (manifestBytes is null || manifestBytes.Length == 0 || manifestBytes.Length > 1024 * 1024)
            return false;
        if (signatureBytes is null || signatureBytes.Length == 0 || signatureBytes.Length > 8192)
            return false;
        foreach (string keyResource in TrustedPublicKeys)
        {
            using Stream keyStream = typeof(LauncherManifestSignature).Assembly.GetManifestResourceStream(keyResource)
                ?? throw new InvalidOperationException("Trusted launcher public key missing: " + keyResource);
            using StreamReader reader = new(keyStream);
            string publicKey = reader.ReadToEnd();
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(publicKey);
            if (rsa.VerifyData(manifestBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                return true;
        }
        return false;
    }
}
