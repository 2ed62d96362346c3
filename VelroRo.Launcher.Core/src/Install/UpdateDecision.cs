namespace VelroRo.Launcher.Core.Install;

/// <summary>What <see cref="UpdatePolicy.Decide"/> says about installing a release over what is there.</summary>
public enum UpdateDecision
{
    /// <summary>Nothing installed, or the release is newer.</summary>
    Install,
    UpToDate,
    /// <summary>The release is older than what is installed.</summary>
    WouldDowngrade,
}
