/*
 * Loads translated UI strings from twelve embedded tab-separated resources and looks them up by
 * key for one current language. Each resource line is a key followed by one column per entry in
 * Codes, in that order. Codes, Names and every resource file must therefore keep the same language
 * order and count. A key that appears again on a later line or in a later file replaces the
 * earlier one.
 */
using System.Globalization;
using System.Reflection;
namespace DorriTia.Core;
public sealed class Localizer
{
    public static readonly string[] Codes = ["en","nl","de","fr","es","it","pt","pl","sv","tr","ja","zh"];
    public static readonly string[] Names = ["English","Nederlands","Deutsch","Français","Español","Italiano","Português","Polski","Svenska","Türkçe","日本語","简体中文"];
    public static string DefaultLanguage => NormalizeLanguage(CultureInfo.CurrentUICulture.Name);
    public static string NormalizeLanguage(string? value)
    {
        // Keeps only the part before the first hyphen or underscore, lowercased: " pt_BR " becomes
        // "pt" and "zh-Hans-CN" becomes "zh". Null, empty or unlisted codes such as "ko" fall back
        // to "en".
        var code = (value ?? "").Trim().Replace('_','-').Split('-')[0].ToLowerInvariant();
        return Codes.Contains(code) ? code : "en";
    }
    readonly Dictionary<string,string[]> strings = [];
    /// <summary>
    /// The setter normalizes its input, so Language always holds one of the Codes.
    /// </summary>
    string language = "en"; public string Language { get => language; set => language = NormalizeLanguage(value); }
    public Localizer(string language)
    {
        Language = language;
        foreach (var file in new[] { "strings.tsv","media.tsv","ai.tsv","profiles.tsv","accounts.tsv","files.tsv","editors.tsv","theme.tsv","ai-profiles.tsv","naming.tsv","storage.tsv","cloud.tsv" })
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"DorriTia.Core.Localization.{file}")!;
            using var reader = new StreamReader(stream);
            while (reader.ReadLine() is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var parts = line.Split('\t');
                // A valid line has exactly thirteen fields, a key plus one per code. One empty
                // translation cell makes the constructor throw, so a gap fails at load time and
                // not at lookup.
                if (parts.Length != Codes.Length+1 || parts.Skip(1).Any(string.IsNullOrWhiteSpace)) throw new InvalidDataException("Invalid translation: "+parts[0]);
                strings[parts[0]] = parts.Skip(1).ToArray();
            }
        }
    }
    /// <summary>
    /// An unknown key comes back unchanged, so a missing entry shows its key. With Language "de",
    /// the index is 2, which picks the third translation column.
    /// </summary>
    public string this[string key] => strings.TryGetValue(key,out var values) ? values[Math.Max(0,Array.IndexOf(Codes,Language))] : key;
    public IEnumerable<string> Keys => strings.Keys;
}
