/*
 * Accepts an update URL only if it is absolute HTTPS with no user info or fragment and targets
 * either the fixed production host on the default port or, when localTestMode is set, localhost on
 * port 18443.
 */
namespace PrivoVo;

internal static class LauncherUpdateUrlPolicy
{
    public static bool IsAllowed(string url, bool localTestMode = false)
    {
        if(string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var value))
            return false;

        if(value.Scheme != Uri.UriSchemeHttps ||
           !string.IsNullOrEmpty(value.UserInfo) ||
           !string.IsNullOrEmpty(value.Fragment))
            return false;

        bool production =
            value.Host.Equals("api.launcher-updates.example", StringComparison.OrdinalIgnoreCase)
            && value.IsDefaultPort;

        bool localTest =
            localTestMode
            && value.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            && value.Port == 18443;

        return production || localTest;
    }
}
