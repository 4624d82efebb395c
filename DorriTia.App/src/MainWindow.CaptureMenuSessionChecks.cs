/*
 * Self-checks for the capture menu. They build the menu and open submenus through UI automation.
 * They save PNG shots of the main window and use Require to check that manual, window and display
 * entries exist and send the right requests. CaptureMenuRun holds the window, the output folder
 * and the fixture process. WindowMenuChecks works through its session plus the fixture handles
 * target and beta, which must be set before its checks run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;
namespace DorriTia.App;

public sealed partial class MainWindow : Window {
 private sealed partial class CaptureMenuRun {
  /// <summary>
  /// Waits 300 ms so the UI can settle, then captures the desktop within the window's bounds and
  /// writes it to the output folder as name.png.
  /// </summary>
  internal async Task SaveScreenshotAsync(string name){await Task.Delay(300);var file=Path.Combine(output,name+".png");using var b=CaptureService.Desktop(Native.Bounds(window.hwnd),false);b.Save(file);}
  internal async Task fixtureCapture(string mode,bool scroll=false){
   // While the dispatch is awaited, this WinForms timer polls every 100 ms. It cancels any open
   // selector form (ScrollCaptureDialog when scroll is true, otherwise WindowSelector) so the run
   // never waits on a person.
   bool seen=false;using var timer=new System.Windows.Forms.Timer{Interval=100};
   void selector(object?o,EventArgs e)
    {foreach(var form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray())
     if(scroll?form is ScrollCaptureDialog:form is WindowSelector){seen=true;form.DialogResult=System.Windows.Forms.DialogResult.Cancel;form.Close();}}
   // A request with no window and no display takes the manual-selection path. Require fails if the
   // timer never saw a selector form during that call.
   timer.Tick+=selector;timer.Start();await window.DispatchCaptureMenuAsync(new CaptureMenuRequest(mode,null,null,false));Require(seen,"Manual selection skipped overlay: "+mode);}
  /// <summary>
  /// True once exactly two of the windows listed by Native.Windows belong to the fixture process.
  /// </summary>
  internal bool fixtureWindowsReady()=>Native.Windows(window.hwnd,false).Count(ownedByFixture)==2;
  internal bool ownedByFixture((nint,string) w)=>Native.ProcessId(w.Item1)==fixture.Id;
  internal async Task windowCaptures(){await fixtureCapture("window");await fixtureCapture("scroll");await fixtureCapture("recordWindow");}
  internal bool recordingIdle()=>window.recording==null&&!window.finishingRecording;
  internal bool inStorage(ScreenshotRecord v)=>v.FilePath.StartsWith(window.settings.StorageFolder);
  internal async Task darkVideoMenu(){
   // Switches to the dark theme, German and the Videos page, rebuilds the shell and waits up to
   // 10000 for the root to get a XamlRoot.
   window.settings.Theme="Dark";window.settings.Language="de";window.l.Language="de";window.page="Videos";window.BuildShell();window.ShowMain();await WaitForAsync(rootReady,10000);
   await Task.Delay(300);
   // The submenu is expanded through its automation peer rather than by hovering, so the
   // screenshot shows it open.
   var menu=BuildKeptMenu();menu.ShowAt(window.root,new(420,100));await Task.Delay(300);
   ((IExpandCollapseProvider)FrameworkElementAutomationPeer.CreatePeerForElement(FindSubMenu(menu,"recordWindow")).GetPattern(PatternInterface.ExpandCollapse)).Expand();
   await SaveScreenshotAsync("video-menu-dark");
   // Each recordWindow entry that targets a specific window must carry a tooltip; entries with a
   // null Window are not checked.
   Require(FindSubMenu(menu,"recordWindow").Items.OfType<MenuFlyoutItem>().Where(i=>i.Tag is CaptureMenuRequest r&&r.Window!=null).All(i=>ToolTipService.GetToolTip(i)!=null),"Window title tooltip absent");
   menu.Hide();
  }
  internal bool rootReady()=>window.root.XamlRoot!=null;
 }
 /// <summary>
 /// Shared predicates of the menu checks: a display entry, and the all-displays entry that only
 /// the screenshot menu may offer.
 /// </summary>
 private sealed class DisplayEntryPredicates {
  internal static readonly DisplayEntryPredicates Instance = new();
  internal bool IsDisplayEntry(MenuFlyoutItem i)=>i.Tag is CaptureMenuRequest{Display:not null};
  internal bool IsAllDisplaysEntry(MenuFlyoutItem i)=>i.Tag is CaptureMenuRequest{AllDisplays:true};
  internal bool IsAllDisplaysRecordingEntry(MenuFlyoutItem i)=>i.Tag is CaptureMenuRequest{AllDisplays:true};
 }
 private sealed partial class WindowMenuChecks {
  internal string ready;
  internal (nint,string) target;
  internal (nint,string) beta;
  internal CaptureWindowChoice choice;
  internal CaptureMenuRun session;
  internal bool readyExists()=>File.Exists(ready);
  internal async Task windowMenu(){
   var menu=session.BuildKeptMenu();
   // In each window-based submenu, the first item must be the manual choice: a null Window and the
   // localized CaptureSelectSelf text.
   foreach(var tag in new[]{"window","recordWindow","scroll"}){
    var sub=FindSubMenu(menu,tag);var first=sub.Items[0] as MenuFlyoutItem;
    Require(first!=null&&((CaptureMenuRequest)first.Tag).Window==null&&first.Text==session.window.l["CaptureSelectSelf"],"Manual choice is not first");
    Require(sub.Items.OfType<MenuFlyoutItem>().Any(isTarget),"Fixture absent");}
   foreach(var tag in new[]{"screen","recordScreen"})
    Require(FindSubMenu(menu,tag).Items.OfType<MenuFlyoutItem>().Count(DisplayEntryPredicates.Instance.IsDisplayEntry)==System.Windows.Forms.Screen.AllScreens.Length,"Display list incomplete");
   // Only the screenshot menu may offer an all-displays entry; the recordScreen menu must not.
   Require(FindSubMenu(menu,"screen").Items.OfType<MenuFlyoutItem>().Any(DisplayEntryPredicates.Instance.IsAllDisplaysEntry)&&!FindSubMenu(menu,"recordScreen").Items.OfType<MenuFlyoutItem>().Any(DisplayEntryPredicates.Instance.IsAllDisplaysRecordingEntry),"Unsupported multi-screen video offered");
   session.window.ShowMain();menu.ShowAt(session.window.root,new(420,100));await Task.Delay(300);
   ((IExpandCollapseProvider)FrameworkElementAutomationPeer.CreatePeerForElement(FindSubMenu(menu,"window")).GetPattern(PatternInterface.ExpandCollapse)).Expand();
   await session.SaveScreenshotAsync("windows-menu");
   menu.Hide();await Task.Delay(500);
   // This minimizes the second fixture window, so a rebuilt menu must still list it with
   // the localized minimized marker.
   Native.ShowWindow(beta.Item1,Native.SW_MINIMIZE);
   Require(FindSubMenu(session.BuildKeptMenu(),"window").Items.OfType<MenuFlyoutItem>().Any(isMinimizedBeta),"Minimized source missing");
  }
  internal bool isTarget(MenuFlyoutItem i)=>i.Tag is CaptureMenuRequest{Window:{} w}&&w.Handle==target.Item1;
  internal bool isMinimizedBeta(MenuFlyoutItem i)=>i.Tag is CaptureMenuRequest{Window:{} w}&&w.Handle==beta.Item1&&i.Text.Contains(session.window.l["CaptureMinimized"]);
  internal async Task menuRouting(){
   var seen=new List<CaptureMenuRequest>();
   // The diagnostic hook records requests instead of capturing. The finally block clears it and
   // closes any media windows.
   session.window.captureMenuDiagnosticDispatch=r=>{seen.Add(r);return Task.CompletedTask;};
   var menu=session.BuildKeptMenu();
   try{
    // Invokes the manual entry and the target entry in each of the three submenus, giving six
    // requests, three of them for target.
    foreach(var tag in new[]{"window","recordWindow","scroll"}){InvokeProbeMenuItem((MenuFlyoutItem)FindSubMenu(menu,tag).Items[0]);InvokeProbeMenuItem(FindSubMenu(menu,tag).Items.OfType<MenuFlyoutItem>().Single(isTarget));}
    foreach(var tag in new[]{"screen","recordScreen"})InvokeProbeMenuItem(FindSubMenu(menu,tag).Items.OfType<MenuFlyoutItem>().First(i=>i.Tag is CaptureMenuRequest r&&r.Display!=null));
    // After 100 ms for the handlers to run, the expected counts are 6 window requests plus 2
    // display requests, which makes 8. Three of them target the fixture and two name a display.
    await Task.Delay(100);Require(seen.Count==8&&seen.Count(requestsTarget)==3&&seen.Count(r=>r.Display!=null)==2,"Menu routed a different source");
   }finally{foreach(var w in session.window.mediaWindows.ToArray())w.Close();session.window.captureMenuDiagnosticDispatch=null;}
  }
  /// <summary>
  /// A null Window yields a null handle, which never equals target's handle.
  /// </summary>
  internal bool requestsTarget(CaptureMenuRequest r)=>r.Window?.Handle==target.Item1;
  internal bool betaClosed()=>!Native.IsWindow(beta.Item1);
  internal bool isBeta(MenuFlyoutItem i)=>i.Tag is CaptureMenuRequest{Window:{} w}&&w.Handle==beta.Item1;
 }
}
