/*
 * Runs self-test checks of the app's media features, and each check writes captures, media files
 * or diagnostic text into the run's output folder. MediaChecks tests the scroll stitcher on a
 * synthetic bitmap and builds a video fixture with ffmpeg at videoPath. Its later video checks
 * read that file, so CreateVideoFixtureAsync has to run before them. It also tests export,
 * cancellation and source protection, the image and video editor windows, and the main window's
 * library and settings pages. FixtureWindowChecks drives a separate fixture window through its
 * handle and reaches the output folder and SaveWindowCaptureAsync through its MediaChecks
 * instance. Every check passes each condition and its failure message to Require.
 */
using Color = System.Drawing.Color; using Button = System.Windows.Forms.Button;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using H = Microsoft.UI.Xaml;

namespace DorriTia.App;

public sealed partial class MainWindow : H::Window
{
    private sealed partial class MediaChecks
    {
        /// <summary>
        /// Main window under test; the library and settings checks drive it directly, and other
        /// checks read its l lookup to find localized button and menu texts.
        /// </summary>
        public MainWindow window;
        /// <summary>
        /// Folder that receives every capture, export and diagnostic file this run produces.
        /// </summary>
        public string output;
        /// <summary>
        /// Path of the video fixture that CreateVideoFixtureAsync writes and the other video checks
        /// read.
        /// </summary>
        public string videoPath;
        public string imagePath;

        /// <summary>
        /// Saves a capture of the window into the run's output folder, after a short pause so the
        /// window has rendered.
        /// </summary>
        internal async Task SaveWindowCaptureAsync(nint handle, string name)
        {
            await Task.Delay(500);
            await CaptureSelfTestWindowAsync(output, handle, name);
        }

        /// <summary>
        /// Does all of its work synchronously and returns a completed task, so it fits the same
        /// asynchronous signature as the other checks.
        /// </summary>
        internal Task ScrollingVisionAsync()
        {
            // The fixture view holds the source bitmap and is passed by ref to FixtureFrame, which
            // cuts each test frame from it.
            FixtureView slices = default;
            slices.source = new Bitmap(240, 500);
            // The finally block disposes the source bitmap even when a check fails partway
            // through.
            try
            {
                // The fixed seed makes the noise pattern, and therefore the seam check below, the
                // same on every run.
                Random random = new Random(123);

                // Fills a 240 by 500 image with per-pixel noise, so every row differs and the
                // stitcher has no repeated band it could match at the wrong offset.
                for (int y = 0; y < slices.source.Height; y++)
                {
                    for (int x = 0; x < slices.source.Width; x++)
                    {
                        int value = random.Next(256);

                        slices.source.SetPixel(
                            x,
                            y,
                            Color.FromArgb(
                                value,
                                (value * 7 + y) % 256,
                                (value * 3 + x) % 256));
                    }
                }

                using Bitmap top = FixtureFrame(0, ref slices);
                using Bitmap middle = FixtureFrame(100, ref slices);
                using Bitmap bottom = FixtureFrame(200, ref slices);
                using ScrollStitcher stitcher = new ScrollStitcher();
                // The three frames start 100 source rows apart, from rows 0, 100 and 200.
                stitcher.Add(top, 30000, 0);
                stitcher.Add(middle, 30000, 0);
                stitcher.Add(bottom, 30000, 0);

                // Three segments with a total height of 400 means each frame after the first added
                // exactly 100 new rows on top of the first frame.
                Require(
                    stitcher.Count == 3 && stitcher.Height == 400,
                    "Incorrect stitched height");

                // Adding the same bottom frame again must return false and leave the segment count
                // and height as they were.
                Require(
                    !stitcher.Add(bottom, 30000, 0),
                    "Unchanged frame was appended");

                using Bitmap rendered = stitcher.Render();

                // The check expects rendered row 250 to equal source row 230 at column 80, so
                // content just past the first seam must be neither dropped nor repeated.
                Require(
                    rendered.GetPixel(80, 250) == slices.source.GetPixel(80, 230),
                    "Seam lost or duplicated content");

                // The stitched image is saved before Undo so the output folder keeps the full
                // three-frame result.
                rendered.Save(Path.Combine(output, "scroll-stitched.png"));
                // Undo removes only the last segment: the count drops from 3 to 2 and the height
                // from 400 to 300, which is the 100 rows the bottom frame added.
                stitcher.Undo();

                Require(
                    stitcher.Count == 2 && stitcher.Height == 300,
                    "Undo did not remove the last segment");

                return Task.CompletedTask;
            }
            finally { slices.source?.Dispose(); }
        }

