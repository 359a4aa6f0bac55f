/*
 * Reports the launcher assembly's four-part version and tells whether a candidate version is
 * strictly newer; unparsable text on either side gives false.
 */
using System.Reflection;

namespace PrivoVo;

internal static class LauncherReleaseVersion
{
    internal static string Current => typeof(LauncherReleaseVersion).Assembly.GetName().Version!.ToString(4);

    internal static bool IsNewer(string candidate, string current)
        => Version.TryParse(candidate.Trim(), out Version? newer)
           && Version.TryParse(current, out Version? installed)
           && newer > installed;
}
