using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DorriTia.Core;

namespace DorriTia.App;

/// <summary>
/// Adds image files to a library where they lie, without copying them, and reads their text
/// afterwards.
/// </summary>
internal sealed class CoreIngestService(LibraryStore library)
{
    public ScreenshotRecord IngestImage(string path, string folderId, IEnumerable<string> tags)
    {
        path = Path.GetFullPath(path);
        using var image = System.Drawing.Image.FromFile(path);
        var record = new ScreenshotRecord
        {
            FilePath = path, Title = Path.GetFileNameWithoutExtension(path), AppName = "Import",
            Width = image.Width, Height = image.Height, FolderId = folderId, Tags = string.Join(", ", tags)
        };
        library.Save(record);
        return record;
    }

    /// <summary>
    /// Reads the text of the listed images that have none yet. Ids of videos, of missing files and
    /// ids that name no capture (a folder's, for example) are passed over.
    /// </summary>
    public async Task EnrichIdsAsync(IEnumerable<string> ids)
    {
        foreach (var id in ids)
        {
            if (library.FindById(id) is not { IsVideo: false, OcrText.Length: 0 } record || !File.Exists(record.FilePath)) continue;
            record.OcrText = await AnalysisService.ReadTextAsync(record.FilePath);
            library.Save(record);
        }
    }
}
