namespace VelroRo.Launcher.Core.Install;

/// <summary>Progress of an install/update job. <paramref name="Fraction"/> is 0..1 within the current phase.</summary>
public sealed record InstallProgress(InstallPhase Phase, double Fraction, string? Detail = null);
