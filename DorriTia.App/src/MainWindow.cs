/*
 * Runs end-to-end diagnostics for the main window: activity-timeline checks for recordings, and a
 * suite of AI settings and automatic-filing checks. Each check is a named async delegate handed to
 * a runner. RunAiDiagnostics defines its own runner, which records a failure and lets later checks
 * run, while CheckActivityAsync receives its runner and a snapshot callback from the caller. The
 * checks drive real window state such as page, settingsDraft, currentFolderId, selected and the
 * search text, together with the shared library, then assert on what the UI and the stored records
 * show. AI results end up in results.json under the diagnostics folder, after which the window
 * closes.
 */
using Color = System.Drawing.Color;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using DorriTia.Core;
using System.Drawing;
using Size = System.Drawing.Size;
using WinPoint = Windows.Foundation.Point;
using WindowsStorage = Windows.Storage;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Runs three activity checks through the caller's runner: a sampler test with scripted time,
    /// pause and foreground sources; a real MP4 recording of a PowerShell window whose title
    /// alternates; and a mixed-media run over paging, favorites, folder counts, activity search and
    /// the activity dialog. snapshot receives a window handle and an image name, output holds
    /// generated fixtures and recordings, and videoPath and imagePath point at existing media used
    /// in the mixed check.
    /// </summary>
    async Task CheckActivityAsync(Func<string, Func<Task>, Task> check, Func<nint, string, Task> snapshot, string output, string videoPath, string imagePath)
    {
        await check("Activity sampler: privacy, pause, own windows and stale URL responses", async () =>
        {
            // time and paused are read through the tracker's delegates, so changing them between
            // SampleAsync calls simulates elapsed recording time and pausing without a real
            // recorder.
            var time = 0.0;
            var paused = false;
            // Counts calls to the URL reader; the privacy tracker below must never call it.
            var reads = 0;
            RecordingActivityTracker.Source source = new(123, "browser", "Private title");
            // Both flags are false here, and the assertion expects the entry to keep an empty
            // title and URL with the reader never called.
            var privacy = new RecordingActivityTracker(() => time, () => paused, false, false, () => source,
                s => { reads++; return Task.FromResult("https://example.com/private"); });
            await privacy.SampleAsync();
            time = 1;
            await privacy.SampleAsync();
            // The pause is signalled at time 1 through PauseChanged, and the sample at time 2
            // happens while paused, so the single entry built from the samples at 0 and 1 must end
            // at 1, not 2.
            paused = true;
            privacy.PauseChanged();
            time = 2;
            await privacy.SampleAsync();
            var notPrivate = privacy.Stop();
            Assert(reads == 0 && notPrivate.Count == 1 && notPrivate[0].WindowTitle == "" &&
                notPrivate[0].Url == "" && notPrivate[0].EndSeconds == 1, "Privacy or pause violated");

            time = 0;
            paused = false;
            // The URL reader returns this uncompleted task, so the sample stays suspended until
            // SetResult and the focus can move to another window in between.
            TaskCompletionSource<string> delayed = new();
            var stale = new RecordingActivityTracker(() => time, () => paused, true, true, () => source, _ => delayed.Task);
            var wait = stale.SampleAsync();
            // The source switches to another process before the URL arrives; the old browser URL
            // must then be dropped, and Stop must return no entry at all.
            source = new(124, "editor", "New window");
            delayed.SetResult("https://example.com/old");
            await wait;
            Assert(stale.Stop(2).Count == 0, "Old browser URL assigned after focus changed");

            source = new(125, "browser", "Browser");
            TaskCompletionSource<string> pending = new();
            // Same pattern, but Stop is called while the URL request is still pending; the second
            // Stop call checks that the late result added no entry.
            var stopping = new RecordingActivityTracker(() => time, () => paused, true, true, () => source, _ => pending.Task);
            var task = stopping.SampleAsync();
            stopping.Stop();
            pending.SetResult("https://example.com/late");
            await task;
            Assert(stopping.Stop(2).Count == 0, "Late response persisted after stop");

            // A source whose process name is the app's own name; sampling it must produce no
            // entry, which keeps the recorder's own controls out of the timeline.
            source = new(126, "DorriTia", "Recording control");
            var own = new RecordingActivityTracker(() => time, () => paused, true, true, () => source, _ => Task.FromResult(""));
            await own.SampleAsync();
            Assert(own.Stop(2).Count == 0, "Recorder controls leaked into activity");
        });
        await check("Activity sampler: real foreground title changes during native MP4 recording", async () =>
        {
            var fixture = Path.Combine(output, "activity-fixture.ps1");
            // The script shows a WinForms window and flips its title between alpha and beta every
            // 700 ms, so a 3.5 s recording sees about five title changes.
            File.WriteAllText(fixture,
    """
    Add-Type -AssemblyName System.Windows.Forms
    $form=New-Object System.Windows.Forms.Form
    $form.Text='Activity fixture alpha'
    $form.Width=640
    $form.Height=420
    $label=New-Object System.Windows.Forms.Label
    $label.Text='DorriTia activity test'
    $label.AutoSize=$true
    $label.Top=100
    $label.Left=40
    $form.Controls.Add($label)
    $timer=New-Object System.Windows.Forms.Timer
    $timer.Interval=700
    $script:step=0
    $timer.Add_Tick({$script:step++;$form.Text=if($script:step%2 -eq 0){'Activity fixture alpha'}else{'Activity fixture beta'}})
    $timer.Start()
    $form.Add_Shown({$form.Activate()})
    $form.ShowDialog() | Out-Null
    $timer.Dispose()
    $form.Dispose()
    """);
            // -STA is passed because WinForms needs a single-threaded apartment, and -NoProfile
            // keeps profile scripts out of the fixture; ArgumentList quotes each argument,
            // including the fixture path, as needed.
            ProcessStartInfo start = new("powershell.exe") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Normal };
            foreach (var argument in new[] { "-NoProfile", "-STA", "-File", fixture })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!;
            nint target = 0;
            using VideoRecorder recorder = new();
            RecordingActivityTracker? tracker = null;
            try
            {
                // Polls every 100 ms, up to 60 times (about 6 s), for a window whose title starts
                // with the fixture prefix and whose process is powershell; target stays 0 if none
                // appears.
                for (var i = 0; i < 60 && target == 0; i++)
                {
                    await Task.Delay(100);
                    target = Native.Windows(hwnd, false).FirstOrDefault(w => w.Title.StartsWith("Activity fixture ") && Native.ProcessName(w.Hwnd) == "powershell").Hwnd;
                }
                Assert(target != 0, "Activity fixture did not open");
                Native.SetForegroundWindow(target);
                // A fresh GUID in the file name keeps each run's recording separate in the output
                // folder.
                var recordingPath = Path.Combine(output, $"activity-recording-{Guid.NewGuid():N}.mp4");
                // Records only the fixture window, with an empty rectangle as region, at 15 fps,
                // at most 640 px wide, 2 Mbps and software encoding.
                await recorder.StartAsync(recordingPath, target, Rectangle.Empty, new() { FramesPerSecond = 15, MaxWidth = 640, BitrateMbps = 2, HardwareEncoding = false });
                // Foreground is requested again after recording starts, up to 20 times at 100 ms
                // (about 2 s); the assertion below treats failure as a missing precondition.
                for (var i = 0; i < 20 && Native.GetForegroundWindow() != target; i++)
                {
                    Native.SetForegroundWindow(target);
                    await Task.Delay(100);
                }
                Assert(Native.GetForegroundWindow() == target, "Test fixture could not become foreground; activity precondition unavailable");
                // Time comes from the recorder's elapsed clock, and the tracker counts as paused
                // while the recorder is paused or stopping. Source and URL reader are null here,
                // unlike in the sampler check, and the title assertions below require entries from
                // the real foreground window.
                tracker = new(() => recorder.Elapsed.TotalSeconds, () => recorder.Paused || recorder.Stopping, true, false, null, null);
                tracker.Start();
                await Task.Delay(3500);
                recorder.Stop();
                tracker.Stop();
                // Waits up to 30 s for the recording to complete; WaitAsync throws
                // TimeoutException on expiry, which fails the check.
                await recorder.Completion.WaitAsync(TimeSpan.FromSeconds(30));
                var info = await MediaTools.ProbeAsync(recordingPath);
                // Stop is called again with the probed file duration, and the assertions then
                // require every entry to end no later than that duration and to come from
                // powershell.
                var entries = tracker.Stop(info.Duration);
                Assert(entries.Count >= 2 && entries.Any(e => e.WindowTitle == "Activity fixture alpha") && entries.Any(e => e.WindowTitle == "Activity fixture beta"),
                    "Real foreground switches not collected");
                Assert(entries.All(e => e.EndSeconds <= info.Duration && e.AppName == "powershell"), "Activity times or source app incorrect");
                // The entries are attached to a saved video record, and the query goes through a
                // new LibraryStore on the same root. This shows that the timeline is persisted and
                // searchable by window title, not only held in memory.
                var video = await MakeVideoRecordAsync(recordingPath, "Activity recording fixture");
                video.Activity = entries;
                library.Save(video);
                Assert(new LibraryStore(settingsStore.Root).Query(new("Activity fixture beta", false, false, "", null, null, "video")).Any(r => r.Id == video.Id),
                    "Real recording timeline was not searchable after reopen");
            }
            finally
            {
                // Cleanup runs even when an assertion fails; tracker is still null if the fixture
                // never opened.
                tracker?.Stop();
                recorder.Stop();
                // WM_CLOSE asks the fixture form to close normally so its timer and form get
                // disposed.
                if (target != 0) Native.SendMessage(target, Native.WM_CLOSE, 0, 0);
                // Gives the fixture 3 s to exit after WM_CLOSE, then kills it and waits for the
                // exit; WaitAsync raises TimeoutException when the time runs out.
                if (!process.HasExited)
                {
                    try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)); }
                    catch (TimeoutException) { process.Kill(); await process.WaitForExitAsync(); }
                }
                // ShowMain runs whether the check passed or failed.
                ShowMain();
            }
        });
        await check("Mixed media: screenshots, videos, favorites, folder counts and activity search UI", async () =>
        {
            // A new folder with a random 6-character suffix holds only the two records saved here,
            // which the count of 2 below relies on.
            var folder = library.SaveFolder("Mixed media " + Guid.NewGuid().ToString("N")[..6], null, null);
            var image = new ScreenshotRecord { Id = "mixed-activity-image", Title = "Mixed image", FilePath = imagePath, Width = 480, Height = 320, FolderId = folder, Favorite = true };
            library.Save(image);
            var video = await MakeVideoRecordAsync(videoPath, "Mixed video", folder);
            video.Id = "mixed-activity-video";
            video.Favorite = true;
            // Two contiguous entries: alpha from 0 to 1.2 s with a URL, and beta from 1.2 to 3.0 s
            // without one. The search and seek checks below rely on beta starting at 1.2.
            video.Activity =
            [
                new() { StartSeconds = 0, EndSeconds = 1.2, AppName = "FixtureBrowser", WindowTitle = "Fixture timeline alpha", Url = "https://example.com/alpha" },
                new() { StartSeconds = 1.2, EndSeconds = 3.0, AppName = "FixtureEditor", WindowTitle = "Fixture timeline beta" }
            ];
            library.Save(video);
            // Each Navigate is followed by a delay so the gallery can rebuild before galleryCards
            // is inspected; each card's Item1.Tag holds its ScreenshotRecord.
            Navigate("Library");
            await Task.Delay(500);
            // The Library page must hold only images, Videos only videos, and Favorites both
            // favorite records.
            Assert(galleryCards.Count > 0 && galleryCards.All(c => !((ScreenshotRecord)c.Item1.Tag!).IsVideo), "Screenshots page contains videos");
            Navigate("Videos");
            await Task.Delay(500);
            Assert(galleryCards.All(c => ((ScreenshotRecord)c.Item1.Tag!).IsVideo), "Videos page contains images");
            Navigate("Favorites");
            await Task.Delay(500);
            Assert(galleryCards.Any(c => ((ScreenshotRecord)c.Item1.Tag!).Id == image.Id) && galleryCards.Any(c => ((ScreenshotRecord)c.Item1.Tag!).Id == video.Id),
                "Mixed favorites missing");
            await Task.Delay(300);
            await snapshot(hwnd, "mixed-favorites");

            Navigate("Folders");
            await Task.Delay(300);
            await snapshot(hwnd, "mixed-folder-overview");
            // Inside the folder both records must show, and the footer count must contain the
            // current localized word for video, lowercased.
            OpenFolder(folder);
            await Task.Delay(500);
            Assert(page == "Folders" && galleryCards.Count == 2 && count.Text.Contains(l["Video"].ToLowerInvariant()), "Mixed folder or footer count incorrect");
            await Task.Delay(300);
            await snapshot(hwnd, "mixed-folder");
            // "timeline beta" appears only in the video's activity title, so a single match shows
            // that the search covers activity entries within the open folder.
            search.Text = "timeline beta";
            await Task.Delay(400);
            Assert(galleryCards.Count == 1 && ((ScreenshotRecord)galleryCards[0].Item1.Tag!).Id == video.Id, "Activity search in folder failed");
            search.Text = "";

            // The video is selected and its details built before the activity dialog opens; the
            // dialog task is awaited only after the primary button is invoked below.
            selected = video;
            BuildDetails();
            var activityTask = ShowRecordingActivityAsync(video);
            await Task.Delay(400);
            var dialog = recordingActivityDialog ?? throw new Exception("Activity dialog missing");
            // The dialog is searched through its visual tree; Single fails the check unless there
            // is exactly one list and one text box.
            var list = Descendants(dialog).OfType<ListView>().Single();
            Assert(list.Items.Count == 2, "Activity entries missing");
            Assert(Descendants(dialog).OfType<TextBlock>().Any(t => t.Text == "Fixture timeline alpha"), "Activity row bindings failed");
            var dialogSearch = Descendants(dialog).OfType<TextBox>().Single();
            // Filtering by "beta" must leave one row, and selecting that row must enable the
            // primary button.
            dialogSearch.Text = "beta";
            await Task.Delay(150);
            Assert(list.Items.Count == 1, "Timeline filter failed");
            list.SelectedIndex = 0;
            await Task.Delay(200);
            Assert(dialog.IsPrimaryButtonEnabled, "Selected activity cannot be opened");
            await snapshot(hwnd, "recording-activity");
            // Clicks the primary button through its UI Automation invoke pattern, the interface
            // assistive tools use, instead of simulating mouse input.
            var invoke = (Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(Descendants(dialog).OfType<Button>().Single(b => b.Name == "PrimaryButton"))
                .GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)!;
            invoke.Invoke();
            await activityTask;
            await Task.Delay(1000);
            // The last VideoEditor in mediaWindows is taken as the one just opened; its position
            // must be within 0.2 s of 1.2, the start of the selected beta entry.
            var editor = mediaWindows.OfType<VideoEditor>().Last();
            await editor.DiagnosticReady();
            Assert(Math.Abs(editor.DiagnosticPosition - 1.2) < 0.2, "Activity row did not seek to its timestamp");
            editor.Close();
        });
    }

    /// <summary>
    /// Runs the AI settings and filing checks against an isolated profile and writes each pass or
    /// failure to diagnostics/ai/results.json before closing the window. Because it is async void,
    /// every exception is handled inside: a failed check becomes its own entry, and anything else
    /// becomes one overall failure entry and is logged.
    /// </summary>
    internal async void RunAiDiagnostics()
    {
        var output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "ai");
        List<object> results = [];
        // Each check records a pass or its failure and lets the next check run.
        async Task Check(string name, Func<Task> assert)
        {
            // Each result is an anonymous object serialized with name and passed, plus error
            // holding the full exception text on failure.
            try { await assert(); results.Add(new { name, passed = true }); }
            catch (Exception ex) { results.Add(new { name, passed = false, error = ex.ToString() }); }
        }
        try
        {
            // Refuses to run unless the settings root is exactly the diagnostics profile folder,
            // compared case-insensitively, because the checks overwrite settings and add folders
            // and records. The throw lands in the outer catch, so results.json still records the
            // reason.
            if (!Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("AI diagnostics require an isolated profile.");
            Directory.CreateDirectory(output);
            // Dutch UI, OCR off and captures stored under the output folder; settingsDraft is a
            // separate clone of these settings.
            settings = new() { Language = "nl", EnableOcr = false, StorageFolder = Path.Combine(output, "captures") };
            Workflow.Migrate(settings);
            l.Language = "nl";
            settingsDraft = Clone(settings);
            settingsTab = "General";
            page = "Settings";
            // The first model loader returns an empty list, so the tab check runs without model
            // lists.
            loadAiModels = (_, _) => Task.FromResult(new List<string>());
            BuildShell();
            await Task.Delay(500);
            await Check("General and Storage have separate tabs; advanced foldout removed", AssertSettingsTabsAsync);
            // loads is reset before the counting loader is installed, so later checks count only
            // the requests made from here on.
            loads = 0;
            // The fake loader takes 250 ms and checks cancellation before and after the delay, so
            // a superseded request ends with an OperationCanceledException. It returns five model
            // names only when the model is "auto", and an empty list otherwise.
            loadAiModels = async (options, cancellation) =>
            {
                loads++;
                cancellation.ThrowIfCancellationRequested();
                await Task.Delay(250, cancellation);
                cancellation.ThrowIfCancellationRequested();
                List<string> discovered = [];
                if (options.AiModel != "auto") return discovered;
                discovered.Add("gemini-2.5-pro");
                discovered.Add("gemini-2.5-flash");
                discovered.Add("gemini-2.0-flash");
                discovered.Add("gemini-1.5-pro");
                discovered.Add("gemini-1.5-flash");
                return discovered;
            };
            await Check("AI model defaults to Auto; empty key makes no requests", TestAiAutoModelAsync);
            // key is the settings page's only password box; Single fails if there is none or
            // several.
            key = Descendants(mainHost).OfType<PasswordBox>().Single();
            await Check("Entering API key loads vision models after debounce", AssertAiEntryModelAsync);
            await Check("Old model request cannot replace newer key results", async () =>
            {
                // The 260 ms wait falls just past the 250 ms fake load before a newer key is
                // entered. The model box must still resolve to gemini-2.5-pro afterwards.
                key.Password = "older-key";
                await Task.Delay(260);
                key.Password = "newer-key";
                await Task.Delay(500);
                await ClickTextAsync(mainHost, "Auto-categorize");
                Assert(GetBodyComboBoxes().First(box => box.Items.Cast<object>().Contains("gemini-2.5-pro")).SelectedItem is "gemini-2.5-pro", "Current model choice did not resolve to persisted Auto");
            });
            await Check("Manual model choice persists through reload and tab navigation", async () =>
            {
                key.Password = "manual-test-key";
                await Task.Delay(260);
                await ClickTextAsync(mainHost, "Auto-categorize");
                var box = GetBodyComboBoxes().First(box => box.Items.Cast<object>().Contains("gemini-2.0-flash"));
                // Picking a model must update settingsDraft at once and reach the saved settings
                // within 450 ms. Switching to Library and back to AI rebuilds the tab, and the
                // choice must survive that.
                box.SelectedItem = "gemini-2.0-flash";
                Assert(settingsDraft.AiModel == "gemini-2.0-flash", "Manual model was not persisted");
                await Task.Delay(450);
                Assert(settingsStore.Load().AiModel == "gemini-2.0-flash", "Manual model omitted from settings JSON");
                SwitchSettingsTab("Library");
                await Task.Delay(250);
                SwitchSettingsTab("AI");
                await Task.Delay(350);
                await ClickTextAsync(mainHost, "Auto-categorize");
                Assert(GetBodyComboBoxes().First(box => box.Items.Cast<object>().Contains("gemini-2.0-flash")).SelectedItem is "gemini-2.0-flash", "Manual model reset after tab reload");
            });
            await Check("Clearing key cancels loading; provider change clears credentials", TestAiConnectionWorkflowAsync);
            await Check("AI folder options stay reachable at compact width", AssertAiFolderMobileAsync);

            // A 400×250 PNG with drawn text is the screenshot file for every filing check below;
            // the last check verifies that it still exists.
            image = Path.Combine(output, "source.png");
            using (Bitmap bitmap = new(400, 250))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font("Segoe UI", 18))
            {
                graphics.Clear(Color.AliceBlue);
                graphics.DrawString("Customer invoice 2026", font, Brushes.Navy, 20, 30);
                bitmap.Save(image, System.Drawing.Imaging.ImageFormat.Png);
            }
            // Random suffixes give each run a new root folder and manual folder, so queries by
            // these ids see only this run's records.
            rootId = library.SaveFolder("AI test " + Guid.NewGuid().ToString("N")[..8], null, null);
            manualId = library.SaveFolder("Manual " + Guid.NewGuid().ToString("N")[..8], null, null);
            // Base options: auto model, a protected placeholder key, categorization and
            // auto-filing on, plus the root folder and the folder context that filing must follow.
            options = new()
            {
                AiModel = "auto",
                ProtectedApiKey = SettingsStore.Protect("fake-only"),
                AutoCategorize = true,
                AiAutoFile = true,
                AiFolderRootId = rootId,
                AiFolderContext = "Group by customer, then document type."
            };
            // One fixture handler is shared by the first checks, so its Bodies list accumulates
            // requests across them; the finally below disposes it.
            handler = new AiFixtureHandler();
            try
            {
                // The open folder is the manual one, so the first check can tell filing below the
                // root apart from saving into the open folder.
                page = "Folders";
                currentFolderId = manualId;
                selected = null;
                BuildShell();

                await Check("Automatic filing saves pending image below chosen root, not open folder", async () =>
                {
                    var record = new ScreenshotRecord { Id = "ai-new", Title = "source", FilePath = image, CreatedAt = DateTimeOffset.Now };
                    library.Save(record);
                    // The handler is still fresh here, so exactly two bodies means this image
                    // produced one analysis request plus one folder request.
                    await ApplyAutomaticAiAsync(record, options, handler);
                    var saved = library.Query(new(null, false, false, "", null, rootId))[0];
                    Assert(saved.FolderId == rootId, "Clean filing hierarchy incorrect");
                    Assert(saved.OcrText.Contains("Invoice", StringComparison.OrdinalIgnoreCase), "Filing suggestion stored as OCR");
                    Assert(handler.Bodies.Count == 2, "Folder categorization must be one additional single-image request");
                });

                await Check("Manual folder survives automatic analysis with only-unfiled option", async () =>
                {
                    var record = new ScreenshotRecord { Id = "ai-manual", Title = "source", FilePath = image, CreatedAt = DateTimeOffset.Now, FolderId = manualId };
                    library.Save(record);
                    await ApplyAutomaticAiAsync(record, options, handler);
                    // The record already sits in the manual folder, and analysis must leave it
                    // there.
                    Assert(library.Query(new(null, false, false, "", null, manualId)).Any(r => r.Id == record.Id), "AI moved a manually filed screenshot");
                });

                await Check("Folder-only mode does not overwrite categories or tags", async () =>
                {
                    var record = new ScreenshotRecord
                    {
                        Id = "ai-folder-only", Title = "Previous title", FilePath = image, CreatedAt = DateTimeOffset.Now,
                        Favorite = true, Description = "Private note", Tags = "previous", Category = "Previous",
                        OcrText = "Own OCR remains"
                    };
                    library.Save(record);
                    // Same key, root and context, but AutoCategorize is off, so only filing is
                    // requested.
                    AppSettings folderOnly = new()
                    {
                        ProtectedApiKey = options.ProtectedApiKey,
                        AiModel = "auto",
                        AutoCategorize = false,
                        AiAutoFile = true,
                        AiFolderRootId = rootId,
                        AiFolderContext = options.AiFolderContext
                    };
                    await ApplyAutomaticAiAsync(record, folderOnly, handler);
                    var saved = library.Query(new(null, false, false, "", null, rootId)).Single(r => r.Id == record.Id);
                    Assert(saved.FolderId == rootId, "Folder-only mode did not file the screenshot");
                    // With AutoCategorize off, only the folder may change. Title, description,
                    // tags, category and favorite must come back unchanged.
                    Assert(saved.Tags == "previous" && saved.Category == "Previous" &&
                        saved.Title == "Previous title" && saved.Description == "Private note" && saved.Favorite,
                        "Folder-only mode changed protected metadata");
                });

                await Check("Folder-only mode skips requests for protected manually filed screenshots", async () =>
                {
                    var previousFolder = currentFolderId;
                    // currentFolderId is cleared for this check and restored at its end.
                    currentFolderId = null;
                    var record = new ScreenshotRecord { Id = "ai-protected", FolderId = manualId, FilePath = image, CreatedAt = DateTimeOffset.Now };
                    library.Save(record);
                    AppSettings folderOnly = new()
                    {
                        ProtectedApiKey = options.ProtectedApiKey,
                        AiModel = "auto",
                        AutoCategorize = false,
                        AiAutoFile = true,
                        AiFolderRootId = rootId,
                        AiFolderContext = options.AiFolderContext
                    };
                    // The analyzer answers true at once when there is nothing to label or file.
                    var requests = handler.Bodies.Count;
                    // The request count is taken just before the direct call because the shared
                    // handler already holds bodies from earlier checks. The call must add none and
                    // must leave the record in the manual folder.
                    Assert(await OpenAiAnalyzer.AnalyzeAsync(record, folderOnly, handler, library, folderOnly.AutoCategorize),
                        "Protected folder-only request was not skipped locally");
                    Assert(handler.Bodies.Count == requests, "Skipped analysis made a network request");
                    Assert(library.Query(new(null, false, false, "", null, manualId)).Any(r => r.Id == record.Id), "Skipped analysis moved the screenshot");
                    currentFolderId = previousFolder;
                });

                await Check("Existing-only filing declines nonexistent folder without creating it", async () =>
                {
                    var before = library.Folders().Count;
                    var record = new ScreenshotRecord { Id = "ai-existing-only", Title = "source", FilePath = image, CreatedAt = DateTimeOffset.Now };
                    library.Save(record);
                    // With folder creation off only folders that already exist may be used. The
                    // folder count must stay the same, and the record must end up listed under rootId.
                    AppSettings existingOnly = new() { ProtectedApiKey = options.ProtectedApiKey, AiCreateFolders = false, AutoCategorize = true };
                    await ApplyAutomaticAiAsync(record, existingOnly, handler);
                    Assert(library.Folders().Count == before && library.Query(new(null, false, false, "", null, rootId)).Any(r => r.Id == record.Id),
                        "Existing-only policy created a folder or moved an unentitled screenshot");
                });

                await Check("Invalid AI path leaves screenshot, metadata and folders intact", async () =>
                {
                    var before = library.Folders().Count;
                    var record = new ScreenshotRecord { Id = "ai-invalid", Title = "source", FilePath = image, CreatedAt = DateTimeOffset.Now };
                    library.Save(record);
                    AppSettings invalid = new() { ProtectedApiKey = options.ProtectedApiKey, AutoCategorize = true, AiAutoFile = true, AiFolderRootId = rootId };
                    // The invalid-response handler must make the call throw
                    // InvalidOperationException; reaching Assert(false) inside the try fails the
                    // check.
                    try { await ApplyAutomaticAiAsync(record, invalid, new AiFixtureHandler { Invalid = true }); Assert(false, "Invalid path was accepted"); }
                    catch (InvalidOperationException) { }
                    var after = library.Query(new(null, false, false, "", null, rootId)).Single(r => r.Id == record.Id);
                    // Nothing may be partially applied: no folder is assigned, no category is set,
                    // and no folders are created.
                    Assert(after.FolderId == "" && after.Category == "" && library.Folders().Count == before, "Invalid AI response changed state");
                });

                await Check("Rejected API request preserves existing screenshot", async () =>
                {
                    var record = new ScreenshotRecord { Id = "ai-failure", Title = "source", FilePath = image, CreatedAt = DateTimeOffset.Now };
                    library.Save(record);
                    AppSettings failing = new() { ProtectedApiKey = options.ProtectedApiKey, AutoCategorize = true, AiAutoFile = true, AiFolderRootId = rootId };
                    // The failing handler must throw an InvalidOperationException whose message
                    // names OPENAI_API_KEY. A new LibraryStore then reads the stored record to
                    // confirm that OCR text, category and folder stayed empty and the image file
                    // remains.
                    try { await ApplyAutomaticAiAsync(record, failing, new AiFixtureHandler { Fail = true }); Assert(false, "API failure accepted"); }
                    catch (InvalidOperationException ex) { Assert(ex.Message.Contains("OPENAI_API_KEY", StringComparison.OrdinalIgnoreCase), "Keyless smoke error unclear"); }
                    var after = new LibraryStore(settingsStore.Root).FindById("ai-failure")!;
                    Assert(after.OcrText == "" && after.Category == "" && after.FolderId == "" && File.Exists(image), "Rejected API altered screenshot");
                });
            }
            finally { handler.Dispose(); }
        }
        catch (Exception ex)
        {
            // Any exception outside a check, including the profile guard, is recorded as one
            // failed entry named AI diagnostics and logged.
            results.Add(new { name = "AI diagnostics", passed = false, error = ex.ToString() });
            App.Log(ex);
        }
        finally
        {
            // The output folder is created again because the guard can throw before the first
            // CreateDirectory. Results are written in every case, and quitting is set before
            // Close.
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
            quitting = true;
            Close();
        }
    }
}
