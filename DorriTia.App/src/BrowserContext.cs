/*
 * Looks up the page address for a browser window by matching its title against recently seen title
 * and URL entries in a JSON file under the settings root.
 */
using DorriTia.Core;
using System.Text.Json;

namespace DorriTia.App;

static class BrowserContext
{
    public static string Read(string title, string app)
    {
        if (!BrowserUrlReader.IsBrowser(app)) return "";
        try
        {
            var entries = JsonSerializer.Deserialize<List<BrowserEntry>>(File.ReadAllText(Path.Combine(SettingsStore.DefaultRoot, "browser-context.json")))
                ?? [];
            // Returns a URL only when exactly one distinct fresh http(s) URL has a title that
            // prefixes the window title; none or several give an empty string.
            return entries.Where(e => DateTimeOffset.Now - e.Seen < TimeSpan.FromSeconds(20) && e.Title.Length > 0
                && title.StartsWith(e.Title, StringComparison.Ordinal) && Uri.TryCreate(e.Url, UriKind.Absolute, out var uri)
                && uri.Scheme is "https" or "http").Select(e => e.Url).Distinct().ToList() is [var url] ? url : "";
        }
        catch { return ""; }
    }
    private sealed record BrowserEntry(string Title, string Url, DateTimeOffset Seen);
}
