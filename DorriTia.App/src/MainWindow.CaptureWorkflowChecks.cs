/*
 * Drives real capture popups and the image editor as integration checks, asserting on their layout
 * and state and saving a screenshot of each window under test into the output folder.
 * ContinuousCaptureOutputTestAsync builds CapturePopup instances directly with a stubbed action
 * handler. VerifyCaptureWorkflowAsync goes through the window's own ExecuteCaptureActionAsync and
 * ShowCapturePopup, and checks the shared settingsStore, settings, library, capturePopups and
 * popupRecords state they change. VerifyUxProtocolAsync opens the editor once per language and
 * theme, collects named failures and reports them all in one exception.
 */
using Microsoft.UI;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Storage.Pickers;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Exercises one popup with six actions and a second with twenty. The stub handler finishes
    /// every action at once except Upload, which waits on a completion source the test controls.
    /// Ocr returns twelve repeated lines, which is long enough to force the result area open.
    /// </summary>
    internal async Task ContinuousCaptureOutputTestAsync(string capture, string output)
    {
        var record = new ScreenshotRecord
        {
            FilePath = capture,
            Title = "Dashboard — voorbeeld met een lange venstertitel",
            Width = 1920,
            Height = 1080,
            InLibrary = true
        };
        // Holding the Upload result open keeps an action in progress while the test asks the popup
        // to close.
        var pending = new TaskCompletionSource<string>();
        var popup = new CapturePopup(record, new List<CaptureAction>
        {
            new("Copy"),
            new("Ocr"),
            new("Upload"),
            new("SaveAs"),
            new("Barcode"),
            new("OpenLibrary")
        }, true, new("nl"), hwnd,
            (action, _) => action.Kind == "Upload"
                ? pending.Task
                : Task.FromResult(action.Kind == "Ocr" ? string.Join("\n", Enumerable.Repeat("Herkenbare tekst uit de gemaakte screenshot.", 12)) : "Gekopieerd"));
        // Set only by the Closed event, so it shows whether the close really happened or was
        // deferred.
        var closed = false;
        popup.Closed += (_, _) => closed = true;
        popup.Activate();
        // WaitAsync throws a TimeoutException if the preview is not ready within five seconds. The
        // extra delay gives layout time to settle before any sizes are measured.
        await popup.PreviewReady.WaitAsync(TimeSpan.FromSeconds(5));
        await Task.Delay(300);
        try
        {
            // Converts the physical window size to logical pixels. For example, at 144 DPI the
            // scale is 1.5, so a 690-pixel-high window counts as 460 and passes the 470 limit.
            var scale = Native.GetDpiForWindow(popup.Handle) / 96.0;
            var compactHeight = popup.AppWindow.Size.Height;
            if (compactHeight / scale > 470 || popup.ActionButtons.Count != 6)
                throw new Exception("Popup is not compact or lost configured actions");
            // Copy returns a short confirmation, which must not expand the result area.
            await popup.RunActionAsync(0);
            if (popup.ResultVisible)
                throw new Exception("Simple confirmation expanded the result area");
            // The long OCR text must open the result area and make the window taller than
            // compactHeight. The short delay allows that resize to happen before the heights are
            // compared.
            await popup.RunActionAsync(1);
            await Task.Delay(150);
            if (!popup.ResultVisible || popup.AppWindow.Size.Height <= compactHeight)
                throw new Exception("OCR result did not expand the popup");
            var popupImage = Path.Combine(output, "capture-popup-result.png");
            // Creates or empties the target file before SaveAsync writes the window image into it.
            File.WriteAllBytes(popupImage, []);
            await WindowCapture.SaveAsync(popup.Handle, popupImage, false);
            // Deliberately not awaited: Upload stays blocked on pending, so RequestClose arrives
            // mid-action. The popup must stay open and disable every action button while the
            // action runs.
            var withdrawal = popup.RunActionAsync(2);
            popup.RequestClose();
            if (closed || popup.ActionButtons.Any(b => b.IsEnabled)) throw new Exception("Popup closed or remained interactive during an action");
            // Releasing the upload lets the action finish. Once it has been awaited, the deferred
            // close must have completed.
            pending.SetResult("https://example.invalid/test-result");
            await withdrawal;
            if (!closed) throw new Exception("Deferred close was not completed");
        }
        finally { if (!closed) { pending.TrySetResult(""); popup.Close(); } }
        // Twenty actions with long labels check that the popup height stays within 640 logical
        // pixels and that no button is dropped.
        var many = Enumerable.Range(0, 20).Select(i => new CaptureAction("Copy") { Label = "Un libellé personnalisé très long pour cette action " + i }).ToList();
        // No action is run on this popup, so the handler only needs to return a fixed result.
        var compact = new CapturePopup(record, many, false, new("fr"), hwnd, (_, _) => Task.FromResult("OK"));
        compact.Activate();
        // This popup is measured after a fixed delay rather than after waiting on PreviewReady.
        await Task.Delay(300);
        try
        {
            var scale = Native.GetDpiForWindow(compact.Handle) / 96.0;
            if (compact.AppWindow.Size.Height / scale > 640 || compact.ActionButtons.Count != 20)
                throw new Exception("Many actions exceeded the bounded popup or were lost");
            var image = Path.Combine(output, "capture-popup-many-actions.png");
            File.WriteAllBytes(image, []);
            await WindowCapture.SaveAsync(compact.Handle, image, false);
        }
        finally { compact.Close(); }
    }

    /// <summary>
    /// First checks browser URLs, then refuses to go on unless the settings root is exactly
    /// output/integration-profile. The comparison ignores case. This matters because the check
    /// redirects settings.StorageFolder and writes capture files into the pending folder under that
    /// root.
    /// </summary>
    internal async Task VerifyCaptureWorkflowAsync(string capture, string output)
    {
        await CheckBrowserUrlsAsync(output);
        var profile = Path.Combine(output, "integration-profile");
        if (!Path.GetFullPath(settingsStore.Root).Equals(profile, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Requires isolated integration profile");
        // Sends saved captures into the output folder, so the test never writes into a real
        // storage location.
        settings.StorageFolder = Path.Combine(output, "saved-captures");
        var pendingFolder = Path.Combine(settingsStore.Root, "pending");
        Directory.CreateDirectory(pendingFolder);
        var temporary = Path.Combine(pendingFolder, "workflow.png");
        // Overwrite is allowed, so a file left over from an earlier run is simply replaced.
        File.Copy(capture, temporary, true);
        var record = new ScreenshotRecord { FilePath = temporary, Title = "Workflow test", Width = 800, Height = 600 };
        // Runs the Save action on a capture that still sits in the pending folder.
        await ExecuteCaptureActionAsync(record, new CaptureAction("Save"), hwnd);
        // Save must move the temporary capture out of the pending folder, mark the record as in
        // the library and keep it findable outside the trash.
        if (!record.InLibrary || !File.Exists(record.FilePath) || File.Exists(temporary) ||
            !library.Query(new LibraryFilter(Trash: false)).Any(x => x.Id == record.Id)) throw new Exception("Save did not persist the capture");
        var exportFolder = Path.Combine(output, "action-exports");
        // The check below only requires that some PNG file exists in the export folder; it does
        // not look for a specific file name.
        await ExecuteCaptureActionAsync(record, new CaptureAction("SaveTo") { Folder = exportFolder }, hwnd);
        if (!Directory.EnumerateFiles(exportFolder, "*.png").Any()) throw new Exception("Save-to did not export");
        // A second pending copy is used to test how a popup cleans up a capture that was never
        // saved to the library.
        temporary = Path.Combine(pendingFolder, "popup.png");
        File.Copy(capture, temporary, true);
        var temporaryRecord = new ScreenshotRecord
        {
            FilePath = temporary,
            Title = "Temporary popup",
            Width = 800,
            Height = 600
        };
        // The check assumes the popup just shown is the last entry in capturePopups. The cast is
        // needed to reach PreviewReady.
        ShowCapturePopup(temporaryRecord);
        var popup = capturePopups.Last();
        await ((CapturePopup)popup).PreviewReady.WaitAsync(TimeSpan.FromSeconds(5));
        await Task.Delay(300);
        var popupImage = Path.Combine(output, "capture-popup.png");
        File.WriteAllBytes(popupImage, []);
        // The popup is typed as a plain Window here, so its handle comes from WindowNative rather
        // than from a Handle property.
        await WindowCapture.SaveAsync(WinRT.Interop.WindowNative.GetWindowHandle(popup), popupImage, false);
        popup.Close();
        // Closing the popup of an unsaved capture must delete its pending file and drop its id
        // from popupRecords.
        if (File.Exists(temporary) || popupRecords.Contains(temporaryRecord.Id)) throw new Exception("Temporary popup image not cleaned up");
    }

    /// <summary>
    /// Check runs each named test and catches and logs its exception, so one failure does not stop
    /// the checks that follow. All failures are reported together at the end.
    /// </summary>
    internal async Task VerifyUxProtocolAsync(string output)
    {
        var results = new List<(string name, bool pass, string error)>();
        async Task Check(string name, Func<Task> test)
        {
            try
            {
                await test(); results.Add((name, true, ""));
            }
            catch (Exception exception) { App.Log(exception); results.Add((name, false, exception.ToString())); }
        }
        // Waits 400 ms so the window can repaint, then saves it as output/name.png.
        async Task Capture(nint handle, string name)
        {
            await Task.Delay(400);
            var file = Path.Combine(output, name + ".png");
            File.WriteAllBytes(file, []);
            await WindowCapture.SaveAsync(handle, file, false);
        }
        await Check("multi-panel-workspace-actions", async () =>
        {
            // Draws a synthetic 960x640 dashboard so the editor has real content to show. It has a
            // header band, three cards and four bars whose widths shrink by 55 each: 350, 295, 240
            // and 185.
            var sample = Path.Combine(output, "workspace-source.png");
            using (var bitmap = new System.Drawing.Bitmap(960, 640))
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.FromArgb(245, 248, 252));
                using var header = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0, 120, 212));
                graphics.FillRectangle(header, 0, 0, 960, 90);
                using var title = new System.Drawing.Font("Segoe UI", 24, System.Drawing.FontStyle.Bold);
                using var body = new System.Drawing.Font("Segoe UI", 14);
                using var text = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(30, 45, 65));
                graphics.DrawString("Project overview", title, System.Drawing.Brushes.White, 32, 24);
                graphics.DrawString("A clear view of your work", title, text, 32, 120);
                graphics.DrawString("Review progress, capture ideas and share your feedback.", body, text, 32, 175);
                for (var i = 0; i < 3; i++)
                {
                    graphics.FillRectangle(System.Drawing.Brushes.White, 32 + i * 305, 235, 285, 140);
                    graphics.DrawString(new[] { "Completed", "In progress", "Planned" }[i], body, text, 52 + i * 305, 255);
                    graphics.DrawString(new[] { "24", "08", "12" }[i], title, header, 52 + i * 305, 298);
                }
                graphics.FillRectangle(System.Drawing.Brushes.White, 32, 400, 895, 200);
                for (var i = 0; i < 4; i++)
                {
                    graphics.DrawString("Project milestone 0" + (i + 1), body, text, 52, 425 + i * 38);
                    graphics.FillRectangle(header, 480, 433 + i * 38, 350 - i * 55, 12);
                }
                bitmap.Save(sample);
            }
            // Three languages times two themes gives six editor runs. Each run saves a screenshot
            // named workspace-language-theme.
            foreach (var language in new[] { "nl", "de", "fr" })
            {
                foreach (var theme in new[] { "Light", "Dark" })
                {
                    // The theme is set before the editor is built, so the new controls pick it up.
                    Ui.SetTheme(theme);
                    var loc = new Localizer(language);
                    // The using statement disposes the editor even when a check throws partway
                    // through a run.
                    using var editor = new ImageEditor(sample, output, loc, _ => Task.CompletedTask);
                    editor.Show(); await Task.Delay(250);
                    // Sizes the client area to 1040x680 logical pixels. For example, at 120 DPI
                    // the scale is 1.25, giving 1300x850 device pixels.
                    var scale = editor.DeviceDpi / 96f; editor.ClientSize = new System.Drawing.Size((int)(1040 * scale), (int)(680 * scale)); await Task.Delay(150);
                    // Yields every descendant control depth-first: each child comes before its own
                    // children.
                    static IEnumerable<System.Windows.Forms.Control> Walk(System.Windows.Forms.Control parent)
                    {
                        foreach (System.Windows.Forms.Control child in parent.Controls)
                        {
                            yield return child;
                            foreach (var descendant in Walk(child)) yield return descendant;
                        }
                    }
                    var controls = Walk(editor).ToList();
                    // Single throws if there is no match or more than one, so a missing or
                    // duplicated control also fails the check.
                    var active = controls.OfType<System.Windows.Forms.ComboBox>().Single(c => c.Name == "ActiveTool");
                    var tools = controls.OfType<EditorButton>().Where(b => b.Name.StartsWith("Tool")).ToList();
                    // Exactly fifteen buttons whose names start with Tool must exist.
                    if (tools.Count != 15) throw new Exception("Tool palette incomplete");
                    // Each tool is clicked after its button's host is scrolled into view inside
                    // the rail. The ActiveTool combo box must then point at the same tool, and
                    // that button must be the only selected one. The multiline text box may be
                    // visible only for Text, and IconChoice only for Icon.
                    foreach (var name in ImageEditing.Tools)
                    {
                        var button = tools.Single(b => b.Name == "Tool" + name);
                        ((System.Windows.Forms.ScrollableControl)button.Parent!.Parent!).ScrollControlIntoView(button.Parent);
                        button.PerformClick();
                        if (ImageEditing.Tools[active.SelectedIndex] != name || !button.Selected || tools.Count(b => b.Selected) != 1) throw new Exception("Tool selection not synchronized: " + name);
                        if (controls.OfType<System.Windows.Forms.TextBox>().Single(t => t.Multiline).Visible != (name == "Text")) throw new Exception("Text input visibility incorrect");
                        if (controls.Single(c => c.Name == "IconChoice").Visible != (name == "Icon")) throw new Exception("Icon input visibility incorrect");
                    }
                    var toolbar = controls.OfType<System.Windows.Forms.ToolStrip>().Single(t => t.Name == "EditorToolbar");
                    // At this window size, no toolbar item may be pushed into the overflow menu.
                    if (toolbar.Items.Cast<System.Windows.Forms.ToolStripItem>().Any(i => i.Placement == System.Windows.Forms.ToolStripItemPlacement.Overflow)) throw new Exception("Important toolbar action overflows");
                    // Counts the menu items across all the toolbar's drop-down buttons; together
                    // they must total fourteen.
                    if (toolbar.Items.OfType<System.Windows.Forms.ToolStripDropDownButton>().Sum(d => d.DropDownItems.OfType<System.Windows.Forms.ToolStripMenuItem>().Count()) != 14) throw new Exception("Image/filter/export commands missing");
                    var inspector = controls.Single(c => c.Name == "EditorInspector");
                    var surface = (System.Windows.Forms.ScrollableControl)controls.Single(c => c.Name == "EditorCanvas");
                    // The canvas must be wider than 400 logical pixels and must end before the
                    // inspector's left edge.
                    if (surface.Width <= 400 * scale || surface.Right > inspector.Left) throw new Exception("Canvas obscured by inspector");
                    if (surface.HorizontalScroll.Visible || surface.VerticalScroll.Visible) throw new Exception("Fitted canvas has scrollbars");
                    // On a fresh document, the ApplyStyle button and Undo must both be disabled.
                    // The button is found by its localized text, so it depends on that localizer
                    // key.
                    if (controls.OfType<EditorButton>().Single(b => b.Text == loc["ApplyStyle"]).Enabled || toolbar.Items.OfType<System.Windows.Forms.ToolStripButton>().Single(b => b.Name == "Undo").Enabled) throw new Exception("Empty document actions should be disabled");
                    var toolRail = (System.Windows.Forms.ScrollableControl)tools[0].Parent!.Parent!;
                    // Each tool button must fit inside the rail's client width minus its
                    // horizontal padding, so a scrollbar cannot cover it.
                    if (tools.Any(b => b.Width > toolRail.ClientSize.Width - toolRail.Padding.Horizontal)) throw new Exception("Tool buttons clipped by scrollbar");
                    // Selects Text and scrolls the rail back to the top, so the screenshot shows
                    // the text input and the first tools.
                    tools.Single(b => b.Name == "ToolText").PerformClick();
                    ((System.Windows.Forms.ScrollableControl)tools[0].Parent!.Parent!).AutoScrollPosition = new System.Drawing.Point(0, 0);
                    await Capture(editor.Handle, "workspace-" + language + "-" + theme.ToLowerInvariant());
                    var zoom = controls.OfType<System.Windows.Forms.ComboBox>().Single(c => c.Name == "EditorZoom");
                    // Index 4 must turn on AutoScroll with a minimum width larger than the
                    // surface, which allows panning. Switching back to index 0 must remove the
                    // horizontal scrollbar again.
                    zoom.SelectedIndex = 4; await Task.Delay(50);
                    if (!surface.AutoScroll || surface.AutoScrollMinSize.Width <= surface.Width) throw new Exception("Fixed zoom does not allow panning");
                    zoom.SelectedIndex = 0; await Task.Delay(50);
                    if (surface.HorizontalScroll.Visible) throw new Exception("Fit did not clear previous zoom scrolling");
                    // The multiline input's red channel must be 255 in Light theme and must match
                    // FormsTheme.Surface in Dark theme.
                    if (controls.OfType<System.Windows.Forms.TextBox>().Single(t => t.Multiline).BackColor.R != (theme == "Light" ? 255 : FormsTheme.Surface.R)) throw new Exception("Input did not follow theme");
                    editor.Close();
                }
            }
            // Restores the Light theme once all six runs have finished.
            Ui.SetTheme("Light");
        });
        // Each failure is reported as name: error, one per line, in a single exception.
        var failures = results.Where(r => !r.pass).ToList();
        if (failures.Count > 0)
            throw new Exception(string.Join(Environment.NewLine, failures.Select(f => f.name + ": " + f.error)));
    }
}
