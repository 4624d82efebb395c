/*
 * Renders an image-editing project by loading its source bitmap and replaying the edit list in
 * order. Each edit either replaces the working bitmap or draws onto it. Whole-image edits (rotate,
 * flip, resize, colour matrices) swap in a new bitmap. Point-based tools use the first and last
 * points as a rectangle clipped to the current image, so earlier crops and resizes shift the
 * meaning of later coordinates. Inputs are bounded before use, and any exception disposes the
 * working bitmap. BoxBlur serves the Blur tool.
 */
using Color = System.Drawing.Color;
using DorriTia.Core;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace DorriTia.App;

static class ImageEditing
{
    /// <summary>
    /// Names of point-based tools; an edit whose tool is neither here nor handled by an earlier
    /// branch has no effect.
    /// </summary>
    internal static readonly string[] Tools = ["Pen", "Arrow", "Rectangle", "Ellipse", "Highlight", "Text", "Number", "Redact", "Pixelate", "Blur", "Crop", "Line", "DoubleArrow", "Icon", "Spotlight"];
    /// <summary>
    /// Maps icon names to the glyphs drawn by the Icon tool; unknown names fall back to the check
    /// mark.
    /// </summary>
    internal static readonly Dictionary<string, string> Icons = new()
    {
        ["Check"] = "✓",
        ["Cross"] = "✕",
        ["Star"] = "★",
        ["Heart"] = "♥",
        ["Info"] = "ⓘ",
        ["Warning"] = "⚠",
        ["Phone"] = "☎",
        ["Mail"] = "✉",
        ["Arrow"] = "➜",
        ["Circle"] = "●",
    };
    internal static Bitmap Render(ImageProject project)
    {
        // Version and edit-count limits throw before the source is opened.
        if (project.Version != 1 || project.Edits.Count > 200) throw new InvalidOperationException("InvalidProject");
        using var source = new Bitmap(project.Source);
        // The pixel count is computed as a long so large dimensions cannot overflow int before the
        // 80 million cap is checked.
        if ((long)source.Width * source.Height > 80_000_000L) throw new InvalidOperationException("ImageTooLarge");
        // A working copy, so the source is released at the end of its using scope; every branch
        // that replaces it disposes the old one.
        var bitmap = new Bitmap(source);
        try
        {
        foreach (var edit in project.Edits)
        {
            // Opacity may be null, which passes this check and later picks a per-tool default.
            if (!float.IsFinite(edit.Width) || edit.Opacity is < 0 or > 100 || edit.FontFamily.Length > 128 || edit.Text.Length > 10000) throw new InvalidOperationException("InvalidProject");
            if (edit.Points.Count > 20000 || edit.Points.Any(p => !float.IsFinite(p.X) || !float.IsFinite(p.Y) || Math.Abs(p.X) > 100000 || Math.Abs(p.Y) > 100000)) throw new InvalidOperationException("InvalidProject");
            // Value 1 rotates clockwise by 90 degrees and any other value rotates
            // counterclockwise; Flip likewise uses 1 for horizontal and anything else for
            // vertical.
            if (edit.Tool == "Rotate") bitmap.RotateFlip(edit.Value == 1 ? RotateFlipType.Rotate90FlipNone : RotateFlipType.Rotate270FlipNone);
            else if (edit.Tool == "Flip") bitmap.RotateFlip(edit.Value == 1 ? RotateFlipType.RotateNoneFlipX : RotateFlipType.RotateNoneFlipY);
            else if (edit.Tool == "Resize") { if (edit.Value < 1 || edit.Size < 1 || (long)edit.Value * edit.Size > 80_000_000L || edit.Value > 30_000 || edit.Size > 30_000) throw new InvalidOperationException("ImageTooLarge"); var resized = new Bitmap(edit.Value, edit.Size); using (var g = Graphics.FromImage(resized)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(bitmap, 0, 0, resized.Width, resized.Height); } bitmap.Dispose(); bitmap = resized; }
            else if (edit.Tool is "Grayscale" or "Brightness" or "Contrast")
            {
                // Value is clamped to -100..100 and mapped to t in -1..1. For example, Value 50
                // gives t 0.5, a contrast scale of 1.5 and an offset of -0.25. Mid-grey 0.5 stays
                // at 0.5, while 1.0 becomes 1.25 and clips.
                var t = Math.Clamp(edit.Value, -100, 100) / 100f;
                var scale = 1 + t;
                var offset = 0.5f * (1 - scale);
                // Grayscale uses the luma weights and ignores Value, and Brightness adds t to each
                // colour channel. GDI+ colour matrices act on row vectors, so the fifth row holds
                // the translation.
                var matrix = edit.Tool == "Grayscale"
                    ? new[] { new[] { .299f, .299f, .299f, 0f, 0f }, new[] { .587f, .587f, .587f, 0f, 0f }, new[] { .114f, .114f, .114f, 0f, 0f }, new[] { 0f, 0f, 0f, 1f, 0f }, new[] { 0f, 0f, 0f, 0f, 1f } }
                    : edit.Tool == "Contrast"
                        ? new[] { new[] { scale, 0f, 0f, 0f, 0f }, new[] { 0f, scale, 0f, 0f, 0f }, new[] { 0f, 0f, scale, 0f, 0f }, new[] { 0f, 0f, 0f, 1f, 0f }, new[] { offset, offset, offset, 0f, 1f } }
                        : new[] { new[] { 1f, 0f, 0f, 0f, 0f }, new[] { 0f, 1f, 0f, 0f, 0f }, new[] { 0f, 0f, 1f, 0f, 0f }, new[] { 0f, 0f, 0f, 1f, 0f }, new[] { t, t, t, 0f, 1f } };
                // Drawing through ImageAttributes into a fresh bitmap applies the matrix; the old
                // bitmap is then released.
                var processed = new Bitmap(bitmap.Width, bitmap.Height);
                using (var g = Graphics.FromImage(processed)) using (var attributes = new ImageAttributes()) { attributes.SetColorMatrix(new ColorMatrix(matrix)); g.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, attributes); }
                bitmap.Dispose();
                bitmap = processed;
            }
            else if (Tools.Contains(edit.Tool) && edit.Points.Count > 0)
            {
            var a = edit.Points[0];
            var b = edit.Points[^1];
            // The first and last points span the rectangle, truncated to integers and clipped to
            // the current bitmap; a rectangle fully outside the image becomes empty.
            var rect = Rectangle.Intersect(new Rectangle((int)Math.Min(a.X, b.X), (int)Math.Min(a.Y, b.Y), (int)Math.Abs(b.X - a.X), (int)Math.Abs(b.Y - a.Y)), new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            if (edit.Tool == "Crop")
            {
                // A crop under 2 pixels in either dimension after clipping aborts the whole render
                // rather than being skipped.
                if (rect.Width < 2 || rect.Height < 2) throw new InvalidOperationException("InvalidCrop");
                var cropped = bitmap.Clone(rect, PixelFormat.Format32bppArgb);
                bitmap.Dispose();
                bitmap = cropped;
                continue;
            }
            if (edit.Tool is "Pixelate" or "Blur")
            {
                // An empty clipped area leaves the image unchanged.
                if (rect.Width < 1 || rect.Height < 1) continue;
                using var region = bitmap.Clone(rect, PixelFormat.Format32bppArgb);
                // The block size is clamped to 4..64, and Blur uses half of it as the radius,
                // clamped to 2..24; Size 20 gives radius 10.
                var size = Math.Clamp(edit.Size, 4, 64);
                if (edit.Tool == "Blur") BoxBlur(region, Math.Clamp(size / 2, 2, 24));
                else
                {
                    // Pixelate shrinks the region by the block size and scales it back with
                    // nearest neighbour, so each sample becomes a solid block; a 100x50 area with
                    // size 10 becomes 10x5.
                    using var small = new Bitmap(Math.Max(1, rect.Width / size), Math.Max(1, rect.Height / size));
                    using (var sg = Graphics.FromImage(small))
                    {
                        sg.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        sg.DrawImage(region, 0, 0, small.Width, small.Height);
                    }
                    using var rg = Graphics.FromImage(region);
                    rg.InterpolationMode = InterpolationMode.NearestNeighbor;
                    rg.PixelOffsetMode = PixelOffsetMode.Half;
                    rg.DrawImage(small, 0, 0, region.Width, region.Height);
                }
                using var graphics = Graphics.FromImage(bitmap);
                // The processed copy is pasted back unscaled at the rectangle's top-left corner.
                graphics.DrawImageUnscaled(region, rect.Location);
                continue;
            }
            using var g = Graphics.FromImage(bitmap);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Opacity is a percentage mapped to alpha. When it is missing, Highlight defaults to
            // 33 (alpha 84) and other tools to 100 (alpha 255). The colour is parsed from an
            // HTML-style string.
            var fill = Color.FromArgb((int)Math.Round(255 * (edit.Opacity ?? (edit.Tool == "Highlight" ? 33 : 100)) / 100d), ColorTranslator.FromHtml(edit.Color));
            // Stroke width is clamped to 1..100, with round caps and joins.
            using var pen = new Pen(fill, Math.Clamp(edit.Width, 1, 100)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            using var brush = new SolidBrush(fill);
            switch (edit.Tool)
            {
                case "Pen":
                    // A single-point pen stroke becomes a dot whose diameter is the pen width.
                    if (edit.Points.Count > 1) g.DrawLines(pen, edit.Points.Select(p => new PointF(p.X, p.Y)).ToArray());
                    else g.FillEllipse(brush, a.X - pen.Width / 2, a.Y - pen.Width / 2, pen.Width, pen.Width);
                    break;
                case "Line":
                    g.DrawLine(pen, a.X, a.Y, b.X, b.Y);
                    break;
                case "DoubleArrow":
                case "Arrow":
                    // DoubleArrow puts the same arrowhead cap on both ends; the cap is disposed
                    // after the line is drawn.
                    using (var cap = new AdjustableArrowCap(4, 5, true))
                    {
                        pen.CustomEndCap = cap;
                        if (edit.Tool == "DoubleArrow") pen.CustomStartCap = cap;
                        g.DrawLine(pen, a.X, a.Y, b.X, b.Y);
                    }
                    break;
                case "Rectangle":
                    // Zero-size rectangles are skipped, and Filled chooses a fill over an outline.
                    if (rect.Width > 0 && rect.Height > 0) { if (edit.Filled) g.FillRectangle(brush, rect); else g.DrawRectangle(pen, rect); }
                    break;
                case "Ellipse":
                    if (rect.Width > 0 && rect.Height > 0) { if (edit.Filled) g.FillEllipse(brush, rect); else g.DrawEllipse(pen, rect); }
                    break;
                case "Highlight":
                    g.FillRectangle(brush, rect);
                    break;
                case "Spotlight":
                    // Spotlight covers everything outside the rectangle with black at the edit's
                    // alpha and leaves the rectangle itself untouched.
                    using (var outside = new Region(new Rectangle(0, 0, bitmap.Width, bitmap.Height)))
                    using (var dim = new SolidBrush(Color.FromArgb(fill.A, Color.Black)))
                    {
                        outside.Exclude(rect);
                        g.FillRegion(dim, outside);
                    }
                    break;
                case "Redact":
                    // Redact always paints opaque black, ignoring colour and opacity, with
                    // antialiasing off so no partially transparent edge pixels remain.
                    g.SmoothingMode = SmoothingMode.None;
                    g.FillRectangle(Brushes.Black, rect);
                    break;
                case "Text":
                    // Font size is in pixels, clamped to 8..200, and the text's top-left corner
                    // sits at the first point.
                    using (var font = new Font(edit.FontFamily, Math.Clamp(edit.Size, 8, 200), (edit.Bold ? FontStyle.Bold : FontStyle.Regular) | (edit.Italic ? FontStyle.Italic : FontStyle.Regular), GraphicsUnit.Pixel))
                    {
                        if (edit.TextBackground)
                        {
                            // The background box is sized by measuring the text and uses the same
                            // alpha as the text.
                            var textSize = g.MeasureString(edit.Text, font);
                            using var textBackground = new SolidBrush(Color.FromArgb(fill.A, ColorTranslator.FromHtml(edit.BackgroundColor)));
                            g.FillRectangle(textBackground, a.X, a.Y, textSize.Width, textSize.Height);
                        }
                        g.DrawString(edit.Text, font, brush, a.X, a.Y);
                    }
                    break;
                case "Icon":
                    using (var font = new Font("Segoe UI Symbol", Math.Clamp(edit.Size, 8, 200), FontStyle.Regular, GraphicsUnit.Pixel)) g.DrawString(Icons.GetValueOrDefault(edit.Icon, "✓"), font, brush, a.X, a.Y);
                    break;
                case "Number":
                    // Draws a filled circle of diameter Size (16..160) centred on the first point,
                    // with the text centred in white at 60% of that size; Size 40 gives a 24-pixel
                    // font.
                    var size = Math.Clamp(edit.Size, 16, 160);
                    g.FillEllipse(brush, a.X - size / 2f, a.Y - size / 2f, size, size);
                    using (var font = new Font("Segoe UI", size * .6f, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (var white = new SolidBrush(Color.FromArgb(fill.A, Color.White)))
                    using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(edit.Text, font, white, new RectangleF(a.X - size / 2f, a.Y - size / 2f, size, size), format);
                    break;
            }
            }
            }
            // The caller owns the returned bitmap and must dispose it.
            return bitmap;
        }
        catch { bitmap.Dispose(); throw; }
    }
    /// <summary>
    /// Blurs in place with three passes of a separable box filter. Each pass runs a horizontal then
    /// a vertical running sum over a window of 2*radius+1 samples. Edge pixels are repeated by
    /// clamping indices, and channels, including alpha, are blurred independently.
    /// </summary>
    private static void BoxBlur(Bitmap bitmap, int radius)
    {
        int width = bitmap.Width, height = bitmap.Height;
        // Pixels are copied row by row because Stride can exceed width*4.
        var pixels = new byte[width * height * 4];
        var temp = new byte[pixels.Length];
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < height; y++)
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width * 4, width * 4);
            for (var pass = 0; pass < 3; pass++)
            {
                for (var y = 0; y < height; y++)
                    for (var c = 0; c < 4; c++)
                    {
                        var sum = 0;
                        // Seeds the window sum for x=0; indices below zero clamp to the first
                        // column.
                        for (var x = -radius; x <= radius; x++) sum += pixels[(y * width + Math.Clamp(x, 0, width - 1)) * 4 + c];
                        for (var x = 0; x < width; x++)
                        {
                            temp[(y * width + x) * 4 + c] = (byte)(sum / (2 * radius + 1));
                            // Slides the window right by adding the entering sample and
                            // subtracting the leaving one; radius 2 averages 5 samples.
                            sum += pixels[(y * width + Math.Clamp(x + radius + 1, 0, width - 1)) * 4 + c] - pixels[(y * width + Math.Clamp(x - radius, 0, width - 1)) * 4 + c];
                        }
                    }
                // The vertical pass reads the horizontal result from temp and writes back into
                // pixels, ready for the next pass.
                for (var x = 0; x < width; x++)
                    for (var c = 0; c < 4; c++)
                    {
                        var sum = 0;
                        for (var y = -radius; y <= radius; y++) sum += temp[(Math.Clamp(y, 0, height - 1) * width + x) * 4 + c];
                        for (var y = 0; y < height; y++)
                        {
                            pixels[(y * width + x) * 4 + c] = (byte)(sum / (2 * radius + 1));
                            sum += temp[(Math.Clamp(y + radius + 1, 0, height - 1) * width + x) * 4 + c] - temp[(Math.Clamp(y - radius, 0, height - 1) * width + x) * 4 + c];
                        }
                    }
            }
            // The results are copied back into the locked bits, and UnlockBits then commits them
            // to the bitmap.
            for (var y = 0; y < height; y++)
                System.Runtime.InteropServices.Marshal.Copy(pixels, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
        }
        finally { bitmap.UnlockBits(data); }
    }
}
