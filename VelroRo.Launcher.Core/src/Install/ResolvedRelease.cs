using VelroRo.AutoUpdate;

namespace VelroRo.Launcher.Core.Install;

/// <summary>A concrete, installable release of an app, as <see cref="InstallEngine.ResolveAsync"/> finds it.</summary>
/// <param name="Version">Raw version string as the source reported it.</param>
/// <param name="DownloadUrl">Where to fetch the installer from.</param>
/// <param name="FileName">Installer file name.</param>
/// <param name="Sha256">Hex digest to verify, or null when the source didn't supply one.</param>
/// <param name="Size">Byte size, or null when unknown.</param>
/// <param name="Executable">Relative path to the main executable, or null when unknown.</param>
/// <param name="NotesUrl">Link to release notes, or null.</param>
/// <param name="PublishedAt">When the release was published, or null.</param>
/// <param name="Source">Human-readable origin of this release.</param>
public sealed record ResolvedRelease(string Version, Uri DownloadUrl, string FileName, string? Sha256, long? Size, string? Executable, string? NotesUrl, DateTimeOffset? PublishedAt, string Source)
{
    /// <summary>Semantic form of <see cref="Version"/>, or null if it isn't valid semver.</summary>
    public SemVersion? SemVersion
    {
        // Parsed on every access rather than stored.
        get
        {
            // Any version string that fails semver parsing, such as a free-form tag, yields null,
            // so callers must handle a release with no comparable version.
            return SemVersion.TryParse(Version, out var result) ? result : null;
        }
    }
}
