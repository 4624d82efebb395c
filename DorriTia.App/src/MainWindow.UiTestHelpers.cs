/*
 * Helpers for driving and checking the main window during UI probes. Most members walk the XAML
 * visual tree depth-first, invoke buttons and menu items through their automation peers, or throw
 * when a condition is false, and many of them do the same thing under different names. Beyond
 * those, the file has a colour-contrast check for button visual states, polling waits with
 * timeouts, a generator for synthetic bitmap frames, a dump of the UI Automation tree, and a probe
 * of how gallery selection opens the details pane.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using DorriTia.App.AccessibilityApi;
using Windows.Foundation;
using Windows.UI;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Yields the node itself first, then each child subtree in index order, so the result is a
    /// depth-first pre-order that includes the starting element. The child count is read again on
    /// every loop pass, so enumeration follows the tree as it is at that moment.
    /// </summary>
    private static IEnumerable<DependencyObject> VisualTreeProbe(DependencyObject node)
    {
        yield return node;

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            foreach (var child in VisualTreeProbe(VisualTreeHelper.GetChild(node, i)))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Takes the first ContentPresenter in the button's tree whose Background is a SolidColorBrush
    /// and returns its colour. First throws if no such presenter exists.
    /// </summary>
    private static Windows.UI.Color ButtonStateBackground(Button button)
        => VisualTreeProbe(button).OfType<ContentPresenter>().Select(p => p.Background).OfType<SolidColorBrush>().First().Color;

    /// <summary>
    /// The ratio is the same whichever argument is the lighter colour, and runs from 1 for equal
    /// luminance up to 21, which is (1 + 0.05) / (0 + 0.05) for white against black.
    /// </summary>
    private static double Contrast(Windows.UI.Color a, Windows.UI.Color b)
    {
        var high = Luminance(a);
        var low = Luminance(b);
        return (Math.Max(high, low) + 0.05) / (Math.Min(high, low) + 0.05);
    }

    /// <summary>
    /// Linearizes one sRGB channel. Values at or below 0.04045 are divided by 12.92, and larger
    /// ones use the 2.4 power curve. For example, 128 gives c ≈ 0.502 and ((0.502 + 0.055) /
    /// 1.055)^2.4 ≈ 0.216.
    /// </summary>
    private static double ChannelContrastValue(byte v)
    {
        var c = v / 255.0;
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Relative luminance as a weighted sum of the linearized channels; green counts most. Alpha is
    /// ignored.
    /// </summary>
    private static double Luminance(Windows.UI.Color c)
        => 0.2126 * ChannelContrastValue(c.R) + 0.7152 * ChannelContrastValue(c.G) + 0.0722 * ChannelContrastValue(c.B);

    /// <summary>
    /// Checks every TextBlock, FontIcon and Path inside the button's content against the background
    /// of the button's current visual state.
    /// </summary>
    private static void AssertStateChromeContrast(Button button)
    {
        var background = ButtonStateBackground(button);
        // Luminance ignores alpha, so a translucent background would give a ratio that does not
        // match what is drawn; an opaque background is required instead.
        if (background.A != 255) throw new Exception("Expected opaque state background");
        // Content that is not a DependencyObject, such as a plain string, is reported as missing
        // chrome.
        foreach (var child in VisualTreeProbe(button.Content as DependencyObject ?? throw new Exception("state chrome missing")))
        {
            // Text must reach 4.5:1, while icons and path strokes need 3:1. Any other element gets
            // no brush and is skipped.
            var (foreground, requirement) = child switch
            {
                TextBlock t => (t.Foreground, 4.5),
                FontIcon i => (i.Foreground, 3.0),
                Microsoft.UI.Xaml.Shapes.Path p => (p.Stroke, 3.0),
                _ => (null, 0.0)
            };
            // Only solid brushes are measured, so null or gradient foregrounds pass without a
            // check.
            if (foreground is SolidColorBrush s && Contrast(s.Color, background) < requirement)
            {
                throw new Exception($"{child.GetType().Name} contrast {Contrast(s.Color, background):F2}:1, requires {requirement}:1 against {background}");
            }
        }
    }

    /// <summary>
    /// Only the state name "Disabled" turns the button off; every other name, null included, turns
    /// it on before the template is switched without transitions.
    /// </summary>
    private static async Task MoveToStateAsync(Button button, string? state)
    {
        button.IsEnabled = state != "Disabled";
        // GoToState returns false when the template has no state by that name, and that case is
        // reported as an error.
        if (!VisualStateManager.GoToState(button, state!, false))
        {
            throw new Exception($"State unavailable: {state}");
        }

        // A short pause so the new state's brushes are applied before the caller reads them.
        await Task.Delay(100);
    }

    private static void AssertUiProbe(bool value, string message)
    {
        if (!value)
        {
            throw new Exception(message);
        }
    }

    /// <summary>
    /// Invokes the item through its Invoke automation pattern rather than pointer input; the cast
    /// assumes the peer supports that pattern.
    /// </summary>
    private static void InvokeMenuItem(MenuFlyoutItem item)
    {
        var peer = new MenuFlyoutItemAutomationPeer(item);
        var pattern = (IInvokeProvider)peer.GetPattern(PatternInterface.Invoke);
        pattern.Invoke();
    }

    /// <summary>
    /// Polls every 100 ms on the monotonic tick counter. The condition is checked once more after
    /// the loop, so a condition that becomes true right at the deadline still passes; the default
    /// of 10,000 ms allows about 100 polls.
    /// </summary>
    private static async Task WaitForUiAsync(Func<bool> ready, int ms = 10_000)
    {
        var deadline = Environment.TickCount64 + ms;
        while (!ready() && Environment.TickCount64 < deadline) await Task.Delay(100);
        AssertUiProbe(ready(), "Operation timed out");
    }

    /// <summary>
    /// Single throws unless exactly one sub-item has a Tag equal to the mode. Equals compares boxed
    /// tags by value.
    /// </summary>
    private static MenuFlyoutSubItem MenuModeItem(MenuFlyout menu, string mode)
        => menu.Items.OfType<MenuFlyoutSubItem>().Single(s => Equals(s.Tag, mode));

    private static IEnumerable<DependencyObject> Visual(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in Visual(VisualTreeHelper.GetChild(node, i)))
                yield return child;
    }

    private static void Invoke(Button button)
    {
        var peer = new ButtonAutomationPeer(button);
        var pattern = (IInvokeProvider)peer.GetPattern(PatternInterface.Invoke);
        pattern.Invoke();
    }

    /// <summary>
    /// Saving invokes the dialog's button named PrimaryButton, and cancelling calls Hide. Either
    /// way, the dialog counts as closed only once the captureMethodDialog field is null again,
    /// checked every 50 ms for up to 5 seconds.
    /// </summary>
    private async Task SetCaptureMethodDialogAsync(bool save)
    {
        var dialog = captureMethodDialog ?? throw new Exception("Method dialog not open");
        if (save)
        {
            // Single requires exactly one button with that name in the dialog's visual tree.
            var primary = Visual(dialog).OfType<Button>().Single(b => b.Name == "PrimaryButton");
            Invoke(primary);
        }
        else
        {
            dialog.Hide();
        }

        var deadline = Environment.TickCount64 + 5000;
        while (captureMethodDialog is not null && Environment.TickCount64 < deadline) await Task.Delay(50);
        if (captureMethodDialog is not null) throw new Exception("Method dialog did not close");
    }

    private static void Assert(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    private static IEnumerable<DependencyObject> ChildTree(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in ChildTree(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    private static void InvokeAutomationButton(Button button)
    {
        var peer = new ButtonAutomationPeer(button);
        ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
    }

    private static IEnumerable<DependencyObject> DescendantsOf(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in DescendantsOf(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    private static IEnumerable<DependencyObject> DescendantTree(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in DescendantTree(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    /// <summary>
    /// Same pre-order walk for a WinForms control hierarchy, following the Controls collection at
    /// each level.
    /// </summary>
    private static IEnumerable<System.Windows.Forms.Control> WinFormsControls(System.Windows.Forms.Control control)
    {
        yield return control;
        foreach (System.Windows.Forms.Control child in control.Controls)
            foreach (var descendant in WinFormsControls(child)) yield return descendant;
    }

    private static IEnumerable<DependencyObject> VisualDescendants(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in VisualDescendants(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    private static void InvokeByPeer(Button button)
    {
        var peer = new ButtonAutomationPeer(button);
        ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
    }

    private static void RequireCondition(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    private static IEnumerable<DependencyObject> ElementTree(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in ElementTree(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    private static void PressButton(Button button)
    {
        var peer = new ButtonAutomationPeer(button);
        ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
    }

    private static void Verify(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    private static IEnumerable<DependencyObject> VisualNodes(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in VisualNodes(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    private static void VerifyCondition(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    /// <summary>
    /// A struct holding the source image; it is passed by ref so FixtureFrame reads the caller's
    /// instance.
    /// </summary>
    private struct FixtureView { public Bitmap source; }

    /// <summary>
    /// Shared state for DumpAutomation. It is passed by ref through the recursion, so every level
    /// appends to the same list and uses the same walker.
    /// </summary>
    private struct DumpState { public List<string> lines; public TreeWalker walker; }

    /// <summary>
    /// Builds a 240×200 frame: a navy background, a 164-row band of the source starting at row
    /// offset drawn into rows 20–183, and a light gray strip across rows 184–199. With offset 50,
    /// source rows 50–213 appear. The caller owns the returned bitmap.
    /// </summary>
    private static Bitmap FixtureFrame(int offset, ref FixtureView fixture)
    {
        var canvas = new Bitmap(240, 200);
        using var g = Graphics.FromImage(canvas);
        g.Clear(System.Drawing.Color.Navy);
        g.DrawImage(fixture.source, new Rectangle(0, 20, 240, 164), new Rectangle(0, offset, 240, 164), GraphicsUnit.Pixel);
        g.FillRectangle(Brushes.LightGray, 0, 184, 240, 16);
        return canvas;
    }

    private static IEnumerable<DependencyObject> FrameTree(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in FrameTree(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    /// <summary>
    /// Writes one line per automation element, giving depth, class, control type, offscreen flag,
    /// bounds and supported patterns, then recurses into children through the walker.
    /// </summary>
    private static void DumpAutomation(AutomationElement element, int depth, ref DumpState state)
    {
        // Depths above 6 are cut off. The count check runs before adding, so at 100 lines one more
        // entry is still written and the output can reach 101 lines.
        if (depth > 6 || state.lines.Count > 100)
        {
            return;
        }

        var e = element.Current;
        state.lines.Add($"{depth} {e.ClassName} {e.ControlType.ProgrammaticName} offscreen={e.IsOffscreen} bounds={e.BoundingRectangle} patterns={string.Join(",", element.GetSupportedPatterns().Select(p => p.ProgrammaticName))}");
        var child = state.walker.GetFirstChild(element);
        while (child is not null)
        {
            DumpAutomation(child, depth + 1, ref state);
            child = state.walker.GetNextSibling(child);
        }
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new Exception(message);
        }
    }

    private static IEnumerable<DependencyObject> ProbeTree(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in ProbeTree(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    private static void InvokeProbeButton(Button button)
    {
        var peer = new ButtonAutomationPeer(button);
        ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
    }

    private static void InvokeProbeMenuItem(MenuFlyoutItem item)
    {
        var peer = new MenuFlyoutItemAutomationPeer(item);
        ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
    }

    /// <summary>
    /// Waits 350 ms and then forces a layout pass; root must already be set.
    /// </summary>
    private async Task WaitLayoutAsync()
    {
        await Task.Delay(350);
        root!.UpdateLayout();
    }

    /// <summary>
    /// Checks that a single gallery selection opens details only after the system double-click
    /// interval has passed, and that navigating away before then cancels the pending open.
    /// </summary>
    private async Task RunFavoritesProbeAsync()
    {
        // Starts from Favorites with no selection and the details rebuilt empty, so the visibility
        // checks begin from a hidden pane.
        Navigate("Favorites");
        selected = null;
        gallery!.SelectedItem = null;
        BuildDetails();
        await WaitLayoutAsync();
        gallery.SelectedItem = galleryCards.Last().Item1;
        // Right after selection, details must still be hidden, because the click could yet become
        // a double click.
        Check(detailsHost!.Visibility != Visibility.Visible, "Details reflowed before second click");
        // The double-click interval plus a 150 ms margin, to be sure the delayed open has run.
        await Task.Delay((int)GetDoubleClickTime() + 150);
        Check(detailsHost.Visibility == Visibility.Visible, "Single click never shows details");
        selected = null;
        gallery.SelectedItem = null;
        BuildDetails();
        // The selection is made and Settings is opened at once, before the interval ends, so
        // details must stay hidden once it has passed.
        gallery.SelectedItem = galleryCards.Last().Item1;
        Navigate("Settings");
        await Task.Delay((int)GetDoubleClickTime() + 150);
        Check(detailsHost.Visibility != Visibility.Visible, "Pending selection reopened details on Settings");
    }

    private static void ProbeAssert(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    private static IEnumerable<DependencyObject> Tree(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in Tree(VisualTreeHelper.GetChild(node, i)))
                yield return child;
    }

    private static void ClickButton(Microsoft.UI.Xaml.Controls.Button button)
    {
        var peer = new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button);
        ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)peer.GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();
    }

    /// <summary>
    /// True if the task finishes within the time limit. WhenAny does not rethrow, so a faulted task
    /// also counts as finished, and a task that runs over is left running.
    /// </summary>
    private static async Task<bool> AwaitWithDelayAsync(Task task, int milliseconds = 2_000)
        => await Task.WhenAny(task, Task.Delay(milliseconds)) == task;

    /// <summary>
    /// Completes when the popup raises Closed, so it must be called before the action that closes
    /// the popup. TrySetResult ignores any later Closed events.
    /// </summary>
    private static Task WhenHidden(CapturePopup popup)
    {
        var completion = new TaskCompletionSource();
        popup.Closed += (_, _) => completion.TrySetResult();
        return completion.Task;
    }

    /// <summary>
    /// Presses the popup's KeepOpenButton through its automation peer.
    /// </summary>
    private static void InvokePopupKeepOpen(CapturePopup popup)
    {
        var peer = new ButtonAutomationPeer(popup.KeepOpenButton);
        ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
    }

    private static void PopupAssert(bool value, string error)
    {
        if (!value) throw new Exception(error);
    }

    private static IEnumerable<DependencyObject> PopupTree(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in PopupTree(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    private static void InvokePopupButton(Button button)
    {
        var peer = new ButtonAutomationPeer(button);
        ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
    }

    private static void RecordingAssert(bool ok, string message)
    {
        if (!ok) throw new Exception(message);
    }

    private static IEnumerable<DependencyObject> RecordingTree(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in RecordingTree(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    private static void InvokeRecordingButton(Button button)
    {
        var peer = new ButtonAutomationPeer(button);
        ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
    }

    /// <summary>
    /// Like WaitForUiAsync but timed with wall-clock UTC time and a 15-second default. The
    /// condition is checked once more after the deadline.
    /// </summary>
    private static async Task WaitForRecordingAsync(Func<bool> condition, int timeout = 15_000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeout);
        while (!condition() && DateTime.UtcNow < end) await Task.Delay(100);
        RecordingAssert(condition(), "Timed out waiting for UI/recording");
    }

    private static void Ensure(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    /// <summary>
    /// Same pre-order walk, but the child count is read once per node, before its children are
    /// visited.
    /// </summary>
    private static IEnumerable<DependencyObject> TreeChildren(DependencyObject node)
    {
        yield return node;
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            foreach (var child in TreeChildren(VisualTreeHelper.GetChild(node, i))) yield return child;
        }
    }

    private static void InvokeTreeButton(Button button)
    {
        var peer = new ButtonAutomationPeer(button);
        ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
    }

    private static void EnsureCondition(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    private static IEnumerable<DependencyObject> NodeTree(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in NodeTree(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    private static void Expect(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }
}
