// Stand-in for the maker's update library: how the launcher configures its updater.
namespace VelroRo.AutoUpdate.Avalonia;

public sealed class UpdateOptions(string appName, ManifestSource source)
{
    public string AppName { get; } = appName;
    public ManifestSource Source { get; } = source;

    /// <summary>Null: the updater chooses, Nightly for a prerelease build and Stable otherwise.</summary>
    public UpdateChannel? Channel { get; set; }

    /// <summary>Kept for the real library, which checks the update's signature; the stand-in applies no update.</summary>
    public string? PublicKeyPem { get; set; }
    public Action<UpdateChannel>? ChannelChanged { get; set; }
    public Action? ExitApplication { get; set; }
    public Action<string>? Log { get; set; }
}
