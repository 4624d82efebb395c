using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

namespace DorriTia.App;

/// <summary>
/// Local text recognition of captures with the Windows OCR engine; the AI analysis itself is
/// OpenAiAnalyzer in the core.
/// </summary>
internal static class AnalysisService
{
    /// <summary>
    /// Reads the text of an image in the user's profile languages, one line per line of text.
    /// Images larger than the engine accepts are scaled down first. Throws "OcrUnavailable" when
    /// Windows has no OCR language installed.
    /// </summary>
    public static async Task<string> ReadTextAsync(string path)
    {
        var engine = OcrEngine.TryCreateFromUserProfileLanguages() ?? throw new InvalidOperationException("OcrUnavailable");
        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
        using var stream = await file.OpenAsync(FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var scale = Math.Min(1, (double)OcrEngine.MaxImageDimension / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        var transform = new BitmapTransform { ScaledWidth = (uint)Math.Max(1, decoder.PixelWidth * scale), ScaledHeight = (uint)Math.Max(1, decoder.PixelHeight * scale) };
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        var result = await engine.RecognizeAsync(bitmap);
        return string.Join("\n", result.Lines.Select(line => line.Text));
    }
}
