// Stand-in for the maker's update library: the manifest a channel publishes as latest.json.
namespace VelroRo.AutoUpdate;

public enum UpdateChannel
{
    Stable,
    Nightly,
}

public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string? NotesUrl { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public List<UpdateAsset> Assets { get; set; } = new();
}

public sealed class UpdateAsset
{
    public string Rid { get; set; } = "";
    public string File { get; set; } = "";
    public string? Sha256 { get; set; }
    public long? Size { get; set; }
    public string? Executable { get; set; }
}

public sealed record UpdateFetchResult(UpdateManifest Manifest);
