/*
 * Picks a model id from an available list by a fixed preference order, and turns a chat
 * completions endpoint into its model-listing URL. ValidEndpoint gates ModelsEndpoint and is also
 * used when AI profiles are validated.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DorriTia.Core;

/// Dated endpoint aliases are ranked through their family.
public static class AiModels
{
    public static readonly string[] Preferred =
    [
        "gpt-6-astra", "gpt-6.1-sol", "gpt-6.1-terra", "gpt-6-luna",
        "gpt-5.5", "gpt-5.4", "gpt-5.2", "gpt-5.1", "gpt-5", "o3",
        "gpt-4.1", "gpt-4o", "gpt-5-mini", "o4-mini", "gpt-4.1-mini",
        "gpt-4o-mini", "gpt-5-nano", "gpt-4.1-nano"
    ];
    /// <summary>
    /// Strips a trailing dash-separated suffix of four, two and two digits, so a dated alias ranks
    /// as its family.
    /// </summary>
    public static string Family(string id) => Regex.Replace(id, @"-\d{4}-\d{2}-\d{2}$", "");
    public static bool IsVisionCandidate(string id) => Preferred.Contains(Family(id), StringComparer.Ordinal);
    /// <summary>
    /// Ids rank by their family's position in Preferred. Within a family the undated id comes
    /// first, then dated ids in descending ordinal order. If no id is a candidate, including an
    /// empty input, the method throws.
    /// </summary>
    public static string Best(IEnumerable<string> available) =>
        available.Where(IsVisionCandidate)
            .OrderBy(id => Array.IndexOf(Preferred, Family(id))).ThenBy(id => id == Family(id) ? 0 : 1)
            .ThenByDescending(id => id, StringComparer.Ordinal).FirstOrDefault()
        ?? throw new InvalidOperationException("AiNoModels");

    public static Uri ModelsEndpoint(string endpoint)
    {
        if (!ValidEndpoint(endpoint)) throw new InvalidOperationException("InvalidEndpoint");
        var source = new Uri(endpoint);
        var path = source.AbsolutePath.TrimEnd('/');
        // For example, /v1/chat/completions becomes /v1/models, and the query and fragment are
        // cleared.
        if (!path.EndsWith("/chat/completions", StringComparison.Ordinal)) throw new InvalidOperationException("AiModelsEndpoint");
        return new UriBuilder(source)
        {
            Path = path[..^"/chat/completions".Length] + "/models",
            Query = "", Fragment = ""
        }.Uri;
    }

    /// <summary>
    /// The endpoint must be absolute https with no user info and no fragment.
    /// </summary>
    public static bool ValidEndpoint(string endpoint) =>
        Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && uri.Scheme == "https"
        && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;
}
