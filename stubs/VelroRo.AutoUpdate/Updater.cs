// Stand-in for the maker's update library: the launcher's own updater. It reads the channel's
// manifest and tells, through the log, whether a newer version is published. It does not
// download, verify or apply an update.
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using VelroRo.AutoUpdate.Avalonia;

namespace VelroRo.AutoUpdate;

/// <summary>Where the manifest of a channel lies.</summary>
public sealed class ManifestSource(Func<UpdateChannel, Uri> locate)
{
    public Uri For(UpdateChannel channel) => locate(channel);
}

/// <summary>The running program's build.</summary>
public sealed record BuildInfo(string Version);

public sealed class Updater
{
    private readonly UpdateOptions _options;
    private UpdateChannel _channel;

    private Updater(UpdateOptions options)
    {
        _options = options;
        string? info = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        Build = new BuildInfo(info?.Split('+')[0] ?? "0.0.0");
        _channel = options.Channel ?? (Build.Version.Contains('-') ? UpdateChannel.Nightly : UpdateChannel.Stable);
    }

    public static Updater? Current { get; private set; }

    public BuildInfo Build { get; }

    /// <summary>Setting another channel tells <see cref="UpdateOptions.ChannelChanged"/>.</summary>
    public UpdateChannel Channel
    {
        get => _channel;
        set
        {
            if (_channel == value)
            {
                return;
            }

            _channel = value;
            _options.ChannelChanged?.Invoke(value);
        }
    }

    /// <summary>Makes the updater <see cref="Current"/> and checks once in the background.</summary>
    public static Updater Start(UpdateOptions options)
    {
        Current = new Updater(options);
        _ = Current.CheckAsync();
        return Current;
    }

    public async Task CheckAsync()
    {
        Uri url = _options.Source.For(Channel);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            UpdateManifest manifest = await http.GetFromJsonAsync<UpdateManifest>(url, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                                      ?? throw new JsonException("The manifest is empty.");
            bool newer = SemVersion.TryParse(manifest.Version, out SemVersion published)
                         && SemVersion.TryParse(Build.Version, out SemVersion running)
                         && published.CompareTo(running) > 0;
            Log(newer
                ? $"{_options.AppName} {manifest.Version} is available on the {Channel} channel (running {Build.Version})"
                : $"{_options.AppName} {Build.Version} is up to date on the {Channel} channel");
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException)
        {
            Log($"Update check against {url} failed: {e.Message}");
        }
    }

    private void Log(string message) => _options.Log?.Invoke(message);
}
