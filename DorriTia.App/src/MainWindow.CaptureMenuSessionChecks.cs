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
 private sealed partial class jo {
  /// <summary>
  /// Waits 300 ms first so the UI can settle, then saves a PNG of the desktop within this window's
  /// bounds under the output folder.
  /// </summary>
  internal async Task wait(string name){await Task.Delay(300);var file=Path.Combine(output,name+".png");using var b=CaptureService.Desktop(Native.Bounds(cyx.hwnd),false);b.Save(file);}
  internal async Task fixtureCapture(string mode,bool scroll=false){
   // The selector dialog is modal and blocks the awaited dispatch, so a 100 ms WinForms timer
   // closes it with Cancel and records that it appeared.
   bool seen=false;using var timer=new System.Windows.Forms.Timer{Interval=100};
   void selector(object?o,EventArgs e)
    {foreach(var form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray())
     if(scroll?form is ScrollCaptureDialog:form is WindowSelector){seen=true;form.DialogResult=System.Windows.Forms.DialogResult.Cancel;form.Close();}}
   // The timer is started before dispatch because the overlay opens inside the call; "seen" stays
   // false when the mode captures without showing a selector.
   timer.Tick+=selector;timer.Start();await cyx.DispatchCaptureMenuAsync(new CaptureMenuRequest(mode,null,null,false));Require(seen,"Manual selection skipped overlay: "+mode);}
  /// <summary>
  /// Exactly two top-level windows must belong to the fixture process before the menu checks can
  /// run.
  /// </summary>
  internal bool fixtureWindowsReady()=>Native.Windows(cyx.hwnd,false).Count(ownedByFixture)==2;
  internal bool ownedByFixture((nint,string) w)=>Native.ProcessId(w.Item1)==fixture.Id;
  internal async Task windowCaptures(){await fixtureCapture("window");await fixtureCapture("scroll");await fixtureCapture("recordWindow");}
  internal bool recordingIdle()=>cyx.recording==null&&!cyx.finishingRecording;
  internal bool inStorage(ScreenshotRecord v)=>v.FilePath.StartsWith(cyx.settings.StorageFolder);
  internal async Task darkVideoMenu(){
   // Settings and localizer are both set to "de" before BuildShell, so the rebuilt shell picks up
   // the dark German setup.
   cyx.settings.Theme="Dark";cyx.settings.Language="de";cyx.l.Language="de";cyx.page="Videos";cyx.BuildShell();cyx.ShowMain();await WaitForAsync(rootReady,10000);
   await Task.Delay(300);
   var menu=czd();menu.ShowAt(cyx.root,new(420,100));await Task.Delay(300);
   ((IExpandCollapseProvider)FrameworkElementAutomationPeer.CreatePeerForElement(FindSubMenu(menu,"recordWindow")).GetPattern(PatternInterface.ExpandCollapse)).Expand();
   await wait("video-menu-dark");
   Require(FindSubMenu(menu,"recordWindow").Items.OfType<MenuFlyoutItem>().Where(i=>i.Tag is CaptureMenuRequest r&&r.Window!=null).All(i=>ToolTipService.GetToolTip(i)!=null),"Window title tooltip absent");
   menu.Hide();
  }
  internal bool rootReady()=>cyx.root.XamlRoot!=null;
 }
 /// <summary>
 /// Shared predicates of the menu checks: a display entry, and the all-displays entry that only
 /// the screenshot menu may offer.
 /// </summary>
 private sealed class ck {
  internal static readonly ck ayy = new();
  internal bool bix(MenuFlyoutItem i)=>i.Tag is CaptureMenuRequest{Display:not null};
  internal bool biy(MenuFlyoutItem i)=>i.Tag is CaptureMenuRequest{AllDisplays:true};
  internal bool biz(MenuFlyoutItem i)=>i.Tag is CaptureMenuRequest{AllDisplays:true};
 }
 private sealed partial class jr {
  internal string ready;
  internal (nint,string) target;
  internal (nint,string) beta;
  internal CaptureWindowChoice choice;
  internal jo session;
  internal bool readyExists()=>File.Exists(ready);
  internal async Task windowMenu(){
   var menu=session.czd();
   foreach(var tag in new[]{"window","recordWindow","scroll"}){
    var sub=FindSubMenu(menu,tag);var first=sub.Items[0] as MenuFlyoutItem;
    // Each window submenu must start with the manual choice, which carries no window and uses the
    // localized "CaptureSelectSelf" text.
    Require(first!=null&&((CaptureMenuRequest)first.Tag).Window==null&&first.Text==session.cyx.l["CaptureSelectSelf"],"Manual choice is not first");
    Require(sub.Items.OfType<MenuFlyoutItem>().Any(isTarget),"Fixture absent");}
   foreach(var tag in new[]{"screen","recordScreen"})
    Require(FindSubMenu(menu,tag).Items.OfType<MenuFlyoutItem>().Count(ck.ayy.bix)==System.Windows.Forms.Screen.AllScreens.Length,"Display list incomplete");
   Require(FindSubMenu(menu,"screen").Items.OfType<MenuFlyoutItem>().Any(ck.ayy.biy)&&!FindSubMenu(menu,"recordScreen").Items.OfType<MenuFlyoutItem>().Any(ck.ayy.biz),"Unsupported multi-screen video offered");
   session.cyx.ShowMain();menu.ShowAt(session.cyx.root,new(420,100));await Task.Delay(300);
   ((IExpandCollapseProvider)FrameworkElementAutomationPeer.CreatePeerForElement(FindSubMenu(menu,"window")).GetPattern(PatternInterface.ExpandCollapse)).Expand();
   await session.wait("windows-menu");
   menu.Hide();await Task.Delay(500);
   // This minimizes the second fixture window, so a rebuilt menu must still list it with
   // the localized minimized marker.
   Native.ShowWindow(beta.Item1,Native.SW_MINIMIZE);
   Require(FindSubMenu(session.czd(),"window").Items.OfType<MenuFlyoutItem>().Any(isMinimizedBeta),"Minimized source missing");
  }
  internal bool isTarget(MenuFlyoutItem i)=>i.Tag is CaptureMenuRequest{Window:{} w}&&w.Handle==target.Item1;
  internal bool isMinimizedBeta(MenuFlyoutItem i)=>i.Tag is CaptureMenuRequest{Window:{} w}&&w.Handle==beta.Item1&&i.Text.Contains(session.cyx.l["CaptureMinimized"]);
  internal async Task menuRouting(){
   var seen=new List<CaptureMenuRequest>();
   session.cyx.captureMenuDiagnosticDispatch=r=>{seen.Add(r);return Task.CompletedTask;};
   var menu=session.czd();
   try{
    foreach(var tag in new[]{"window","recordWindow","scroll"}){InvokeProbeMenuItem((MenuFlyoutItem)FindSubMenu(menu,tag).Items[0]);InvokeProbeMenuItem(FindSubMenu(menu,tag).Items.OfType<MenuFlyoutItem>().Single(isTarget));}
    foreach(var tag in new[]{"screen","recordScreen"})InvokeProbeMenuItem(FindSubMenu(menu,tag).Items.OfType<MenuFlyoutItem>().First(i=>i.Tag is CaptureMenuRequest r&&r.Display!=null));
    // Eight requests are expected: six from the three window submenus (manual plus target each),
    // three of them for the target, and two from the display submenus.
    await Task.Delay(100);Require(seen.Count==8&&seen.Count(requestsTarget)==3&&seen.Count(r=>r.Display!=null)==2,"Menu routed a different source");
   }finally{foreach(var w in session.cyx.mediaWindows.ToArray())w.Close();session.cyx.captureMenuDiagnosticDispatch=null;}
  }
  internal bool requestsTarget(CaptureMenuRequest r)=>r.Window?.Handle==target.Item1;
  internal bool betaClosed()=>!Native.IsWindow(beta.Item1);
  internal bool isBeta(MenuFlyoutItem i)=>i.Tag is CaptureMenuRequest{Window:{} w}&&w.Handle==beta.Item1;
 }
}
