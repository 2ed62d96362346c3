// Stand-in for the maker's update library: strict semantic versions, handed on to the Semver package.
namespace VelroRo.AutoUpdate;

public sealed class SemVersion : IComparable<SemVersion>
{
    private readonly Semver.SemVersion _version;

    private SemVersion(Semver.SemVersion version) => _version = version;

    /// <summary>Strict: "1.2" and "v1.2.3" do not parse.</summary>
    public static bool TryParse(string? text, out SemVersion version)
    {
        bool ok = Semver.SemVersion.TryParse(text, Semver.SemVersionStyles.Strict, out Semver.SemVersion? parsed);
        version = ok ? new SemVersion(parsed!) : null!;
        return ok;
    }

    /// <summary>By precedence: a prerelease sorts below its release, build metadata is ignored.</summary>
    public int CompareTo(SemVersion? other) => other is null ? 1 : _version.ComparePrecedenceTo(other._version);
}
