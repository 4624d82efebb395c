/*
 * Describes one library item, a screenshot or a video, with its file location, capture context,
 * user metadata, OCR and AI results and upload link. Fields default to empty values, with a fresh
 * Id and the current local time. JsonIgnore keeps the derived IsVideo and PreviewPath and the
 * runtime InLibrary flag out of serialized data.
 */
using System.Text.Json.Serialization;
namespace DorriTia.Core;
public sealed class ScreenshotRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FilePath { get; set; } = "";
    public string Title { get; set; } = "";
    public string WindowTitle { get; set; } = "";
    public string AppName { get; set; } = "";
    public string Url { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public int Width { get; set; }
    public int Height { get; set; }
    public string Category { get; set; } = "";
    public string Tags { get; set; } = "";
    public bool Favorite { get; set; }
    public bool Deleted { get; set; }
    public string OcrText { get; set; } = "";
    public string Description { get; set; } = "";
    public bool AiProcessed { get; set; }
    public string FolderId { get; set; } = "";
    public string UploadUrl { get; set; } = "";
    /// <summary>
    /// Only the exact lowercase "video" counts as video. Any other value, "Video" included, makes
    /// the item preview its own file.
    /// </summary>
    public string MediaKind { get; set; } = "image";
    public string ThumbnailPath { get; set; } = "";
    public double DurationSeconds { get; set; }
    public List<RecordingActivityEntry> Activity { get; set; } = [];
    [JsonIgnore] public bool IsVideo => MediaKind == "video";
    /// <summary>
    /// A video's preview is its ThumbnailPath, which may still be empty when no thumbnail was set.
    /// </summary>
    [JsonIgnore] public string PreviewPath => IsVideo ? ThumbnailPath : FilePath;
    [JsonIgnore]
    public bool InLibrary { get; set; }
}
