namespace VelroRo.Launcher.Core.Install;

/// <summary>The phases an install goes through, in order.</summary>
public enum InstallPhase
{
    Downloading,
    Verifying,
    Extracting,
    Registering,
    Done,
}
