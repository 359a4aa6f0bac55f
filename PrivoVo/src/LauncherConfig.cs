/*
 * Holds the launcher's user settings and keeps them as indented JSON under the local application
 * data folder. Load never throws: a missing, unreadable or malformed file yields the built-in
 * defaults. A loaded file with a blank manifest URL, status URL or realmlist host has that field
 * refilled with its default. Save writes a uniquely named temporary file first and then moves it
 * over the config, so a failed write leaves the previous file as it was.
 */
using System.IO;
using System.Text.Json;

namespace PrivoVo;

public sealed class LauncherConfig
{
    public string GameDirectory { get; set; } = "";
    public string InstalledGameVersion { get; set; } = "";
    public string InstalledGameDirectory { get; set; } = "";
    public string ManifestUrl { get; set; } = "https://api.realm-host.example/launcher/manifest.json";
    public string StatusUrl { get; set; } = "https://api.realm-host.example/launcher/status";
    public string RealmlistHost { get; set; } = "logon.realm-host.example";
    public string WebsiteUrl { get; set; } = "https://realm-host.example/";
    public string RegistrationUrl { get; set; } = "https://realm-host.example/register.php";

    public static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PrivoVo-Diagnostics", "config.json");

    public static LauncherConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var config = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(ConfigPath)) ?? new();
                // A stored manifest URL equal to one specific plain-HTTP address is treated like a
                // blank one and replaced by the default.
                if (string.IsNullOrWhiteSpace(config.ManifestUrl)
                    || string.Equals(config.ManifestUrl, "http://203.0.113.10/client/manifest.json", StringComparison.OrdinalIgnoreCase))
                {
                    config.ManifestUrl = "https://api.realm-host.example/launcher/manifest.json";
                }
                if (string.IsNullOrWhiteSpace(config.StatusUrl))
                    config.StatusUrl = "https://api.realm-host.example/launcher/status";
                if (string.IsNullOrWhiteSpace(config.RealmlistHost))
                    config.RealmlistHost = "logon.realm-host.example";
                return config;
            }
        }
        catch { }
        // Reached both when no file exists and when reading or deserialising threw.
        return new LauncherConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        var temporary = ConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, ConfigPath, true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this removes only
            // what a failed write or move left behind.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