        internal async Task CreateVideoFixtureAsync()
        {
            // Builds a three-second test pattern at 320 by 240 and 15 frames per second, with a
            // sine tone as audio, and writes it to videoPath.
            await MediaTools.RunAsync(
                "ffmpeg",
                new string[]
                {
                        "-v","error","-y","-f","lavfi",
                        "-i","testsrc2=size=320x240:rate=15","-f","lavfi",
                        "-i","sine=frequency=440:sample_rate=48000",
                        "-t","3","-c:v","libopenh264","-b:v","1000k","-c:a","aac",
                        videoPath
                },
                CancellationToken.None);

            var info = await MediaTools.ProbeAsync(
                videoPath,
                CancellationToken.None);

            // The duration only has to reach 2.9 seconds, which leaves a small tolerance below the
            // requested 3 seconds.
            Require(
                info.Width == 320 &&
                info.Height == 240 &&
                info.HasAudio &&
                info.Duration >= 2.9,
                "Invalid video fixture");
        }

        internal async Task EditVideoAsync()
        {
            string path = Path.Combine(output, "video-edited.mp4");
            // The two clips cover source seconds 0.2 to 1.4 and 1.8 to 2.8, which is 1.2 + 1.0 =
            // 2.2 seconds of source before speed is applied. The project also sets scaling, crop,
            // rotation, a redaction area, a caption and fades, so a single export exercises all of
            // them together.
            DorriTia.Core.VideoProject project =
                new DorriTia.Core.VideoProject
                {
                    Clips = new List<DorriTia.Core.VideoClip>
                    {
                        new DorriTia.Core.VideoClip { Path = videoPath, Start = .2, End = 1.4 },
                        new DorriTia.Core.VideoClip { Path = videoPath, Start = 1.8, End = 2.8 }
                    },
                    Width = 240,
                    Height = 180,
                    Fps = 15,
                    Speed = 1.25,
                    Crop = new DorriTia.Core.PixelArea { X = 20, Y = 20, Width = 280, Height = 200 },
                    Rotation = 1,
                    Redaction = new DorriTia.Core.PixelArea { X = 20, Y = 20, Width = 60, Height = 50 },
                    Caption = "Test 100% : [tekst] ' café",
                    CaptionSize = 12,
                    FadeSeconds = .1
                };
            // Hashes the source before export; the check further down compares it with a second
            // hash to prove that the export left the source file byte-for-byte the same.
            byte[] hash = SHA256.HashData(File.ReadAllBytes(videoPath));
            await MediaTools.ExportAsync(project, path, CancellationToken.None);
            var info = await MediaTools.ProbeAsync(path, CancellationToken.None);

            // The probed duration must be within 0.25 seconds of the duration the project reports
            // for itself.
            Require(
                info.Width == 240 &&
                info.Height == 180 &&
                Math.Abs(info.Duration - project.Duration) < .25,
                "Export size/duration incorrect");

            Require(
                SHA256.HashData(File.ReadAllBytes(videoPath))
                    .AsSpan()
                    .SequenceEqual(hash),
                "Export changed source");

            // Pulls one frame from the export to test the redaction pixels.
            string frame = Path.Combine(output, "video-edited-frame.png");
            await MediaTools.FrameAsync(path, frame, .5, 1280, CancellationToken.None);

            using Bitmap image = new Bitmap(frame);
            Color pixel = image.GetPixel(40, 40);

            // The check requires a near-black pixel at (40, 40), with every channel below 20.
            Require(
                pixel.R < 20 && pixel.G < 20 && pixel.B < 20,
                "Video redaction was not applied");
        }

