using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;

namespace DorriTia.App;

/// <summary>
/// Names under which several self-test files call the assertion and wait helpers of
/// MainWindow.UiTestHelpers.cs (each forwards to the helper of the same meaning), and the runs of
/// --localization-test, --crash-log-ui-test, --editors-test and --self-test.
/// </summary>
public sealed partial class MainWindow : Window
{
    private static void Must(bool value, string message) => Require(value, message);
    private static void AiAssert(bool value, string message) => Require(value, message);
    private static void FileMenuAssert(bool value, string message) => Require(value, message);
    private static Task Until(Func<bool> condition, int timeout) => WaitForRecordingAsync(condition, timeout);
    private static Task WaitForAsync(Func<bool> condition, int timeout) => WaitForRecordingAsync(condition, timeout);
    private Task Settle() => WaitLayoutAsync();

    /// <summary>The output folder and results of the diagnostics run in progress.</summary>
    private (string output, List<object> results) config;

    /// <summary>
    /// Saves a capture of a window into the output folder of the run in progress, after a short
    /// pause so the window has rendered.
    /// </summary>
    private async Task Screenshot(nint handle, string name)
    {
        await Task.Delay(500);
        await CaptureSelfTestWindowAsync(config.output, handle, name);
    }

    /// <summary>
    /// A run that writes into the library and settings refuses any data folder but its own profile
    /// under its output folder; the results file is always written and the window always closes,
    /// so an outside runner never waits on a window left open.
    /// </summary>
    private async Task RunIsolatedAsync(string name, Func<string, List<object>, Task> run, bool isolated = true)
    {
        string output = Path.Combine(AppContext.BaseDirectory, "diagnostics", name);
        List<object> results = [];
        config = (output, results);
        try
        {
            Directory.CreateDirectory(output);
            if (isolated) Require(Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase), "Diagnostics require the isolated diagnostics/" + name + "/profile data directory.");
            await run(output, results);
        }
        catch (Exception ex) { App.Log(ex); results.Add(new { Name = name + " setup", Passed = false, Error = ex.ToString() }); }
        finally
        {
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
            quitting = true; Close();
        }
    }

    /// <summary>A three-second black H.264 clip, dark enough for the caption colour checks.</summary>
    private static async Task WriteBlackClipAsync(string path)
    {
        await MediaTools.RunAsync("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i", "color=c=black:s=640x360:r=15", "-t", "3", "-c:v", "libopenh264", "-b:v", "1000k", path], CancellationToken.None);
    }

    /// <summary>A white 640×360 image with a caption at the bottom, for the editor checks.</summary>
    private static void CreateImageFixture(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bitmap = new System.Drawing.Bitmap(640, 360);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.Clear(System.Drawing.Color.White);
            using var font = new System.Drawing.Font("Segoe UI", 18);
            g.DrawString("DorriTia editor", font, System.Drawing.Brushes.Navy, 20f, 310f);
        }
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>
    /// --localization-test: every language of the app is applied to the library and settings
    /// pages; the pages must show that language's texts and no untranslated key.
    /// </summary>
    internal async void RunLocalizationDiagnostics() => await RunIsolatedAsync("localization", async (output, results) =>
    {
        foreach (var language in Localizer.Codes)
        {
            await RunSelfTestStep(results, "Pages in " + language, async () =>
            {
                settings.Language = language; l.Language = language;
                settingsDraft = Clone(settings);
                foreach (var (destination, tab) in new[] { ("Library", ""), ("Settings", "General") })
                {
                    selected = null; page = destination; settingsTab = tab.Length > 0 ? tab : settingsTab;
                    BuildShell();
                    await WaitLayoutAsync();
                    var texts = Descendants(root).OfType<TextBlock>().Select(t => t.Text).Where(t => t.Length > 0).ToList();
                    // The navigation is rebuilt in the chosen language.
                    Require(texts.Contains(l["Settings"]), "Navigation not shown in " + language);
                    // A key shown as is, where this language has a text for it, is a lookup that
                    // bypassed the localizer or a text left from the previous language.
                    var raw = texts.Where(t => l.Keys.Contains(t) && l[t] != t).Distinct().ToList();
                    Require(raw.Count == 0, "Untranslated keys in " + language + ": " + string.Join(", ", raw));
                    await Screenshot(hwnd, destination.ToLowerInvariant() + "-" + language);
                }
            });
        }
    });

    /// <summary>
    /// --crash-log-ui-test: the General settings page tells where crash logs are kept and offers to
    /// open that folder.
    /// </summary>
    internal async void RunCrashLogDiagnostics() => await RunIsolatedAsync("crash-log-ui", async (output, results) =>
    {
        await RunSelfTestStep(results, "Crash log folder shown in General settings", async () =>
        {
            selected = null; settingsDraft = Clone(settings); page = "Settings"; settingsTab = "General";
            BuildShell();
            await WaitLayoutAsync();
            var texts = Descendants(root).OfType<TextBlock>().Select(t => t.Text).ToList();
            Require(texts.Contains(l["CrashLogsHint"]), "Crash log hint missing");
            Require(texts.Contains(Program.Diagnostics.Folder), "Crash log folder path missing");
            Require(Descendants(root).OfType<Button>().Any(b => Descendants(b).OfType<TextBlock>().Any(t => t.Text == l["OpenLogFolder"])), "Open log folder button missing");
            await Screenshot(hwnd, "crash-log-settings");
        });
    }, isolated: false);

    /// <summary>
    /// --editors-test: the image editor through its own controls, the editor actions of the
    /// library, and the video editor window, on fixtures written into the output folder.
    /// </summary>
    internal async void RunEditorDiagnostics() => await RunIsolatedAsync("editors", async (output, results) =>
    {
        // The checks find the editors' controls by their Dutch texts.
        settings.Language = "nl"; l.Language = "nl";
        string png = Path.Combine(output, "editor-source.png"), video = Path.Combine(output, "editor-source.mp4");
        CreateImageFixture(png);
        await WriteBlackClipAsync(video);
        await RunSelfTestStep(results, "Image editor: arrow, crop, undo, redo, resize and save-copy", () => RunEditorValidationAsync(png));
        await RunSelfTestStep(results, "Editor actions open the image and video editors", () => EditorActionsRecorded(png, video));
        await RunSelfTestStep(results, "Video editor window: tools, properties, undo and redo, timing and save-copy", () => VideoEditorPublicBehaviourDiagnostic(video, output));
    });

    /// <summary>
    /// --self-test: image rendering and editing, caption export, and the library at 100,000 items
    /// (seeded into the isolated profile when it is empty).
    /// </summary>
    internal async void RunDiagnostics() => await RunIsolatedAsync("self-test", async (output, results) =>
    {
        // The editor checks find controls by their Dutch texts.
        settings.Language = "nl"; l.Language = "nl";
        string png = Path.Combine(output, ".dorritia-media", "caption-source.png");
        CreateImageFixture(png);
        await WriteBlackClipAsync(Path.Combine(output, "caption-source.mp4"));
        await RunSelfTestStep(results, "Image annotations: opaque redaction and original preserved", () => VerifyImageAnnotations(png, output));
        await RunSelfTestStep(results, "Image transforms: crop, rotate, resize and pixelate", () => VerifyImageTransforms(png, output));
        await RunSelfTestStep(results, "Image and video editing: opacity, icons, styles and captions", () => RunDiagnosticsAsync(output));
        await RunSelfTestStep(results, "Library of 100,000 items seeded", () => SeedScaleLibraryAsync(png));
        var scale = new ScaleLibraryChecks { owner = this, output = output, results = results };
        await scale.RunTestAsync("100k library shows one bounded page of screenshots", scale.LibraryCheckAsync);
        await scale.RunTestAsync("Next page replaces every card", scale.NextPageCheckAsync);
        await scale.RunTestAsync("URL search finds one record and keeps its exact URL", scale.UrlSearchCheckAsync);
        await scale.RunTestAsync("Videos, favorites and folder pages stay bounded", scale.FilteredPagesCheckAsync);
        await scale.RunTestAsync("An older slow search never replaces a newer one", scale.SearchRaceCheckAsync);
        await scale.RunTestAsync("Oldest and title sorting cover the whole library", scale.SortingCheckAsync);
    });

    /// <summary>
    /// Records scale-000001 to scale-100000, one minute apart and oldest first: the first 50,000
    /// are screenshots and the rest videos, every even one is a favorite and every odd one is in
    /// the single folder. Each has its own project URL for the URL search.
    /// </summary>
    private async Task SeedScaleLibraryAsync(string image)
    {
        if (library.Counts(new LibraryFilter()).Total == 100000) return;
        Require(library.Counts(new LibraryFilter()).Total == 0 && library.Folders().Count == 0, "Scale library is neither empty nor complete");
        string folder = library.SaveFolder("Scale");
        var start = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var source = library;
        await Task.Run(() =>
        {
            for (int batch = 0; batch < 100; batch++)
                source.SaveMany(Enumerable.Range(batch * 1000 + 1, 1000).Select(i => new ScreenshotRecord
                {
                    Id = $"scale-{i:000000}", FilePath = image, Title = $"Capture {i:000000}", Width = 640, Height = 360,
                    Url = $"https://example.com/customer/project-{i}?view=overview#details", CreatedAt = start.AddMinutes(i),
                    MediaKind = i > 50000 ? "video" : "image", ThumbnailPath = i > 50000 ? image : "",
                    Favorite = i % 2 == 0, FolderId = i % 2 == 1 ? folder : ""
                }));
        });
        Require(library.Counts(new LibraryFilter()).Total == 100000, "Scale library incomplete");
    }
}
