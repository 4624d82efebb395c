using DorriTia.App.AccessibilityApi;
using DorriTia.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace DorriTia.App;

/// <summary>
/// Reads the page address of a browser window through UI Automation: the text of the address bar,
/// with the address the page's own document reports to restore a scheme the bar hides.
/// </summary>
static class BrowserUrlReader
{
    static readonly string[] browsers = ["chrome", "msedge", "firefox", "brave", "vivaldi", "opera", "chromium"];

    [DllImport("user32.dll")] static extern bool EnumChildWindows(nint parent, EnumChildProc callback, nint parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(nint hwnd, StringBuilder name, int count);
    delegate bool EnumChildProc(nint hwnd, nint parameter);

    /// <summary>
    /// Process names as Native.ProcessName gives them (no ".exe"), compared case-insensitively.
    /// </summary>
    public static bool IsBrowser(string processName) => browsers.Contains(processName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gives "" for a window of no known browser or one whose address cannot be read; the recent
    /// page list of BrowserContext is the last resort when UI Automation finds no address.
    /// </summary>
    public static Task<string> ReadAsync(nint hwnd, string title, string process)
    {
        if (!IsBrowser(process)) return Task.FromResult("");
        // UI Automation is queried from a worker thread: a client must not call it on a UI thread,
        // whose own windows it may have to ask.
        return Task.Run(() =>
        {
            ActivateBrowserContent(hwnd, Ignore);
            var url = BrowserAddress.FromAddressBar(ReadWindow(hwnd, Ignore), () => ReadAccessibleWindow(hwnd, Ignore));
            return url.Length > 0 ? url : BrowserContext.Read(title, process);
        });
    }

    /// <summary>
    /// Chromium builds the accessibility tree of a page only once a client asks its content window
    /// (Chrome_RenderWidgetHostHWND) for it; asking each such window once turns that on.
    /// </summary>
    public static void ActivateBrowserContent(nint hwnd, Action<string> log)
    {
        var content = new List<nint>();
        EnumChildWindows(hwnd, (child, _) =>
        {
            var name = new StringBuilder(256);
            GetClassName(child, name, name.Capacity);
            if (name.ToString() == "Chrome_RenderWidgetHostHWND") content.Add(child);
            return true;
        }, 0);
        foreach (var child in content)
        {
            try { log("Content window 0x" + child.ToString("X") + ": " + AutomationElement.FromHandle(child).Current.Name); }
            catch (Exception exception) when (exception is COMException or ArgumentException) { log("Content window 0x" + child.ToString("X") + ": " + exception.Message); }
        }
    }

    /// <summary>
    /// The address the largest visible page document reports as its value, or "".
    /// </summary>
    public static string ReadAccessibleWindow(nint hwnd, Action<string> log)
    {
        try
        {
            var pages = Elements(hwnd).Where(e => e.Current.ControlType == ControlType.Document && !e.Current.IsOffscreen)
                .Select(e => (Value: BrowserAddress.PageAddress(Value(e)), Bounds: e.Current.BoundingRectangle))
                .Where(p => p.Value.Length > 0).ToList();
            foreach (var page in pages) log($"Document at {page.Bounds}: {page.Value}");
            return pages.OrderByDescending(p => (long)p.Bounds.Width * p.Bounds.Height).Select(p => p.Value).FirstOrDefault() ?? "";
        }
        catch (Exception exception) when (exception is COMException or ArgumentException) { log("Documents: " + exception.Message); return ""; }
    }

    /// <summary>
    /// The text of the address bar: the topmost visible edit field or combo box outside the page
    /// that has a value. Password fields are never read.
    /// </summary>
    public static string ReadWindow(nint hwnd, Action<string> log)
    {
        try
        {
            var fields = Elements(hwnd).Where(e => e.Current.ControlType is var type && (type == ControlType.Edit || type == ControlType.ComboBox)
                && !e.Current.IsOffscreen && !e.Current.IsPassword && !e.Current.BoundingRectangle.IsEmpty).ToList();
            foreach (var field in fields.OrderBy(f => f.Current.BoundingRectangle.Top))
            {
                var info = field.Current;
                var value = field.GetCurrentPropertyValue(ValuePattern.ValueProperty, true) as string;
                log($"{info.LocalizedControlType} name={info.Name} id={info.AutomationId} class={info.ClassName} at={info.BoundingRectangle} focus={info.HasKeyboardFocus} value={value ?? "(none)"}");
                if (value is not null) return value;
            }
            return "";
        }
        catch (Exception exception) when (exception is COMException or ArgumentException) { log("Address bar: " + exception.Message); return ""; }
    }

    /// <summary>
    /// Writes every step of a read into the trace, for a diagnostic run whose URL came out wrong.
    /// </summary>
    public static void Diagnose(nint hwnd, string title, string process, ConcurrentQueue<string> trace)
    {
        trace.Enqueue($"Window 0x{hwnd:X} process={process} browser={IsBrowser(process)} title={title}");
        ActivateBrowserContent(hwnd, trace.Enqueue);
        var text = ReadWindow(hwnd, trace.Enqueue);
        var page = ReadAccessibleWindow(hwnd, trace.Enqueue);
        trace.Enqueue("Address bar: " + text + "; page: " + page + "; URL: " + BrowserAddress.FromAddressBar(text, () => page));
        trace.Enqueue("Recent browser pages: " + BrowserContext.Read(title, process));
    }

    static void Ignore(string line) { }

    /// <summary>
    /// The window's control view breadth-first, so the browser's toolbar comes before deeper
    /// parts. A page document is listed but not entered: fields inside a page are the page's own,
    /// never the address bar. Depth, node count and time caps bound the walk on very large trees.
    /// </summary>
    static IEnumerable<AutomationElement> Elements(nint hwnd)
    {
        var walker = TreeWalker.ControlViewWalker;
        var watch = Stopwatch.StartNew();
        var queue = new Queue<(AutomationElement Element, int Depth)>();
        queue.Enqueue((AutomationElement.FromHandle(hwnd), 0));
        int nodes = 0;
        while (queue.Count > 0 && nodes < 1500 && watch.ElapsedMilliseconds < 1500)
        {
            var (element, depth) = queue.Dequeue();
            for (var child = walker.GetFirstChild(element); child is not null && nodes++ < 1500; child = walker.GetNextSibling(child))
            {
                yield return child;
                if (depth < 16 && !IsPage(child)) queue.Enqueue((child, depth + 1));
            }
        }
    }

    /// <summary>
    /// A document whose value is a web or file address holds a page. The browser's own documents
    /// (chrome://, about:) are walked into, since a browser may build its toolbar from one.
    /// </summary>
    static bool IsPage(AutomationElement element)
    {
        return element.Current.ControlType == ControlType.Document && BrowserAddress.PageAddress(Value(element)).Length > 0;
    }

    static string Value(AutomationElement element) => element.GetCurrentPropertyValue(ValuePattern.ValueProperty, true) as string ?? "";
}