        internal async Task ExportVideoFormatsAsync()
        {
            // A short, muted, small project keeps each export in the loop fast.
            DorriTia.Core.VideoProject project =
                new DorriTia.Core.VideoProject
                {
                    Clips = new List<DorriTia.Core.VideoClip>
                    {
                        new DorriTia.Core.VideoClip { Path = videoPath, Start = 0, End = .8 }
                    },
                    Width = 160,
                    Height = 120,
                    Fps = 10,
                    Mute = true
                };

            // Each extension is exported in turn, and the check only requires a file larger than
            // 100 bytes for each.
            foreach (string extension in new[] { ".webm", ".gif", ".wav", ".mp3" })
            {
                string path = Path.Combine(output, "format" + extension);
                await MediaTools.ExportAsync(project, path, CancellationToken.None);

                Require(
                    File.Exists(path) && new FileInfo(path).Length > 100,
                    "Empty " + extension + " export");
            }
        }

        internal async Task VideoExportFailureAsync()
        {
            // The clip sets only End, so Start keeps its default value.
            DorriTia.Core.VideoProject project =
                new DorriTia.Core.VideoProject
                {
                    Clips = new List<DorriTia.Core.VideoClip>
                    {
                        new DorriTia.Core.VideoClip { Path = videoPath, End = 2 }
                    }
                };
            string destination = Path.Combine(output, "cancelled.mp4");
            // Writes known text at the destination so the check can tell whether the cancelled
            // export overwrote it.
            File.WriteAllText(destination, "keep previous file");
            using var cancel = new CancellationTokenSource();

            // The token is cancelled before export starts, so ExportAsync is expected to throw
            // OperationCanceledException.
            cancel.Cancel();
            bool cancelled = false;

            try { await MediaTools.ExportAsync(project, destination, cancel.Token); }
            catch (OperationCanceledException) { cancelled = true; }

            // Passes only when the export was cancelled and the placeholder text is still in the
            // destination file.
            Require(
                cancelled &&
                File.ReadAllText(destination) == "keep previous file",
                "Cancellation replaced existing destination");

            bool refused = false;

            try
            {
                // Exporting onto the project's own source path is expected to throw
                // InvalidOperationException with the message "KeepOriginal"; any other exception
                // type escapes this check.
                await MediaTools.ExportAsync(project, videoPath, CancellationToken.None);
            }
            catch (InvalidOperationException exception)
            when(exception.Message == "KeepOriginal")
            { refused = true; }
            
            Require(
                refused,
                "Source overwrite allowed");
        }

