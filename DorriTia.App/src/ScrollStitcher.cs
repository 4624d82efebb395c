/*
 * Builds one tall image from viewport captures taken while content scrolls. Each Add compares the
 * new frame with the previous one, finds the vertical shift with the lowest mean colour
 * difference, and stores an owned copy of the frame along with that shift as its advance. Render
 * pastes the first frame and then, for each later frame, only the advance rows it newly revealed.
 * A fixed bottom band, measured when the second frame is added, is kept out of the middle and
 * drawn once at the end. Undo, Clear and Dispose release the stored copies.
 */
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace DorriTia.App;

/// <summary>
/// Aligns captured viewports by their largest vertical overlap.
/// </summary>
internal sealed class ScrollStitcher : IDisposable
{
    private readonly List<Bitmap> frames = [];
    private readonly List<int> advances = [];
    private int bottomFixed;

    /// <summary>Captured viewport count.</summary>
    internal int Count => frames.Count;
    /// <summary>Stitched height.</summary>
    internal int Height => frames.Count == 0 ? 0 : frames[0].Height + advances.Sum();

    private static byte[] Pixels(Bitmap bitmap)
    {
        // Redraws into 32bppPArgb so every frame has the same 4-bytes-per-pixel layout whatever
        // its source format.
        using var normalized = new Bitmap(bitmap.Width, bitmap.Height,
            PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(normalized))
            g.DrawImageUnscaled(bitmap, 0, 0);
        var data = normalized.LockBits(
            new Rectangle(0, 0, normalized.Width, normalized.Height),
            ImageLockMode.ReadOnly,
            normalized.PixelFormat);
        var pixels = new byte[normalized.Width * normalized.Height * 4];
        try
        {
            // Copies row by row because Stride can be wider than Width × 4. The result is packed
            // so that pixel (x, y) starts at (y × width + x) × 4.
            for (int y = 0; y < normalized.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride,
                    pixels,
                    y * normalized.Width * 4,
                    normalized.Width * 4);
        }
        finally
        {
            normalized.UnlockBits(data);
        }
        return pixels;
    }

    /// <summary>
    /// Adds the next frame to the adjacent stitched viewport.
    /// Returns false when the viewport did not move.
    /// Repeated sticky edges are excluded from both overlap and advance.
    /// </summary>
    internal bool Add(Bitmap frame, int maxHeight = 30000, int expectedAdvance = 0)
    {
        if ((long)frame.Width * frame.Height > 80000000L)
            throw new InvalidOperationException("ScrollLimit");
        if (frames.Count == 0)
        {
            frames.Add(new Bitmap(frame));
            return true;
        }
        Bitmap previous = frames[^1];
        if (frame.Size != previous.Size)
            throw new InvalidOperationException("ScrollSizeChanged");

        int width = frame.Width;
        int height = frame.Height;
        var oldPixels = Pixels(previous);
        var pixels = Pixels(frame);
        // Returns the mean absolute difference per colour channel between new row y and old row y
        // + delta, so delta is how far the content moved up. Only the first three bytes of each
        // pixel are compared, so alpha is ignored. The outer twelfth of the width on each side is
        // skipped, and columns step by at least 3 pixels. With no samples it returns 255, the
        // worst score.
        double Error(int delta, int start, int end, int step)
        {
            double total = 0;
            int samples = 0;
            for (int y = start; y < end; y += step)
                for (int x = Math.Max(2, width / 12);
                     x < width - width / 12; x += Math.Max(3, width / 45))
                {
                    int oldIndex = ((y + delta) * width + x) * 4;
                    int newIndex = (y * width + x) * 4;
                    total += Math.Abs(oldPixels[oldIndex] - pixels[newIndex]) +
                        Math.Abs(oldPixels[oldIndex + 1] - pixels[newIndex + 1]) +
                        Math.Abs(oldPixels[oldIndex + 2] - pixels[newIndex + 2]);
                    samples += 3;
                }
            return samples == 0 ? 255.0 : total / samples;
        }
        // Near-zero difference at zero shift means the viewport did not move, so nothing is added.
        if (Error(0, 0, height, 4) < 0.35)
            return false;

        // Counts leading rows that are unchanged at zero shift, up to a quarter of the height, as
        // a sticky header. Trailing rows are counted the same way, up to a fifth of the height.
        int top = 0;
        while (top < height / 4 && Error(0, top, top + 1, 1) < 0.6)
            top++;
        int bottom = 0;
        while (bottom < height / 5 &&
               Error(0, height - bottom - 1, height - bottom, 1) < 0.6)
            bottom++;
        // A band under 8 rows is treated as no band. For example, 5 matching bottom rows give a
        // bottom of 0.
        if (bottom < 8)
            bottom = 0;
        if (top < 8)
            top = 0;

        int best = 0;
        double bestError = 255;
        // The loop bound keeps roughly this many rows of overlap. At a height of 800 with top 0
        // and bottom 60, the minimum is 100 and the shift is tried from 4 to 639.
        int minimum = Math.Max(40, height / 8);
        for (int delta = 4; delta < height - top - bottom - minimum; delta++)
        {
            // Starts 3 rows below the header. Rows step by at least 2, or height / 120, which is 6
            // at a height of 800.
            double error = Error(delta, top + 3, height - bottom - delta,
                Math.Max(2, height / 120));
            // A shift replaces the best only if its error is lower by more than 0.01. Within 0.01,
            // the shift closer to expectedAdvance wins when one is given; otherwise the smaller
            // shift already found is kept.
            if (error < bestError - 0.01 ||
                (Math.Abs(error - bestError) < 0.01 && expectedAdvance > 0 &&
                 Math.Abs(delta - expectedAdvance) < Math.Abs(best - expectedAdvance)))
            {
                bestError = error;
                best = delta;
            }
        }
        // A best error above 12 means no shift matched well enough to trust.
        if (best == 0 || bestError > 12)
            throw new InvalidOperationException("ScrollAlignmentFailed");
        // Limits are checked before any state changes, so a rejected frame leaves the stitch as it
        // was. Height + best is the height after this frame is added.
        if (Height + best > maxHeight || (long)width * (Height + best) > 80000000L)
            throw new InvalidOperationException("ScrollLimit");
        // The bottom band is recorded only for the second frame. Render then applies it to every
        // frame.
        if (frames.Count == 1)
            bottomFixed = bottom;
        advances.Add(best);
        frames.Add(new Bitmap(frame));
        return true;
    }

