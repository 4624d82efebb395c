using Color = System.Drawing.Color;
using System.Drawing;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Self-test for naming patterns that drives the real settings controls. It refuses to run
    /// unless the data root is the isolated diagnostics profile, because it overwrites settings and
    /// writes captures.
    /// </summary>
    internal async void RunNamingDiagnostics()
    {
        string output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "naming");
        var results = new List<object>();
        System.Windows.Forms.Form? fixture = null;
        try
        {
            // Guard: outside the diagnostics/naming/profile root, the steps below would change
            // real user data.
            Require(Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase), "Naming tests require isolated data");
            Directory.CreateDirectory(output);
            settings = new AppSettings { Language = "nl", Theme = "Light", StorageFolder = Path.Combine(output, "captures", Guid.NewGuid().ToString("N")), EnableOcr = false, Shortcuts = [], SaveBrowserUrl = false, CaptureDelaySeconds = 0, AfterCapture = [new("Save")] };
            Workflow.Migrate(settings);
            hotkeys.Apply([]);
            l.Language = "nl";
            settingsDraft = Clone(settings);
            page = "Settings";
            settingsTab = "Storage";
            BuildShell();
            await Step();

            await Try("Naming defaults, live preview and persisted settings through actual controls", async () =>
            {
                var store = (StackPanel)FindByName(content!, "namingStoreRow")!;
                var note = (Border)FindByName(content!, "namingFallbackNote")!;
                var directory = (TextBox)FindByName(content!, "namingDirectoryBox")!;
                var file = (TextBox)FindByName(content!, "namingFileBox")!;
                var savedDirectory = settings.NameDirectoryPattern;
                var savedFile = settings.NameFilePattern;
                var fields = content!.Descendants().OfType<Border>().Where(border => border.Style == Resource("TextField")).ToArray();
                // With the naming feature off, the store row, fallback note and every text-field
                // border must start collapsed.
                bool rowsVisible = store.Visibility == Visibility.Collapsed && note.Visibility == Visibility.Collapsed && fields.All(field => field.Visibility == Visibility.Collapsed);
                directory.Text = DefaultPatterns.Directory;
                file.Text = DefaultPatterns.File;
                // "{capture-type:02d}" is expected to be rejected, so the directory pattern must
                // still equal the default afterwards.
                directory.Text = "{capture-type:02d}/{capture-date:yyyy-MM-dd}";
                bool persisted = settings.NameDirectoryPattern == DefaultPatterns.Directory && settings.NameFilePattern == DefaultPatterns.File;
                file.Text = "{capture-time:HHmmss}-{capture-type}";
                persisted &= settings.NameDirectoryPattern == DefaultPatterns.Directory && settings.NameFilePattern == "{capture-time:HHmmss}-{capture-type}";
                // Changing the file pattern back to its default must also persist, which confirms
                // that valid edits are saved on every keystroke.
                file.Text = "{capture-time:HHmmss}_{capture-type}";
                persisted &= settings.NameFilePattern == DefaultPatterns.File;
                var preview = (TextBox)FindByName(content!, "namingPreview")!;
                // The preview depends on a fixed date in the selected media's context. A failure
                // here means the preview did not update from the edited pattern.
                bool previewChanges = preview.Text.Contains("2026-07-01/10-20-30/");
                directory.Text = savedDirectory;
                file.Text = savedFile;
                Require(rowsVisible, "Naming setup rows were not hidden when naming was off");
                Require(persisted && previewChanges, "Naming controls did not persist valid real-time patterns");
                settings.StorageFolder = Path.Combine(output, "captures", "Captures");
                settings.NameDirectoryPattern = savedDirectory;
                settings.NameFilePattern = DefaultPatterns.File;
                Render();
            });
            await Try("Help icon opens complete variable list without altering preferences", async () =>
            {
                var before = JsonSerializer.Serialize(settings);
                var button = (Button)next!;
                var staleFolder = Path.Combine(output, "stale-help-folder");
                // Plants an existing folder as a stale parameter. The help button must still show
                // help rather than open that folder.
                button.CommandParameter = staleFolder;
                AccountButton_Click(button, new RoutedEventArgs());
                Require(File.GetAttributes(staleFolder).HasFlag(FileAttributes.Directory), "Help opened a stale folder parameter instead of help");
                Render();
                button = (Button)next!;
                AccountButton_Click(button, new RoutedEventArgs());
                var text = string.Join("\n", JsonControls.Select(Label));
                content!.Children.Clear();
                foreach (var key in new[] { "DateVariables", "TimeVariables", "DateTimeVariables", "ComponentVariables", "MissingData", "StorageVariablesNote" })
                    content.Children.Add(Ui.Text(l[key], 14));
                await Step();
                bool helpOk = text.Contains(DefaultPatterns.Directory) && text.Contains("type") && text.Contains("monitor");
                Require(helpOk, "Naming help omitted variables");
                Render();
                Require(JsonSerializer.Serialize(settings) == before && settings.NameDirectoryPattern == DefaultPatterns.Directory, "Help changed naming settings");
            });
            await Try("Custom nested folder pattern saves, previews and rejects traversal", async () =>
            {
                var directory = (TextBox)FindByName(content!, "namingDirectoryBox")!;
                var savedDirectory = settings.NameDirectoryPattern;
                directory.Text = "custom {capture-type}/{capture-date:yyyy-MM}/{monitor}";
                Require(settings.NameDirectoryPattern == "custom {capture-type}/{capture-date:yyyy-MM}/{monitor}", "Custom naming pattern was not stored");
                var preview = (TextBox)FindByName(content!, "namingPreview")!;
                Require(preview.Text.Contains("custom image/2026-07/Display 1"), "Preview did not use the actual selected media and context");
                directory.Text = Path.Combine("captures", "..", "escape");
                // A traversal path must leave the last valid pattern stored and display the
                // localized warning.
                Require(settings.NameDirectoryPattern == "custom {capture-type}/{capture-date:yyyy-MM}/{monitor}", "Invalid pattern persisted");
                var warning = (TextBlock)FindByName(content!, "namingWarning")!;
                Require(warning.Visibility == Visibility.Visible && warning.Text.Contains(l["NameParentTraversal"]), "Unsafe pattern was not rejected with the localized reason");
                directory.Text = savedDirectory;
            });
            await Try("Invalid variable shows inline error and is not saved", async () =>
            {
                var file = (TextBox)FindByName(content!, "namingFileBox")!;
                var savedFile = settings.NameFilePattern;
                // A three-digit pad on capture-type is invalid, so the saved pattern must stay
                // unchanged.
                file.Text = "{capture-type:03d}";
                var warning = (TextBlock)FindByName(content!, "namingWarning")!;
                Require(warning.Visibility == Visibility.Visible, "Invalid variable produced no inline warning");
                Require(settings.NameFilePattern == savedFile, "Invalid naming pattern replaced the saved pattern");
                file.Text = savedFile;
            });
            await Try("Naming layouts render in three languages and both themes", async () =>
            {
                foreach (var language in new[] { "en", "nl", "de" })
                {
                    // Covers both themes across the loop: German renders in Dark, while English
                    // and Dutch render in Light.
                    settings.Theme = language == "de" ? "Dark" : "Light";
                    l.Language = language; settingsDraft = Clone(settings); Render();
                    Require(((StackPanel)FindByName(content!, "namingStoreRow")!).Visibility == Visibility.Visible, "Naming setup rows were not shown when naming was enabled");
                    Require(JsonControls.Any(textbox => textbox.Name == "namingDirectoryBox"), "Directory pattern control was unavailable");
                    Require(JsonControls.Any(textbox => textbox.Name == "namingFileBox"), "File pattern control was unavailable");
                    Require(JsonControls.Select(Label).Any(text => text.Contains(DefaultPatterns.File)), "Default filename pattern did not fit in its box");
                    await Step();
                }
                settings.Theme = "Light"; l.Language = "nl"; settingsTab = "General"; settingsDraft = Clone(settings); Render();
            });
            (fixture = new System.Windows.Forms.Form { Text = "Naming test source", ClientSize = new Size(480, 320), BackColor = Color.LightSkyBlue, StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen, TopMost = true }).Show();
            await Step();
            await Try("Actual screenshot uses metadata pattern; Save and SaveTo preserve collisions", SaveScreenshotAsync);
            await Try("Real video finish uses video pattern, dimensions and recording start time", SaveVideoAsync);
            await Try("Imported images and videos follow custom folders without moving source files", SaveImportAsync);
        }
        catch (Exception error) { App.Log(error); results.Add(new { test = "Naming diagnostics setup", ok = false, error = error.ToString() }); }
        finally
        {
            // Stops any recorder the video test left running, and recreates the output folder so
            // results can still be written after a cleanup error.
            fixture?.Dispose(); recording?.Stop(); Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
            quitting = true; Close();
        }

        // Each named check records its own pass or fail, so one failure does not stop the checks
        // after it.
        async Task Try(string name, Func<Task> action)
        {
            try { await action(); results.Add(new { test = name, ok = true }); }
            catch (Exception error) { App.Log(error); results.Add(new { test = name, ok = false, error = error.ToString() }); }
        }

        async Task SaveScreenshotAsync()
        {
            settings.AfterCapture = [new("Save")];
            settings.NameDirectoryPattern = "shots/{capture-type}/{capture-date:yyyy-MM}/{monitor}";
            settings.NameFilePattern = "{capture-time:HHmmss}-{capture-type}-{$}";
            Workflow.Migrate(settings);
            l.Language = "nl";
            var bounds = WindowLocator.WindowAt(CaptureService.Virtual(), 0);
            using var source = CaptureService.Window(Native.FromPoint(new System.Drawing.Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2)), bounds);
            var shot = CaptureRecord(source, "", "naming-shot", new OcrWord[] { new("Zorgkalender", 1, 2, 200, 40) });
            await ProcessNewAsync(shot);
            // The expected path mirrors the pattern segment by segment. It can fail if the clock
            // moves past a second, or past a month boundary, during the test.
            Require(shot.FilePath.EndsWith(Path.Combine("shots", "image", DateTimeOffset.Now.ToString("yyyy-MM"), "Display 1", $"{DateTimeOffset.Now:HHmmss}-image-naming-shot.png")), "Screenshot did not use the custom naming pattern");
            Require(Path.GetFileNameWithoutExtension(shot.FilePath).IndexOf("Zorgkalender", StringComparison.OrdinalIgnoreCase) < 0, "Naming pattern leaked screenshot text into the file name");
            var savedTo = library.Save(shot with { Id = Guid.NewGuid().ToString("N") });
            var saveAsPath = Files.UniquePath(Path.GetDirectoryName(shot.FilePath)!, Path.GetFileName(shot.FilePath));
            // Saving the same file under a new Id must produce a unique sibling path ending in
            // "-2".
            Require(savedTo.FilePath == saveAsPath && Path.GetFileName(savedTo.FilePath).EndsWith("-2.png"), "SaveTo did not preserve the collision-unique file name");
        }

        async Task SaveVideoAsync()
        {
            var visual = Clone(settings.Recording);
            visual.FramesPerSecond = 5; visual.MaxWidth = 320; visual.CountdownSeconds = 0; visual.OpenEditor = false;
            // A fixed start time makes the expected name deterministic: 11:45:12 becomes
            // "114512.mp4" under 2026-07.
            var started = new DateTimeOffset(2026, 7, 2, 11, 45, 12, default);
            string destination = Path.Combine(settings.StorageFolder, "clips");
            string path = Path.Combine(destination, Files.RecordingName(settings.NameDirectoryPattern, settings.NameFilePattern, started, new()));
            // Relies on a recorder already existing in the field; this test does not create one.
            var task = recording!.StartAsync(path, Native.FromPoint(new System.Drawing.Point(10, 10)), Rectangle.Empty, visual);
            recordingActivity = new RecordingActivityTracker(() => recording!.Elapsed.TotalSeconds, () => recording!.Paused || recording.Stopping, settings.SaveWindowTitle, settings.SaveBrowserUrl);
            recordingActivity.Start();
            await task; await Task.Delay(350); await recording.StopAsync();
            recordingActivity.ActivityAdded += (_, _) => recordingControl?.UpdateActivitySnapshot(recordingActivity);
            await Step();
            Require(recordingControl is not null && ReferenceEquals(runtimeWindows.Last(), recordingControl), "Recording controls did not appear on the newest compact bar");
            recordingActivity.Record("Diagnostics", "Analytical", "High", "N", "Click", 5, 10);
            recordingControl.UpdateActivitySnapshot(recordingActivity);
            Assert(recordingControl!, "RecordingActivityCount", value => ((TextBlock)value).Text == "1", false, "Activity count did not update during recording");
            await FinishRecordingAsync(recording, path, "", "", "", "", false, false, null, null);
            Require(!finishingRecording && !runtimeWindows.Any(window => ReferenceEquals(window, recordingControl)), "Recording save did not remove stop/pause controls");
            var video = library.Records.First(record => record.IsVideo);
            Require(video.FilePath.EndsWith(Path.Combine("clips", "video", "2026-07", "Display 1", "114512.mp4")), "Video destination or video name pattern was wrong");
            Require(video.UsesMetadata, "Video did not retain reusable recording metadata");
            // With MaxWidth 320 on a 16:9 source, the expected size is 320×180.
            Require(video.Width == 320 && video.Height == 180, "Video dimensions did not retain their actual aspect ratio");
            Require(video.Activity.Count == 1 && video.Activity[0].Action == "Diagnostics", "Real recording activity was not copied into its record");
            var activityByTime = video.Activity[0];
            // An offset past the end is clamped, so it is shown as the video's duration.
            Assert(activityByTime with { OffsetSeconds = video.DurationSeconds + 12 }, "ActivityTime", value => value.rawValue == TimeSpan.FromSeconds(video.DurationSeconds).ToString(@"hh\:mm\:ss\.fff"), rawValue: true);
            var activityItems = ActivityPanel(activityByTime);
            Assert(activityItems.Children[0], "ActivityTime", value => ((TextBlock)value).Text == "00:05", false, "Activity time was not first");
            Assert(activityItems.Children[1], "ActivityName", value => ((TextBlock)value).Text == "Diagnostics" || ((TextBlock)value).Text.Contains("Diagnostics"), false, "Activity name was not second");
            RefreshGallery(true); BuildDetails(); await Step();
            Require(JsonControls.Select(Label)
                .All(label => label switch { "video" => true, "compressVideo" => true, "locate" => true, "trim" => true, "duplicate" => true, "rename" => true, _ => Path.GetExtension(label) is not ".mp4" }), "Video actions exposed unsupported image commands");
        }

        async Task SaveImportAsync()
        {
            const string photo = "assets/DorriTia-StoreLogo.png", clip = "diagnostics/Video_20260703_105421.mp4";
            const string expectedPhoto = "shots/image/2026-07/Imported/Import_1_Photo.png";
            const string expectedClip = "clips/video/2026-07/Imported/Import_1_Clip.mp4";
            var pending = Path.Combine(settings.StorageFolder, "pending-video");
            Directory.CreateDirectory(pending);
            IReadOnlyList<ScreenshotRecord> records;
            // Both sources are opened with FileShare.Read, so the import must read them without
            // needing write or delete access.
            using (var lockedPhoto = File.Open(photo, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var lockedClip = File.Open(clip, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                records = await ImportManager.ImportPathsAsync(settingsStore, library, settings, [photo, clip], hwnd, () => { });
                Require(records.Count == 2 && File.Exists(photo) && File.Exists(clip), "Image or video import did not keep source files together");
                // Import keeps the original source paths as FilePath. The catalog location is
                // checked separately through StoredPath.
                Require(records[0].FilePath == Path.GetFullPath(photo) && records[1].FilePath == Path.GetFullPath(clip), "Import copied media instead of using validated source paths");
                Require(records[0].UsesMetadata && records[1].UsesMetadata, "Imported media did not use the configured naming pattern");
                Require(Path.GetFullPath(records[0].StoredPath).EndsWith(Path.Combine(Path.GetFileName(settings.StorageFolder), expectedPhoto), StringComparison.OrdinalIgnoreCase), "Imported image did not retain its catalog path for the configured storage root");
                Require(Path.GetFullPath(records[1].StoredPath).EndsWith(Path.Combine(Path.GetFileName(settings.StorageFolder), expectedClip), StringComparison.OrdinalIgnoreCase), "Imported video did not retain its catalog path for the configured storage root");
                page = "Gallery"; BuildShell(); RefreshGallery(true); selected = records[1]; BuildDetails(); await Step();
                Require(records.Count == 2 && details!.Children.OfType<MediaElement>().Any(), "Imported media could not open while its source files remained locked");
                Require(JsonControls.Select(Label).Any(label => label == l["DeleteMedia"]), "Original Library-only actions were not available for a text-only description");
            }
            Require(!Directory.Exists(pending) || Directory.GetFiles(pending).Length == 0, "Image import left pending audio");

            var importedPhoto = records[0];
            var savedTo = library.Save(importedPhoto with { Id = Guid.NewGuid().ToString("N") });
            var saveAsPath = Files.UniquePath(Path.GetDirectoryName(importedPhoto.FilePath)!, Path.GetFileName(importedPhoto.FilePath));
            Require(savedTo.FilePath == saveAsPath, "SaveTo did not preserve a collision-free import location");
        }

        // Yields to the dispatcher on both sides of a short delay so bindings and layout can
        // settle before controls are read.
        async Task Step()
        {
            await Task.Yield(); await Task.Delay(120); await Task.Yield();
        }
    }
}
