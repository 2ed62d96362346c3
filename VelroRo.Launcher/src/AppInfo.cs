using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VelroRo.Launcher;

/// <summary>
/// The launcher's identity strings; the version is read from the assembly at run time, preferring the
/// informational version without its build metadata.
/// </summary>
public static class AppInfo
{
    public const string Name = "TorvoVia";
    public const string DisplayName = "VelroRo Launcher";

    public static string Version { get; } = ReadVersion();

    /// <summary>The User-Agent string: name/version.</summary>
    public static string UserAgent => Name + "/" + Version;

    private static string ReadVersion()
    {
        var assembly = typeof(AppInfo).Assembly;
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plus = info.IndexOf('+');
            // "1.2.3+abc" becomes "1.2.3". A '+' at position 0 keeps the whole string.
            return plus > 0 ? info[..plus] : info;
        }

        // Falls back to the three-part assembly version, or "0.0.0" when there is none.
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>
    /// The bundled changelog body for the current version — the "## X" section naming it, cut at the
    /// next "## " heading — for the post-update notice. Empty if the changelog or the section is missing.
    /// </summary>
    public static string ReleaseNotes()
    {
        try
        {
            using var resource = typeof(AppInfo).Assembly.GetManifestResourceStream("CHANGELOG.md");
            if (resource is null)
            {
                return "";
            }

            using var reader = new StreamReader(resource);
            var lines = reader.ReadToEnd().Split('\n');
            var capture = false;
            var body = new List<string>();
            foreach (var raw in lines)
            {
                // Removes the '\r' that a CRLF file leaves after splitting on '\n'.
                var line = raw.TrimEnd('\r');
                if (line.StartsWith("## ", StringComparison.Ordinal))
                {
                    // The captured section ends at the next "## " heading.
                    if (capture)
                    {
                        break;
                    }

                    // The pre-release suffix is dropped, so "1.2.3-beta.1" matches a heading
                    // containing "1.2.3".
                    var core = Version.Split('-')[0];
                    capture = line.Contains(core, StringComparison.Ordinal);
                    continue;
                }

                if (capture)
                {
                    body.Add(line);
                }
            }

            return string.Join('\n', body).Trim();
        }
        catch (IOException)
        {
            return "";
        }
    }
}
