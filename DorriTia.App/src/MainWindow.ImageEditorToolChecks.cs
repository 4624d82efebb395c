/*
 * Exercises an ImageEditor through its own buttons, toolbar, resize dialog and synthetic mouse
 * events, failing via Require when the image does not match. The AreaSelectionForm harness injects
 * mouse events on the canvas and holds the TaskCompletionSource used to learn the saved file path.
 * The checks must run in order, because each one builds on the image and undo history left by the
 * one before.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using DorriTia.Core;


namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    private async Task RunEditorValidationAsync(string png)
    {
        // harness.SaveAsync is given to the editor as its save callback, and the save path is
        // later awaited through harness.saved.
        AreaSelectionForm harness = new()
        {
            saved = new TaskCompletionSource<string>()
        };

        using ImageEditor editor = new(
            png,
            this.config.output,
            new Localizer("nl"),
            harness.SaveAsync);

        editor.Show();
        // Gives the form time to show and lay out, because the origin below depends on the canvas
        // ClientSize.
        await Task.Delay(250);

        List<System.Windows.Forms.Control> controls = WinFormsControls(editor).ToList();

        harness.surface = controls.Single(c => c.Name == "EditorCanvas");

        IEnumerable<System.Windows.Forms.ToolStrip> toolstrips =
            controls.OfType<System.Windows.Forms.ToolStrip>();

        System.Windows.Forms.ToolStrip toolbar =
            toolstrips.Single(t => t.Name == "EditorToolbar");

        // Draw through UI elements only.
        System.Drawing.Point origin = new(
            Math.Max(12, (harness.surface.ClientSize.Width - 640) / 2),
            Math.Max(12, (harness.surface.ClientSize.Height - 360) / 2));
        // The origin assumes a 640x360 image centred on the canvas, with 12 as the lowest offset.
        // For example, an 800x500 canvas gives an origin of (80, 70).
        controls.OfType<EditorButton>().Single(b => b.Name == "ToolArrow").PerformClick();

        // Mouse events are given in canvas coordinates. The drag runs from image point (40,40) to
        // (240,140).
        harness.Mouse("OnMouseDown", new System.Drawing.Point(origin.X + 40, origin.Y + 40));
        harness.Mouse("OnMouseMove", new System.Drawing.Point(origin.X + 240, origin.Y + 140));
        harness.Mouse("OnMouseUp", new System.Drawing.Point(origin.X + 240, origin.Y + 140));

        Require(
            controls.OfType<System.Windows.Forms.ListBox>().Single().Items.Count == 1,
            "Drawing via palette failed");

        using (Bitmap drawn = editor.DiagnosticImage())
        {
            // (140,90) is the midpoint of that drag, so the arrow stroke should cover this pixel.
            System.Drawing.Color pixel = drawn.GetPixel(140, 90);

            Require(pixel.G < 100, "Arrow missing from actual output");
        }

        // Crop.
        controls.OfType<EditorButton>().Single(b => b.Name == "ToolCrop").PerformClick();

        // Dragging from (20,20) to (320,220) selects a 300x200 area, which the check below
        // expects.
        harness.Mouse("OnMouseDown", new System.Drawing.Point(origin.X + 20, origin.Y + 20));
        harness.Mouse("OnMouseMove", new System.Drawing.Point(origin.X + 320, origin.Y + 220));
        harness.Mouse("OnMouseUp", new System.Drawing.Point(origin.X + 320, origin.Y + 220));

        using (Bitmap cropped = editor.DiagnosticImage())
        {
            Require(
                cropped.Width == 300 &&
                cropped.Height == 200,
                "Crop coordinates incorrect");
        }

        toolbar.Items.OfType<System.Windows.Forms.ToolStripButton>()
            .Single(b => b.Name == "Undo")
            .PerformClick();

        using (Bitmap undone = editor.DiagnosticImage())
        {
            // Undo should restore the image's full 640 width.
            Require(undone.Width == 640, "Crop undo failed");
        }

        // Redo puts the 300x200 crop back, and the resize works on that crop.
        toolbar.Items.OfType<System.Windows.Forms.ToolStripButton>()
            .Single(b => b.Name == "Redo")
            .PerformClick();

        harness.resize =
            toolbar.Items
                .OfType<System.Windows.Forms.ToolStripDropDownButton>()
                .SelectMany(
                    d => d.DropDownItems.OfType<System.Windows.Forms.ToolStripMenuItem>())
                .Single(m => m.Text == this.l["Resize"]);

        // BeginInvoke opens the resize dialog later on the editor's thread, so this method can
        // keep going and then find the form in OpenForms.
        editor.BeginInvoke(new Action(harness.Resize));
        await Task.Delay(300);

        System.Windows.Forms.Form resize =
            System.Windows.Forms.Application.OpenForms
                .Cast<System.Windows.Forms.Form>()
                .Single(f => f.Name == "EditorResize");

        List<System.Windows.Forms.NumericUpDown> inputs =
            WinFormsControls(resize)
                .OfType<System.Windows.Forms.NumericUpDown>()
                .ToList();

        // Setting the width to 450 should scale 300x200 by 1.5, which gives a linked height of
        // 300.
        inputs.Single(n => n.Name == "ResizeWidth").Value = 450;

        Require(
            inputs.Single(n => n.Name == "ResizeHeight").Value == 300,
            "Resize aspect ratio not maintained");

        await Screenshot(resize.Handle, "image-resize");

        WinFormsControls(resize)
            .OfType<System.Windows.Forms.Button>()
            .Single(b => b.Name == "ResizeApply")
            .PerformClick();

        await Task.Delay(150);

        using (Bitmap resized = editor.DiagnosticImage())
        {
            Require(
                resized.Width == 450 && resized.Height == 300,
                "Resize dialog failed to apply");
        }

        // Save flattened output exactly through toolbar.
        toolbar.Items.OfType<System.Windows.Forms.ToolStripButton>()
            .Single(b => b.Name == "Undo")
            .PerformClick();

        // After the Undo above removes the resize, the saved file should match the 300x200 crop.
        toolbar.Items.OfType<System.Windows.Forms.ToolStripButton>()
            .Single(b => b.Name == "SaveCopy")
            .PerformClick();

        // WaitAsync throws TimeoutException if no save finishes within ten seconds.
        string file = await harness.saved.Task.WaitAsync(TimeSpan.FromSeconds(10));

        using (Bitmap saved = new(file))
        {
            Require(
                saved.Width == 300 &&
                saved.Height == 200,
                "Saved crop differs from canvas");
        }

        editor.Close();
    }
}
