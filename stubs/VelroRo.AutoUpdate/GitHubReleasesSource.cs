// Stand-in for the maker's update library: reads a channel's latest.json from a repository's
// GitHub releases, through the REST API at VELRORO_GITHUB_API (default https://api.github.com).
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelroRo.AutoUpdate;

public sealed class GitHubReleasesSource
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _owner;
    private readonly string _repo;
    private Dictionary<string, string> _assets = new(StringComparer.OrdinalIgnoreCase);

    public GitHubReleasesSource(string owner, string repo)
    {
        _owner = owner;
        _repo = repo;
    }

    /// <summary>
    /// The manifest of the newest release of the channel: Stable the newest that is not a
    /// prerelease, Nightly the newest prerelease. Null when there is no such release or it has no
    /// latest.json.
    /// </summary>
    public async Task<UpdateFetchResult?> FetchAsync(UpdateChannel channel, HttpClient http, CancellationToken ct)
    {
        string api = (Environment.GetEnvironmentVariable("VELRORO_GITHUB_API") ?? "https://api.github.com").TrimEnd('/');
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{api}/repos/{_owner}/{_repo}/releases");
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        using HttpResponseMessage response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();

        List<Release> releases = await response.Content.ReadFromJsonAsync<List<Release>>(Json, ct) ?? new();
        Release? release = releases
            .Where(r => !r.Draft && r.Prerelease == (channel == UpdateChannel.Nightly))
            .OrderByDescending(r => r.PublishedAt)
            .FirstOrDefault();
        Asset? manifestAsset = release?.Assets.FirstOrDefault(a => a.Name.Equals("latest.json", StringComparison.OrdinalIgnoreCase));
        if (release == null || manifestAsset == null)
        {
            return null;
        }

        UpdateManifest? manifest = await http.GetFromJsonAsync<UpdateManifest>(manifestAsset.BrowserDownloadUrl, Json, ct);
        if (manifest == null)
        {
            return null;
        }

        _assets = release.Assets.ToDictionary(a => a.Name, a => a.BrowserDownloadUrl, StringComparer.OrdinalIgnoreCase);
        return new UpdateFetchResult(manifest);
    }

    /// <summary>The download address of the asset's file in the release the manifest came from.</summary>
    public Uri ResolveAssetUrl(UpdateManifest manifest, UpdateAsset asset) =>
        _assets.TryGetValue(asset.File, out string? url)
            ? new Uri(url)
            : throw new InvalidOperationException($"Release {manifest.Version} of {_owner}/{_repo} has no file {asset.File}.");

    private sealed class Release
    {
        public bool Draft { get; set; }
        public bool Prerelease { get; set; }
        [JsonPropertyName("published_at")] public DateTimeOffset? PublishedAt { get; set; }
        public List<Asset> Assets { get; set; } = new();
    }

    private sealed class Asset
    {
        public string Name { get; set; } = "";
        [JsonPropertyName("browser_download_url")] public string BrowserDownloadUrl { get; set; } = "";
    }
}
