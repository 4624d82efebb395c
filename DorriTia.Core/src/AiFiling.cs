/*
 * Builds a list of folder paths under a chosen root, embeds it in a model prompt for filing
 * suggestions, and checks paths the model sends back. Prompt gets its list from ExistingPaths,
 * using the root id and depth limit from settings, while ValidatePath is the separate check for a
 * returned path.
 */
using System.Text.Json;

namespace DorriTia.Core;

public static class AiFiling
{
    /// <summary>
    /// Each segment is trimmed first, and any bad segment rejects the whole path. An empty input
    /// passes and returns an empty array. For example, [" Work ", "Q1"] with depth 3 returns
    /// ["Work","Q1"].
    /// </summary>
    public static string[] ValidatePath(IEnumerable<string> path, int maximumDepth)
    {
        var parts = path.Select(p => p.Trim()).ToArray();
        if (maximumDepth is < 1 or > 5 || parts.Length > maximumDepth
            || parts.Any(p => p.Length is 0 or > 100 || p is "." or ".." || p.Any(c => char.IsControl(c) || @"/\:*?""<>|".Contains(c))))
            throw new InvalidOperationException("AiInvalidFolderPath");
        return parts;
    }

    public static List<string[]> ExistingPaths(List<ScreenshotFolder> folders, string root, int maximumDepth)
    {
        // An empty root means the top level, but a non-empty root must name an existing folder.
        if (root.Length > 0 && folders.All(f => f.Id != root)) throw new InvalidOperationException("AiFolderRootMissing");
        var result = new List<string[]>();
        foreach (var folder in folders)
        {
            var parts = new List<string>();
            var seen = new HashSet<string>();
            var current = folder;
            // Walks up through parents. The seen set stops a parent cycle, and the root itself is
            // never added. Folders whose chain never reaches the root are dropped.
            while (current.Id != root && seen.Add(current.Id))
            {
                parts.Insert(0, current.Name);
                if (current.ParentId == root)
                {
                    // A path deeper than maximumDepth is skipped, not shortened.
                    if (parts.Count <= maximumDepth) result.Add(parts.ToArray());
                    break;
                }
                current = folders.FirstOrDefault(f => f.Id == current.ParentId);
                if (current is null) break;
            }
        }
        // Paths are ordered case-insensitively by their slash-joined form, and only the first 150
        // are kept.
        return result.OrderBy(p => string.Join('/', p), StringComparer.OrdinalIgnoreCase).Take(150).ToList();
    }

    public static string Prompt(AppSettings settings, List<ScreenshotFolder> folders)
    {
        var paths = ExistingPaths(folders, settings.AiFolderRootId, settings.AiFolderMaxDepth);
        return "Suggest folder_path as a JSON array of folder names relative to the selected root. Never use absolute paths, separators, "
            + $"dot segments or more than {settings.AiFolderMaxDepth} levels. Prefer reusing existing folders. "
            + (settings.AiCreateFolders ? "You may suggest new folders." : "Use only an existing path; otherwise return an empty array.")
            + " If uncertain, return an empty array. Existing relative paths: " + JsonSerializer.Serialize(paths)
            + ". User grouping instructions: " + settings.AiFolderContext;
    }
}
