using Avalonia;
using Avalonia.Styling;

namespace VelroRo.Launcher.Services;

/// <summary>
/// The theme modes System, Light and Dark. System is stored as null and follows the OS.
/// </summary>
public static class ThemeModes
{
    public static string Normalize(string? mode) => mode?.Trim().ToLowerInvariant() switch
    {
        "light" => "Light",
        "dark" => "Dark",
        _ => "System",
    };

    /// <summary>System → Light → Dark → System.</summary>
    public static string Next(string? mode) => Normalize(mode) switch
    {
        "System" => "Light",
        "Light" => "Dark",
        _ => "System",
    };

    public static string Icon(string? mode) => Normalize(mode) switch
    {
        "Light" => "fa-solid fa-sun",
        "Dark" => "fa-solid fa-moon",
        _ => "fa-solid fa-circle-half-stroke",
    };

    /// <summary>Sets the application's theme variant; System lets it follow the OS.</summary>
    public static void Apply(string? mode)
    {
        if (Application.Current is null)
        {
            return;
        }

        Application.Current.RequestedThemeVariant = Normalize(mode) switch
        {
            "Light" => ThemeVariant.Light,
            "Dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }
}
