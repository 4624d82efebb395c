/*
 * Drives the app's editors end to end from inside the main window and asserts on what they show
 * and export. EditorActionsRecorded saves an image record and a video record, checks that the
 * context menu follows the editor preference, and routes the same EditMedia action to the image
 * editor and then the video editor. VideoEditorRecorded opens a video editor directly, edits trim,
 * size and caption through its controls, and presses Done. It then probes the exported file and
 * samples one frame's pixels. Both methods take screenshots of each stage.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow:Window{
    /// <summary>
    /// Holds a WinForms surface and menu item; SaveAsync only completes saved with the given path,
    /// so a waiting caller receives the file the form produced.
    /// </summary>
    private sealed class AreaSelectionForm{
        public TaskCompletionSource<string> saved=new();
        public System.Windows.Forms.Control surface=null!;
        public System.Windows.Forms.ToolStripMenuItem resize=null!;
        public Task SaveAsync(string path){saved.TrySetResult(path);return Task.CompletedTask;}
        /// <summary>
        /// Looks up a non-public instance method of Control by name and calls it on surface with a
        /// single left-button event at p; a name that matches nothing fails at Invoke because of
        /// the null-forgiving lookup.
        /// </summary>
        public void Mouse(string name,System.Drawing.Point p){typeof(System.Windows.Forms.Control).GetMethod(name,System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance)!.Invoke(surface,[new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left,1,p.X,p.Y,0)]);}
        public void Resize()=>resize.PerformClick();
    }

private sealed class VideoEditorTestHost
{
    public TaskCompletionSource<string> saved = new();
}

    /// <summary>
    /// Every check depends on the earlier ones: the records must be saved before their menus and
    /// actions are used.
    /// </summary>
    private async Task EditorActionsRecorded(string png, string video)
    {
        var record = new ScreenshotRecord { FilePath = png, Title = "Editor action", Width = 640, Height = 360 };
        library.Save(record);
        settings.ShowEditorInContextMenu = false;
        // ScreenshotMenu is called again after each toggle, so each assertion inspects a menu
        // built while that setting value was in force.
        Assert(!ScreenshotMenu(record).Items.OfType<MenuFlyoutItem>().Any(i => Equals(i.Tag, "EditMedia")), "Editor hidden preference ignored");
        settings.ShowEditorInContextMenu = true;
        Assert(ScreenshotMenu(record).Items.OfType<MenuFlyoutItem>().Any(i => Equals(i.Tag, "EditMedia")), "Editor menu absent");
        // A PNG record with no MediaKind must open exactly one image editor; the same action on
        // the record marked "video" must open one media window instead.
        await ExecuteCaptureActionAsync(record, new CaptureAction("EditMedia"), hwnd, null, null);
        Assert(imageEditors.Count == 1, "Capture action failed to open image editor");
        imageEditors.Single().Close();
        var videoRecord = new ScreenshotRecord { FilePath = video, MediaKind = "video", Title = "Video action", Width = 640, Height = 360 };
        library.Save(videoRecord);
        await ExecuteCaptureActionAsync(videoRecord, new CaptureAction("EditMedia"), hwnd, null, null);
        Assert(mediaWindows.Count == 1, "Capture action failed to open video editor");
        mediaWindows.Single().Close();
        // settingsTab is set before Navigate so the settings page opens on the Editors tab that
        // the toggle check searches.
        settingsTab = "Editors";
        Navigate("Settings");
        await Screenshot(hwnd, "editor-settings");
        Assert(Descendants(root).OfType<ToggleSwitch>().Any(t => Equals(t.Header, l["EditorMenuOption"])), "Editor settings missing");
    }

    private async Task VideoEditorRecorded(string video, string outputDir)
    {
        var h = new VideoEditorTestHost();
        h.saved = new TaskCompletionSource<string>();
        var info = await MediaTools.ProbeAsync(video);
        var editor = new VideoEditor(video, info, outputDir, new Localizer("nl"), async p => h.saved.TrySetResult(p));
        editor.Activate();
        // Gives the window time to build its visual tree before Descendants searches it.
        await Task.Delay(800);
        var root = (Grid)editor.Content;
        try
        {
            // The trim pair is picked out as sliders from 0 to a positive maximum. At rest, start
            // sits below its maximum and end above its minimum, and that tells them apart.
            var trim = Descendants(root).OfType<Slider>().Where(s => s.Minimum == 0 && s.Maximum > 0).ToList();
            Assert(trim.Count == 2, "Trim sliders missing");
            var start = trim.Single(s => s.Value < s.Maximum);
            var end = trim.Single(s => s.Value > s.Minimum);
            start.Value = .5;
            end.Value = 1.5;
            // Slider values are seconds: end at 1.5 must show as 00:00:01.50, and trimming .5–1.5
            // should export about 1 s.
            Assert(Descendants(root).OfType<ListView>().Single().Items[0].ToString()!.Contains("00:00:01.50"), "Timeline label did not update");
            Descendants(root).OfType<Expander>().Single(x => x.Header == l["Resize"]).IsExpanded = true;
            await Task.Delay(200);
            // Preset index 2 must fill Width with 1280; typing 320 must then give Height 180
            // (16:9, like the 640×360 source) and reset the preset to index 0.
            Descendants(root).OfType<ComboBox>().Single(c => ((TextBlock)c.Header!).Text.Contains("Default size")).SelectedIndex = 2;
            Assert(Descendants(root).OfType<NumberBox>().Single(n => n.Header!.ToString()!.Contains("Width")).Value == 1280, "Preset ignored");
            Descendants(root).OfType<NumberBox>().Single(n => n.Header!.ToString()!.Contains("Width")).Value = 320;
            Assert(Descendants(root).OfType<NumberBox>().Single(n => n.Header!.ToString()!.Contains("Height")).Value == 180, "Aspect ratio not retained");
            Assert(Descendants(root).OfType<ComboBox>().Single(c => ((TextBlock)c.Header!).Text.Contains("Default size")).SelectedIndex == 0, "Manual size retained misleading preset");
            await Screenshot(WindowNative.GetWindowHandle(editor), "video-editor");
            // The scroll viewer is found by the Border tagged "video-trim" inside it.
            var scroll = Descendants(root).OfType<ScrollViewer>().First(s => Descendants(s).OfType<Border>().Any(b => b.Tag is string t && t.Contains("video-trim")));
            scroll.ChangeView(null, 420, null, true);
            await Screenshot(WindowNative.GetWindowHandle(editor), "video-format");
            var format = Descendants(root).OfType<Expander>().Single(x => x.Header == l["Format"]);
            format.IsExpanded = true;
            await Task.Delay(200);
            var panel = (StackPanel)format.Content!;
            // Caption settings: text "UI", X position 50, the second option in the combo, the
            // checkbox cleared, and opaque pure green.
            panel.Children.OfType<TextBox>().Single().Text = "UI";
            panel.Children.OfType<NumberBox>().Single(n => n.Header!.ToString()!.Contains("Position X")).Value = 50;
            panel.Children.OfType<ComboBox>().Single().SelectedIndex = 1;
            panel.Children.OfType<CheckBox>().Single().IsChecked = false;
            var color = panel.Children.OfType<Expander>().Single();
            color.IsExpanded = true;
            ((ColorPicker)color.Content!).Color = Windows.UI.Color.FromArgb(255, 0, 255, 0);
            await Task.Delay(200);
            scroll.ChangeView(null, scroll.ScrollableHeight, null, true);
            await Screenshot(WindowNative.GetWindowHandle(editor), "video-caption");
            Click(Descendants(root).OfType<Button>().Single(b => b.Content is string s && s.Contains("Done")));
            // Waits up to 60 s for the save callback; WaitAsync throws on timeout, which fails the
            // run.
            var output = await h.saved.Task.WaitAsync(TimeSpan.FromSeconds(60));
            var exported = await MediaTools.ProbeAsync(output);
            Assert(exported.Width == 320 && exported.Height == 180 && Math.Abs(exported.Duration - 1) < .2, "UI trim/resize not exported");
            var frame = Path.Combine(outputDir, "ui-caption.png");
            await MediaTools.FrameAsync(output, frame, .4, 1280);
            using var bmp = new System.Drawing.Bitmap(frame);
            int green = 0;
            // Scans a 120×80 block (9,600 pixels) and counts mid-green pixels with little red.
            // More than 20 hits mean the caption's colour and position reached the export.
            for (int x = 100; x < 220; x++) for (int y = 50; y < 130; y++)
                {
                    var px = bmp.GetPixel(x, y);
                    if (px.G is > 80 and < 180 && px.R < 35) green++;
                }

            Assert(green > 20, "UI caption color/opacity/position not exported");
        }
        finally { editor.Close(); }
    }
}