    /// <summary>Removes the newest frame.</summary>
    internal void Undo()
    {
        // The first frame is never removed.
        if (frames.Count <= 1)
            return;
        frames[^1].Dispose();
        frames.RemoveAt(frames.Count - 1);
        advances.RemoveAt(advances.Count - 1);
        // Resets the band so the next Add measures it again.
        if (frames.Count == 1)
            bottomFixed = 0;
    }

    /// <summary>
    /// Clears every captured frame so a started stitch can begin again.
    /// </summary>
    internal void Clear()
    {
        // Dispose only empties the lists, so the stitcher can still be used afterwards.
        Dispose();
        bottomFixed = 0;
    }

    /// <summary>
    /// Renders the stitched image.
    /// </summary>
    internal Bitmap Render()
    {
        if (frames.Count == 0)
            throw new InvalidOperationException("NoFrames");
        // The caller owns and must dispose the returned bitmap.
        var output = new Bitmap(frames[0].Width, Height, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(output);
        // For example, with a height of 800, a band of 60 and advances of 300 and 300: rows 0 to
        // 739 come from the first frame. Each later frame supplies its rows 440 to 739, placed at
        // 740 and then 1040. The band is drawn at 1340, for a total height of 1400, which equals
        // Height.
        int first = frames[0].Height - bottomFixed;
        g.DrawImage(frames[0], new Rectangle(0, 0, output.Width, first),
            new Rectangle(0, 0, output.Width, first), GraphicsUnit.Pixel);
        int y = first;
        for (int i = 1; i < frames.Count; i++)
        {
            int advance = advances[i - 1];
            g.DrawImage(frames[i], new Rectangle(0, y, output.Width, advance),
                new Rectangle(0, frames[i].Height - bottomFixed - advance,
                    output.Width, advance), GraphicsUnit.Pixel);
            y += advance;
        }
        if (bottomFixed > 0)
            g.DrawImage(frames[^1], new Rectangle(0, y, output.Width, bottomFixed),
                new Rectangle(0, frames[^1].Height - bottomFixed, output.Width,
                    bottomFixed), GraphicsUnit.Pixel);
        return output;
    }

    /// <summary>Releases captured frames.</summary>
    public void Dispose()
    {
        foreach (var frame in frames)
            frame.Dispose();
        frames.Clear();
        advances.Clear();
    }
}
