using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DorriTia.NativeAutomation;

// Interop for the Windows UI Automation client API (UIAutomationClient.idl). Each interface lists
// its methods in the IDL's vtable order; the methods this program does not call are kept as
// `_slotN` placeholders (N counts from the first method after IUnknown), so every method that is
// called sits at its own slot. A property getter takes one slot.

[StructLayout(LayoutKind.Sequential)]
internal struct tagRECT
{
    public int left;
    public int top;
    public int right;
    public int bottom;
}

[ComImport, Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomation
{
    void _slot0(); // CompareElements
    void _slot1(); // CompareRuntimeIds
    void _slot2(); // GetRootElement
    IUIAutomationElement ElementFromHandle(nint hwnd);
    void _slot4(); // ElementFromPoint
    void _slot5(); // GetFocusedElement
    void _slot6(); // GetRootElementBuildCache
    void _slot7(); // ElementFromHandleBuildCache
    void _slot8(); // ElementFromPointBuildCache
    void _slot9(); // GetFocusedElementBuildCache
    void _slot10(); // CreateTreeWalker
    IUIAutomationTreeWalker ControlViewWalker { get; }
    void _slot12(); // get_ContentViewWalker
    IUIAutomationTreeWalker RawViewWalker { get; }
}

[ComImport, Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationElement
{
    void _slot0(); // SetFocus
    void _slot1(); // GetRuntimeId
    void _slot2(); // FindFirst
    void _slot3(); // FindAll
    void _slot4(); // FindFirstBuildCache
    void _slot5(); // FindAllBuildCache
    void _slot6(); // BuildUpdatedCache
    void _slot7(); // GetCurrentPropertyValue
    [return: MarshalAs(UnmanagedType.Struct)]
    object? GetCurrentPropertyValueEx(int propertyId, int ignoreDefaultValue);
    void _slot9(); // GetCachedPropertyValue
    void _slot10(); // GetCachedPropertyValueEx
    void _slot11(); // GetCurrentPatternAs
    void _slot12(); // GetCachedPatternAs
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object? GetCurrentPattern(int patternId);
    void _slot14(); // GetCachedPattern
    void _slot15(); // GetCachedParent
    void _slot16(); // GetCachedChildren
    void _slot17(); // get_CurrentProcessId
    int CurrentControlType { get; }
    string? CurrentLocalizedControlType { [return: MarshalAs(UnmanagedType.BStr)] get; }
    string? CurrentName { [return: MarshalAs(UnmanagedType.BStr)] get; }
    void _slot21(); // get_CurrentAcceleratorKey
    void _slot22(); // get_CurrentAccessKey
    int CurrentHasKeyboardFocus { get; }
    void _slot24(); // get_CurrentIsKeyboardFocusable
    void _slot25(); // get_CurrentIsEnabled
    string? CurrentAutomationId { [return: MarshalAs(UnmanagedType.BStr)] get; }
    string? CurrentClassName { [return: MarshalAs(UnmanagedType.BStr)] get; }
    void _slot28(); // get_CurrentHelpText
    void _slot29(); // get_CurrentCulture
    void _slot30(); // get_CurrentIsControlElement
    void _slot31(); // get_CurrentIsContentElement
    int CurrentIsPassword { get; }
    void _slot33(); // get_CurrentNativeWindowHandle
    void _slot34(); // get_CurrentItemType
    int CurrentIsOffscreen { get; }
    void _slot36(); // get_CurrentOrientation
    void _slot37(); // get_CurrentFrameworkId
    void _slot38(); // get_CurrentIsRequiredForForm
    void _slot39(); // get_CurrentItemStatus
    tagRECT CurrentBoundingRectangle { get; }
}

[ComImport, Guid("4042c624-389c-4afc-a630-9df854a541fc"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationTreeWalker
{
    void _slot0(); // GetParentElement
    IUIAutomationElement? GetFirstChildElement(IUIAutomationElement element);
    void _slot2(); // GetLastChildElement
    IUIAutomationElement? GetNextSiblingElement(IUIAutomationElement element);
}

[ComImport, Guid("88f4d42a-e881-459d-a77c-73bbbb7e02dc"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationScrollPattern
{
    void _slot0(); // Scroll
    void SetScrollPercent(double horizontalPercent, double verticalPercent);
    void _slot2(); // get_CurrentHorizontalScrollPercent
    double CurrentVerticalScrollPercent { get; }
    void _slot4(); // get_CurrentHorizontalViewSize
    double CurrentVerticalViewSize { get; }
    void _slot6(); // get_CurrentHorizontallyScrollable
    int CurrentVerticallyScrollable { get; }
}

/// <summary>
/// The CUIAutomation coclass; creating it gives the IUIAutomation client object.
/// </summary>
[ComImport, Guid("ff48dba4-60ef-4201-aa87-54103eef594e")]
internal class CUIAutomation
{
}

/// <summary>
/// The one UI Automation client object of the process.
/// </summary>
internal static class AutomationClient
{
    // Created on a thread-pool (multithreaded apartment) thread, so the object never belongs to
    // the UI thread's apartment and calls from worker threads are not marshalled back to it.
    private static readonly Lazy<IUIAutomation> client = new(() => Task.Run(() => (IUIAutomation)new CUIAutomation()).Result);

    internal static IUIAutomation Current => client.Value;
}
