namespace PrivoVo;

/// <summary>
/// One entry of a schema-2 manifest. Url, Sha256 and Size describe the payload of Add and Replace.
/// </summary>
public sealed class GameFileOperation
{
    public FileOperationKind Action { get; set; }
    public string Path { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}
