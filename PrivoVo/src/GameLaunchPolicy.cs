/*
 * Checks that a game folder holds VeldabexWow.exe with one pinned SHA256 digest and returns its
 * path for launch. Resolve throws for a blank folder, a missing executable or a digest mismatch,
 * and leaves the hash check to IsVerifiedPatchedClient, which returns false instead of throwing.
 */
using System.IO;
using System.Security.Cryptography;

namespace PrivoVo;

internal static class GameLaunchPolicy
{
    internal const string ExpectedHash = "F063ECACFD487CBF0D901F2EB740CC1D304DBA3A90961455E1336249FC02CAEE";

    internal static string? Resolve(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            throw new DirectoryNotFoundException("Выберите папку игры.");
        string? executable = Path.Combine(directory, "VeldabexWow.exe");
        if (File.Exists(executable))
        {
            if (!IsVerifiedPatchedClient(directory))
                throw new InvalidDataException("VeldabexWow.exe не прошёл проверку SHA256. Запуск отменён.");
            return executable;
        }
        throw new FileNotFoundException("Не найден VeldabexWow.exe.");
    }

    internal static bool IsVerifiedPatchedClient(string directory)
    {
        string executable = Path.Combine(directory, "VeldabexWow.exe");
        if (!File.Exists(executable)) return false;
        using FileStream stream = File.OpenRead(executable);
        // The whole file is hashed, and the hex text is compared ignoring case, so the constant's
        // letter case does not matter.
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(ExpectedHash, StringComparison.OrdinalIgnoreCase);
    }
}
