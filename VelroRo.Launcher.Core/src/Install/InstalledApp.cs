using System;
using System.IO;

namespace VelroRo.Launcher.Core.Install;

/// <summary>
/// One app the launcher is managing. This is the launcher's own record; the installed app
/// is free to keep its own configuration next to it.
/// </summary>
public sealed class InstalledApp
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>
    /// Same default as LauncherSettings.DefaultChannel.
    /// </summary>
    public string Channel { get; set; } = "Stable";

    /// <summary>
    /// Where the app lives; see <see cref="LauncherPaths.Resolve"/> for how it is turned
    /// into a real path.
    /// </summary>
    public string InstallDir { get; set; } = "";

    public string Executable { get; set; } = "";
    public string Source { get; set; } = "store";
    public DateTimeOffset InstalledAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }

    public string ResolvedInstallDir(LauncherPaths paths) => paths.Resolve(InstallDir, InstallDir);
    /// <summary>
    /// Executable is taken relative to the resolved install directory. If it is an absolute path,
    /// Path.Combine returns it unchanged.
    /// </summary>
    public string ExecutablePath(LauncherPaths paths) => Path.Combine(ResolvedInstallDir(paths), Executable);
}