        internal async Task ImageWindowUiAsync()
        {
            // The save callback completes this source with the saved path. TrySetResult ignores
            // any later saves, so the first path wins.
            var saved = new TaskCompletionSource<string>();
            var editor = new DorriTia.App.ImageEditor(
                imagePath,
                output,
                new DorriTia.Core.Localizer("nl"),
                path => { saved.TrySetResult(path); return Task.CompletedTask; });
            using (editor)
            {
                // Shows the editor and pauses so it can finish laying out before the toolbar is
                // used.
                editor.Show();
                await Task.Delay(500);

                // Applies a crop from (0, 0) to (200, 150) straight through the diagnostic hook,
                // without any mouse input.
                editor.DiagnosticEdit(
                    new DorriTia.Core.ImageEdit
                    {
                        Tool = "Crop",
                        Points = new List<DorriTia.Core.EditPoint>
                        {
                            new DorriTia.Core.EditPoint(0,0), new DorriTia.Core.EditPoint(200,150)
                        }
                    });

                // Finds the toolbar as the first ToolStrip inside the editor's single
                // TableLayoutPanel that is not a StatusStrip. StatusStrip derives from ToolStrip,
                // so the filter is needed to skip it.
                var toolbar = editor.Controls
                    .OfType<TableLayoutPanel>().Single()
                    .Controls.OfType<ToolStrip>().First(x => x is not StatusStrip);

                // Buttons are found by their displayed text as looked up through window.l. If none
                // matches, First throws.
                toolbar.Items.OfType<ToolStripButton>()
                    .First(b => b.Text == window.l["Undo"]).PerformClick();

                // After undo the image should be back to its width before the crop, which the
                // check expects to be 480.
                using (Bitmap afterUndo = editor.DiagnosticImage())
                { Require(afterUndo.Width == 480, "Undo failed"); }

                toolbar.Items.OfType<ToolStripButton>()
                    .First(b => b.Text == window.l["Redo"]).PerformClick();

                // Redo reapplies the crop, bringing the width back to 200.
                using (Bitmap afterRedo = editor.DiagnosticImage())
                { Require(afterRedo.Width == 200, "Redo failed"); }

                await SaveWindowCaptureAsync(editor.Handle, "image-editor");

                toolbar.Items.OfType<ToolStripButton>()
                    .First(b => b.Text == window.l["SaveCopy"]).PerformClick();

                using Bitmap savedImage = new Bitmap(await saved.Task.WaitAsync(TimeSpan.FromSeconds(10)));
                // Waits up to 10 seconds for the save callback; if the wait runs out, WaitAsync
                // throws a TimeoutException. The copy must keep the cropped 200 by 150 size.
                Require(
                    savedImage.Width == 200 &&
                    savedImage.Height == 150,
                    "Save-copy did not export edited dimensions");

                // Closed explicitly before the using block disposes the editor.
                editor.Close();
            }
        }

        internal async Task VideoWindowUiAsync()
        {
            var saved = new TaskCompletionSource<string>();
            var source = videoPath;
            var info = await MediaTools.ProbeAsync(
                videoPath,
                CancellationToken.None);

            // The editor gets the probed fixture info with its source, and the save callback
            // completes the task source with the path it saved.
            var editor = new DorriTia.App.VideoEditor(
                source,
                info,
                output,
                new DorriTia.Core.Localizer("nl"),
                path => { saved.TrySetResult(path); return Task.CompletedTask; });

            // Shows the editor; the try block below ensures it is closed even if any step fails.
            editor.Activate();

            try
            {
                // Waits for the editor's diagnostic ready signal before capturing or pressing
                // buttons.
                await editor.DiagnosticReady();
                // The editor is a XAML window, so its native handle comes from WindowNative for
                // the capture.
                await SaveWindowCaptureAsync(WinRT.Interop.WindowNative.GetWindowHandle(editor), "video-editor");

                ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)
                    new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(
                        MainWindow.Descendants((H::Controls.Grid)editor.Content)
                            .OfType<H::Controls.Button>()
                            .Single(
                                (H::Controls.Button b) =>
                                    object.Equals(
                                        b.Tag,
                                        "video-save-copy")))
                    .GetPattern(
                        Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke))
                    .Invoke();

                // The save button is found by the Tag "video-save-copy" among the descendants of
                // the editor's root Grid; Single requires exactly one such button. It is pressed
                // through its automation peer's Invoke pattern, and the check then waits up to 60
                // seconds for the save callback.
                string savedPath = await saved.Task.WaitAsync(
                    TimeSpan.FromSeconds(60));

                var savedInfo = await MediaTools.ProbeAsync(
                    savedPath,
                    CancellationToken.None);

