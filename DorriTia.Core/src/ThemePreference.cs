/*
 * Any stored theme value other than Light or Dark becomes Auto, which follows the Windows
 * dark-mode flag.
 */
namespace DorriTia.Core;

public static class ThemePreference
{
    public static string Normalize(string? value) => value is "Light" or "Dark" ? value : "Auto";

    public static bool IsDark(string? value, bool windowsDark) => Normalize(value) switch
    {
        "Dark" => true,
        "Light" => false,
        _ => windowsDark,
    };
}
