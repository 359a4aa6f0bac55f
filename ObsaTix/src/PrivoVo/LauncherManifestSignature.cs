/*
 * Checks an RSA-PSS SHA-256 signature over the manifest bytes against each public key embedded as
 * an assembly resource, and accepts on the first key that verifies.
 */
using System.Reflection;
using System.Security.Cryptography;

namespace PrivoVo;

/// <summary>
/// Per-update manifest signature verifier.
/// </summary>
internal static class LauncherManifestSignature
{
    private static readonly string[] TrustedPublicKeys =
    [
        "PrivoVo.launcher-signing-public.pem",
        "PrivoVo.launcher-signing-legacy-public.pem"
    ];

    public static bool Verify(byte[] manifestBytes, byte[] signatureBytes)
    {
        // The size bounds reject empty input and cap the manifest at 1 MiB and the signature at
        // 8192 bytes before any key is loaded.
        if(manifestBytes is null || manifestBytes.Length is 0 or > 1024 * 1024)
            return false;
        if(signatureBytes is null || signatureBytes.Length is 0 or > 8192)
            return false;

        foreach(var publicKeyResource in TrustedPublicKeys)
        {
            // A missing key resource throws rather than returning false, so a build without a key
            // raises an error instead of quietly rejecting every update.
            using var stream = typeof(LauncherManifestSignature).Assembly.GetManifestResourceStream(publicKeyResource)
                ?? throw new InvalidOperationException("Trusted launcher public key missing: " + publicKeyResource);
            using var reader = new StreamReader(stream);
            var publicKey = reader.ReadToEnd();
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKey);
            if(rsa.VerifyData(manifestBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                return true;
        }
        return false;
    }
}
