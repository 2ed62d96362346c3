namespace VelroRo.Launcher.Core;

/// <summary>
/// Where the launcher keeps its data. <c>VELRORO_LAUNCHER_DATA</c> moves the data folder and makes
/// the run sandboxed: no shortcuts, registry or protocol registration.
/// </summary>
public sealed class LauncherPaths
{
    public const string DataVariable = "VELRORO_LAUNCHER_DATA";

    public LauncherPaths(string dataDirectory, bool sandboxed)
    {
        DataDirectory = Path.GetFullPath(dataDirectory);
        Sandboxed = sandboxed;
    }

    /// <summary>The sandboxed folder the environment names, else the per-user local application data folder.</summary>
    public static LauncherPaths FromEnvironment()
    {
        string? data = Environment.GetEnvironmentVariable(DataVariable);
        return string.IsNullOrWhiteSpace(data)
            ? new LauncherPaths(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelroRo", "Launcher"), false)
            : new LauncherPaths(data, true);
    }

    public string DataDirectory { get; }
    public bool Sandboxed { get; }

    public string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public string InstalledFile => Path.Combine(DataDirectory, "installed.json");
    public string DownloadsDirectory => Path.Combine(DataDirectory, "downloads");
    public string IconsDirectory => Path.Combine(DataDirectory, "icons");
    public string LogsDirectory => Path.Combine(DataDirectory, "logs");

    /// <summary>Under the data folder when sandboxed, else in the per-user programs folder.</summary>
    public string DefaultInstallRoot => Sandboxed
        ? Path.Combine(DataDirectory, "apps")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VelroRo");

    public void EnsureDirectories()
    {
        foreach (string dir in new[] { DataDirectory, DownloadsDirectory, IconsDirectory, LogsDirectory })
        {
            Directory.CreateDirectory(dir);
        }
    }

    /// <summary>
    /// A blank value gives <paramref name="fallback"/>; otherwise environment variables are expanded
    /// and a relative path is taken relative to the data folder.
    /// </summary>
    public string Resolve(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        string expanded = Environment.ExpandEnvironmentVariables(value.Trim());
        return Path.GetFullPath(Path.Combine(DataDirectory, expanded));
    }
}
