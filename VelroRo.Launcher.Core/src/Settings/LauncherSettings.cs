using System.Text.Json.Serialization;

namespace VelroRo.Launcher.Core.Settings;

/// <summary>
/// Per-user launcher settings, persisted as JSON next to the launcher's data.
/// Kept deliberately small — apps own their own config, the launcher owns this.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>Store this launcher installs from. A URL and/or a local folder.</summary>
    public string StoreUrl { get; set; } = "https://apps.velroro.cz";

    /// <summary>
    /// Access token for private apps, stored protected; see <see cref="SettingsStore.UnprotectToken"/>.
    /// </summary>
    public string? ProtectedAccessToken { get; set; }

    /// <summary>
    /// Channel names are matched case-insensitively, so "stable" finds the same channel.
    /// </summary>
    public string DefaultChannel { get; set; } = "Stable";
    public string? InstallRoot { get; set; }

    /// <summary>Run the tray agent in the background.</summary>
    public bool RunInTray { get; set; } = true;

    /// <summary>Start the tray agent with Windows.</summary>
    public bool StartWithWindows { get; set; }

    /// <summary>How often the agent checks (and lets each app check) for updates.</summary>
    public int CheckIntervalHours { get; set; } = 4;

    public bool CreateDesktopShortcuts { get; set; }
    public bool CreateStartMenuShortcuts { get; set; } = true;

    /// <summary>Bare channel for updating this launcher itself.</summary>
    public string? UpdateChannel { get; set; }

    public string? Theme { get; set; }

    /// <summary>Version of the <see cref="Theme"/>.</summary>
    public int ThemeVersion { get; set; }

    /// <summary>Register the launcher in the Windows installed apps list.</summary>
    public bool RegisterInAppsAndFeatures { get; set; } = true;

    public string LogLevel { get; set; } = "Information";
    public string? LogDirectory { get; set; }

    /// <summary>
    /// True only means text is stored. It can still fail to decrypt, for example under another
    /// Windows user, and then UnprotectToken returns null.
    /// </summary>
    [JsonIgnore]
    public bool HasAccessToken => !string.IsNullOrEmpty(ProtectedAccessToken);
}
