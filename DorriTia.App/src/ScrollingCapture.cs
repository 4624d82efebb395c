/*
 * Finds the scrollable element under a chosen screen area and runs the scrolling-screenshot flow
 * for it. FindAsync walks the window's UI Automation tree on a thread-pool task, within limits of
 * depth 12, about 600 nodes and 1.2 seconds, and the caller waits at most 2 seconds. It keeps the
 * smallest vertically scrollable element whose window-clipped bounds contain the area's centre.
 * CaptureAsync narrows the area to that element, trims the scroll bar, shows ScrollCaptureDialog,
 * and saves the dialog's image as a PNG in a pending folder. It then returns a ScreenshotRecord,
 * or null when the user cancels.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using DorriTia.Core;
using WinForms = System.Windows.Forms;

namespace DorriTia.App;

/// <summary>
/// Vertically scrollable container found through UI Automation.
/// </summary>
internal sealed record ScrollTarget(
    Rectangle Bounds,
    AccessibilityApi.ScrollPattern Pattern,
    double OriginalPosition);

/// <summary>
/// Finds one area that can be scrolled without moving its window.
/// </summary>
internal static class ScrollingCapture
{
    /// <summary>
    /// Allows only one search at a time. The search task releases it itself, so a search that timed
    /// out still blocks new ones until its walk ends.
    /// </summary>
    private static readonly SemaphoreSlim detector = new(1, 1);

    /// <summary>
    /// Runs one bounded UI Automation search away from the caller.
    /// Only one search can be active at a time.
    /// </summary>
    internal static async Task<ScrollTarget?> FindAsync(
        nint window,
        Rectangle area)
    {
        // A zero timeout means a concurrent call gets null at once instead of queueing.
        if (!await detector.WaitAsync(0))
            return null;
        Task<ScrollTarget?> task = Task.Run(() =>
        {
            try
            {
                var root = AccessibilityApi.AutomationElement.FromHandle(window);
                var walker = AccessibilityApi.TreeWalker.RawViewWalker;
                var watch = Stopwatch.StartNew();
                ScrollTarget? best = null;
                int nodes = 0;
                void Walk(AccessibilityApi.AutomationElement element, int depth)
                {
                    // nodes++ counts every visited node, including ones that return early.
                    if (depth > 12 || nodes++ > 600 || watch.ElapsedMilliseconds > 1200)
                        return;
                    var info = element.Current;
                    // Skips password fields together with their whole subtree.
                    if (info.IsPassword)
                        return;
                    var bounds = info.BoundingRectangle;
                    if (!info.IsOffscreen && !bounds.IsEmpty
                        && bounds.Width > 80 && bounds.Height > 80)
                    {
                        // Clips the element to the window's bounds so the hit test and size use
                        // only the visible part.
                        var rect = Rectangle.Intersect(
                            new Rectangle(bounds.X, bounds.Y,
                                bounds.Width, bounds.Height),
                            Native.Bounds(window));
                        var middle = new Point(
                            area.Left + area.Width / 2,
                            area.Top + area.Height / 2);
                        if (rect.Contains(middle)
                            && element.TryGetCurrentPattern(
                                AccessibilityApi.ScrollPattern.Pattern,
                                out object? value)
                            && value is AccessibilityApi.ScrollPattern scroll
                            && scroll.Current.VerticallyScrollable)
                        {
                            // The smallest area wins, so a 400×300 list inside a 1200×900 document
                            // is chosen over the document.
                            long size = (long)rect.Width * rect.Height;
                            if (best is null
                                || size < (long)best.Bounds.Width * best.Bounds.Height)
                                best = new ScrollTarget(
                                    rect,
                                    scroll,
                                    scroll.Current.VerticalScrollPercent);
                        }
                    }
                    var child = walker.GetFirstChild(element);
                    // Stops visiting siblings once the node or time budget is used up, so deep
                    // trees end early.
                    while (child is not null && nodes < 600 && watch.ElapsedMilliseconds < 1200)
                    {
                        Walk(child, depth + 1);
                        child = walker.GetNextSibling(child);
                    }
                }
                Walk(root, 0);
                return best;
            }
            catch
            {
                // Any automation failure counts as no target.
                return null;
            }
            finally
            {
                detector.Release();
            }
        });
        try
        {
            // On timeout, null is returned but the search task keeps running.
            return await task.WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    /// <summary>
    /// Finds the scroll target and captures the stitched image.
    /// </summary>
    internal static async Task<ScreenshotRecord?> CaptureAsync(
        nint target,
        Rectangle area,
        AppSettings settings,
        ScrollTarget? scroll = null)
    {
        // A target passed in by the caller skips the search.
        scroll ??= await FindAsync(target, area);
        if (scroll is not null)
            area = Rectangle.Intersect(area, scroll.Bounds);
        if (scroll is not null && area.Width > 100)
        {
            // Scales 16 px at 96 DPI to the window's DPI, capped at 20, and removes it from the
            // right edge to drop the scroll bar. For example, at 144 DPI the value is 24, which is
            // capped to 20.
            int vertical = (int)(16u * Native.GetDpiForWindow(target) / 96d);
            area.Width -= Math.Min(20, vertical);
        }
        // The message is a key, not display text.
        if (area.Width < 40 || area.Height < 80)
            throw new InvalidOperationException("ChooseArea");
        using var dialog = new ScrollCaptureDialog(target, area, scroll, settings);
        // Cancelling or getting no output writes no file.
        if (dialog.ShowDialog() != WinForms.DialogResult.OK || dialog.Output is null)
            return null;
        string folder = Path.Combine(SettingsStore.DefaultRoot, "pending");
        string path = Path.Combine(folder, "Scroll_" + Guid.NewGuid().ToString("N") + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The image is disposed when the method returns, after its size has been copied into the
        // record.
        using var image = dialog.Output;
        image.Save(path, ImageFormat.Png);
        string title = Native.Title(target);
        string app = Native.ProcessName(target);
        // The window title and URL are stored only when the settings allow it. The URL is read
        // after the PNG is saved.
        return new ScreenshotRecord {
            FilePath = path,
            Width = image.Width,
            Height = image.Height,
            Title = title.Length == 0 ? "Scrolling screenshot" : title,
            WindowTitle = settings.SaveWindowTitle ? title : "",
            AppName = app,
            Url = settings.SaveBrowserUrl
                ? await BrowserUrlReader.ReadAsync(target, title, app)
                : ""
        };
    }
}
