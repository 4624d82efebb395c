/*
 * Wraps the native UI Automation COM interfaces in small managed types for inspecting UI elements.
 * An AutomationElement is obtained from a window handle through the shared AutomationClient. Its
 * Current view reads live properties on every access. TreeWalker walks the raw or control view one
 * child or sibling at a time and returns null at the end. Only scrolling is exposed as a control
 * pattern, through ScrollPattern and its ScrollInformation view.
 */
using DorriTia.NativeAutomation;
using System.Drawing;
using System.Runtime.InteropServices;

namespace DorriTia.App.AccessibilityApi;

internal sealed class AutomationElement
{
    public AutomationElement(IUIAutomationElement element)
    {
        Native = element;
    }

    internal IUIAutomationElement Native { get; }

    internal static AutomationElement FromHandle(nint handle)
    {
        return new AutomationElement(AutomationClient.Current.ElementFromHandle(handle));
    }

    internal ElementInformation Current => new(Native);

    internal object? GetCurrentPropertyValue(int property, bool ignoreDefault)
    {
        // The bool is passed to the native call as the integer flag 1 or 0.
        return Native.GetCurrentPropertyValueEx(property, ignoreDefault ? 1 : 0);
    }

    internal bool TryGetCurrentPattern(int patternId, out object? pattern)
    {
        pattern = null;
        // Any pattern id other than the scroll one returns false and leaves pattern null.
        if (patternId != ScrollPattern.Pattern)
        {
            return false;
        }

        try
        {
            // A null or non-scroll result from the native call also counts as unsupported.
            if (Native.GetCurrentPattern(patternId) is not IUIAutomationScrollPattern scroll)
            {
                return false;
            }

            pattern = new ScrollPattern(scroll);
            return true;
        }
        catch (COMException)
        {
            // A COMException from the native call is reported as unsupported rather than
            // propagated.
            return false;
        }
    }

    internal AutomationPattern[] GetSupportedPatterns()
    {
        // Probes only scroll support, so the result holds at most one entry and is empty
        // otherwise.
        return TryGetCurrentPattern(ScrollPattern.Pattern, out _)
            ? [new AutomationPattern("ScrollPattern")]
            : Array.Empty<AutomationPattern>();
    }
}

/// <summary>
/// Holds no cached values, so each property makes a fresh native call.
/// </summary>
internal readonly struct ElementInformation
{
    private readonly IUIAutomationElement element;

    public ElementInformation(IUIAutomationElement element)
    {
        this.element = element;
    }

    /// <summary>
    /// A null native string becomes an empty string.
    /// </summary>
    internal string Name => element.CurrentName ?? "";

    internal string AutomationId => element.CurrentAutomationId ?? "";

    internal string ClassName => element.CurrentClassName ?? "";

    internal string LocalizedControlType => element.CurrentLocalizedControlType ?? "";

    /// <summary>
    /// Native BOOL values count as true when nonzero.
    /// </summary>
    internal bool IsOffscreen => element.CurrentIsOffscreen != 0;

    internal bool IsPassword => element.CurrentIsPassword != 0;

    internal bool HasKeyboardFocus => element.CurrentHasKeyboardFocus != 0;

    internal ControlType ControlType => new(element.CurrentControlType);

    internal Rectangle BoundingRectangle
    {
        get
        {
            tagRECT rectangle = element.CurrentBoundingRectangle;
            // Converts edges to a rectangle; for example, left 10 and right 110 give a width of
            // 100.
            return Rectangle.FromLTRB(rectangle.left, rectangle.top, rectangle.right, rectangle.bottom);
        }
    }
}

internal readonly record struct ControlType(int Id)
{
    internal static ControlType Edit => new(50004);

    internal static ControlType ComboBox => new(50003);

    internal static ControlType Document => new(50030);

    /// <summary>
    /// Yields only the numeric id, so Edit gives "ControlType.50004".
    /// </summary>
    internal string ProgrammaticName => "ControlType." + Id;
}

internal sealed record AutomationPattern(string ProgrammaticName);

internal sealed class TreeWalker
{
    private readonly IUIAutomationTreeWalker walker;

    public TreeWalker(IUIAutomationTreeWalker walker)
    {
        this.walker = walker;
    }

    internal static TreeWalker RawViewWalker => new(AutomationClient.Current.RawViewWalker);

    internal static TreeWalker ControlViewWalker => new(AutomationClient.Current.ControlViewWalker);

    internal AutomationElement? GetFirstChild(AutomationElement element)
    {
        return Wrap(walker.GetFirstChildElement(element.Native));
    }

    internal AutomationElement? GetNextSibling(AutomationElement element)
    {
        return Wrap(walker.GetNextSiblingElement(element.Native));
    }

    private static AutomationElement? Wrap(IUIAutomationElement? element)
    {
        // The native walker returns null when there is no further child or sibling.
        return element is not null ? new AutomationElement(element) : null;
    }
}

internal sealed class ScrollPattern
{
    internal const int Pattern = 10004;
    /// <summary>
    /// In UI Automation, -1 passed to SetScrollPercent leaves that axis unchanged.
    /// </summary>
    internal const double NoScroll = -1;

    private readonly IUIAutomationScrollPattern pattern;

    public ScrollPattern(IUIAutomationScrollPattern pattern)
    {
        this.pattern = pattern;
    }

    internal ScrollInformation Current => new(pattern);

    internal void SetScrollPercent(double horizontal, double vertical)
    {
        pattern.SetScrollPercent(horizontal, vertical);
    }
}

internal readonly struct ScrollInformation
{
    private readonly IUIAutomationScrollPattern pattern;

    public ScrollInformation(IUIAutomationScrollPattern pattern)
    {
        this.pattern = pattern;
    }

    internal bool VerticallyScrollable => pattern.CurrentVerticallyScrollable != 0;

    internal double VerticalScrollPercent => pattern.CurrentVerticalScrollPercent;

    internal double VerticalViewSize => pattern.CurrentVerticalViewSize;
}
