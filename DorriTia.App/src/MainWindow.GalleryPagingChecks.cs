/*
 * Self-test routines for the gallery and the image editor. The gallery checks change the window's
 * page counter, navigation, search box and sort selector. Each one then awaits the caller's
 * refresh delegate and asserts with Check on the ScreenshotRecord stored in each card's Tag.
 * RunSelfTestStep wraps a step so that a thrown exception becomes a failed result instead of
 * ending the run. The image checks build ImageProject edit lists, render them with
 * ImageEditing.Render, assert with Require and save the output next to the other results.
 */
namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    async Task VerifyPaging(Func<Task> refreshGalleryAsync)
    {
        // Records the current page's Ids before advancing, so the next page can be checked for
        // overlap. If a card's Item1 is not a FrameworkElement tagged with a ScreenshotRecord, the
        // cast throws.
        var first = galleryCards.Select(c => ((ScreenshotRecord)((FrameworkElement)c.Item1).Tag).Id).ToHashSet();
        galleryPage++;
        RefreshGallery(false);
        await refreshGalleryAsync();
        // Passes only when the new page is full, shares no Id with the previous page, and the
        // Previous button is enabled.
        Check(galleryCards.Count == GalleryPageSize && galleryCards.All(c => !first.Contains(((ScreenshotRecord)((FrameworkElement)c.Item1).Tag).Id)) && galleryPrevious.IsEnabled, "Paging lost items or leaked old cards");
    }

    async Task VerifyFilteredPages(Func<Task> refreshGalleryAsync)
    {
        Navigate("Videos");
        await refreshGalleryAsync();
        Check(galleryCards.Count == GalleryPageSize && galleryCards.All(c => ((ScreenshotRecord)((FrameworkElement)c.Item1).Tag).IsVideo), "Video page failed");
        Navigate("Favorites");
        await refreshGalleryAsync();
        Check(galleryCards.Count == GalleryPageSize && galleryCards.All(c => ((ScreenshotRecord)((FrameworkElement)c.Item1).Tag).Favorite), "Favorites failed");
        // Sets page and currentFolderId directly instead of calling Navigate, so BuildShell sees
        // the folder. Single throws unless the library holds exactly one folder.
        page = "Folders";
        currentFolderId = library.Folders().Single().Id;
        BuildShell();
        await refreshGalleryAsync();
        Check(galleryCards.Count == GalleryPageSize && galleryCards.All(c => ((ScreenshotRecord)((FrameworkElement)c.Item1).Tag).FolderId == currentFolderId), "Folder paging failed");
    }

    async Task VerifySearchRace(Func<Task> refreshGalleryAsync)
    {
        Navigate("Library");
        await refreshGalleryAsync();
        // The two queries are set 260 ms apart. After waiting 1200 ms, only the newer query's
        // single match may remain, so a slower first search finishing last fails the check.
        search.Text = "pt"; await Task.Delay(260); search.Text = "oject-8765?view"; await Task.Delay(1200); Check(galleryCards.Count == 1 && ((ScreenshotRecord)((FrameworkElement)galleryCards[0].Item1).Tag).Id == "scale-008765", "Older slow search overwrote newer results");
    }

    async Task VerifyGallerySorting(Func<Task> refreshGalleryAsync)
    {
        Navigate("Library");
        sortFilter.SelectedIndex = 1;
        await refreshGalleryAsync();
        // With sort index 1, the first card must be the library-wide earliest Id, not just the
        // earliest item on the current page.
        Check(((ScreenshotRecord)((FrameworkElement)galleryCards[0].Item1).Tag).Id == "scale-000001", "Oldest sort applied only to a page");
        sortFilter.SelectedIndex = 2;
        await refreshGalleryAsync();
        Check(((ScreenshotRecord)((FrameworkElement)galleryCards[0].Item1).Tag).Title == "Capture 000001", "Title sort failed");
    }

    static async Task RunSelfTestStep(List<object> results, string name, Func<Task> action)
    {
        try
        {
            await action();
            // Error stays empty on a pass.
            results.Add(new { Name = name, Passed = true, Error = "" });
        }
        catch (Exception ex)
        {
            App.Log(ex);
            // The exception is logged and its full text kept, and nothing is rethrown, so later
            // steps still run.
            results.Add(new { Name = name, Passed = false, Error = ex.ToString() });
        }
    }

    static async Task CaptureSelfTestWindowAsync(string output, nint handle, string name)
    {
        var path = Path.Combine(output, name + ".png");
        // Creates the target file, or cuts it to zero bytes, before SaveAsync writes the capture.
        File.WriteAllBytes(path, ReadOnlySpan<byte>.Empty);
        await WindowCapture.SaveAsync(handle, path, false);
    }

    static Task VerifyImageAnnotations(string imagePath, string output)
    {
        var original = File.ReadAllBytes(imagePath);
        var project = new ImageProject
        {
            Source = imagePath,
            Edits =
            [
                new ImageEdit { Tool = "Redact", Points = [new(20f, 20f), new(180f, 90f)] },
                new ImageEdit { Tool = "Arrow", Points = [new(200f, 40f), new(340f, 160f)], Color = "#FF0000", Width = 5f },
                new ImageEdit { Tool = "Text", Points = [new(20f, 280f)], Text = "Test", Size = 24 },
                new ImageEdit { Tool = "Blur", Points = [new(20f, 120f), new(100f, 200f)], Size = 16 }
            ]
        };
        using var rendered = ImageEditing.Render(project);
        // Pixel (50, 50) lies inside the Redact rectangle from (20, 20) to (180, 90), so it must
        // be solid black.
        Require(rendered.GetPixel(50, 50).ToArgb() == SDraw.Color.Black.ToArgb(), "Redaction is not opaque");
        // Rendering must leave the source file byte-for-byte equal to the copy read earlier.
        Require(File.ReadAllBytes(imagePath).AsSpan().SequenceEqual(original), "Editor changed source");
        rendered.Save(Path.Combine(output, "image-annotated.png"));
        // A JSON round trip of the project must reproduce the same pixel as the first render.
        using var reloaded = ImageEditing.Render(JsonSerializer.Deserialize<ImageProject>(JsonSerializer.Serialize(project)));
        Require(reloaded.GetPixel(50, 50) == rendered.GetPixel(50, 50), "Project did not reproduce the render");
        return Task.CompletedTask;
    }

    static Task VerifyImageTransforms(string imagePath, string output)
    {
        var project = new ImageProject
        {
            Source = imagePath,
            Edits =
            [
                new ImageEdit { Tool = "Crop", Points = [new(10f, 10f), new(310f, 210f)] },
                new ImageEdit { Tool = "Rotate", Value = 1 },
                new ImageEdit { Tool = "Resize", Value = 160, Size = 240 },
                new ImageEdit { Tool = "Pixelate", Points = [new(0f, 0f), new(160f, 240f)], Size = 12 }
            ]
        };
        using var transformed = ImageEditing.Render(project);
        // The crop spans 300×200, then Rotate runs, and the expected 160×240 result matches the
        // Resize edit's Value and Size.
        Require(transformed.Width == 160 && transformed.Height == 240, "Incorrect transformed dimensions");
        transformed.Save(Path.Combine(output, "image-transformed.png"));
        return Task.CompletedTask;
    }
}
