/*
 * Renders one video annotation into a transparent 32-bit ARGB bitmap whose size is the
 * annotation's fraction of the given frame width and height. After validation and sizing, one
 * translucent paint colour, brush, pen and inset rectangle are built, and a switch on Kind picks
 * the drawing. Kinds without a case, including "Icon", fall to the text drawing in the default
 * branch. The caller owns the returned bitmap, and if anything throws, the bitmap is disposed
 * before the exception is rethrown.
 */
using Color = System.Drawing.Color; using Image = System.Drawing.Image;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using DorriTia.Core;

namespace DorriTia.App;

static class VideoAnnotationRenderer
{
    internal static Bitmap Render(VideoAnnotation value, int width, int height)
    {
        // Validation runs before the bitmap is allocated, so an invalid annotation throws with
        // nothing to dispose.
        if (!value.IsValid)
            throw new InvalidOperationException("InvalidVideoAnnotation");
        // Width and height are fractions of the video frame, with a floor of 2 px so the pen inset
        // and the thickness/3 clamp stay positive.
        var bmpW = Math.Max(2, (int)Math.Round(value.Width * width));
        var bmpH = Math.Max(2, (int)Math.Round(value.Height * height));
        var bitmap = new Bitmap(bmpW, bmpH, PixelFormat.Format32bppArgb);
        // Ownership passes to the caller only on a successful return, so every failure inside,
        // such as a bad colour string or an unreadable image, disposes the bitmap and rethrows.
        try
        {
            // The using scope ends when the try block exits, so the Graphics is disposed on the
            // return path as well as on failure.
            using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        // FromArgb(alpha, color) below keeps only the RGB of this parsed colour, so any alpha in
        // the colour string is replaced by the opacity.
        var color = ColorTranslator.FromHtml(value.Color);
        // Opacity is a 0–100 percentage mapped to alpha 0–255, for example 50 → 128.
        var paint = Color.FromArgb(
            (int)Math.Round(value.Opacity * 2.55),
            color);
        // The brush is shared by the Highlight fill and the text and icon drawing.
        using var brush = new SolidBrush(paint);
        // Thickness is capped at a third of the smaller side so the stroke cannot swallow small
        // shapes. For a 30×90 bitmap, the cap is 10.
        var thickness = Math.Min(
            value.Thickness,
            Math.Min(bmpW, bmpH) / 3f);
        // The pen draws the Arrow, Rectangle and Ellipse outlines, and the round caps and joins
        // soften their corners.
        using var pen = new Pen(paint, thickness)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        // Inset by half the stroke so the outline's outer edge stays inside the bitmap.
        var inset = new RectangleF(
            thickness / 2,
            thickness / 2,
            bmpW - thickness,
            bmpH - thickness);
        switch (value.Kind)
        {
            // The arrow is a diagonal between points at 12% and 88% of each side. For a 100×50
            // bitmap in direction 1, it runs from (12, 6) to (88, 44).
            case "Arrow":
                float startX,
                    endX,
                    startY,
                    endY;
                // Directions 1 and 2 point downward and 0 and 3 upward; directions 2 and 3 then
                // mirror horizontally so the arrow runs right to left.
                if (value.Direction is 1 or 2)
                {
                    startX = bmpW * .12f;
                    endX = bmpW * .88f;
                    startY = bmpH * .12f;
                    endY = bmpH * .88f;
                }
                else
                {
                    startX = bmpW * .12f;
                    endX = bmpW * .88f;
                    startY = bmpH * .88f;
                    endY = bmpH * .12f;
                }
                if (value.Direction is 2 or 3)
                    (startX, endX) = (endX, startX);
                // The head sizes are in multiples of the pen width, so thicker strokes get larger
                // filled heads.
                using (var cap = new AdjustableArrowCap(4, 5, true))
                {
                    pen.CustomEndCap = cap;
                    graphics.DrawLine(pen, startX, startY, endX, endY);
                }
                break;
            // Highlight covers the whole box with the translucent paint, while Redact below
            // ignores both colour and opacity and fills opaque black.
            case "Highlight":
                graphics.FillRectangle(
                    brush,
                    0,
                    0,
                    bmpW,
                    bmpH);
                break;
            case "Redact":
                graphics.FillRectangle(
                    Brushes.Black,
                    0,
                    0,
                    bmpW,
                    bmpH);
                break;
            case "Rectangle":
                graphics.DrawRectangle(
                    pen,
                    inset.X,
                    inset.Y,
                    inset.Width,
                    inset.Height);
                break;
            case "Ellipse":
                graphics.DrawEllipse(pen, inset);
                break;
            // When ImagePath is empty, the guard fails and a "Watermark" annotation falls through
            // to the default text drawing.
            case "Watermark" when value.ImagePath.Length > 0:
                {
                    using var overlay = Image.FromFile(value.ImagePath);
                    // Limits the overlay to 80 million pixels before drawing; the long cast keeps
                    // the product from overflowing int.
                    if ((long)overlay.Width * overlay.Height > 80_000_000L)
                        throw new InvalidOperationException("ImageTooLarge");
                    // Fits the image inside the box while keeping its aspect ratio, then centres
                    // it. For example, 400×200 into 100×100 gives ratio 0.25 and 100×50.
                    var ratio = Math.Min(
                        (float)bmpW / overlay.Width,
                        (float)bmpH / overlay.Height);
                    // The floor of 1 px keeps a very thin image from collapsing to zero width or
                    // height after scaling.
                    var w = Math.Max(1, (int)(overlay.Width * ratio));
                    var h = Math.Max(1, (int)(overlay.Height * ratio));
                    using var att = new ImageAttributes();
                    // Matrix33 scales the alpha channel by opacity/100.
                    att.SetColorMatrix(new()
                    {
                        Matrix33 = value.Opacity / 100f
                    });
                    graphics.DrawImage(
                        overlay,
                        new Rectangle(
                            (bmpW - w) / 2,
                            (bmpH - h) / 2,
                            w,
                            h),
                        0,
                        0,
                        overlay.Width,
                        overlay.Height,
                        GraphicsUnit.Pixel,
                        att);
                    break;
                }
            // Text and icons share this branch. Icons use a symbol font and are centred
            // horizontally, while text is left-aligned.
            default:
                if (value.Background)
                {
                    // The plate's alpha is opacity × 1.8, so full opacity 100 gives 180, and the
                    // black backing always stays partly see-through.
                    using var plate = new SolidBrush(
                        Color.FromArgb((int)(value.Opacity * 1.8),
                            0,
                            0,
                            0));
                    graphics.FillRectangle(
                        plate,
                        0,
                        0,
                        bmpW,
                        bmpH);
                }
                // Font sizes are in pixels. An icon takes 72% of the smaller side with a floor of
                // 8, so a 50×40 box gives 28.8 px, while text uses FontSize as given.
                using (var font = new Font(
                           value.Kind == "Icon"
                               ? "Segoe UI Symbol"
                               : "Segoe UI",
                           value.Kind == "Icon"
                               ? Math.Max(8,
                                   Math.Min(bmpW, bmpH) * .72f)
                               : value.FontSize,
                           value.Bold ? FontStyle.Bold : FontStyle.Regular,
                           GraphicsUnit.Pixel))
                using (var format = new StringFormat
                       {
                           Alignment = value.Kind == "Icon"
                               ? StringAlignment.Center
                               : StringAlignment.Near,
                           LineAlignment = StringAlignment.Center,
                           Trimming = StringTrimming.EllipsisCharacter
                       })
                {
                    // The layout box leaves a 3 px margin on the left and right. Text is centred
                    // vertically, and text that does not fit is cut with an ellipsis.
                    graphics.DrawString(
                        value.Kind == "Icon"
                            ? ImageEditing.Icons[value.Icon]
                            : value.Text,
                        font,
                        brush,
                        new RectangleF(
                            3,
                            0,
                            bmpW - 6,
                            bmpH),
                        format);
                }
                break;
        }
        return bitmap;
        } catch {
            bitmap.Dispose();
            throw;
        }
    }
}