                // A saved duration above 2.8 seconds shows that the copy kept nearly all of the
                // 3-second fixture.
                Require(savedInfo.Duration > 2.8, "Editor save-copy lost clip content");
            }
            finally
            {
                editor.Close();
            }
        }

        internal async Task VideoLibraryUiAsync()
        {
            // Imports the fixture video into the library, so the Videos filter has at least one
            // item to show.
            await window.ImportFilesAsync([videoPath]);

            // The pause after navigating gives the gallery time to build its cards.
            window.Navigate("Videos");
            await Task.Delay(500);

            // Requires a non-empty gallery in which every card's Tag is a record marked as video.
            // An empty gallery fails the check too.
            Require(
                window.galleryCards.Count > 0 &&
                window.galleryCards.All(
                    c => ((DorriTia.Core.ScreenshotRecord)c.Item1.Tag).IsVideo),
                "Videos filter includes an image");

            await SaveWindowCaptureAsync(window.hwnd, "video-library");

            window.page = "Settings";
            // Settings pages edit a cloned draft, so switching tabs here does not change
            // window.settings.
            window.settingsDraft = MainWindow.Clone(window.settings);

            // For each tab, the check sets the tab, rebuilds the whole shell and waits before
            // capturing it.
            foreach (string tab in new string[] { "RecordingSettings", "ScrollingSettings" })
            {
                window.settingsTab = tab;
                window.BuildShell();
                await Task.Delay(400);
                await SaveWindowCaptureAsync(window.hwnd, "settings-" + tab);
            }
        }
    }

    private sealed partial class FixtureWindowChecks
    {
        /// <summary>The scroll dialog of the automatic scroll check and the target it scrolls.</summary>
        private sealed class NativeScrollState
        {
            /// <summary>
            /// Null until ScrollingDialogAsync stores the found target; ReadScrollPercent
            /// dereferences it without a null check.
            /// </summary>
            public ScrollTarget? target;
            public ScrollCaptureDialog dialog;

            /// <summary>Waits until the dialog has finished its current capture work.</summary>
            internal Task WaitUntilIdleAsync() => WaitForUiAsync(() => !dialog.DiagnosticBusy, 30_000);

            /// <summary>
            /// Reads the current vertical scroll percent from the target's scroll pattern;
            /// ScrollingDialogAsync calls it through Task.Run.
            /// </summary>
            internal double ReadScrollPercent() => target!.Pattern.Current.VerticalScrollPercent;
        }

        /// <summary>
        /// Native handle of the fixture window that the scrolling and recording checks act on.
        /// </summary>
        public nint fixtureHandle;

        public Microsoft.UI.Xaml.Controls.StackPanel? scrollContent;

        /// <summary>
        /// Gives these checks the output folder, the main window's settings and localization, and
        /// the window capture helper.
        /// </summary>
        public MediaChecks media;

        /// <summary>
        /// Builds a text dump of the fixture's accessibility tree. If no delegate was supplied, the
        /// first call creates one and stores it here, and later calls reuse it.
        /// </summary>
        public Func<string> describeTree;

        internal async Task ScrollingNativeAsync()
        {
            // Shows the fixture and brings it to the front, then pauses before capturing so it can
            // draw.
            Native.ShowWindow(fixtureHandle, 5);
            Native.SetForegroundWindow(fixtureHandle);
            await Task.Delay(400);
            await media.SaveWindowCaptureAsync(fixtureHandle, "scroll-fixture");

            // Records visibility, minimized state, bounds and the foreground handle before any
            // check runs, so the diagnostic file exists even if a later check fails.
            File.WriteAllText(
                Path.Combine(media.output, "fixture-state.txt"),
                $"visible={Native.IsWindowVisible(fixtureHandle)} iconic={Native.IsIconic(fixtureHandle)} bounds={Native.Bounds(fixtureHandle)} foreground={Native.GetForegroundWindow()} fixture={fixtureHandle}");

            // Requires the fixture window to be visible.
            Require(Native.IsWindowVisible(fixtureHandle), "Fixture hidden");

            // Looks for a scrollable element inside the fixture's bounds; a null result means none
            // was found.
            ScrollTarget? target = await ScrollingCapture.FindAsync(
                fixtureHandle,
                Native.Bounds(fixtureHandle));

            // When no target is found, the accessibility tree is dumped to scroll-uia.txt before
            // the check fails, so the failure can be traced.
            if (target is null)
            {
                string uiaDiagnostic = await Task.Run(
                    describeTree ?? (describeTree = delegate ()
                    {
                        // The dump state collects lines of text and uses the raw-view walker,
                        // which visits all elements rather than only control or content elements.
                        DumpState tree = default;

                        tree.lines = new List<string>();

                        tree.walker = AccessibilityApi.TreeWalker.RawViewWalker;

                        // Walks the tree from the fixture's root element at depth 0 and adds one
                        // line per element to tree.lines.
                        MainWindow.DumpAutomation(
                            AccessibilityApi.AutomationElement.FromHandle(fixtureHandle),
                            0,
                            ref tree);

                        return string.Join(Environment.NewLine, tree.lines);
                    }));

                File.WriteAllText(
                    Path.Combine(media.output, "scroll-uia.txt"),
                    uiaDiagnostic);
            }

            // Requires a scroll target to have been found.
            Require(target is not null, "No native scrollbar detected");

            // Accessibility calls run on a pool thread through Task.Run, off the calling thread.
            await Task.Run(delegate ()
            {
                // NoScroll leaves the horizontal position, so only the vertical position changes.
                target!.Pattern.SetScrollPercent(AccessibilityApi.ScrollPattern.NoScroll, 40);
            });

            await Task.Delay(300);

            // Waits briefly, then reads the new vertical scroll percent.
            double afterScroll = await Task.Run(
                delegate ()
            { return target!.Pattern.Current.VerticalScrollPercent; });

            // Scrolling was requested to 40 percent; anything above 30 passes, which allows for
            // how precisely the control can position its content.
            Require(afterScroll > 30, "Automatic scroll did not move content");

            // Puts the scroll position back where it was, so later checks start from the same
            // state.
            await Task.Run(
                delegate ()
            {
                target!.Pattern.SetScrollPercent(AccessibilityApi.ScrollPattern.NoScroll, target.OriginalPosition);
            });
        }

        internal async Task ScrollingDialogAsync()
        {
            // Holds the target and dialog together so WaitUntilIdleAsync and ReadScrollPercent can
            // reach them.
            NativeScrollState nativeScroll = new NativeScrollState();
            ScrollTarget? scrollTarget = await ScrollingCapture.FindAsync(
                fixtureHandle,
                Native.Bounds(fixtureHandle));
            nativeScroll.target = scrollTarget;

            Require(
                nativeScroll.target is not null,
                "Scroll target missing");

            // Takes the capture area from the target's bounds, minus 24 pixels at the right edge.
            Rectangle area = nativeScroll.target.Bounds;
            area.Width -= 24;

            // Changes are made on a clone, so capping the capture at 8 frames with a 200 delay
            // leaves the main window's own settings as they were.
            DorriTia.Core.AppSettings nativeSettings = MainWindow.Clone(
                media.window.settings);
            nativeSettings.Scrolling.MaxFrames = 8;
            nativeSettings.Scrolling.DelayMilliseconds = 200;

            nativeScroll.dialog = new ScrollCaptureDialog(
                fixtureHandle,
                area,
                nativeScroll.target,
                nativeSettings);

            // The using block disposes the dialog once the finally block has closed it.
            using (nativeScroll.dialog)
            {
                nativeScroll.dialog.Show();

                try
                {
                    await Task.Delay(300);
                    // Waits until the dialog is idle, then captures its initial controls.
                    await nativeScroll.WaitUntilIdleAsync();

                    await media.SaveWindowCaptureAsync(
                        nativeScroll.dialog.Handle,
                        "scroll-controls");

                    // The buttons sit in the dialog's single FlowLayoutPanel and are found by
                    // their localized text.
                    var buttons = nativeScroll.dialog.Controls
                        .OfType<FlowLayoutPanel>()
                        .Single();

                    buttons.Controls
                        .OfType<Button>()
                        .Single(b => b.Text == media.window.l["ScrollAutomatic"])
                        .PerformClick();

                    // Automatic capture runs until the dialog is idle again and must have
                    // collected at least 3 frames, within the 8-frame cap.
                    await nativeScroll.WaitUntilIdleAsync();

                    Require(
                        nativeScroll.dialog.DiagnosticFrameCount >= 3,
                        "Automatic capture did not collect enough frames");

                    // Pressing Save builds the stitched output; the check waits again for the
                    // dialog to go idle before reading it.
                    buttons.Controls
                        .OfType<Button>()
                        .Single(b => b.Text == media.window.l["Save"])
                        .PerformClick();

                    await Task.Delay(300);
                    await nativeScroll.WaitUntilIdleAsync();

                    // The stitched image must be taller than 1.5 times the capture area; for
                    // example, a 400-pixel-high area needs an output taller than 600 pixels.
                    Require(
                        nativeScroll.dialog.Output is not null &&
                        nativeScroll.dialog.Output.Height >
                        (area.Height * 1.5),
                        "Stitched screenshot missing content");

                    nativeScroll.dialog.Output.Save(
                        Path.Combine(
                            media.output,
                            "scroll-native-result.png"));

                    // The output bitmap is disposed after it is saved to disk.
                    nativeScroll.dialog.Output.Dispose();

                    // Reads the scroll percent on a pool thread after saving.
                    double afterScrollSave = await Task.Run<double>(
                        nativeScroll.ReadScrollPercent);

                    // Requires the target to be back within 1 percent of the position it had
                    // before capture.
                    Require(
                        Math.Abs(
                            afterScrollSave -
                            nativeScroll.target.OriginalPosition) < 1,
                        "Scroll position not restored");
                }
                finally
                {
                    // Closes the dialog even if a check fails.
                    nativeScroll.dialog.Close();
                }
            }
        }

        internal async Task RecordFixedRegionAsync()
        {
            // The recording area is 320 by 240, placed 60 pixels right of and 100 pixels below the
            // fixture window's top-left corner.
            Rectangle windowBounds = Native.Bounds(fixtureHandle);

            Rectangle recordArea = new Rectangle(
                windowBounds.X + 60,
                windowBounds.Y + 100,
                320,
                240);

            VideoRecorder recorder = new VideoRecorder();
            using (recorder)
            {
                string path = Path.Combine(
                    media.output,
                    "recorded-region.mp4");

                // Brings the fixture to the front so its content is what shows inside the recorded
                // screen area.
                Native.ShowWindow(fixtureHandle, 5);
                Native.SetForegroundWindow(fixtureHandle);
                await Task.Delay(400);

                // Removes a recording left from an earlier run; File.Delete does not throw if the
                // file is missing.
                File.Delete(path);

                // Records the screen area with software encoding at 10 frames per second. The
                // maximum width of 640 is above 320, so the check expects the area's size
                // unchanged.
                await recorder.StartAsync(
                    path,
                    IntPtr.Zero,
                    recordArea,
                    new DorriTia.Core.RecordingSettings
                    {
                        FramesPerSecond = 10,
                        MaxWidth = 640,
                        HardwareEncoding = false
                    });

                // Records for about 1.7 seconds before stopping.
                await Task.Delay(1700);

                recorder.Stop();

                // Waits up to 45 seconds for the recorder to finish writing; if the wait runs out,
                // WaitAsync throws a TimeoutException.
                await recorder.Completion.WaitAsync(TimeSpan.FromSeconds(45));

                var info = await MediaTools.ProbeAsync(
                    path,
                    CancellationToken.None);

                // The probed file must keep the exact 320 by 240 size of the area.
                Require(
                    info.Width == 320 && info.Height == 240,
                    "Region recorded incorrect dimensions");

                // A second recorder is given an area far off any screen, which StartAsync is
                // expected to refuse with InvalidOperationException.
                VideoRecorder invalidRecorder =
                    new VideoRecorder();
                using (invalidRecorder)
                {
                    bool refused = false;

                    try
                    {
                        await invalidRecorder.StartAsync(
                            Path.Combine(
                                media.output,
                                "invalid.mp4"),
                            IntPtr.Zero,
                            new Rectangle(
                                -100000,
                                -100000,
                                320,
                                240),
                            new DorriTia.Core.RecordingSettings());
                    }
                    catch (InvalidOperationException)
                    { refused = true; }

                    Require(
                        refused,
                        "Offscreen recording was accepted");
                }
            }
        }
    }
}
