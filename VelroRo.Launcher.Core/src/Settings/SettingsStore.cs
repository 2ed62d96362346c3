using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelroRo.Launcher.Core.Settings;

/// <summary>
/// Loads and saves <see cref="LauncherSettings"/>. An unreadable file is never
/// fatal — it falls back to defaults, because a corrupt settings file must not
/// be able to brick the launcher.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>
    /// Nulls are left out, so unset optional settings do not appear in the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // Extra DPAPI entropy; the token itself is bound to the current Windows user.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VelroRo.Launcher.AccessToken");

    private readonly LauncherPaths _paths;

    public SettingsStore(LauncherPaths paths) => _paths = paths;

    public LauncherPaths Paths => _paths;

    /// <summary>
    /// A missing file, malformed JSON, a literal "null" or an I/O error all give defaults. Other
    /// exceptions, such as a denied access, still propagate.
    /// </summary>
    public LauncherSettings Load()
    {
        try
        {
            if (File.Exists(_paths.SettingsFile))
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(_paths.SettingsFile), Json) ?? new();
        }
        catch (Exception e) when (e is JsonException or IOException) { /* fall back to defaults */ }
        return new LauncherSettings();
    }

    public void Save(LauncherSettings settings)
    {
        // The data directory may not exist before the first save.
        Directory.CreateDirectory(_paths.DataDirectory);
        // Writing to a temp file and then moving it over the target means an interrupted write
        // leaves the previous settings file intact.
        var temp = _paths.SettingsFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
        File.Move(temp, _paths.SettingsFile, overwrite: true);
    }

    /// <summary>Decrypts the access token; null if unset or unreadable on this machine.</summary>
    //
    // Where DPAPI is absent (off Windows) the token is stored only base64-encoded.
    public static string? UnprotectToken(LauncherSettings settings)
    {
        if (string.IsNullOrEmpty(settings.ProtectedAccessToken)) return null;
        try
        {
            // Bad base64 or a DPAPI failure, such as a value protected by another user, yields
            // null, so the token has to be entered again.
            var cipher = Convert.FromBase64String(settings.ProtectedAccessToken);
            var clear = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser)
                : cipher;
            return Encoding.UTF8.GetString(clear);
        }
        catch (Exception e) when (e is CryptographicException or FormatException) { return null; }
    }

    public static void ProtectToken(LauncherSettings settings, string? token)
    {
        // A blank token clears the stored value. Otherwise the token is trimmed, matching how
        // StoreClient.Configure treats it.
        if (string.IsNullOrWhiteSpace(token)) { settings.ProtectedAccessToken = null; return; }
        var clear = Encoding.UTF8.GetBytes(token.Trim());
        // On Windows the bytes are bound to the current user plus the extra entropy. Elsewhere
        // they are stored as plain bytes, base64-encoded.
        var cipher = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser)
            : clear;
        settings.ProtectedAccessToken = Convert.ToBase64String(cipher);
    }
}
