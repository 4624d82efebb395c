/*
 * Wraps user32, dwmapi and comctl32 calls that the app uses to find, style, measure and control
 * top-level windows. Windows lists candidate windows by running EnumWindows with filters built
 * from Title, IsSelectable and ProcessName. Bounds turns a window's frame into a drawing
 * rectangle. RestoreExistingApp finds an earlier instance's main window and posts it
 * RestoreMainMessage, which that window must handle itself. NativeOwner lets a raw handle act as a
 * WinForms owner window.
 */
namespace DorriTia.App;
using System.Runtime.InteropServices;
/// <summary>
/// Adapts a bare window handle to IWin32Window so WinForms dialogs can be owned by a window that is
/// not a WinForms form.
/// </summary>
sealed class NativeOwner:System.Windows.Forms.IWin32Window
{
 public NativeOwner(nint handle){Handle=handle;}
 public nint Handle{get;}
}
static class Native
{
 /// <summary>
 /// Private message number in the WM_APP range (0x8000 and up), so it cannot clash with
 /// system-defined messages.
 /// </summary>
 internal const uint RestoreMainMessage=0x8080;
 [DllImport("user32.dll")]static extern bool PostMessage(nint hwnd,uint message,nint wparam,nint lparam);[DllImport("user32.dll")]internal static extern uint GetDpiForWindow(nint hwnd);[DllImport("user32.dll")]internal static extern nint GetForegroundWindow();[DllImport("user32.dll")]internal static extern nint GetShellWindow();[DllImport("user32.dll")]internal static extern bool SetForegroundWindow(nint hwnd);[DllImport("user32.dll")]internal static extern bool ShowWindow(nint hwnd,int command);[DllImport("user32.dll")]internal static extern bool IsWindowVisible(nint hwnd);[DllImport("user32.dll")]internal static extern bool IsWindow(nint hwnd);[DllImport("user32.dll")]internal static extern bool IsIconic(nint hwnd);[DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")]static extern nint GetWindowLongPtr(nint hwnd,int index);[DllImport("dwmapi.dll",EntryPoint="DwmGetWindowAttribute")]static extern int DwmGetWindowAttributeInt(nint hwnd,int attribute,out int value,int size);[DllImport("dwmapi.dll")]static extern int DwmSetWindowAttribute(nint hwnd,int attribute,ref int value,int size);[DllImport("user32.dll")]internal static extern bool GetWindowRect(nint hwnd,out Rect rect);[DllImport("dwmapi.dll")]static extern int DwmGetWindowAttribute(nint hwnd,int attribute,out Rect value,int size);[DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern int GetWindowText(nint hwnd,System.Text.StringBuilder text,int count);[DllImport("user32.dll")]static extern uint GetWindowThreadProcessId(nint hwnd,out uint pid);[DllImport("user32.dll")]static extern bool EnumWindows(EnumWindowProc callback,nint parameter);[DllImport("user32.dll",SetLastError=true)]internal static extern bool RegisterHotKey(nint hwnd,int id,uint modifiers,uint key);[DllImport("user32.dll")]internal static extern bool UnregisterHotKey(nint hwnd,int id);
 internal delegate bool EnumWindowProc(nint hwnd,nint parameter);
 [DllImport("user32.dll")]internal static extern nint SendMessage(nint hwnd,uint message,nint wparam,nint lparam);[DllImport("comctl32.dll")]internal static extern bool SetWindowSubclass(nint hwnd,SubclassProc callback,nuint id,nuint data);[DllImport("comctl32.dll")]internal static extern bool RemoveWindowSubclass(nint hwnd,SubclassProc callback,nuint id);[DllImport("comctl32.dll")]internal static extern nint DefSubclassProc(nint hwnd,uint msg,nint wparam,nint lparam);[DllImport("user32.dll")]internal static extern bool GetCursorInfo(ref CursorInfo info);[DllImport("user32.dll")]internal static extern bool DrawIconEx(nint hdc,int x,int y,nint icon,int width,int height,uint step,nint brush,uint flags);
 /// <summary>
 /// Field order matches the Win32 CURSORINFO layout, and Size must be set to the struct's byte size
 /// before calling GetCursorInfo.
 /// </summary>
 internal struct CursorInfo{public int Size,Flags;public nint Cursor;public Point Position;}
 /// <summary>
 /// Callers must keep a reference to any delegate passed to SetWindowSubclass while the subclass is
 /// installed, or the garbage collector can free it and native code will call a dead pointer.
 /// </summary>
 internal delegate nint SubclassProc(nint hwnd,uint msg,nint wparam,nint lparam,nuint id,nuint data);
 /// <summary>
 /// PostMessage queues the message and returns at once, so this method does not wait for the other
 /// instance to restore its window.
 /// </summary>
 internal static void RestoreExistingApp(int processId) {
   // Only the first window of that process titled exactly "DorriTia" gets the message;
   // returning false stops the enumeration.
   EnumWindows((h,_)=>{uint p;GetWindowThreadProcessId(h,out p);if(p==processId&&Title(h)=="DorriTia"){PostMessage(h,RestoreMainMessage,0,0);return false;}return true;},0);
 }
 internal static uint ProcessId(nint hwnd){uint pid;GetWindowThreadProcessId(hwnd,out pid);return pid;}
 internal struct Point{public int X,Y;}
 /// <summary>
 /// Both colours are COLORREF values written to the DWM caption colour (35) and caption text colour
 /// (36) attributes; Windows versions that lack these attributes return an error, which is ignored
 /// here.
 /// </summary>
 internal static void BlueCaption(nint hwnd){int caption=0x00BC8D27,text=0x00FFFFFF;DwmSetWindowAttribute(hwnd,35,ref caption,4);DwmSetWindowAttribute(hwnd,36,ref text,4);}
 /// <summary>
 /// Sets the DWM corner preference attribute (33) to rounded; the returned HRESULT is ignored.
 /// </summary>
 internal static void RoundPopup(nint hwnd){int rounded=2;DwmSetWindowAttribute(hwnd,33,ref rounded,4);}
 /// <summary>
 /// Rejects windows whose extended style (index -20) has the transparent or no-activate bit.
 /// Otherwise the window counts as selectable when it is not cloaked, or when the cloak query
 /// fails, so a failed DWM call never hides a window.
 /// </summary>
 static bool IsSelectable(nint hwnd){var style=GetWindowLongPtr(hwnd,-20).ToInt64();if((style&0x20)!=0||(style&0x08000000)!=0)return false;int cloaked;return DwmGetWindowAttributeInt(hwnd,14,out cloaked,4)!=0||cloaked==0;}
 /// <summary>
 /// Uses the DWM extended frame bounds first, which leave out the invisible resize border.
 /// GetWindowRect is only the fallback, and Rectangle.Empty means both calls failed.
 /// </summary>
 internal static System.Drawing.Rectangle Bounds(nint hwnd){Rect r;if(DwmGetWindowAttribute(hwnd,9,out r,Marshal.SizeOf<Rect>())!=0&&!GetWindowRect(hwnd,out r))return System.Drawing.Rectangle.Empty;return System.Drawing.Rectangle.FromLTRB(r.Left,r.Top,r.Right,r.Bottom);}
 internal struct Rect{public int Left,Top,Right,Bottom;}
 /// <summary>
 /// Titles longer than the 2048-character buffer come back truncated.
 /// </summary>
 internal static string Title(nint hwnd){var b=new System.Text.StringBuilder(2048);GetWindowText(hwnd,b,b.Capacity);return b.ToString();}
 /// <summary>
 /// Returns an empty string on any exception, for example when the owning process has already
 /// exited, so filters never throw.
 /// </summary>
 internal static string ProcessName(nint hwnd){try{uint pid;GetWindowThreadProcessId(hwnd,out pid);return System.Diagnostics.Process.GetProcessById((int)pid).ProcessName;}catch{return "";}}
 internal static List<(nint Hwnd,string Title)> Windows(nint exclude,bool includeMinimized=false)
 {var list=new List<(nint,string)>();
  // Reads the title before testing any filter, so every enumerated window costs one GetWindowText
  // call. Returning true keeps enumerating, and DorriTia's own windows are left out by process
  // name.
  EnumWindows((h,_)=>{var title=Title(h);if(h!=exclude&&IsWindowVisible(h)&&(includeMinimized||!IsIconic(h))&&IsSelectable(h)&&title.Length>0&&ProcessName(h)!="DorriTia")list.Add((h,title));return true;},0);
  return list;
 }
 internal const uint WM_CLOSE=0x0010;internal const int SW_MINIMIZE=6;
 /// <summary>
 /// ClientToScreen takes the WinRT PointInt32 directly because it has the same two-int X,Y layout
 /// as the Win32 POINT.
 /// </summary>
 [DllImport("user32.dll")]internal static extern bool SetCursorPos(int x,int y);[DllImport("user32.dll")]internal static extern bool ClientToScreen(nint hWnd,ref Windows.Graphics.PointInt32 point);[DllImport("user32.dll",EntryPoint="ReleaseCapture")]internal static extern bool ReleaseMouseCapture();[DllImport("user32.dll")]static extern void mouse_event(int flags,int dx,int dy,int data,nint extra);
 /// <summary>
 /// One mouse button event at the cursor position, e.g. 0x0002 left down, 0x0004 left up.
 /// </summary>
 internal static void SendMouse(int flags)=>mouse_event(flags,0,0,0,0);
}
