/*
 * Runs self-checks for the library window and the video tools, each check reporting through Must
 * with a message. The first method checks the theme and localisation of the recording-activity
 * dialog and the screenshot context menu. The others build annotations and video projects, render
 * or export them through MediaTools, and read pixels back at places worked out from the normalised
 * layer geometry. VideoToolPreviewDiagnosticAsync writes logo.png into the output folder and
 * VideoLogoSpeedProjectDiagnostic reads it from there, so the preview check must run first against
 * the same folder. The last method drives a live VideoEditor through its buttons, number boxes and
 * Diagnostic hooks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    async Task Diagnostic(DorriTia.Core.ScreenshotRecord record)
    {
        // Forcing Dark here is what the later checks compare the dialog and menu themes against.
        page = "Library"; selected = record; BuildShell(); Ui.SetTheme("Dark");
        // Polls every 50 ms for up to 5000 ms, so about 100 tries, until the rebuilt shell has a
        // XamlRoot; the dialog and menu below cannot open without one.
        var deadline = Environment.TickCount64 + 5000;
        while (root.XamlRoot is null && Environment.TickCount64 < deadline) await Task.Delay(50);
        Must(root.XamlRoot is not null, "Library did not attach to the window");
        // Exercise the real dialog once so localisation/theme bugs
        // cannot hide behind direct widget getters.
        var activity = new DorriTia.Core.ScreenshotRecord
        {
            MediaKind = "video",
            Activity = [new DorriTia.Core.RecordingActivityEntry
            {
                StartSeconds = 0, EndSeconds = 10, AppName = "Browser",
                WindowTitle = "Dashboard", Url = "https://example.com/dashboard"
            }]
        };
        // The dialog task is held and not awaited here, because awaiting it would block until the
        // dialog closes; the delay gives it time to open.
        var dialog = ShowRecordingActivityAsync(activity);
        await Task.Delay(500);
        Exception? activityProblem = null;
        try
        {
            // Any failure in this block, including a null dialog or a missing label, is caught so
            // that the dialog is still closed before the error surfaces.
            var d = recordingActivityDialog!;
            Must(d.ActualTheme == ElementTheme.Dark, "Activity dialog is light");
            // Single throws unless exactly one TextBlock shows the joined app name and URL, so a
            // duplicate label fails the check as surely as a missing one.
            var url = Descendants(d).OfType<TextBlock>().Single(t => t.Text == "Browser · https://example.com/dashboard");
            var c = ((SolidColorBrush)url.Foreground).Color;
            // A red channel above 160 is taken as light enough text on the dark dialog.
            Must(c.R > 160, "Activity URL is too dark");
            await Visual(hwnd, "activity-dark");
        }
        catch (Exception e) { activityProblem = e; }
        // The dialog is hidden and its task awaited first; then the captured error is rethrown
        // with its original stack trace.
        recordingActivityDialog?.Hide();
        await dialog;
        if (activityProblem is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(activityProblem).Throw();
        var menu = ScreenshotMenu(record);
        menu.ShowAt(root);
        await Task.Delay(200);
        // The finally block hides the menu even when the theme check throws.
        try { Must(menu.Items[0].ActualTheme == ElementTheme.Dark, "Context menu is light"); }
        finally { menu.Hide(); }
    }
    Task VideoToolPreviewDiagnosticAsync(string output)
    {
        // Every kind is drawn as a 640x360 layer at 50% opacity, and more than 20 non-transparent
        // pixels counts as something drawn.
        foreach (var kind in DorriTia.Core.VideoAnnotation.Kinds)
        {
            var a = new DorriTia.Core.VideoAnnotation
            { Kind = kind, Text = "VIDEO", FontSize = 22, Color = "#00FF00", Opacity = 50 };
            using var bitmap = VideoAnnotationRenderer.Render(a, 640, 360);
            var count = 0;
            for (var x = 0; x < bitmap.Width; x++)
                for (var y = 0; y < bitmap.Height; y++)
                    if (bitmap.GetPixel(x, y).A > 0) count++;
            Must(count > 20, $"Tool empty: {kind}");
            // A highlighter glows inside its rectangle; a redaction remains
            // solid. Checking those corners catches swapped annotation types.
            if (kind == "Highlight")
                Must(bitmap.GetPixel(10, 10).A is >= 126 and <= 128, "Wrong highlight alpha");
            // Although the colour is green at 50% opacity, a redaction must read alpha 255 and red
            // 0 at the same corner.
            if (kind == "Redact")
                Must(bitmap.GetPixel(10, 10).A == 255 && bitmap.GetPixel(10, 10).R == 0, "Redaction must stay opaque");
        }
        // This 50x50 solid blue PNG is also the watermark image for the logo and speed project
        // check.
        var logo = Path.Combine(output, "logo.png");
        using (var source = new System.Drawing.Bitmap(50, 50))
        using (var g = System.Drawing.Graphics.FromImage(source))
        {
            g.Clear(System.Drawing.Color.Blue);
            source.Save(logo, System.Drawing.Imaging.ImageFormat.Png);
        }
        // At opacity 50 the covered centre pixel must stay blue (B above 240) with alpha near 127.
        using var watermark = VideoAnnotationRenderer.Render(new() { Kind = "Watermark", ImagePath = logo, Opacity = 50, Width = .2, Height = .2 }, 640, 360);
        var pixel = watermark.GetPixel(watermark.Width / 2, watermark.Height / 2);
        Must(pixel.B > 240 && pixel.A is >= 126 and <= 128, "Logo opacity not retained");
        // All work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    async Task VideoExportRenderDiagnostic(string video, string output)
    {
        // In a 320x180 frame the highlight covers x 32–128 and y 18–72, so (50,40) lies inside it;
        // the arrow spans x 160–288 and y 36–126 for the whole 3 seconds.
        var project = new DorriTia.Core.VideoProject
        {
            Clips = [new() { Path = video, End = 3 }], Width = 320, Height = 180, Fps = 15,
            Annotations =
            [
                new() { Kind = "Highlight", Color = "#00FF00", Opacity = 50, X = .1, Y = .1, Width = .3, Height = .3, Start = .5, End = 1.5 },
                new() { Kind = "Arrow", Color = "#FF0000", X = .5, Y = .2, Width = .4, Height = .5, Start = 0, End = 3 }
            ]
        };
        var rendered = Path.Combine(output, "timed-layers.mp4");
        await MediaTools.ExportAsync(project, rendered, CancellationToken.None);
        // The highlight lasts from 0.5 to 1.5 s, so of these times it shows only at 1.0.
        foreach (var c in new[] { (At: .2, Visible: false), (At: 1.0, Visible: true), (At: 2.0, Visible: false) })
        {
            var path = Path.Combine(output, "timed-" + MediaTools.N(c.At) + ".png");
            await MediaTools.FrameAsync(rendered, path, c.At, 1280);
            using var bitmap = new System.Drawing.Bitmap(path);
            // Red pixels prove the arrow was present too, not merely
            // that part of a frame rendered.
            var pixel = bitmap.GetPixel(50, 40);
            // Full green at 50% opacity over a dark background blends to roughly 127, hence the
            // 105–150 band; hidden frames must stay under 15.
            Must(c.Visible ? pixel.G is > 105 and < 150 : pixel.G < 15, "Overlay timing/opacity wrong at " + c.At);
            var red = 0;
            // This scan window, x 170–280 and y 40–120, lies wholly inside the arrow's box.
            for (var x = 170; x < 280; x++) for (var y = 40; y < 120; y++) if (bitmap.GetPixel(x, y).R > 160) red++;
            Must(red > 20, "Arrow missing from export");
        }
        var still = Path.Combine(output, "edited-frame.png");
        // The same project is exported to a PNG path with the extra arguments; its green at
        // (50,40) must fall in almost the same band as the visible video frames.
        await MediaTools.ExportAsync(project, still, CancellationToken.None, null, 1d, null, true);
        using (var bitmap = new System.Drawing.Bitmap(still))
        {
            var g = bitmap.GetPixel(50, 40).G;
            Must(g is > 110 and < 145, "Edited still differs from output");
        }
        var segment = Path.Combine(output, "preview-segment.mp4");
        // Start 1.0 and length 1.0 cut global 1.0–2.0 out of the 3-second timeline.
        await MediaTools.ExportAsync(project, segment, CancellationToken.None, null, 1.0, 1.0);
        var info = await MediaTools.ProbeAsync(segment);
        Must(Math.Abs(info.Duration - 1) < .2, "Preview segment duration incorrect");
        // The one-second immediate preview must contain the highlight at its
        // beginning (global 0.5-1.5 shifted by 1.0) without overrunning into
        // global 1.5-2.0 at the segment end. Sample just inside the segment;
        // a frame at exactly its duration does not exist for a finite movie.
        var segmentFrame = Path.Combine(output, "segment-frame.png");
        await MediaTools.FrameAsync(segment, segmentFrame, .1, 1280);
        using (var bitmap = new System.Drawing.Bitmap(segmentFrame)) Must(bitmap.GetPixel(50, 40).G > 100, "Annotation timestamps shifted in segment");
        // 0.8 in the segment is global 1.8, after the highlight ends at 1.5, so the green must be
        // gone.
        await MediaTools.FrameAsync(segment, segmentFrame, .8, 1280);
        using (var bitmap = new System.Drawing.Bitmap(segmentFrame)) Must(bitmap.GetPixel(50, 40).G < 15, "Annotation stays beyond original end in segment");
        // After every export above, no file starting with ".dorritia-" may be left in the output
        // folder.
        Must(!Directory.EnumerateFiles(output, ".dorritia-*").Any(), "Export left partial file");
    }

    async Task VideoLogoSpeedProjectDiagnostic(string video, string output)
    {
        // Trimming 0.5–2.5 keeps 2 s of source, and speed 2 halves that to about 1 s. The
        // watermark covers x 192–256 and y 108–144, whose centre is (224,126), and its 0.2–0.8
        // window includes the 0.5 s frame.
        var project = new DorriTia.Core.VideoProject
        {
            Clips = [new() { Path = video, Start = .5, End = 2.5 }], Width = 320, Height = 180, Fps = 15, Speed = 2, FadeSeconds = .2,
            Annotations = [new() { Kind = "Watermark", ImagePath = Path.Combine(output, "logo.png"), X = .6, Y = .6, Width = .2, Height = .2, Start = .2, End = .8 }]
        };
        var json = Path.Combine(output, "layers.sevideo");
        // The export uses the project as reloaded from JSON, so any layer field the round trip
        // drops shows up in the checks below; Validate must return null.
        await File.WriteAllTextAsync(json, System.Text.Json.JsonSerializer.Serialize(project));
        var loaded = System.Text.Json.JsonSerializer.Deserialize<DorriTia.Core.VideoProject>(await File.ReadAllTextAsync(json))!;
        Must(loaded.Validate() is null, "Project failed reload");
        var result = Path.Combine(output, "logo-speed.mp4");
        await MediaTools.ExportAsync(loaded, result, CancellationToken.None);
        var info = await MediaTools.ProbeAsync(result);
        Must(Math.Abs(info.Duration - 1) < .2, "Speed/trim wrong");
        var frame = Path.Combine(output, "logo-speed.png");
        await MediaTools.FrameAsync(result, frame, .5, 1280);
        using var bitmap = new System.Drawing.Bitmap(frame);
        Must(bitmap.GetPixel(224, 126).B > 200, "Logo not rendered");
    }

    async Task VideoEditorCrossClipTimingDiagnostic(string video, string output)
    {
        var blue = Path.Combine(output, "blue.mp4");
        // Makes a 3-second solid blue 320x180 clip at 30 fps with ffmpeg's lavfi colour source, so
        // pixels from the second clip are easy to tell apart.
        await MediaTools.RunAsync("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i", "color=blue:size=320x180:rate=30", "-t", "3", "-c:v", "libopenh264", blue], default, null);
        // At speed 0.5 the 1 s first clip fills global 0–2 and the 1.5 s blue clip fills 2–5. The
        // highlight covers x 192–256 and y 36–72, from 1.75 to 2.25.
        var project = new DorriTia.Core.VideoProject
        {
            Clips =
            [
                new() { Path = video, Start = .25, End = 1.25 },
                new() { Path = blue, Start = 1.0, End = 2.5 }
            ],
            Width = 320, Height = 180, Fps = 30, Speed = .5, FadeSeconds = .2,
            Annotations = [new() { Kind = "Highlight", Color = "#FF0000", Opacity = 100, X = .6, Y = .2, Width = .2, Height = .2, Start = 1.75, End = 2.25 }]
        };
        var segment = Path.Combine(output, "cross-clip-preview.mp4");
        // The segment covers global 1.5–2.5.
        await MediaTools.ExportAsync(project, segment, CancellationToken.None, null, 1.5, 1);
        // Each tuple gives a segment time, whether blue is expected, and whether the highlight is
        // expected. For example, 0.3 maps to global 1.8: still the first clip, but inside the
        // highlight; 0.9 maps to 2.4: blue clip, highlight gone.
        foreach (var c in new[] { (0.1, false, false), (0.3, false, true), (0.6, true, true), (0.9, true, false) })
        {
            var frame = Path.Combine(output, "cross-frame.png");
            await MediaTools.FrameAsync(segment, frame, c.Item1, 1280);
            using var bitmap = new System.Drawing.Bitmap(frame);
            Must(c.Item2 ? bitmap.GetPixel(20, 20).B > 200 : bitmap.GetPixel(20, 20).B < 15, "Wrong clip at preview " + c.Item1);
            Must(c.Item3 ? bitmap.GetPixel(210, 50).R > 200 : bitmap.GetPixel(210, 50).R < 15, "Wrong global annotation time at " + c.Item1);
        }
    }
    async Task VideoEditorPublicBehaviourDiagnostic(string video, string output)
    {
        // The save callback completes this source; TrySetResult ignores repeated saves.
        var saved = new TaskCompletionSource<string>();
        var movie = video;
        var info = await MediaTools.ProbeAsync(video);
        var editor = new VideoEditor(movie, info, output, new DorriTia.Core.Localizer("nl"), path => { saved.TrySetResult(path); return Task.CompletedTask; });
        editor.Activate();
        try
        {
            await editor.DiagnosticReady();
            var root = (Grid)editor.Content;
            // Buttons are found by Tag, and Single demands exactly one match.
            Click(Descendants(root).OfType<Button>().Single(b => Equals(b.Tag, "video-tool-Arrow")));
            await Task.Delay(100);
            Must(editor.DiagnosticProject.Annotations.Count == 1 && editor.DiagnosticVisibleLayers == 1,
                 "Arrow did not appear immediately");
            Click(Descendants(root).OfType<Button>().Single(b => AutomationProperties.GetName(b) == l["Undo"]));
            await Task.Delay(100);
            Must(editor.DiagnosticProject.Annotations.Count == 0, "Undo annotation failed");
            Click(Descendants(root).OfType<Button>().Single(b => AutomationProperties.GetName(b) == l["Redo"]));
            await Task.Delay(100);
            Must(editor.DiagnosticProject.Annotations.Count == 1, "Redo annotation failed");
            // The highlight becomes the second annotation, which is why the checks below use index
            // 1.
            Click(Descendants(root).OfType<Button>().Single(b => Equals(b.Tag, "video-tool-Highlight")));
            await Task.Delay(100);
            // Mutate the real numerical properties, not the annotation object
            // directly. This exercises value-changed handlers and projection.
            Descendants(root).OfType<NumberBox>().Single(n => Equals(n.Header, l["OpacityPercent"])).Value = 60;
            Must(editor.DiagnosticProject.Annotations[1].Opacity == 60, "Property not applied");
            // With trim start 1, the highlight must drop out of the visible layers until the seek
            // to 1.5 brings both back.
            Descendants(root).OfType<NumberBox>().Single(n => Equals(n.Header, l["TrimStart"])).Value = 1;
            Must(editor.DiagnosticVisibleLayers == 1, "Layer visible before start");
            editor.DiagnosticSeek(1.5);
            await editor.DiagnosticReady();
            Must(editor.DiagnosticVisibleLayers == 2, "Timed layer missing from live canvas");
            // Drag deltas are normalised like X, so a 0.1 move must land X at 0.3 within 0.001; an
            // offset from letterboxing or pixel scaling would miss that.
            editor.DiagnosticDrag(.1, .1);
            Must(Math.Abs(editor.DiagnosticProject.Annotations[1].X - .3) < .001,
                 "Canvas move ignored letterboxing or scale");
            editor.DiagnosticDrag(.1, .1, resize: true);
            Must(Math.Abs(editor.DiagnosticProject.Annotations[1].Width - .4) < .001,
                 "Corner resize ignored canvas scale");
            // A drag far past the frame must still leave a valid layer inside the output bounds.
            editor.DiagnosticDrag(2, 2);
            Must(editor.DiagnosticProject.Annotations[1].IsValid, "Dragging escaped output bounds");
            GC.Collect(); GC.WaitForPendingFinalizers();
            foreach (var name in new[] { "Light", "Dark" })
            {
                Ui.SetTheme(name);
                await Task.Delay(400);
                // The Light and Dark passes both read the editor root's own brush, so a theme
                // change must reach it without rebuilding the window.
                var background = ((SolidColorBrush)((Panel)root).Background).Color;
                Must(name == "Dark" ? background.R < 50 : background.R > 240,
                     "Live theme did not reach editor background");
                var label = Descendants(root).OfType<TextBlock>().First(t => t.Text == l["VideoLayers"]);
                Must(name == "Dark" ? ((SolidColorBrush)label.Foreground).Color.R > 220 : ((SolidColorBrush)label.Foreground).Color.R < 50,
                     "Theme lost annotation label contrast");
                var path = Path.Combine(output, "video-workspace-" + name.ToLowerInvariant() + ".png");
                File.WriteAllBytes(path, ReadOnlySpan<byte>.Empty);
                await WindowCapture.SaveAsync(WinRT.Interop.WindowNative.GetWindowHandle(editor), path, false);
            }
            // Resizing to 1180x880 captures the compact layout after both themed captures.
            editor.AppWindow.Resize(new Windows.Graphics.SizeInt32(1180, 880));
            await Task.Delay(400);
            var resized = Path.Combine(output, "video-workspace-compact.png");
            File.WriteAllBytes(resized, ReadOnlySpan<byte>.Empty);
            await WindowCapture.SaveAsync(WinRT.Interop.WindowNative.GetWindowHandle(editor), resized, false);
            await editor.DiagnosticPlayback();
            await editor.DiagnosticReady();
            Ui.SetTheme("Light");
            Click(Descendants(root).OfType<Button>().Single(b => Equals(b.Tag, "video-save-copy")));
            // WaitAsync throws TimeoutException if no save arrives within 60 s.
            var saveCopy = await saved.Task.WaitAsync(TimeSpan.FromSeconds(60));
            Must(File.Exists(saveCopy), "Save copy missing");
            // The exports above were 320 wide, but the saved copy must come out 640 wide.
            Must((await MediaTools.ProbeAsync(saveCopy)).Width == 640, "Output width changed");
        }
        finally { Ui.SetTheme("Light"); editor.DiagnosticClose(); }
    }
}
