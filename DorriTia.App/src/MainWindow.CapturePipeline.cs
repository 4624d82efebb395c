/*
 * Takes screenshots, runs text recognition and AI analysis on new captures, imports files, builds
 * the tray menu, runs a media diagnostics harness and opens media files. CaptureAsync is the main
 * path: it sets busy, hides popups, captures through CaptureService, passes the record to
 * ProcessNewAsync and then runs the after-capture actions in order. Its finally block restores the
 * hidden windows and hands the record to DeletePending unless a capture popup holds it.
 * ImportFilesAsync also feeds ProcessNewAsync. ApplyAutomaticAiAsync and AnalyzeWithProfileAsync
 * either add the record with SaveCapture or save it in the library, depending on whether the
 * labels came back complete and whether it is already stored.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using DorriTia.Core;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT;
using WinRT.Interop;

namespace DorriTia.App;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// Mode strings such as "fixedWindow", "screen", "window" and "region" pick the capture kind;
    /// binding, chosenWindow, chosenDisplay and allDisplays refine it, and target may be replaced
    /// before capture.
    /// </summary>
    async Task CaptureAsync(string mode, nint target, ShortcutBinding? binding = null, CaptureWindowChoice? chosenWindow = null, string? chosenDisplay = null, bool allDisplays = false) {
        // A second trigger while a capture, an account transition or either dialog is active is
        // dropped, not queued, and nothing is reported.
        if (busy || accountTransition || captureMethodDialog is not null || recordingTestDialog is not null) return;
        busy = true;
        // All later AI, capture-setting and action choices read aiSource rather than settings.
        var aiSource = Clone(settings);
        var aiProfileId = AiProfileStore.SelectedId(aiSource, mode, binding?.AiProfileId);
        // captureSettings may still be changed below, where allDisplays forces AllMonitors on.
        var captureSettings = CaptureMethods.Resolve(aiSource, mode, binding);
        // The capture is filed into the open folder only while the Folders page is shown;
        // otherwise the empty string leaves it unfiled.
        string captureFolder = page == "Folders" ? currentFolderId ?? "" : "";
        bool completed = false;
        ScreenshotRecord? record = null;
        // The popups and the recording control are hidden so they are not captured. ToArray lets
        // the loop run over a snapshot, so the collection can change without breaking enumeration.
        foreach (var popup in capturePopups.ToArray()) popup.AppWindow.Hide();
        recordingControl?.AppWindow.Hide();
        try {
            // A binding with UseDefaultActions false brings its own action list; no binding, or
            // one that uses the defaults, runs settings.AfterCapture.
            var actions = Clone(binding is { UseDefaultActions: false } ? binding.Actions : settings.AfterCapture);
            if (mode == "fixedWindow") {
                // Fixed-window mode needs exactly one window whose title matches exactly and whose
                // process name matches ignoring case. binding must not be null in this mode.
                var matches = Native.Windows(hwnd, false)
                    .Where(w => w.Title == binding!.WindowTitle && Native.ProcessName(w.Hwnd).Equals(binding.WindowProcess!, StringComparison.OrdinalIgnoreCase)).ToList();
                // Zero matches throws FixedWindowMissing and two or more throw
                // FixedWindowAmbiguous. The exception leaves this method, and because completed
                // stays false the finally block shows the main window.
                if (matches.Count != 1) throw new InvalidOperationException(matches.Count == 0 ? "FixedWindowMissing" : "FixedWindowAmbiguous");
                target = matches[0].Hwnd;
            }
            SendMainToBackground();
            chosenWindow?.Activate();
            // The wait is never shorter than 300 ms, so hidden windows have time to vanish: a
            // delay of 0 waits 300 ms and a delay of 2 waits 2000 ms.
            await Task.Delay(Math.Max(300, captureSettings.CaptureDelaySeconds * 1000));
            // When the caller passed this app's own window, the capture targets whatever window is
            // in front after the main window was sent to the background.
            if (target == hwnd) target = Native.GetForegroundWindow();
            var windowPart = chosenWindow?.Part();
            Drawing.Rectangle? displayBounds = chosenDisplay is null ? null : CaptureDisplayBounds(chosenDisplay);
            if (allDisplays) captureSettings.AllMonitors = true;
            record = await CaptureService.CaptureAsync(mode, target, captureSettings, l["RegionPixelHint"], binding?.Area, windowPart, displayBounds);
            // A null record ends the capture with no actions. The finally block still runs and,
            // since completed is false, shows the main window.
            if (record is null) return;
            record.FolderId = captureFolder;
            // Analysis uses the AI profile chosen from the binding earlier, not the current global
            // one.
            await ProcessNewAsync(record, AiProfileStore.ForAnalysis(aiSource, aiProfileId));
            var errors = new List<string>();
            bool uploaded = false;
            // Each action has its own try, so one failing action does not skip the rest. Exception
            // messages serve as keys into l for the notice text.
            foreach (var action in Workflow.Ordered(actions)) {
                try {
                    // CopyUploadUrl fails with UploadNotComplete unless an Upload action has
                    // already finished without throwing in this same run.
                    if (action.Kind == "CopyUploadUrl" && !uploaded) throw new InvalidOperationException("UploadNotComplete");
                    await ExecuteCaptureActionAsync(record, action, hwnd, aiSource, aiProfileId);
                    if (action.Kind == "Upload") uploaded = true;
                } catch (Exception e) { App.Log(e); errors.Add(l[e.Message]); }
            }
            // completed is set even when some actions failed, because the capture itself
            // succeeded.
            completed = true;
            if (errors.Count > 0) {
                // When actions failed and the record is neither in the library nor shown in a
                // popup, a popup is opened so the capture stays reachable. The errors then appear
                // in one notice joined as "A · B".
                if (!record.InLibrary && !popupRecords.Contains(record.Id)) ShowCapturePopup(record, aiSource, aiProfileId);
                ShowMain(); ShowNotice(string.Join(" · ", errors), true);
            } else ShowNotice(l["CaptureDone"], false);
        } finally {
            busy = false;
            foreach (var popup in capturePopups.ToArray()) popup.AppWindow.Show();
            recordingControl?.AppWindow.Show();
            if (!completed) ShowMain();
            // Any record with no open popup is passed to DeletePending, whether or not the actions
            // succeeded.
            if (record is not null && !popupRecords.Contains(record.Id)) DeletePending(record);
        }
    }

    /// <summary>
    /// aiOptions defaults to the analysis profile built from the current settings when the caller
    /// passes none.
    /// </summary>
    async Task ProcessNewAsync(ScreenshotRecord r, AppSettings? aiOptions = null) {
        // Video recordings are indexed as soon as recording is saved; OCR and AI
        // analysis use individual frames and must not start a second heavy job.
        if (r.IsVideo) return;
        aiOptions ??= AiProfileStore.ForAnalysis(settings, null);
        if (aiOptions.EnableOcr) {
            // The recognized text is written to the library only for records already stored there;
            // other records just carry it. A failure is logged and reported, and AI analysis still
            // runs afterwards.
            try { r.OcrText = await AnalysisService.ReadTextAsync(r.FilePath); if (r.InLibrary) library.Save(r); }
            catch (Exception e) { App.Log(e); ShowNotice(l["CaptureSaved"] + " · " + l["OcrUnavailable"], true); }
        }
        // AI runs when either categorizing or auto-filing is on. Its errors become a notice that
        // the capture was saved, followed by the exception message.
        if (aiOptions.AutoCategorize || aiOptions.AiAutoFile) try { await ApplyAutomaticAiAsync(r, aiOptions); } catch (Exception e) { App.Log(e); ShowNotice(l["CaptureSaved"] + " · " + e.Message, true); }
        // When the processed record is the selected one, the selection is replaced with it and the
        // details rebuilt, so the new text and labels show.
        if (selected?.Id == r.Id) { selected = r; BuildDetails(); }
        RefreshGallery(resetPage: false);
    }
    /// <summary>
    /// Manual text recognition: unlike ProcessNewAsync it saves to the library unconditionally and
    /// lets exceptions reach the caller.
    /// </summary>
    async Task OcrAsync(ScreenshotRecord r) { r.OcrText = await AnalysisService.ReadTextAsync(r.FilePath); library.Save(r); BuildDetails(); ShowNotice(l["Saved"], false); }
    async Task ApplyAutomaticAiAsync(ScreenshotRecord record, AppSettings options, HttpMessageHandler? handler = null) {
        // The method does nothing when categorizing is off and auto-filing is either off or
        // limited to unfiled records that already have a folder. For example, AutoCategorize
        // false, AiAutoFile true, AiFolderOnlyUnfiled true and FolderId "x" returns here.
        if (!options.AutoCategorize && (!options.AiAutoFile || (options.AiFolderOnlyUnfiled && record.FolderId.Length > 0))) return;
        // Given a handler, the method calls OpenAiAnalyzer directly with it; otherwise it uses the
        // analyzeWithAi delegate. Both return whether the labels are complete.
        var completeLabels = await (handler is null ? analyzeWithAi(record, options, library, options.AutoCategorize)
            : OpenAiAnalyzer.AnalyzeAsync(record, options, handler, library, options.AutoCategorize));
        // A record not yet in the library is added only when the labels came back complete; a
        // record already stored is saved either way.
        if (completeLabels && !record.InLibrary) SaveCapture(record, options, true);
        else if (record.InLibrary) library.Save(record);
    }

    /// <summary>
    /// Explicit analysis with a chosen profile always asks for categories. It fails with MissingKey
    /// when the stored key unprotects to an empty string.
    /// </summary>
    async Task AnalyzeWithProfileAsync(ScreenshotRecord record, AppSettings source, string profileId) {
        var options = AiProfileStore.ForAnalysis(source, profileId);
        if (SettingsStore.Unprotect(options.ProtectedApiKey).Length == 0) throw new InvalidOperationException("MissingKey");
        if (await analyzeWithAi(record, options, library, true) && !record.InLibrary) SaveCapture(record, options, true);
        else if (record.InLibrary) library.Save(record);
    }

    async Task ImportFilesAsync(IEnumerable<string> paths) {
        // The storage folder is created first. Each image is re-encoded as PNG into the pending
        // folder and then added through SaveCapture.
        Directory.CreateDirectory(settings.StorageFolder);
        ScreenshotRecord? imported = null;
        foreach (var path in paths) {
            // Imported videos are media assets, not frames extracted from an image.
            if (VideoFile(path)) {
                // Imported videos get the Import app name and the open folder when the Folders
                // page is shown. They skip ProcessNewAsync entirely.
                var video = await MakeVideoRecordAsync(path, Path.GetFileNameWithoutExtension(path), page == "Folders" ? currentFolderId ?? "" : "", "Import");
                SaveCapture(video, null, false); imported = video; continue;
            }
            // The image is disposed at the end of each loop pass. If a file cannot be loaded, the
            // exception stops the loop, and files imported before it stay saved.
            using var image = Drawing.Image.FromFile(path);
            var pending = Path.Combine(SettingsStore.DefaultRoot, "pending");
            Directory.CreateDirectory(pending);
            // The "N" format gives 32 hex digits without hyphens, so pending names do not collide.
            var temp = Path.Combine(pending, "Imported_" + Guid.NewGuid().ToString("N") + ".png");
            image.Save(temp, Drawing.Imaging.ImageFormat.Png);
            var r = new ScreenshotRecord { FilePath = temp, Title = Path.GetFileNameWithoutExtension(path), AppName = "Import", Width = image.Width, Height = image.Height, FolderId = page == "Folders" ? currentFolderId ?? "" : "" };
            SaveCapture(r, null, false); imported = r;
            await ProcessNewAsync(r);
        }
        // The view switches to Videos when the last imported file was a video and to Library
        // otherwise, unless a folder is open on the Folders page.
        if (page != "Folders" || currentFolderId is null) Navigate(imported?.IsVideo == true ? "Videos" : "Library");
        // Only the last imported record becomes the selection.
        selected = imported; RefreshGallery(resetPage: false); BuildDetails(); ShowNotice(l["Imported"], false);
    }

    internal void HandleArguments(string[] args) {
        // A response-file argument can contain quotation marks; ignore values
        // that are not existing image paths.
        if (args.Contains("--minimized")) { SendMainToBackground(); return; }
        // Only existing files with a video extension or with .png, .jpg, .jpeg or .bmp are kept.
        // The extension check ignores case, so "A.PNG" passes.
        var files = args.Where(File.Exists).Where(p => VideoFile(p) || new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(Path.GetExtension(p).ToLowerInvariant())).ToArray();
        if (files.Length > 0) Run(() => ImportFilesAsync(files));
    }

    void SetupTray() {
        // The tray is rebuilt from scratch on each call: the old one is disposed first, then
        // taskbar visibility is applied even when no tray is shown.
        DisposeTray(); AppWindow.IsShownInSwitchers = settings.ShowTaskbarIcon;
        if (!WindowPresence.ShowTray(settings)) return;
        var menu = new TrayMenu(Native.GetDpiForWindow(hwnd));
        menu.AddHeading("DorriTia", "\uE722");
        // Every menu callback goes through DispatcherQueue.TryEnqueue, so the window work runs on
        // the window's dispatcher queue rather than inside the menu handler.
        menu.AddAction("OpenLibrary", l["OpenLibrary"], "\uE8A5", () => DispatcherQueue.TryEnqueue(() => { ShowMain(); Navigate("Library"); }));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        // Capture items target the current foreground window. Any "—" in the shortcut text is
        // removed before it is shown.
        foreach (var (key, mode, icon) in new[] { ("FullScreen", "screen", "\uE7F4"), ("Window", "window", "\uE737"), ("Region", "region", "\uE7A7") })
            menu.AddAction(key, l[key], icon, () => DispatcherQueue.TryEnqueue(() => Run(() => CaptureAsync(mode, Native.GetForegroundWindow()))), ShortcutFor(settings, mode).Replace("—", ""));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        // This item has no action of its own; it only opens the recording submenu attached next.
        var recordingMenu = menu.AddAction("NewRecording", l["NewRecording"], "\uE714", () => { });
        var videoMenu = new TrayMenu(Native.GetDpiForWindow(hwnd));
        recordingMenu.DropDown = videoMenu;
        foreach (var (key, mode, icon) in new[] { ("RecordScreen", "recordScreen", "\uE7F4"), ("RecordWindow", "recordWindow", "\uE737"), ("RecordRegion", "recordRegion", "\uE7A7") })
            videoMenu.AddAction(key, l[key], icon, () => DispatcherQueue.TryEnqueue(() => Run(() => StartRecordingAsync(mode, Native.GetForegroundWindow()))), ShortcutFor(settings, mode).Replace("—", ""));
        var pause = menu.AddAction("Pause", l["Pause"], "\uE769", () => DispatcherQueue.TryEnqueue(PauseRecording));
        var stop = menu.AddAction("StopRecording", l["StopRecording"], "\uE71A", () => DispatcherQueue.TryEnqueue(StopRecording));
        // Item state is recomputed each time the menu opens: new recordings are blocked during a
        // recording or capture, and pause and stop appear only while recording and are disabled
        // while it is stopping.
        menu.Opening += (_, _) => {
            bool recordingActive = recording is not null; recordingMenu.Enabled = !recordingActive && !busy;
            pause.Visible = stop.Visible = recordingActive; pause.Enabled = stop.Enabled = recording is not null && !recording.Stopping;
            // While paused, the pause item turns into Resume with the play icon; the accessible
            // name follows the label.
            pause.Text = l[recording?.Paused == true ? "Resume" : "Pause"]; pause.AccessibleName = pause.Text;
            pause.Tag = new TrayMenu.Entry(recording?.Paused == true ? "\uE768" : "\uE769", "", false);
        };
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.AddAction("Settings", l["Settings"], "\uE713", () => DispatcherQueue.TryEnqueue(() => { ShowMain(); Navigate("Settings"); }));
        menu.AddAction("Exit", l["Exit"], "\uE7E8", () => DispatcherQueue.TryEnqueue(RequestExit), danger: true);
        // The icon is loaded from Assets/app.ico beside the executable, and the tray becomes
        // visible at once.
        tray = new WinForms.NotifyIcon { Icon = new Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico")), Text = "DorriTia", Visible = true, ContextMenuStrip = menu };
        tray.DoubleClick += (_, _) => DispatcherQueue.TryEnqueue(ShowMain);
    }
    /// <summary>
    /// The harness fills results with one entry per check, writes results.json, and always closes
    /// the app at the end, even when a check or setup fails.
    /// </summary>
    internal async void RunMediaDiagnostics() {
        var output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "media"); Directory.CreateDirectory(output);
        var results = new List<object>(); Window? fixture = null; nint fixtureHandle = 0;
        string imagePath = Path.Combine(output, "image-source.png"), videoPath = Path.Combine(output, "video-source.mp4");
        // The media checks' shared state (closure MediaChecks of MainWindow.MediaScrollChecks.cs); the fixture-window checks
        // get theirs (closure FixtureWindowChecks) once the fixture window exists.
        var media = new MediaChecks { window = this, output = output, videoPath = videoPath, imagePath = imagePath };
        FixtureWindowChecks? shown = null;
        // Runs one named check and records it as passed or failed with the exception; a failing
        // check does not stop the checks after it.
        async Task RunDiagnosticAsync(string name, Func<Task> check) {
            try { await check(); results.Add(new { name, ok = true, detail = "" }); }
            catch (Exception e) { App.Log(e); results.Add(new { name, ok = false, detail = e.ToString() }); }
        }
        try {
            // The guard requires the settings root to be diagnostics/media/profile before any
            // setting is changed. A mismatch ends up as a "Media harness" failure, and results are
            // still written.
            if (!Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Media diagnostics require the isolated diagnostics/media/profile directory.");
            settings.StorageFolder = Path.Combine(output, "library");
            // The harness switches the language to Dutch and turns off text recognition and
            // automatic categorization for the run.
            settings.Language = "nl"; l.Language = "nl"; settings.EnableOcr = false; settings.AutoCategorize = false;
            // Test image: 480x320 white PNG with a title and twelve alternating bars 25 px wide at
            // a 35 px pitch; the last bar spans x 405 to 430.
            using (var bitmap = new Drawing.Bitmap(480, 320)) using (var g = Drawing.Graphics.FromImage(bitmap)) {
                g.Clear(Drawing.Color.White); using var font = new Drawing.Font("Segoe UI", 26);
                g.DrawString("DorriTia editor", font, Drawing.Brushes.Navy, 20f, 30f);
                for (int i = 0; i < 12; i++) g.FillRectangle(i % 2 == 0 ? Drawing.Brushes.SkyBlue : Drawing.Brushes.Coral, 20 + i * 35, 120, 25, 140);
                bitmap.Save(imagePath, Drawing.Imaging.ImageFormat.Png);
            }
            // Checks run one after another in this order, each awaited before the next starts.
            await RunDiagnosticAsync("Image editor: annotation, opaque redaction, blur and original preservation", EditImageAsync);
            await RunDiagnosticAsync("Image editor: crop, rotate, resize and pixelation dimensions", CropImageAsync);
            await RunDiagnosticAsync("Scrolling: overlap alignment, sticky header/footer, duplicate stop and undo", ScrollingVisionAsync);
            await RunDiagnosticAsync("Video tools: synthetic H.264/AAC fixture and metadata", CreateVideoFixtureAsync);
            await RunDiagnosticAsync("Video editor: split clips, trim, speed, crop, rotation, text, redaction and fades", EditVideoAsync);
            await RunDiagnosticAsync("Video editor: WebM, GIF, WAV and MP3 exports", ExportVideoFormatsAsync);
            await RunDiagnosticAsync("Video editor: canceled export preserves destination and source overwrite is refused", VideoExportFailureAsync);
            await RunDiagnosticAsync("Image editor window: actual undo/redo controls and save-copy workflow", ImageWindowUiAsync);
            await RunDiagnosticAsync("Video editor window: preview and save-copy button export", VideoWindowUiAsync);
            fixture = new Window { Title = "DorriTia media fixture" };
            var scrollContent = Ui.Stack(0);
            // Fifty 65 px rows make 3250 px of content in a 680 px tall window, so it must scroll.
            // The i*173 value keeps the text of every row distinct.
            for (int i = 0; i < 50; i++) scrollContent.Children.Add(new Border { Height = 65, Background = Ui.Brush(i % 2 == 0 ? "DEF0FF" : "FFF1DB"), Child = Ui.Text($"Scroll fixture row {i:00} — {i * 173} — DorriTia", 18, "172033", true), Padding = new Thickness(20) });
            fixture.Content = new ScrollViewer { Content = scrollContent, VerticalScrollBarVisibility = ScrollBarVisibility.Visible };
            // The fixture is kept on top so captures and recordings see it rather than the main
            // window.
            if (fixture.AppWindow.Presenter is OverlappedPresenter fixturePresenter) fixturePresenter.IsAlwaysOnTop = true;
            fixture.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(80, 80, 900, 680)); fixture.Activate(); fixture.AppWindow.Show();
            Native.ShowWindow(WindowNative.GetWindowHandle(fixture), 9); await Task.Delay(1000);
            // The handle is read after the one-second wait; Shown() uses it only when a fixture
            // check first runs.
            fixtureHandle = WindowNative.GetWindowHandle(fixture);
            await RunDiagnosticAsync("Scrolling: detects native scroll area and restores scroll position", ScrollingNativeAsync);
            await RunDiagnosticAsync("Scrolling dialog: automatic capture, stitched PNG and position restoration", ScrollingDialogAsync);
            await RunDiagnosticAsync("Recording: native window, pause/resume and finalized H.264 MP4", RecordWindowAsync);
            await RunDiagnosticAsync("Recording: fixed region dimensions and invalid region rejection", RecordFixedRegionAsync);
            await RunDiagnosticAsync("Recording: window crop and full monitor, with audio when available", RecordScreenAsync);
            // Setting fixture to null keeps the finally block from closing it a second time.
            fixture.Close(); fixture = null;
            ShowMain();
            await RunDiagnosticAsync("Library: video import, poster, media filter, folders and editor settings layouts", VideoLibraryUiAsync);
            // CheckActivityAsync receives the same runner, so its checks are recorded in results
            // too.
            await CheckActivityAsync(RunDiagnosticAsync, RecordWindowActivityAsync, output, videoPath, imagePath);

            // Where each check's body lives: the image checks of MainWindow.GalleryPagingChecks.cs and the methods of
            // the closures MediaChecks and FixtureWindowChecks (MainWindow.MediaScrollChecks.cs); the two window recordings are here.
            Task EditImageAsync() => VerifyImageAnnotations(imagePath, output);
            Task CropImageAsync() => VerifyImageTransforms(imagePath, output);
            Task ScrollingVisionAsync() => media.ScrollingVisionAsync();
            Task CreateVideoFixtureAsync() => media.CreateVideoFixtureAsync();
            Task EditVideoAsync() => media.EditVideoAsync();
            Task ExportVideoFormatsAsync() => media.ExportVideoFormatsAsync();
            Task VideoExportFailureAsync() => media.VideoExportFailureAsync();
            Task ImageWindowUiAsync() => media.ImageWindowUiAsync();
            Task VideoWindowUiAsync() => media.VideoWindowUiAsync();
            Task VideoLibraryUiAsync() => media.VideoLibraryUiAsync();
            Task RecordWindowActivityAsync(nint handle, string name) => media.SaveWindowCaptureAsync(handle, name);
            // FixtureWindowChecks is created once, on first use, with the fixture handle and
            // scroll content.
            FixtureWindowChecks Shown() => shown ??= new FixtureWindowChecks { media = media, fixtureHandle = fixtureHandle, scrollContent = scrollContent };
            Task ScrollingNativeAsync() => Shown().ScrollingNativeAsync();
            Task ScrollingDialogAsync() => Shown().ScrollingDialogAsync();
            Task RecordFixedRegionAsync() => Shown().RecordFixedRegionAsync();
            // Records the fixture window for about 2.4 s with a 1 s pause in the middle: the
            // recorder's clock must stand still while paused, and the finished MP4 must open with
            // the window's size and a duration without the pause.
            async Task RecordWindowAsync() {
                var path = Path.Combine(output, "record-window.mp4");
                using var recorder = new VideoRecorder();
                // An empty rectangle with a window handle records the whole window. A countdown of
                // 0 starts at once, and software encoding keeps runs comparable.
                await recorder.StartAsync(path, fixtureHandle, Drawing.Rectangle.Empty, new() { CountdownSeconds = 0, FramesPerSecond = 15, MaxWidth = 1920, HardwareEncoding = false });
                await Task.Delay(1200);
                recorder.TogglePause();
                var atPause = recorder.Elapsed;
                await Task.Delay(1000);
                // While paused, both Paused and an unchanged Elapsed are required.
                if (!recorder.Paused || recorder.Elapsed != atPause) throw new Exception("Pause did not hold the recording clock");
                recorder.TogglePause();
                await Task.Delay(1200);
                recorder.Stop();
                // WaitAsync throws a TimeoutException if finalizing takes over 30 s, failing the
                // check.
                await recorder.Completion.WaitAsync(TimeSpan.FromSeconds(30));
                var info = await MediaTools.ProbeAsync(path);
                var bounds = Native.Bounds(fixtureHandle);
                // Expected sizes are rounded down to even numbers: a 901x681 window expects a
                // 900x680 video.
                if (info.Width != bounds.Width / 2 * 2 || info.Height != bounds.Height / 2 * 2) throw new Exception($"Window recording is {info.Width}x{info.Height}, window is {bounds.Width}x{bounds.Height}");
                // About 2.4 s of active recording is accepted between 1.8 s and 3.2 s; counting
                // the pause would give about 3.4 s and fail.
                if (info.Duration < 1.8 || info.Duration > 3.2) throw new Exception($"Recording lasts {info.Duration:F1} s, expected about 2.4 s without the pause");
            }
            // Records a 400x300 crop of the fixture window and then the whole monitor it is on,
            // with system audio when the PC has an output device; both files must open with the
            // recorded size, and audio must be present when it was recorded.
            async Task RecordScreenAsync() {
                var bounds = Native.Bounds(fixtureHandle);
                var monitor = WinForms.Screen.FromHandle(fixtureHandle).Bounds;
                bool audio = AudioDevices.DefaultId(false) is not null;
                // The crop starts 20 px right of and 40 px below the window's top-left. The second
                // run passes handle 0 with the monitor bounds to record the full screen.
                foreach (var (name, window, region) in new[] { ("record-window-crop.mp4", fixtureHandle, new Drawing.Rectangle(bounds.X + 20, bounds.Y + 40, 400, 300)), ("record-screen.mp4", (nint)0, monitor) }) {
                    var path = Path.Combine(output, name);
                    using var recorder = new VideoRecorder();
                    await recorder.StartAsync(path, window, region, new() { CountdownSeconds = 0, FramesPerSecond = 15, MaxWidth = 4096, HardwareEncoding = false, SystemAudio = audio });
                    await Task.Delay(1500);
                    recorder.Stop();
                    await recorder.Completion.WaitAsync(TimeSpan.FromSeconds(30));
                    var info = await MediaTools.ProbeAsync(path);
                    // The same even rounding applies to each region, and the message shows the
                    // unrounded size.
                    if (info.Width != region.Width / 2 * 2 || info.Height != region.Height / 2 * 2) throw new Exception($"{name}: {info.Width}x{info.Height}, expected {region.Width}x{region.Height}");
                    if (audio && !info.HasAudio) throw new Exception(name + ": system audio missing");
                }
            }
        } catch (Exception e) { results.Add(new { name = "Media harness", ok = false, detail = e.ToString() }); App.Log(e); }
        finally {
            // results.json is written even when the guard failed. quitting is set before Close so
            // the window shuts down.
            fixture?.Close(); File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
            quitting = true; Close();
        }
    }

    void OpenMedia(ScreenshotRecord record, bool explorer = false) {
        // A missing file raises FileNotFoundException with the localized MissingFile text before
        // anything is launched.
        if (!File.Exists(record.FilePath)) throw new FileNotFoundException(l["MissingFile"]);
        // Use the same plain-file path users can open manually; proxy video files
        // can resolve to WindowsApps and exit when shell-launched while elevated.
        string path = Path.GetFullPath(record.FilePath);
        // Explorer mode opens a window with the file selected through /select,"path"; otherwise
        // the shell opens the file with its default app. The launch itself goes through the
        // launchMedia delegate.
        var start = explorer ? new ProcessStartInfo("explorer.exe") { Arguments = "/select,\"" + path + "\"", UseShellExecute = true }
            : new ProcessStartInfo(path) { UseShellExecute = true };
        launchMedia(start);
    }

    bool ActivateMediaCard(GridViewItem item, DependencyObject source) {
        // The loop walks up from the clicked element to the card. A button anywhere on that path
        // returns false, so the card's own buttons keep their clicks.
        for (var cursor = source; cursor is not null && cursor != item; cursor = VisualTreeHelper.GetParent(cursor))
            if (cursor is ButtonBase) return false;
        // Only cards tagged with a record open; returning true means the click was handled.
        if (item.Tag is not ScreenshotRecord record) return false;
        gallery.SelectedItem = item;
        Run(() => { OpenMedia(record); return Task.CompletedTask; });
        return true;
    }
}
