using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace VelroRo.Launcher.Core.Store;

/// <summary>
/// One app as the store lists it. Release channels are keyed by name, matched
/// case-insensitively. JSON is camelCase on the wire.
/// </summary>
public sealed class StoreApp
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Kind { get; set; } = "desktop";
    public string[] Tags { get; set; } = Array.Empty<string>();
    public bool Private { get; set; }
    public string? Tagline { get; set; }
    public string? Description { get; set; }
    public string? Audience { get; set; }
    public string? RepoUrl { get; set; }
    public string? Homepage { get; set; }
    public string? HealthUrl { get; set; }
    public StoreHealth? Health { get; set; }
    /// <summary>
    /// Channel() matches keys case-insensitively itself, so lookups do not depend on the comparer a
    /// deserialized dictionary carries.
    /// </summary>
    public Dictionary<string, StoreChannel> Channels { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Optional per-app listing icon.</summary>
    public string? IconUrl { get; set; }

    /// <summary>An app's own page on the store site (a web app's live URL).</summary>
    public string? PageUrl { get; set; }

    /// <summary>Explicit "owner/repo" of the GitHub project the app is published through.</summary>
    public string? GitHubRepo { get; set; }

    /// <summary>
    /// Any Kind other than "web", including "gitHub", counts as desktop.
    /// </summary>
    [JsonIgnore] public bool IsWeb => string.Equals(Kind, "web", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsDesktop => !IsWeb;

    /// <summary>
    /// Whether the app is published through GitHub releases.
    /// </summary>
    [JsonIgnore]
    public bool IsGitHub => string.Equals(Kind, "gitHub", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The channel named <paramref name="name"/>, or <c>null</c> when the app does not
    /// publish one.
    /// </summary>
    public StoreChannel? Channel(string name) =>
        Channels.FirstOrDefault(kv => kv.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// A channel with no releases counts as absent.
    /// </summary>
    public bool HasChannel(string name) =>
        Channel(name) is { Releases.Count: > 0 };

    public StoreRelease? Latest(string channel)
    {
        var c = Channel(channel);
        // Releases without PublishedAt sort last, and ties keep list order. Returns null when the
        // channel is missing or has no releases.
        return c is null ? null : c.Releases.OrderByDescending(r => r.PublishedAt).FirstOrDefault();
    }

    /// <summary>
    /// The "owner/repo" a GitHub release is published through: <see cref="GitHubRepo"/>
    /// when set, else drawn from <see cref="RepoUrl"/> or <see cref="Homepage"/>.
    /// </summary>
    public string? ResolveGitHubRepo()
    {
        // An explicit value wins and is used as is, only trimmed.
        if (!string.IsNullOrWhiteSpace(GitHubRepo)) return GitHubRepo.Trim();
        foreach (var url in new[] { RepoUrl, Homepage })
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase))
            {
                var parts = u.AbsolutePath.Trim('/').Split('/');
                if (parts.Length >= 2) return $"{parts[0]}/{parts[1].Replace(".git", "", StringComparison.OrdinalIgnoreCase)}";
            }
        }
        // Only the exact host github.com is recognised. Returns null when neither URL matches.
        return null;
    }
}

/// <summary>The result of an app's last health check.</summary>
public sealed class StoreHealth
{
    public string Status { get; set; } = "";
    public string? Version { get; set; }
    public DateTimeOffset CheckedAt { get; set; }
    public string? Error { get; set; }
}

public sealed class StoreChannel
{
    public List<StoreRelease> Releases { get; set; } = new();
    public string? ManifestUrl { get; set; }
}

public sealed class StoreRelease
{
    public string Version { get; set; } = "";
    public string? Commit { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public bool Signed { get; set; }
    public string? NotesUrl { get; set; }
    public List<StoreAsset> Assets { get; set; } = new();

    /// <summary>The installer for a given runtime identifier.</summary>
    public StoreAsset? AssetFor(string rid) =>
        Assets.FirstOrDefault(a => string.Equals(a.Rid, rid, StringComparison.OrdinalIgnoreCase));
}

public sealed class StoreAsset
{
    /// <summary>
    /// AssetFor matches this case-insensitively.
    /// </summary>
    public string Rid { get; set; } = "";
    public string File { get; set; } = "";
    public string? Sha256 { get; set; }
    public long? Size { get; set; }
    public string? Executable { get; set; }

    /// <summary>
    /// An absolute URL, for an installer hosted outside this store. <see cref="File"/> is
    /// then just its name. Null for anything the store serves itself.
    /// </summary>
    public string? Url { get; set; }
}
