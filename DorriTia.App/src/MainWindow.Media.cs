/*
 * Implements the main window's media actions: putting files or text on the clipboard, showing a
 * file in Explorer, trashing and restoring, opening editors, building the recording and scrolling
 * settings forms, and running screen recordings from start to saved record. StartRecordingAsync
 * resolves the capture settings, lets the user pick a window, region or display, runs the
 * countdown, starts a VideoRecorder, and hands it to FinishRecordingAsync without awaiting it.
 * FinishRecordingAsync waits for the recorder to end, builds and saves a video record, then runs
 * the bound actions, the editor or the capture popup. The fields recording, recordingControl,
 * recordingActivity, busy and finishingRecording hold the session state that these methods set and
 * clear. Clipboard writes go through WriteClipboardAsync, which retries one specific failure.
 */
using System.Drawing;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Puts the file on the clipboard as a shell file drop so it can be pasted in Explorer. The
    /// Preferred DropEffect entry tells the shell whether the paste should move or copy the file.
    /// </summary>
    async Task CopyMediaFileAsync(ScreenshotRecord record, bool cut)
    {
        // The check happens before any clipboard work, so a missing file raises a localized
        // FileNotFoundException and the clipboard keeps its previous contents.
        if (!File.Exists(record.FilePath)) throw new FileNotFoundException(l["MissingFile"]);
        var package = new System.Windows.Forms.DataObject();
        package.SetFileDropList(new System.Collections.Specialized.StringCollection { Path.GetFullPath(record.FilePath) });
        // BitConverter writes the value as four bytes: 2 when cutting and 1 when copying.
        using var effect = new MemoryStream(BitConverter.GetBytes(cut ? 2 : 1));
        package.SetData("Preferred DropEffect", effect);
        // Passing true keeps the data on the clipboard after the process exits. The zero retry
        // count and zero delay leave all retrying to WriteClipboardAsync.
        await WriteClipboardAsync(() => System.Windows.Forms.Clipboard.SetDataObject(package, true, 0, 0));
        ShowNotice(l[cut ? "FileCutHint" : "FileCopied"], false);
    }

    /// <summary>
    /// Opens Explorer with the file already selected. The first attempt passes the switch as a
    /// single argument without the shell, and the second attempt goes through the shell with the
    /// path quoted by hand.
    /// </summary>
    async Task LocateMediaAsync(ScreenshotRecord record)
    {
        var path = Path.GetFullPath(record.FilePath);
        var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe")
        {
            UseShellExecute = false,
            ArgumentList = { $"/select,{path}" }
        };
        // Process.Start returns null when no process object is produced. Only in that case does
        // the shell-execute fallback below run.
        if (System.Diagnostics.Process.Start(psi) is { } process)
        {
            process.Dispose();
            return;
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Flush is called after SetContent so the package stays on the clipboard once this app closes.
    /// </summary>
    static Task SetClipboardAsync(DataPackage package)
        => WriteClipboardAsync(() => { Clipboard.SetContent(package); Clipboard.Flush(); });

    /// <summary>
    /// Runs a clipboard write and retries it only while it fails with the one HRESULT the filter
    /// names, up to five retries. Any other exception, or the sixth failure, reaches the caller.
    /// </summary>
    static async Task WriteClipboardAsync(Action write)
    {
        for (int attempt = 0; ; attempt++)
        {
            try { write(); return; }
            catch (ExternalException error) when (error.HResult == unchecked((int)0x800401D0) && attempt < 5)
            {
                // The delay grows linearly: 80, 160, 240, 320 and 400 ms, which adds up to 1.2 s
                // of waiting before the last attempt.
                await Task.Delay(80 * (attempt + 1));
            }
        }
    }

    async Task CopyMediaTextAsync(string text)
    {
        var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        package.SetText(text);
        await SetClipboardAsync(package);
        ShowNotice(l["Copied"], false);
    }

    /// <summary>
    /// Flips the record between trashed and restored and saves it. If the save throws, the flag
    /// goes back to its old value before the exception is rethrown, so the in-memory record never
    /// disagrees with the library. The method works synchronously and returns a completed task.
    /// </summary>
    Task ToggleMediaTrashAsync(ScreenshotRecord record)
    {
        var wasDeleted = record.Deleted;
        record.Deleted = !wasDeleted;
        try { library.Save(record); }
        catch { record.Deleted = wasDeleted; throw; }
        // Clears the selection when it is the record that just moved, so the details pane does not
        // keep showing an item that has left the current view.
        if (selected?.Id == record.Id) selected = null;
        RefreshGallery(true);
        BuildDetails();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A self-test that replaces the settings and library contents, runs two checks against a
    /// record whose file does not exist, writes results.json next to the executable, and closes the
    /// window.
    /// </summary>
    internal async void RunMediaFileDiagnostics()
    {
        string output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "media-files");
        var results = new List<object>();
        try
        {
            Directory.CreateDirectory(output);
            settings = new AppSettings { Language = "nl", Theme = "Light", EnableOcr = false, Shortcuts = new() };
            l.Language = "nl";
            // The file path points into the output folder, where no missing.png is created. The
            // query below uses Single, which throws unless the library holds exactly this one
            // record.
            library.Save(new ScreenshotRecord { Title = "no file", FilePath = Path.Combine(output, "missing.png"), MediaKind = "image", Width = 1, Height = 1 });
            selected = library.Query(new LibraryFilter()).Single();
            settingsDraft = Clone(settings);
            page = "Gallery";
            BuildShell();
            RefreshGallery(true);
            BuildDetails();
            // Finds the rename button by its localized label and invokes its command directly, in
            // the same way a click would.
            var rename = JsonControls.OfType<Button>().Single(b => Label(b) == l["RenameMedia"]);
            rename.Command.Execute(rename.CommandParameter);
            results.Add(new { test = "legacy record without file path can be renamed", ok = library.Query(new LibraryFilter()).Single().Title == "no file" });
            // For this record, ProbeAsync is expected to throw FileNotFoundException, which the
            // first catch turns into the result of this check.
            await MediaTools.ProbeAsync(selected!.FilePath);
            // This line is reached only if probing a missing file returned normally, so the check
            // is recorded as failed.
            results.Add(new { test = "media probing rejects missing files before ffprobe", ok = false });
        }
        catch (FileNotFoundException error)
        {
            // The check passes only when the exception message is exactly the record's file path.
            results.Add(new { test = "media probing rejects missing files before ffprobe", ok = error.Message == selected!.FilePath });
        }
        catch (Exception error) { App.Log(error); results.Add(new { test = "Gallery missing-file diagnostics", error = error.ToString() }); }
        finally
        {
            // Runs on every path, including unexpected errors, so a results file is always
            // attempted and the window always closes.
            File.WriteAllText(Path.Combine(output, "results.json"), System.Text.Json.JsonSerializer.Serialize(results, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            quitting = true; Close();
        }
    }

    /// <summary>
    /// Adds a localized NumberBox bound to the given range and reports changes as whole numbers
    /// through the callback.
    /// </summary>
    void MediaNumber(StackPanel panel, string key, double value, double minimum, double maximum, Action<int> changed)
    {
        var box = new NumberBox
        {
            Header = l[key], Value = value, Minimum = minimum, Maximum = maximum,
            SmallChange = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // A cleared NumberBox holds NaN, which is reported as 0. Other values are rounded to the
        // nearest whole number, so 29.6 becomes 30.
        box.ValueChanged += (_, _) => changed(double.IsFinite(box.Value) ? (int)Math.Round(box.Value) : 0);
        panel.Children.Add(box);
    }

    /// <summary>
    /// Both Checked and Unchecked are wired, so the callback sees every change of the box, in
    /// either direction.
    /// </summary>
    void MediaToggle(StackPanel panel, string key, bool value, Action<bool> changed)
    {
        var box = new CheckBox { Content = l[key], IsChecked = value };
        box.Checked += (_, _) => changed(true); box.Unchecked += (_, _) => changed(false);
        panel.Children.Add(box);
    }
    /// <summary>
    /// Builds the recording form that edits the given options object in place. Every control writes
    /// straight into it, so no separate save step copies values across.
    /// </summary>
    void BuildRecordingSettings(StackPanel content, RecordingSettings? options = null)
    {
        // When no options object is given, the profile list is shown instead of a single form.
        if (options is null) { BuildRecordingProfiles(content); return; }
        var draft = options;
        content.Children.Add(Ui.Text(l["RecordingHint"], 14, "738196"));
        var row = Ui.Stack(14);
        // The ranges are enforced by the NumberBox: 5–60 fps, 1–50 Mbps, 320–3840 px width, 0–10 s
        // countdown and 1–240 minutes.
        MediaNumber(row, "FramesPerSecond", draft.FramesPerSecond, 5, 60, v => draft.FramesPerSecond = v);
        MediaNumber(row, "BitrateMbps", draft.BitrateMbps, 1, 50, v => draft.BitrateMbps = v);
        MediaNumber(row, "MaximumWidth", draft.MaxWidth, 320, 3840, v => draft.MaxWidth = v);
        MediaNumber(row, "RecordingCountdown", draft.CountdownSeconds, 0, 10, v => draft.CountdownSeconds = v);
        MediaNumber(row, "MaximumMinutes", draft.MaxMinutes, 1, 240, v => draft.MaxMinutes = v);
        var behavior = Ui.Stack(14);
        CardHeading(behavior, "SettingsRecordingBehavior", "camera");
        // The hardware encoding toggle goes into the numeric row's card, not into the behavior
        // card built just above.
        MediaToggle(row, "HardwareEncoding", draft.HardwareEncoding, v => draft.HardwareEncoding = v);
        MediaToggle(behavior, "Cursor", draft.Cursor, v => draft.Cursor = v);
        MediaToggle(behavior, "ShowClicks", draft.Clicks, v => draft.Clicks = v);
        MediaToggle(behavior, "OpenEditorAfterRecording", draft.OpenEditor, v => draft.OpenEditor = v);
        content.Children.Add(Ui.Card(row));
        var activity = Ui.Stack(12);
        MediaToggle(activity, "TrackRecordingActivity", draft.TrackActivity, v => draft.TrackActivity = v);
        activity.Children.Add(Ui.Text(l["RecordingActivityHint"], 12, "738196"));
        content.Children.Add(Ui.Card(activity));
        var audio = Ui.Stack(14);
        audio.Children.Add(Ui.Text(l["Audio"], 20, "172033", true));
        // The audio controls get their own Localizer created from the current language.
        audio.Children.Add(new RecordingAudioControls(draft, new Localizer(l.Language)));
        audio.Children.Add(Ui.Text(l["RecordingAudioHint"], 12, "738196"));
        audio.Children.Add(Ui.Button(l["TestRecording"], () => Run(() => TestRecordingAsync(draft)), "video", false));
        content.Children.Add(Ui.Card(audio));
        // The behavior card is filled earlier but added last, so it appears below the audio card.
        content.Children.Add(Ui.Card(behavior));
    }

    /// <summary>
    /// Builds the scrolling capture form. Edits go into the draft settings unless a specific
    /// options object is given.
    /// </summary>
    void BuildScrollingSettings(StackPanel content, ScrollingSettings? options = null)
    {
        var draft = options ?? settingsDraft.Scrolling;
        content.Children.Add(Ui.Text(l["ScrollingHint"], 14, "738196"));
        var row = Ui.Stack(14);
        MediaToggle(row, "DetectScrollbars", draft.DetectAutomatically, v => draft.DetectAutomatically = v);
        MediaNumber(row, "ScrollMaxFrames", draft.MaxFrames, 2, 100, v => draft.MaxFrames = v);
        MediaNumber(row, "ScrollDelay", draft.DelayMilliseconds, 150, 3000, v => draft.DelayMilliseconds = v);
        MediaNumber(row, "ScrollMaxHeight", draft.MaxHeight, 1000, 60000, v => draft.MaxHeight = v);
        content.Children.Add(Ui.Card(row));
    }

    /// <summary>
    /// The extension is lower-cased first, so "clip.MP4" matches. A path with no extension yields
    /// an empty string and is not treated as video.
    /// </summary>
    static bool VideoFile(string path) => new[] { ".mp4", ".webm", ".mkv", ".mov", ".avi" }.Contains(Path.GetExtension(path).ToLowerInvariant());
    /// <summary>
    /// Probes the file, then writes a thumbnail under the data root with a fresh GUID name so no
    /// two thumbnails collide. A probe failure throws before any thumbnail file is created.
    /// </summary>
    async Task<ScreenshotRecord> MakeVideoRecordAsync(string path, string title, string folder = "", string app = "", string window = "", string url = "")
    {
        var info = await MediaTools.ProbeAsync(path);
        string thumbnail = Path.Combine(settingsStore.Root, "thumbnails", $"{Guid.NewGuid():N}.png");
        Directory.CreateDirectory(Path.GetDirectoryName(thumbnail)!);
        await MediaTools.FrameAsync(path, thumbnail);
        return new ScreenshotRecord
        {
            FilePath = path, MediaKind = "video", ThumbnailPath = thumbnail, DurationSeconds = info.Duration,
            Width = info.Width, Height = info.Height, Title = title, FolderId = folder, AppName = app, WindowTitle = window, Url = url
        };
    }

    /// <summary>
    /// Turns an editor's output file into a new library record that inherits the source's title
    /// (plus a localized suffix), folder, app, window, URL, tags and category, then selects and
    /// shows it.
    /// </summary>
    async Task CommitEditedAsync(ScreenshotRecord source, string path)
    {
        // The counter is raised for the whole commit and lowered in finally, so it stays balanced
        // even when probing or saving throws.
        runningOperations++;
        try
        {
            ScreenshotRecord edited;
            if (VideoFile(path)) edited = await MakeVideoRecordAsync(path, source.Title + " · " + l["Edited"], source.FolderId, source.AppName, source.WindowTitle, source.Url);
            else
            {
                // Image.FromFile keeps the file open until the image is disposed. The using
                // declaration ends with this block, so the file is released before SaveCapture
                // works with it.
                using var image = System.Drawing.Image.FromFile(path);
                edited = new ScreenshotRecord
                {
                    FilePath = path, Title = source.Title + " · " + l["Edited"], FolderId = source.FolderId,
                    AppName = source.AppName, WindowTitle = source.WindowTitle, Url = source.Url,
                    Width = image.Width, Height = image.Height
                };
            }
            // The same Tags object is assigned, not a copy.
            edited.Tags = source.Tags; edited.Category = source.Category;
            SaveCapture(edited, refresh: false);
            // SaveCapture can give the record a different path. When it does, the editor's output
            // file is deleted; when the paths match, ignoring case, the file is kept as the
            // library copy.
            if (!Path.GetFullPath(path).Equals(Path.GetFullPath(edited.FilePath), StringComparison.OrdinalIgnoreCase)) File.Delete(path);
            await ProcessNewAsync(edited);
            selected = edited; RefreshGallery(true); BuildDetails(); ShowNotice(l["Saved"]);
        }
        finally { runningOperations--; }
    }

    /// <summary>
    /// Opens the matching editor for a record and commits whatever it produces back through
    /// CommitEditedAsync. A record not yet in the library is saved first, and a missing file stops
    /// with a localized error.
    /// </summary>
    async Task EditMediaAsync(ScreenshotRecord record, double? startSeconds = null)
    {
        if (!record.InLibrary) SaveCapture(record);
        if (!File.Exists(record.FilePath)) throw new FileNotFoundException(l["MissingFile"]);
        string output = Path.Combine(settingsStore.Root, "pending-edits");
        Directory.CreateDirectory(output);
        if (record.IsVideo)
        {
            var info = await MediaTools.ProbeAsync(record.FilePath);
            // The probe result is passed to the video editor, which can also start at a given time
            // in seconds.
            var editor = new VideoEditor(record.FilePath, info, output, new Localizer(l.Language), path => CommitEditedAsync(record, path), startSeconds);
            mediaWindows.Add(editor);
            editor.Closed += (_, _) => mediaWindows.Remove(editor);
            editor.Activate();
        }
        else
        {
            var editor = new ImageEditor(record.FilePath, output, new Localizer(l.Language), path => CommitEditedAsync(record, path));
            imageEditors.Add(editor);
            editor.FormClosed += (_, _) => imageEditors.Remove(editor);
            // Each editor is tracked in a list until it closes. The image editor is a Windows
            // Forms window owned by this window's handle.
            editor.Show(new NativeOwner(hwnd));
        }
    }

    void StopRecording() => recording?.Stop();
    void PauseRecording()
    {
        recording?.TogglePause();
        recordingActivity?.PauseChanged();
        recordingControl?.Refresh();
    }

    /// <summary>
    /// Starts a screen recording for a window, a region or a display. The method returns once the
    /// recorder is running; saving happens later in FinishRecordingAsync. Any failure in between
    /// stops the tracker, disposes the recorder, finishes the control, shows the main window again
    /// and rethrows.
    /// </summary>
    async Task StartRecordingAsync(string mode, nint target, ShortcutBinding? binding = null, CaptureWindowChoice? chosenWindow = null, string? chosenDisplay = null)
    {
        // A second start while a recording is running only brings its control window forward.
        if (recording is not null) { recordingControl?.Activate(); return; }
        // Starting is refused while another capture, an account change, or the capture-method or
        // test-recording dialog is in progress.
        if (busy || accountTransition || captureMethodDialog is not null || recordingTestDialog is not null) return;
        busy = true;
        // A new recording lands in the current folder only when the Folders page is open;
        // otherwise the folder id is empty.
        string folderId = page == "Folders" ? currentFolderId ?? "" : "";
        try
        {
            // The settings are cloned once, so the AI profile and the actions that run after the
            // recording use the values from this moment, even if the settings change later.
            var aiSource = Clone(settings);
            var aiProfileId = AiProfileStore.SelectedId(aiSource, mode, binding?.AiProfileId);
            var captureSettings = CaptureMethods.Resolve(aiSource, mode, binding);
            var options = captureSettings.Recording;
            var profileName = ProfileName(settings, RecordingProfileStore.SelectedId(settings, mode, binding?.RecordingProfileId));
            // Hides the main window and capture popups, then waits briefly before anything reads
            // the foreground window or grabs the desktop for an overlay.
            SendMainToBackground();
            foreach (var popup in capturePopups.ToArray()) popup.AppWindow.Hide();
            chosenWindow?.Activate();
            await Task.Delay(300);
            // If the target is this app's own window, the window now in the foreground is used
            // instead.
            if (target == hwnd) target = Native.GetForegroundWindow();
            nint source = 0;
            Rectangle area = Rectangle.Empty;
            if (mode == "recordWindow")
            {
                var selectedWindow = chosenWindow?.Part();
                if (selectedWindow is null)
                {
                    var overlayBounds = System.Windows.Forms.SystemInformation.VirtualScreen;
                    using var overlayImage = CaptureService.Desktop(overlayBounds, false);
                    using var picker = new WindowSelector(overlayImage, overlayBounds, new Localizer(l.Language), false);
                    if (picker.ShowDialog() != System.Windows.Forms.DialogResult.OK) { ShowMain(); return; }
                    selectedWindow = picker.Selected;
                }
                if (selectedWindow is null) { ShowMain(); return; }
                target = source = selectedWindow.Handle;
                // A whole-window pick leaves the area empty, so the recorder follows the window
                // through its handle alone.
                area = selectedWindow.WholeWindow ? Rectangle.Empty : selectedWindow.Bounds;
            }
            else if (mode == "recordRegion")
            {
                var virtualBounds = System.Windows.Forms.SystemInformation.VirtualScreen;
                using var backgroundImage = CaptureService.Desktop(virtualBounds, false);
                using var selector = new RegionOverlay(backgroundImage, virtualBounds, l["RegionPixelHint"]);
                if (selector.ShowDialog() != System.Windows.Forms.DialogResult.OK) { ShowMain(); return; }
                // The overlay reports the selection relative to the virtual screen, so it is
                // shifted by the virtual screen's origin. For example, with the virtual screen at
                // (-1920, 0), a selection at (100, 50) becomes (-1820, 50).
                area = selector.Selection; area.Offset(virtualBounds.Location);
                target = CaptureService.WindowForRegion(area, target);
            }
            else
            {
                area = chosenDisplay is null ? System.Windows.Forms.Screen.FromHandle(target).Bounds : CaptureDisplayBounds(chosenDisplay);
            }
            string title = Native.Title(target), app = Native.ProcessName(target);
            string url = captureSettings.SaveBrowserUrl ? await BrowserUrlReader.ReadAsync(target, title, app) : "";
            recordingControl = new RecordingControl(new Localizer(l.Language), options, StopRecording, PauseRecording, profileName);
            recordingControl.Activate();
            // If the countdown returns false, the control is closed and the main window returns,
            // and no recorder or file is created.
            if (!await recordingControl.CountdownAsync(options.CountdownSeconds)) { recordingControl.Close(); recordingControl = null; ShowMain(); return; }
            string pending = Path.Combine(settingsStore.Root, "pending-video");
            Directory.CreateDirectory(pending);
            // The file name joins a local timestamp in yyyyMMdd_HHmmss form with the first six hex
            // characters of a new GUID, so two starts within one second still get different names.
            string path = Path.Combine(pending, $"Recording_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.mp4");
            // After the countdown, the chosen window's Part is called again and the display bounds
            // are read again, right before the recorder starts.
            if (chosenWindow is not null) chosenWindow.Part();
            if (chosenDisplay is not null) area = CaptureDisplayBounds(chosenDisplay);
            var recordingStarted = DateTimeOffset.Now;
            recordingControl.Starting();
            recording = new VideoRecorder();
            await recording.StartAsync(path, source, area, options);
            recordingControl.Attach(recording);
            if (options.TrackActivity)
            {
                // The tracker's callbacks capture this local variable, so they keep reading this
                // session even after the recording field is cleared.
                var session = recording;
                recordingActivity = new RecordingActivityTracker(
                    () => session.Elapsed.TotalSeconds,
                    () => session.Paused || session.Stopping,
                    captureSettings.SaveWindowTitle,
                    captureSettings.SaveBrowserUrl);
                recordingActivity.Start();
            }
            // Deliberately not awaited. Custom actions are cloned only when the binding turns
            // default actions off; null tells FinishRecordingAsync to open the editor or show the
            // popup instead.
            _ = FinishRecordingAsync(recording, path, title, app, url, folderId, options.OpenEditor, captureSettings.SaveWindowTitle, recordingActivity,
                binding is { UseDefaultActions: false } ? Clone(binding.Actions) : null, aiSource, aiProfileId, recordingStarted);
        }
        catch { recordingActivity?.Stop(null); recordingActivity = null; recording?.Dispose(); recording = null; recordingControl?.Finish(); recordingControl = null; ShowMain(); throw; }
        finally { busy = false; foreach (var popup in capturePopups.ToArray()) popup.AppWindow.Show(); }
    }
    /// <summary>
    /// Waits for a recording to end, turns it into a saved video record and then runs the follow-up
    /// steps. Session state is cleared in any case, and finishingRecording stays true until the
    /// method leaves.
    /// </summary>
    async Task FinishRecordingAsync(VideoRecorder session, string path, string title, string app, string url, string folder, bool openEditor, bool saveWindowTitle, RecordingActivityTracker? activity, List<CaptureAction>? actions, AppSettings? aiSource = null, string? aiProfileId = null, DateTimeOffset? recordingStarted = null)
    {
        finishingRecording = true;
        try
        {
        ScreenshotRecord? record = null;
        try
        {
            // Wakes on a stop request as well as on completion, so activity tracking ends at the
            // stop and does not count the time spent finalizing the file.
            await Task.WhenAny(session.Completion, session.StopRequested);
            activity?.Stop();
            // If the recorder has not completed within 45 seconds, WaitAsync throws and the catch
            // below reports the failure along with the pending file path.
            await session.Completion.WaitAsync(TimeSpan.FromSeconds(45));
            record = await MakeVideoRecordAsync(path, saveWindowTitle && title.Length > 0 ? title : l["Recording"], folder, app, saveWindowTitle ? title : "", url);
            record.CreatedAt = recordingStarted ?? record.CreatedAt;
            // Without a tracker, the activity list is empty.
            record.Activity = activity?.Stop(record.DurationSeconds) ?? [];
            SaveCapture(record, aiSource, false);
            // The pending file is deleted only when SaveCapture stored the record under a
            // different path.
            if (!Path.GetFullPath(path).Equals(Path.GetFullPath(record.FilePath), StringComparison.OrdinalIgnoreCase))
                File.Delete(path);
        }
        catch (Exception error) { App.Log(error); ShowMain(); ShowNotice(l["RecordingFailed"] + " · " + error.Message + " · " + path, true); }
        finally { activity?.Stop(); recordingActivity = null; session.Dispose(); recording = null; recordingControl?.Finish(); recordingControl = null; }
        // The follow-up steps run only when a record was saved and the app is not quitting.
        if (record is not null && !quitting)
        {
            try
            {
                ShowMain(); Navigate("Videos"); selected = record; RefreshGallery(true); BuildDetails();
                if (actions is not null)
                {
                    var errors = new List<string>();
                    // Each action runs on its own. A failure is logged and its message, used as a
                    // localizer key, is collected, so one failed action does not stop the ones
                    // after it.
                    foreach (var action in Workflow.Ordered(actions))
                    {
                        try { await ExecuteCaptureActionAsync(record, action, hwnd, aiSource, aiProfileId); }
                        catch (Exception error) { App.Log(error); errors.Add(l[error.Message]); }
                    }
                    if (errors.Count > 0) ShowNotice(string.Join(" / ", errors), true);
                }
                else if (openEditor) await EditMediaAsync(record);
                else ShowCapturePopup(record, aiSource, aiProfileId);
            }
            catch (Exception error) { App.Log(error); ShowNotice(l["RecordingFailed"] + " · " + error.Message, true); }
        }
        // When quitting was set during the recording or the follow-up steps, the window closes
        // here once they are done.
        if (quitting) Close();
        }
        finally { finishingRecording = false; }
    }
}
