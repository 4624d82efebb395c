/*
 * Records carry library query criteria, image and video counts, and folder summaries. Every filter
 * criterion has a default, so callers set only the ones they need.
 */
using Microsoft.Data.Sqlite;

namespace DorriTia.Core;

public sealed record LibraryFilter(
    string Query = "",
    bool FavoritesOnly = false,
    bool Trash = false,
    string Category = "",
    DateTimeOffset? Since = null,
    string? FolderId = null,
    string MediaKind = "",
    string App = "",
    int Sort = 0,
    int? Limit = null,
    int Offset = 0);

public sealed record LibraryCounts(int Images, int Videos)
{
    /// <summary>
    /// Computed on each read. For example, 3 images and 2 videos give 5.
    /// </summary>
    public int Total => Images + Videos;
}

public sealed record ScreenshotFolder(
    string Id,
    string Name,
    int Count,
    string ParentId = "",
    int SubfolderCount = 0,
    int TotalCount = 0,
    int VideoCount = 0,
    int TotalVideoCount = 0);
