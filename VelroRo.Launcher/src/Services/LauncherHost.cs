/*
 * Builds and holds the shared launcher objects in dependency order: directories, settings, the
 * installed-apps store, the store client and the install engine. SaveSettings swaps the settings,
 * persists them and points the store client at the new URL and token. Dispose releases the store
 * client.
 */
using VelroRo.Launcher.Core;
using VelroRo.Launcher.Core.Install;
using VelroRo.Launcher.Core.Settings;
using VelroRo.Launcher.Core.Store;

namespace VelroRo.Launcher.Services;

/// <summary>Owns the shared launcher objects for the lifetime of the process.</summary>
public sealed class LauncherHost : IDisposable
{
    public LauncherHost(LauncherPaths paths)
    {
        Paths = paths;
        paths.EnsureDirectories();

        SettingsStore = new SettingsStore(paths);
        Settings = SettingsStore.Load();

        Installed = new InstalledAppsStore(paths);
        // The token is kept protected in settings and is unprotected only when handed to the
        // client.
        Store = new StoreClient(ResolveStoreUrl(Settings), SettingsStore.UnprotectToken(Settings), AppInfo.UserAgent);
        // The lambda reads Settings on each call, so the engine sees settings replaced by
        // SaveSettings. The logger is taken here, so AppLog.Initialize must run before this host
        // is built.
        Engine = new InstallEngine(paths, Installed, Store, () => Settings, AppInfo.UserAgent,
            AppLog.For("install"));
    }

    public LauncherPaths Paths { get; }
    public SettingsStore SettingsStore { get; }

    /// <summary>Current settings. Replaced wholesale whenever the settings are saved.</summary>
    public LauncherSettings Settings { get; private set; }

    public InstalledAppsStore Installed { get; }
    public StoreClient Store { get; }
    public InstallEngine Engine { get; }

    public void SaveSettings(LauncherSettings settings)
    {
        // The settings are replaced in memory before Save. If Save throws, the new settings stay
        // current, but the store client keeps its old URL and token.
        Settings = settings;
        SettingsStore.Save(settings);
        Store.Configure(ResolveStoreUrl(settings), SettingsStore.UnprotectToken(settings));
    }

    /// <summary>
    /// A folder store location is resolved through Paths, falling back to itself. Any other URL is
    /// passed on unchanged.
    /// </summary>
    private string ResolveStoreUrl(LauncherSettings settings)
        => StoreClient.IsFolder(settings.StoreUrl) ? Paths.Resolve(settings.StoreUrl, settings.StoreUrl) : settings.StoreUrl;

    public void Dispose() => Store.Dispose();
}
