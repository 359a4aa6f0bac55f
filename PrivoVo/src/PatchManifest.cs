namespace PrivoVo;

/// <summary>
/// Describes the remote client files and the transient login files the launcher is allowed to remove.
/// </summary>
public sealed class PatchManifest
{
    /// <summary>
    /// SchemaVersion 2 sends the updater down the Operations path. Any other value, including null,
    /// uses Files and RemoveFiles instead.
    /// </summary>
    public int? SchemaVersion { get; set; }
    public List<GameFileOperation>? Operations { get; set; }

    public string Version { get; set; } = "";

    public List<PatchFile> Files { get; set; } = new();

    /// <summary>
    /// Optional list of transient client-side login files. These entries are signed together with the
    /// rest of the manifest.
    /// </summary>
    public List<RemoveFileEntry> RemoveFiles { get; set; } = new();
}

public sealed class PatchFile
{
    public string Path { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Exact expected byte count. Negative values are rejected, and a download must end at exactly
    /// this size.
    /// </summary>
    public long Size { get; set; }
}

public sealed class RemoveFileEntry
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
