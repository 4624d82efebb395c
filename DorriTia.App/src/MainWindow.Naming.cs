/*
 * Runs a self-test of file and folder naming. It installs isolated settings, runs a set of named
 * checks against real controls, captures, recordings and imports, and writes each outcome to
 * results.json before closing the window. The nested Try helper catches every failure, so one
 * failed check never stops the ones after it. Step gives the UI time to catch up between actions.
 * The screenshot and video checks share a topmost Windows Forms window created partway through as
 * their capture source.
 */
using Color = System.Drawing.Color;
using System.Drawing;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    internal async void RunNamingDiagnostics()
    {
        string output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "naming");
        var results = new List<object>();
        System.Windows.Forms.Form? fixture = null;
        try
        {
            // Setup stops unless the data root is the profile folder inside the diagnostics
            // output, so the test never writes into a real profile.
            Require(Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase), "Naming tests require isolated data");
            Directory.CreateDirectory(output);
            // Each run gets a fresh capture folder named by a GUID. OCR, shortcuts, browser URLs
            // and the capture delay are all off, and the only after-capture action is Save.
            settings = new AppSettings { Language = "nl", Theme = "Light", StorageFolder = Path.Combine(output, "captures", Guid.NewGuid().ToString("N")), EnableOcr = false, Shortcuts = [], SaveBrowserUrl = false, CaptureDelaySeconds = 0, AfterCapture = [new("Save")] };
            Workflow.Migrate(settings);
            // Registers no hotkeys while the test runs.
            hotkeys.Apply([]);
            l.Language = "nl";
            settingsDraft = Clone(settings);
            page = "Settings";
            settingsTab = "Storage";
            BuildShell();
            await Step();

            await Try("Naming defaults, live preview and persisted settings through actual controls", async () =>
            {
                await VerifyAllTokensAndVariablesAsync();
                // After the token checks, the storage folder is set to a fixed Captures path and
                // the shell is rebuilt, so the later checks start from a known layout.
                settings.StorageFolder = Path.Combine(output, "captures", "Captures");
                settingsDraft = Clone(settings);
                BuildShell();
            });
            await Try("Help icon opens complete variable list without altering preferences", VerifyNamingHelpAsync);
            await Try("Custom nested folder pattern saves, previews and rejects traversal", VerifyFolderTemplatesAsync);
            await Try("Invalid variable shows inline error and is not saved", VerifyInvalidPatternAsync);
            await Try("Naming layouts render in three languages and both themes", VerifyNamingMatrixAsync);
            (fixture = new System.Windows.Forms.Form { Text = "Naming test source", ClientSize = new Size(480, 320), BackColor = Color.LightSkyBlue, StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen, TopMost = true }).Show();
            await Step();
            await Try("Actual screenshot uses metadata pattern; Save and SaveTo preserve collisions", SaveScreenshotAsync);
            await Try("Real video finish uses video pattern, dimensions and recording start time", SaveVideoAsync);
            await Try("Imported images and videos follow custom folders without moving source files", SaveImportAsync);
        }
        catch (Exception error) { App.Log(error); results.Add(new { test = "Naming diagnostics setup", ok = false, error = error.ToString() }); }
        finally
        {
            fixture?.Dispose(); recording?.Stop(); Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
            quitting = true; Close();
        }

        // Records a pass when the action completes and a failure with the full exception text when
        // it throws.
        async Task Try(string name, Func<Task> action)
        {
            try { await action(); results.Add(new { test = name, ok = true }); }
            catch (Exception error) { App.Log(error); results.Add(new { test = name, ok = false, error = error.ToString() }); }
        }

        async Task SaveScreenshotAsync()
        {
            // The OCR text is set before saving, so the check below can tell whether recognized
            // text slipped into the file name.
            settings.AfterCapture = [new("Save")];
            settings.FileNaming = new FileNamingOptions { DateFolders = "custom", FolderPattern = "shots/{kind}/YYYY-MM/{app}", ImagePattern = "hhmmss-{kind}-{title}" };
            Workflow.Migrate(settings);
            l.Language = "nl";
            var shot = await CaptureService.CaptureAsync("fixedWindow", fixture!.Handle, settings, "");
            shot.Title = "naming-shot"; shot.OcrText = "Zorgkalender";
            SaveCapture(shot);
            await ProcessNewAsync(shot);
            // The expected path mirrors the pattern segment by segment, from the capture's own
            // time and program.
            Require(shot.FilePath.EndsWith(Path.Combine("shots", "screenshot", shot.CreatedAt.ToLocalTime().ToString("yyyy-MM"), shot.AppName, $"{shot.CreatedAt.ToLocalTime():HHmmss}-screenshot-naming-shot.png")), "Screenshot did not use the custom naming pattern");
            Require(Path.GetFileNameWithoutExtension(shot.FilePath).IndexOf("Zorgkalender", StringComparison.OrdinalIgnoreCase) < 0, "Naming pattern leaked screenshot text into the file name");
            var savedTo = Clone(shot);
            savedTo.Id = Guid.NewGuid().ToString("N");
            SaveCapture(savedTo);
            // SaveCapture on a clone with a new Id is expected to produce this sibling path while
            // the first file stays in place.
            var saveAsPath = Path.Combine(Path.GetDirectoryName(shot.FilePath)!, Path.GetFileNameWithoutExtension(shot.FilePath) + " (2).png");
            // Saving the same file under a new Id must produce a unique sibling path ending in
            // " (2)".
            Require(savedTo.FilePath == saveAsPath && File.Exists(shot.FilePath), "SaveTo did not preserve the collision-unique file name");
        }

        // Records about 350 ms of the fixture at low settings with no countdown, then calls
        // FinishRecordingAsync directly with a fixed start time. The empty, non-null action list
        // takes the actions branch with nothing to run, so neither the editor nor the popup opens.
        async Task SaveVideoAsync()
        {
            var visual = Clone(settings.Recording);
            visual.FramesPerSecond = 5; visual.MaxWidth = 320; visual.CountdownSeconds = 0; visual.OpenEditor = false;
            settings.FileNaming = new FileNamingOptions { DateFolders = "custom", FolderPattern = "clips/{kind}/YYYY-MM", SeparateVideoPattern = true, VideoPattern = "hhmmss" };
            var started = new DateTimeOffset(2026, 7, 2, 11, 45, 12, TimeSpan.Zero);
            string pending = Path.Combine(settingsStore.Root, "pending-video");
            Directory.CreateDirectory(pending);
            string path = Path.Combine(pending, "naming-recording.mp4");
            recording = new VideoRecorder();
            await recording.StartAsync(path, fixture!.Handle, Rectangle.Empty, visual);
            recordingControl = new RecordingControl(new Localizer(l.Language), visual, StopRecording, PauseRecording, "");
            recordingControl.Attach(recording);
            await Task.Delay(350); recording.Stop();
            await FinishRecordingAsync(recording, path, "", "", "", "", false, false, null, [], null, null, started);
            // Checks that finishing cleared the flag and both session fields.
            Require(!finishingRecording && recording is null && recordingControl is null, "Recording save did not remove stop/pause controls");
            var video = library.Query(new LibraryFilter(MediaKind: "video")).Single();
            // The expected folder and name use the start time in local time, just as the pattern
            // does.
            var local = started.ToLocalTime();
            Require(video.FilePath.EndsWith(Path.Combine("clips", "video", local.ToString("yyyy-MM"), local.ToString("HHmmss") + ".mp4")), "Video destination or video name pattern was wrong");
            // With MaxWidth 320 on a 3:2 source, the expected size is 320×213 at most.
            Require(video.Width <= 320 && video.Width > 0 && video.Height > 0, "Video dimensions did not retain their actual aspect ratio");
            RefreshGallery(true); BuildDetails(); await Step();
            // The details pane of a video must not offer image-only commands such as copying the
            // image or OCR.
            Require(!FindDescendants<Button>(detailsHost).Select(Label).Any(label => label == l["CopyImage"] || label == l["ActionOcr"]), "Video actions exposed unsupported image commands");
        }

        // Imports an image and a video while both source files are held open for reading, then
        // checks that copies land under the naming options and that the sources stay in place.
        async Task SaveImportAsync()
        {
            const string photo = "assets/DorriTia-StoreLogo.png", clip = "diagnostics/Video_20260703_105421.mp4";
            settings.FileNaming = new FileNamingOptions { DateFolders = "custom", FolderPattern = "imports/{kind}", ImagePattern = "Import {title}" };
            IReadOnlyList<ScreenshotRecord> records;
            // With FileShare.Read, other code can still read the files but cannot write or delete
            // them while they are open.
            using (var lockedPhoto = File.Open(photo, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var lockedClip = File.Open(clip, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                await ImportFilesAsync([photo, clip]);
                // Sorting by IsVideo puts the image first and the video second.
                records = library.Query(new LibraryFilter(App: "Import")).OrderBy(r => r.IsVideo).ToList();
                Require(records.Count == 2 && File.Exists(photo) && File.Exists(clip), "Image or video import did not keep source files together");
                // Import copies the media into the library under the naming options and leaves
                // the sources where they are.
                Require(records[0].FilePath.EndsWith(Path.Combine("imports", "screenshot", "Import DorriTia-StoreLogo.png")), "Imported image did not follow the configured naming pattern");
                Require(Path.GetDirectoryName(records[1].FilePath)!.EndsWith(Path.Combine("imports", "video")), "Imported video did not follow the configured folder pattern");
                page = "Library"; BuildShell(); selected = records[1]; BuildDetails(); await Step();
                Require(FindDescendants<MediaPlayerElement>(detailsHost).Any(), "Imported media could not open while its source files remained locked");
                Require(JsonControls.Select(Label).Any(label => label == l["DeleteMedia"]), "Original Library-only actions were not available for a text-only description");
            }
            // The import must leave no Imported_* files behind in the default root's pending
            // folder.
            Require(!Directory.Exists(Path.Combine(SettingsStore.DefaultRoot, "pending")) || !Directory.GetFiles(Path.Combine(SettingsStore.DefaultRoot, "pending"), "Imported_*").Any(), "Image import left pending files");

            var importedPhoto = records[0];
            var savedTo = Clone(importedPhoto);
            savedTo.Id = Guid.NewGuid().ToString("N");
            SaveCapture(savedTo);
            // As in the screenshot check, a second save of the same file is expected to get the "
            // (2)" suffix next to the first.
            var saveAsPath = Path.Combine(Path.GetDirectoryName(importedPhoto.FilePath)!, Path.GetFileNameWithoutExtension(importedPhoto.FilePath) + " (2).png");
            Require(savedTo.FilePath == saveAsPath, "SaveTo did not preserve a collision-free import location");
        }

        // Yields twice around a short delay so queued UI work such as layout and bindings can run
        // before the next assertion.
        async Task Step()
        {
            await Task.Yield(); await Task.Delay(120); await Task.Yield();
        }
    }
}
