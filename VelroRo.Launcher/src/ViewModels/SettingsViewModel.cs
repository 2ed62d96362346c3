/*
 * Edits a copy of the launcher settings for the settings page. The constructor loads each value
 * into an observable field, turning nulls into display values ("System", "Follow build", an empty
 * install root) and unprotecting the stored token. The verify command builds a throwaway
 * StoreClient from the unsaved address and token, then reports the result through VerifyText and
 * VerifyOk. Apply writes the fields back, maps the display values to null again, and reports
 * whether the store address or token differs from what was loaded.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog.Events;
using VelroRo.Launcher.Core.Settings;
using VelroRo.Launcher.Core.Store;
using VelroRo.Launcher.Services;

namespace VelroRo.Launcher.ViewModels;

/// <summary>
/// The settings page. Works on a copy of the launcher settings: nothing reaches
/// the settings until <see cref="Apply"/> is called, so a half-edited
/// page is just thrown away.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly LauncherHost _host;
    /// <summary>
    /// The token as unprotected when the page opened. Apply compares the edited token against it to
    /// decide whether the store connection changed.
    /// </summary>
    private readonly string? _originalToken;

    [ObservableProperty] private string _storeUrl;
    [ObservableProperty] private string _accessToken;
    [ObservableProperty] private string _installRoot;
    [ObservableProperty] private string _defaultChannel;
    [ObservableProperty] private bool _runInTray;
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private int _checkIntervalHours;
    [ObservableProperty] private bool _createStartMenuShortcuts;
    [ObservableProperty] private bool _createDesktopShortcuts;
    [ObservableProperty] private bool _registerInAppsAndFeatures;
    [ObservableProperty] private string _theme;
    [ObservableProperty] private string _logLevel;
    [ObservableProperty] private string _updateChannel;
    [ObservableProperty] private string _verifyText = "";
    [ObservableProperty] private bool _verifyOk;
    [ObservableProperty] private bool _isVerifying;

    public IReadOnlyList<string> Channels { get; } = ["Stable", "Nightly"];
    public IReadOnlyList<string> Themes { get; } = ["System", "Dark", "Light"];
    public IReadOnlyList<string> LogLevels { get; } = ["Debug", "Information", "Warning", "Error"];

    /// <summary>
    /// "Follow build" stands for a null UpdateChannel, and Apply maps it back to null, so this
    /// string must match the one used in Apply and the constructor.
    /// </summary>
    public IReadOnlyList<string> UpdateChannels { get; } = ["Follow build", "Stable", "Nightly"];

    public SettingsViewModel(LauncherHost host)
    {
        _host = host;
        var s = host.Settings;
        _storeUrl = s.StoreUrl;
        _originalToken = SettingsStore.UnprotectToken(s);
        _accessToken = _originalToken ?? "";
        _installRoot = s.InstallRoot ?? "";
        _defaultChannel = s.DefaultChannel;
        _runInTray = s.RunInTray;
        _startWithWindows = s.StartWithWindows;
        _checkIntervalHours = s.CheckIntervalHours;
        _createStartMenuShortcuts = s.CreateStartMenuShortcuts;
        _createDesktopShortcuts = s.CreateDesktopShortcuts;
        _registerInAppsAndFeatures = s.RegisterInAppsAndFeatures;
        // A null theme is shown as "System", and Apply turns "System" back into null.
        _theme = s.Theme ?? "System";
        _logLevel = s.LogLevel;
        _updateChannel = s.UpdateChannel ?? "Follow build";
    }

    /// <summary>Where this build puts installs.</summary>
    public string DefaultInstallRoot => _host.Paths.DefaultInstallRoot;

    public string DataDirectory => _host.Paths.DataDirectory;

    public bool IsSandboxed => _host.Paths.Sandboxed;

    /// <summary>Pings the store with the unsaved values and reports what it accepts.</summary>
    [RelayCommand]
    private async Task VerifyAsync()
    {
        // All three flags are reset before the first await, so the view shows progress and a
        // previous success is cleared.
        IsVerifying = true;
        VerifyText = "Checking…";
        VerifyOk = false;
        try
        {
            // A folder address goes through the host's Resolve before use. Any other address is
            // handed to the client unchanged.
            var source = StoreClient.IsFolder(StoreUrl)
                ? _host.Paths.Resolve(StoreUrl, StoreUrl)
                : StoreUrl;
            using var client = new StoreClient(source, AccessToken, AppInfo.UserAgent);
            var who = await client.GetIdentityAsync(CancellationToken.None);
            var apps = await client.GetAppsAsync(CancellationToken.None);
            // VerifyOk becomes true only after both the identity and the app list requests have
            // succeeded.
            VerifyOk = true;
            // Example: a named identity that can see private apps, with 3 apps, gives "Signed in
            // as <name> (3 apps, private included)." When Name is null, Kind is shown instead.
            VerifyText = who.Kind switch
            {
                "unknown" => $"Store reachable ({apps.Count} apps); it does not report identities yet.",
                "anonymous" => $"Store reachable ({apps.Count} apps), anonymous – private apps stay hidden.",
                _ => $"Signed in as {who.Name ?? who.Kind} ({apps.Count} apps" +
                     $"{(who.CanSeePrivate ? ", private included" : "")}).",
            };
        }
        catch (UnauthorizedAccessException)
        {
            VerifyText = "The store rejected this token.";
        }
        catch (Exception e) when (e is HttpRequestException or IOException or System.Text.Json.JsonException
                                      or UriFormatException or TaskCanceledException)
        {
            // Exceptions outside this filter propagate out of the command, but the finally block
            // still clears IsVerifying.
            VerifyText = "Store not reachable: " + e.Message;
        }
        finally
        {
            IsVerifying = false;
        }
    }

    /// <summary>
    /// Writes the edited values into the launcher settings. Returns true when the
    /// store address or the token changed.
    /// </summary>
    public bool Apply()
    {
        var s = _host.Settings;
        // This must run before the settings are overwritten below. Both URLs are trimmed, so
        // whitespace-only edits are not a change. The token check trims only the edited value and
        // treats a missing original token as empty.
        var storeChanged = !string.Equals(s.StoreUrl.Trim(), StoreUrl.Trim(), StringComparison.Ordinal)
                           || !string.Equals(_originalToken ?? "", AccessToken.Trim(), StringComparison.Ordinal);
        // A blank address falls back to the fixed default store address.
        s.StoreUrl = string.IsNullOrWhiteSpace(StoreUrl) ? "https://apps.launcher-store.example" : StoreUrl.Trim();
        SettingsStore.ProtectToken(s, AccessToken);
        s.InstallRoot = string.IsNullOrWhiteSpace(InstallRoot) ? null : InstallRoot.Trim();
        s.DefaultChannel = DefaultChannel;
        s.RunInTray = RunInTray;
        s.StartWithWindows = StartWithWindows;
        // Out-of-range intervals are clamped: for example, 0 becomes 1 and 500 becomes 168.
        s.CheckIntervalHours = Math.Clamp(CheckIntervalHours, 1, 168);
        s.CreateStartMenuShortcuts = CreateStartMenuShortcuts;
        s.CreateDesktopShortcuts = CreateDesktopShortcuts;
        s.RegisterInAppsAndFeatures = RegisterInAppsAndFeatures;
        s.Theme = Theme == "System" ? null : Theme;
        s.ThemeVersion = 2;
        s.LogLevel = LogLevel;
        s.UpdateChannel = UpdateChannel == "Follow build" ? null : UpdateChannel;
        return storeChanged;
    }
}
