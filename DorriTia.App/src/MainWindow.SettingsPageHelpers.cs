/*
 * Provides helper objects for the main window's settings page and for a smoke-test run.
 * SectionColumns regroups existing children of a panel into a two-column grid. SettingsPage holds
 * the `AppSettings` being edited: its handlers copy control values into `editing`, and its
 * `layout` places the cards that `card` registered. SmokeRun runs named checks against the live
 * window and records a pass or failure for each one in `results.json` under `output`.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
namespace DorriTia.App;
public sealed partial class MainWindow:Window
{
 private sealed partial class SectionColumns
 {
 public StackPanel content;
 /// <summary>
 /// Every element must already be a child of `content`. The grid takes the earliest element's
 /// position, so children at indices 3 and 5 give a grid at index 3. When the grid is narrower than
 /// 1000 pixels, the right stack moves to row 1 and both stacks span the two columns.
 /// </summary>
 internal void question(FrameworkElement[] first,FrameworkElement[] second){var all=first.Concat(second).ToArray();var pos=all.Min(c=>content.Children.IndexOf(c));foreach(var c in all)content.Children.Remove(c);var left=Ui.Stack();var right=Ui.Stack();foreach(var c in first)left.Children.Add(c);foreach(var c in second)right.Children.Add(c);var g=new Grid{ColumnSpacing=18,RowSpacing=16};g.ColumnDefinitions.Add(new ColumnDefinition());g.ColumnDefinitions.Add(new ColumnDefinition());g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});Ui.Place(g,left,0,0);Ui.Place(g,right,0,1);g.SizeChanged+=(_,_)=>{bool one=g.ActualWidth<1000;Grid.SetColumnSpan(left,one?2:1);Grid.SetColumn(right,one?0:1);Grid.SetRow(right,one?1:0);Grid.SetColumnSpan(right,one?2:1);};content.Children.Insert(pos,g);}
 }
 private sealed class SettingsPage
 {
 public MainWindow owner;public ComboBox language;public AppSettings editing;public ComboBox theme;public string[] themes;public NumberBox delay;public StackPanel content;public bool? previousSingle;
 /// <summary>
 /// Registering the card in `settingSections` sets its order in the grid that `layout` arranges.
 /// The caller fills the returned inner stack.
 /// </summary>
 internal StackPanel card(string title,string icon)
 {var s=Ui.Stack();owner.CardHeading(s,title,icon);var b=Ui.Card(s,new Thickness(20));owner.settingSections.Add(b);owner.settingsCards.Children.Add(b);return s;}
 /// <summary>
 /// The selected index is used directly in `Localizer.Codes`, so the combo items must follow that
 /// order. An index of -1 (no selection) leaves the language unchanged.
 /// </summary>
 internal void languageChanged(object a,SelectionChangedEventArgs b){if(language.SelectedIndex>=0)editing.Language=Localizer.Codes[language.SelectedIndex];}
 internal string themeName(string t)=>owner.l["Theme"+t];
 /// <summary>
 /// The index maps into `themes` in the same way as the language list.
 /// </summary>
 internal void themeChanged(object a,SelectionChangedEventArgs b){if(theme.SelectedIndex>=0)editing.Theme=themes[theme.SelectedIndex];}
 internal void startWithWindows(bool v)=>editing.StartWithWindows=v;
 internal void allMonitors(bool v)=>editing.AllMonitors=v;
 /// <summary>
 /// Non-finite values become 0. Other values are truncated and clamped to 0–10, so 12.7 becomes 12
 /// and then 10.
 /// </summary>
 internal void delayChanged(NumberBox a,NumberBoxValueChangedEventArgs b)=>editing.CaptureDelaySeconds=double.IsFinite(delay.Value)?Math.Clamp((int)delay.Value,0,10):0;
 internal void saveWindowTitle(bool v)=>editing.SaveWindowTitle=v;
 internal void saveBrowserUrl(bool v)=>editing.SaveBrowserUrl=v;
 internal void includeCursor(bool v)=>editing.IncludeCursor=v;
 internal void enableOcr(bool v)=>editing.EnableOcr=v;
 internal void openStorage()=>owner.SwitchSettingsTab("Storage");
 internal void openAiSettings()=>owner.SwitchSettingsTab("AiSettings");
 internal void openAccounts()=>owner.Navigate("Accounts");
 internal void openDiagnostics()=>owner.Run(new Func<Task>(openDiagnosticsFolder));
 /// <summary>
 /// Creating the folder first means the open call never targets a missing path.
 /// </summary>
 internal Task openDiagnosticsFolder(){Directory.CreateDirectory(Program.Diagnostics.Folder);owner.OpenFile(Program.Diagnostics.Folder);return Task.CompletedTask;}
 /// <summary>
 /// One column is used when the width minus 64 is below 960. `previousSingle` skips rebuilding
 /// while the mode is unchanged. Two columns use ceil(n/2) rows, so 5 cards give 3 rows and card 4
 /// lands at row 2, column 0. One column sets the second column's width to 0.
 /// </summary>
 internal void layout(object a,SizeChangedEventArgs b){var one=content.ActualWidth-64<960;if(previousSingle==one)return;previousSingle=one;owner.settingsCards.RowDefinitions.Clear();for(int i=0;i<(one?owner.settingSections.Count:(owner.settingSections.Count+1)/2);i++)owner.settingsCards.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});owner.settingsCards.ColumnDefinitions[1].Width=one?new GridLength(0):new GridLength(1,GridUnitType.Star);for(int i=0;i<owner.settingSections.Count;i++){Grid.SetRow(owner.settingSections[i],one?i:i/2);Grid.SetColumn(owner.settingSections[i],one?0:i%2);}}
 }
 private sealed class SettingsTabLink
 {
 public string tab;public SettingsPage page;
 internal void open()=>page.owner.SwitchSettingsTab(tab);
 }
 private sealed class ResponsiveRow
 {
 public Grid row;public FrameworkElement control;
 /// <summary>
 /// Below 440 pixels, the control drops under the first child and spans both columns.
 /// </summary>
 internal void layout(object a,SizeChangedEventArgs b){bool narrow=row.ActualWidth<440;Grid.SetColumnSpan((FrameworkElement)row.Children[0],narrow?2:1);Grid.SetColumn(control,narrow?0:1);Grid.SetRow(control,narrow?1:0);Grid.SetColumnSpan(control,narrow?2:1);}
 }
 private sealed partial class SmokeRun
 {
 public List<object> results;public string output;public MainWindow owner;public Func<Task> prepare;
 /// <summary>
 /// Each failure is logged and recorded rather than rethrown, so later steps still run. The file is
 /// rewritten after every step, so partial results survive.
 /// </summary>
 internal async Task step(string name,Func<Task> action)
 {try{await action();results.Add(new{Name=name,Passed=true});}catch(Exception ex){App.Log(ex);results.Add(new{Name=name,Passed=false,Error=ex.ToString()});}File.WriteAllText(Path.Combine(output,"results.json"),JsonSerializer.Serialize(results,new JsonSerializerOptions{WriteIndented=true}));}
 /// <summary>
 /// The icon check sends message 127 with wParam 1 and then with 0. It passes if either call
 /// returns a non-zero handle.
 /// </summary>
 internal Task taskbarAndTray()
 {Assert(owner.AppWindow.IsShownInSwitchers&&Native.IsWindowVisible(owner.hwnd)&&owner.tray?.Visible==true,"Default taskbar/tray missing");Assert(Native.SendMessage(owner.hwnd,127u,1,IntPtr.Zero)!=IntPtr.Zero||Native.SendMessage(owner.hwnd,127u,IntPtr.Zero,IntPtr.Zero)!=IntPtr.Zero,"Window has no icon");return Task.CompletedTask;}
 internal async Task closeKeepsTray()
 {await prepare();Native.SendMessage(owner.hwnd,Native.WM_CLOSE,IntPtr.Zero,IntPtr.Zero);await Task.Delay(200);Assert(!owner.quitting&&!Native.IsWindowVisible(owner.hwnd)&&owner.tray?.Visible==true,"Close did not keep app available in tray");}
 /// <summary>
 /// Both settings are exercised in turn. With the icon kept, `--minimized` must leave the window
 /// visible but minimized. `ShowMain` restores it before the second pass, which must leave it
 /// hidden.
 /// </summary>
 internal async Task trayStartup()
 {await prepare();owner.settings.KeepTaskbarIconInBackground=true;owner.HandleArguments(new[]{"--minimized"});await Task.Delay(200);Assert(Native.IsWindowVisible(owner.hwnd)&&Native.IsIconic(owner.hwnd),"Startup icon not retained");owner.ShowMain();owner.settings.KeepTaskbarIconInBackground=false;owner.HandleArguments(new[]{"--minimized"});await Task.Delay(200);Assert(!Native.IsWindowVisible(owner.hwnd),"Tray startup remained visible");}
 /// <summary>
 /// The test launches the same executable again and waits up to 20 seconds for it to exit. A
 /// timeout throws, so `step` records a failure. The hidden window must then be visible and not
 /// minimized, and still absent from switchers because `ShowTaskbarIcon` is false.
 /// </summary>
 internal async Task secondLaunchRestores()
 {await prepare();owner.settings.ShowTaskbarIcon=false;owner.SetupTray();owner.SendMainToBackground();await Task.Delay(150);using(var process=Process.Start(new ProcessStartInfo(Environment.ProcessPath){UseShellExecute=false,WindowStyle=ProcessWindowStyle.Hidden})){await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));await Task.Delay(350);Assert(Native.IsWindowVisible(owner.hwnd)&&!Native.IsIconic(owner.hwnd)&&!owner.AppWindow.IsShownInSwitchers,"Second launch did not restore hidden main window");}}
 /// <summary>
 /// `Single` throws unless exactly one checkbox's content equals the localized text.
 /// </summary>
 internal CheckBox checkBox(string key)=>Descendants(owner.mainHost).OfType<CheckBox>().Single(b=>Equals(b.Content,owner.l[key]));
 internal bool isSaveButton(Button b)=>AutomationProperties.GetName(b)==owner.l["Save"];
 /// <summary>
 /// Only the setup is asserted here. `RequestExit` is called and nothing checks its outcome.
 /// </summary>
 internal Task closeToBackground()
 {Assert(!owner.quitting&&owner.settings.MinimizeToTray,"Close-to-background test setup missing");owner.RequestExit();return Task.CompletedTask;}
 }
}
