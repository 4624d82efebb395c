/*
 * Drives the real main window against an isolated profile to check capture menus, per-method
 * capture settings and the shortcut gear buttons. RunCaptureMenuDiagnostics resets settings,
 * starts a PowerShell helper that opens two coloured forms, waits for both to appear as windows,
 * then runs a series of named checks and writes their results to results.json before quitting.
 * CheckCaptureMethodLayoutsAsync checks gear placement and the save, cancel and reset paths of the
 * method dialog, then hands off to CheckCaptureShortcutLayoutsAsync. Both layout checks share
 * window state (settings, settingsDraft, page, captureSettingsButtons, captureMethodDialog) and
 * take a snapshot callback for screenshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// This is async void, so failures are caught here. Whether setup throws or not, the finally
    /// block writes results.json and closes the window.
    /// </summary>
    internal async void RunCaptureMenuDiagnostics()
    {
        // The isolated profile is expected at output\profile, and captures and the helper script
        // are written under the same folder.
        string output=Path.Combine(AppContext.BaseDirectory,"diagnostics","capture-menu");
        var results=new List<object>();
        // The same keptMenus list is passed to both the manual selector check and the translated
        // menu check.
        Process? fixture=null;var keptMenus=new List<MenuFlyout>();
        try
        {
            // Guard: the run replaces the in-memory settings and later saves them, so it refuses
            // to run unless the settings root resolves to output\profile.
            Require(Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output,"profile"),
                StringComparison.OrdinalIgnoreCase),"Menu tests require isolated data");
            // Fixed baseline: Dutch UI, light theme, Save as the only follow-up action, OCR and
            // URL capture off, and no delay. Each run gets a new GUID-named capture folder, so
            // files from earlier runs never mix in.
            Directory.CreateDirectory(output);settings=new AppSettings{Language="nl",Theme="Light",
                AfterCapture=new List<CaptureAction>{new("Save")},StorageFolder=Path.Combine(output,"captures",Guid.NewGuid().ToString("N")),
                Shortcuts=new(),EnableOcr=false,SaveBrowserUrl=false,CaptureDelaySeconds=0,PopupAutoCloseSeconds=1};
            // Recording must not open the editor or count down. It uses 10 fps, a 640 maximum
            // width and software encoding.
            settings.Recording.OpenEditor=false;settings.Recording.CountdownSeconds=0;settings.Recording.FramesPerSecond=10;
            settings.Recording.MaxWidth=640;settings.Recording.HardwareEncoding=false;settings.Scrolling.DetectAutomatically=false;
            Workflow.Migrate(settings);hotkeys.Apply(Array.Empty<string>());l.Language="nl";page="Library";
            // The shell is rebuilt after the settings, language and page change so that the
            // visible UI reflects them.
            BuildShell();
            string script=Path.Combine(output,"fixture.ps1");
            // The helper script shows two WinForms windows with fixed titles and sizes and writes
            // both handles, as decimal and comma-separated, to the ready path. It then runs the
            // message loop on Alpha and disposes Beta once Alpha closes. The -STA switch below is
            // needed for WinForms.
            File.WriteAllText(script,"param([string]$readyPath)\r\nAdd-Type -AssemblyName System.Windows.Forms\r\nAdd-Type -AssemblyName System.Drawing\r\n$a=New-Object System.Windows.Forms.Form\r\n$a.Text='Capture menu fixture Alpha'\r\n$a.ClientSize=New-Object System.Drawing.Size(480,320)\r\n$a.BackColor=[System.Drawing.Color]::LightSkyBlue\r\n$b=New-Object System.Windows.Forms.Form\r\n$b.Text='Capture menu fixture Beta'\r\n$b.ClientSize=New-Object System.Drawing.Size(400,280)\r\n$b.BackColor=[System.Drawing.Color]::PaleGreen\r\n$a.Show()\r\n$b.Show()\r\n[IO.File]::WriteAllText($readyPath, ([string]$a.Handle.ToInt64())+\",\"+([string]$b.Handle.ToInt64()))\r\n[System.Windows.Forms.Application]::Run($a)\r\n$b.Dispose()");
            // A unique ready-file name stops a leftover file from an earlier run from ending the
            // wait early.
            string ready=Path.Combine(output,"ready-"+Guid.NewGuid().ToString("N")+".txt");
            var fixtureStart=new ProcessStartInfo("powershell.exe"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};
            // ArgumentList quotes each argument itself, so script and ready paths with spaces pass
            // intact.
            foreach(string argument in new[]{"-NoProfile","-STA","-File",script,ready})fixtureStart.ArgumentList.Add(argument);
            fixture=Process.Start(fixtureStart);
            await WaitForUiAsync(()=>File.Exists(ready),10000);
            // The helper was started with a hidden window style, so each handle read back is
            // parsed as a long and shown explicitly.
            foreach(string handle in File.ReadAllText(ready).Split(','))Native.ShowWindow(new(long.Parse(handle)),5/*SW_SHOW*/);
            await WaitForUiAsync(()=>!busy&&Native.Windows(hwnd,false).Any(w=>w.Title=="Capture menu fixture Alpha")&&
                Native.Windows(hwnd,false).Any(w=>w.Title=="Capture menu fixture Beta"),10000);
            // Single throws if a title is duplicated, for example by a leftover helper. The catch
            // below then records that as a setup failure.
            var choices=Native.Windows(hwnd,false).Where(w=>w.Title.StartsWith("Capture menu fixture",StringComparison.Ordinal)).ToArray();
            var target=choices.Single(w=>w.Title.EndsWith("Alpha"));var beta=choices.Single(w=>w.Title.EndsWith("Beta"));
            // The expected selection is Alpha's handle, the helper's process id, its title and
            // "powershell" as the process name.
            var choice=new CaptureWindowChoice(target.Hwnd,(uint)fixture.Id,target.Title,"powershell");
            // The checks run in this order against the same helper windows. The stale-source check
            // comes after the direct captures because it may close or invalidate sources.
            await Check(results,"Window and video submenus show manual choice, live windows and display destinations",
                ()=>CheckCaptureSubmenusAsync(target,beta,choice));
            await Check(results,"Each window and display menu item dispatches the exact selected source",
                ()=>CheckMenuDispatchAsync(target,beta,choice));
            await Check(results,"Manual screenshot, scrolling and video entries still open cancellable selectors",
                ()=>CheckManualSelectorsAsync(keptMenus));
            await Check(results,"Direct screenshot restores chosen window and captures its dimensions and metadata",
                ()=>CheckDirectScreenshotAsync(target,beta,choice));
            await Check(results,"Direct scrolling source bypasses window picker and saves through scrolling controls",
                ()=>CheckDirectScrollingAsync(target,beta,choice));
            await Check(results,"Direct video window records the selected source without a picker",
                ()=>CheckDirectVideoAsync(target,beta,choice));
            await Check(results,"Closed windows, reused process identity and removed displays fail safely",
                ()=>CheckStaleSourcesAsync(target,beta,choice));
            await Check(results,"Translated menus render in dark mode with full titles in tooltips",
                ()=>CheckTranslatedMenusAsync(keptMenus));
        }
        catch(Exception exception){App.Log(exception);results.Add(new{Name="Capture menu setup",Passed=false,Details=exception.ToString()});}
        finally
        {
            // The window list is copied before closing, because closing windows may change
            // mediaWindows. Clearing the dispatch hook returns menu dispatch to normal.
            foreach(var window in mediaWindows.ToArray())window.Close();captureMenuDiagnosticDispatch=null;
            if(fixture is not null){if(!fixture.HasExited)fixture.Kill();fixture.Dispose();}
            // The folder is recreated here because the guard can throw before it was created in
            // setup.
            Directory.CreateDirectory(output);
            // quitting is set before Close so the window actually shuts down when the run ends.
            File.WriteAllText(Path.Combine(output,"results.json"),JsonSerializer.Serialize(results,
                new JsonSerializerOptions{WriteIndented=true}));quitting=true;Close();
        }
    }

    /// <summary>
    /// For the Library and Videos pages, checks that each capture card has its own separate
    /// settings icon and that the method dialog persists, cancels and resets overrides correctly.
    /// </summary>
    async Task CheckCaptureMethodLayoutsAsync(Func<string,Task> snapshot)
    {
        // Starting with no method overrides and no draft means every mode opens on general
        // settings.
        settings.CaptureMethods.Clear();settingsDraft=null;selected=null;
        // 24 fps differs from the 10 fps baseline, so a resolved value of 24 later proves that the
        // selected profile was saved.
        var videoProfile=RecordingProfileStore.Add(settings,"Layout 24 FPS",new RecordingSettings{FramesPerSecond=24});
        int capturesBefore=library.Query(new LibraryFilter()).Count;
        foreach(string destination in new[]{"Library","Videos"})
        {
            // The delay and the UpdateLayout call make ActualWidth and the visual transforms valid
            // before anything is measured.
            page=destination;BuildShell();await Task.Delay(300);((UIElement)root).UpdateLayout();
            // The mode order must match the index order of captureButtons.
            string[] modes=destination=="Videos"?new[]{"recordScreen","recordWindow","recordRegion"}:
                new[]{"screen","window","region"};
            if(captureSettingsButtons.Count!=3)throw new Exception("Expected three independent settings icons");
            for(int i=0;i<modes.Length;i++)
            {
                string mode=modes[i];var gear=captureSettingsButtons[mode];var button=captureButtons[i];
                var gearPosition=gear.TransformToVisual(button).TransformPoint(new Windows.Foundation.Point());
                var content=(FrameworkElement)button.Content;
                var textPosition=content.TransformToVisual(button).TransformPoint(new Windows.Foundation.Point());
                double textEnd=textPosition.X+content.ActualWidth;
                // Example: content at X=12 with a width of 100 gives textEnd=112. A 32-wide gear
                // at X=120 passes only if the button is at least 152 wide.
                if(!(gear.ActualWidth==32&&gearPosition.X>=textEnd&&
                    gearPosition.X+gear.ActualWidth<=button.ActualWidth))
                    throw new Exception("Settings icon overlaps capture content");
                if(VisualTreeHelper.GetParent(gear)!=VisualTreeHelper.GetParent(button))
                    throw new Exception("Settings button nested inside capture button");
                // The task is not awaited here. The dialog is inspected after a delay and then
                // closed through SetCaptureMethodDialogAsync.
                _=ShowCaptureMethodSettingsAsync(mode);
                await Task.Delay(300);((UIElement)root).UpdateLayout();
                if(captureMethodDialog is null)throw new Exception("Settings icon did not open options");
                if(!captureMethodDialog.Title.ToString()!.Contains(l["Target"+mode])||
                    busy||recording is not null)throw new Exception("Settings icon opened wrong method or started capture");
                var controls=Descendants((DependencyObject)captureMethodDialog.Content).ToList();
                // Unchecking "use general settings" enables overrides. Recording modes then get
                // the 24 fps profile, and other modes get a delay of 2.
                controls.OfType<CheckBox>().Single(c=>Equals(c.Content,l["UseGeneralSettings"])).IsChecked=false;
                if(RecordingProfileStore.IsRecording(mode))
                    controls.OfType<ComboBox>().Single(c=>Equals(c.Header,l["RecordingProfile"])).SelectedValue=videoProfile.Id;
                else controls.OfType<NumberBox>().Single(n=>Equals(n.Header,l["Delay"])).Value=2;
                await snapshot("method-settings-"+mode);
                await SetCaptureMethodDialogAsync(true);
                // A fresh SettingsStore reads the file on disk, so this checks persistence rather
                // than in-memory state.
                var persisted=new SettingsStore(settingsStore.Root).Load();
                if(!persisted.CaptureMethods.ContainsKey(mode))throw new Exception("Method settings not persisted");
                var resolved=CaptureMethods.Resolve(persisted,mode,null);
                if(!(mode.StartsWith("record",StringComparison.Ordinal)?
                    resolved.Recording.FramesPerSecond==24:
                    resolved.CaptureDelaySeconds==2))throw new Exception("Saved method preferences ignored");
            }
            await snapshot("method-icons-"+destination.ToLowerInvariant());
        }
        // The screen override is set to 9 and then cancelled. It must still resolve to the delay
        // of 2 saved earlier. Single assumes the screen dialog holds exactly one NumberBox.
        page="Library";BuildShell();await Task.Delay(200);_=ShowCaptureMethodSettingsAsync("screen");
        await Task.Delay(250);
        Descendants((DependencyObject)captureMethodDialog!.Content).OfType<NumberBox>().Single().Value=9;
        await SetCaptureMethodDialogAsync(false);
        if(CaptureMethods.Resolve(new SettingsStore(settingsStore.Root).Load(),"screen",null).CaptureDelaySeconds!=2)
            throw new Exception("Cancel saved a draft");
        _=ShowCaptureMethodSettingsAsync("screen");await Task.Delay(250);
        // Turning general settings back on and saving must remove the screen entry from
        // CaptureMethods entirely.
        Descendants((DependencyObject)captureMethodDialog!.Content).OfType<CheckBox>()
            .Single(c=>Equals(c.Content,l["UseGeneralSettings"])).IsChecked=true;
        await SetCaptureMethodDialogAsync(true);
        if(new SettingsStore(settingsStore.Root).Load().CaptureMethods.ContainsKey("screen"))
            throw new Exception("General defaults were not restored");
        await snapshot("method-settings-cancel-reset");
        foreach(string mode in new[]{"scroll","scrollRegion"})
        {
            // Here the opened task is awaited after cancelling, so each dialog has fully finished
            // before the next mode opens.
            var opened=ShowCaptureMethodSettingsAsync(mode);await Task.Delay(250);
            if(!Descendants((DependencyObject)captureMethodDialog!.Content).OfType<NumberBox>()
                .Any(n=>Equals(n.Header,l["ScrollMaxFrames"])))throw new Exception("Scroll method limits missing");
            await snapshot("method-settings-"+mode);await SetCaptureMethodDialogAsync(false);await opened;
        }
        // Configuring methods must not have added library items or left a recording running.
        if(library.Query(new LibraryFilter()).Count!=capturesBefore||recording is not null)
            throw new Exception("Configuring a method started a capture");
        await CheckCaptureShortcutLayoutsAsync(snapshot);
    }

    /// <summary>
    /// Checks that each capture card's gear opens and expands that mode's shortcut in Settings,
    /// that edits are saved and shown on the card, and that the card runs the shortcut's own
    /// follow-up actions.
    /// </summary>
    async Task CheckCaptureShortcutLayoutsAsync(Func<string,Task> snapshot)
    {
        string[] targets={"screen","window","region","recordScreen","recordWindow","recordRegion"};
        var availableKeys=new List<string>();
        // Each Ctrl+Alt+Shift letter is probed by registering it and unregistering it again. Only
        // combinations that register are free, and the loop stops after eight.
        foreach(string value in Enumerable.Range('A',26).Select(c=>"Ctrl+Alt+Shift+"+(char)c))
        {
            if(HotkeyService.TryParse(value,out uint modifiers,out uint key)&&
                Native.RegisterHotKey(hwnd,9000,modifiers|0x4000u,key))
            {
                Native.UnregisterHotKey(hwnd,9000);
                availableKeys.Add(value);
                if(availableKeys.Count==8)break;
            }
        }
        Assert(availableKeys.Count==8,"Not enough unused shortcuts for isolated registration test");
        // The eighth free key is kept for the edit step so it cannot clash with any binding. The
        // seventh goes to an extra screen binding.
        string editedKeys=availableKeys[7];
        string exportFolder=Path.Combine(settingsStore.Root,"shortcut-exports");Directory.CreateDirectory(exportFolder);
        // The i-th target gets the i-th free key and a SaveTo action into exportFolder instead of
        // the default actions.
        settings.Shortcuts=targets.Select((m,i)=>new ShortcutBinding{Target=m,Keys=availableKeys[i],
            UseDefaultActions=false,Actions=new List<CaptureAction>{new("SaveTo"){Folder=exportFolder}}}).ToList();
        var screen=settings.Shortcuts[0];
        // Screen now has three bindings, with a disabled one first. Later asserts expect the card
        // to follow the original binding kept in screen.
        settings.Shortcuts.Insert(0,new ShortcutBinding{Target="screen",Enabled=false,Keys="Ctrl+Shift+F10"});
        settings.Shortcuts.Add(new ShortcutBinding{Target="screen",Keys=availableKeys[6]});
        settingsDraft=null;int captures=library.Query(new LibraryFilter()).Count;
        foreach(string mode in targets)
        {
            Navigate(mode.StartsWith("record",StringComparison.Ordinal)?"Videos":"Library");await Task.Delay(200);
            var binding=CaptureShortcut(settings,mode);
            Assert(ShortcutFor(settings,mode)==binding.Keys,"Card label does not match enabled shortcut");
            // The gear must now navigate to Settings > Shortcuts instead of opening the method
            // dialog.
            Click(captureSettingsButtons[mode]);
            await Task.Delay(300);((UIElement)root).UpdateLayout();
            Assert(page=="Settings"&&settingsTab=="Shortcuts"&&captureMethodDialog==null,
                "Gear did not navigate to shortcuts");
            // Each shortcut expander is tagged with its binding Id, which identifies the focused
            // binding.
            var expander=VisualDescendants(mainHost).OfType<Expander>()
                .Single(e=>Equals(e.Tag,binding.Id));
            Assert(expander.IsExpanded&&focusedShortcutId==binding.Id,"Wrong shortcut expanded");
            Assert(VisualDescendants(expander).OfType<TextBox>().Any(t=>t.Text==binding.Keys),
                "Shortcut keys missing");
            Assert(VisualDescendants(expander).OfType<ComboBox>()
                .Any(c=>Equals(c.SelectedItem,l["ActionSaveTo"])),"Custom follow-up action missing");
            await snapshot("shortcut-gear-"+mode);
        }
        Assert(library.Query(new LibraryFilter()).Count==captures&&recording is null,"Gear started capture");
        Navigate("Library");Click(captureSettingsButtons["screen"]);
        await Task.Delay(250);
        // The key text of the original screen binding is edited through its Shortcut text box and
        // then saved.
        VisualDescendants(VisualDescendants(mainHost).OfType<Expander>()
            .Single(e=>Equals(e.Tag,screen.Id))).OfType<TextBox>()
            .Single(t=>Equals(t.Header,l["Shortcut"])).Text=editedKeys;
        await Task.Delay(150);await SaveSettingsDraftAsync();
        // The footer text is included so that a rejected save reports the reason shown to the
        // user.
        Assert(settings.Shortcuts.Any(b=>b.Id==screen.Id&&b.Keys==editedKeys),
            "Shortcut save was rejected: "+footer.Text);
        Assert(new SettingsStore(settingsStore.Root).Load().Shortcuts.Single(b=>b.Id==screen.Id).Keys==editedKeys,
            "Shortcut edit not persisted");
        Navigate("Library");Assert(ShortcutFor(settings,"screen")==editedKeys,"Saved keys not reflected on card");
        await snapshot("shortcut-gear-saved");
        // Opening the gear for a disabled binding must not re-enable it in the draft.
        settings.Shortcuts.Single(b=>b.Target=="recordRegion").Enabled=false;settingsDraft=null;
        Navigate("Videos");Click(captureSettingsButtons["recordRegion"]);await Task.Delay(200);
        Assert(!settingsDraft!.Shortcuts.Single(b=>b.Id==focusedShortcutId).Enabled,
            "Disabled shortcut was enabled by opening gear");
        // With no recordWindow binding, the gear must create a draft binding with empty keys that
        // is not added to saved settings.
        settings.Shortcuts.RemoveAll(b=>b.Target=="recordWindow");settingsDraft=null;
        Navigate("Videos");Click(captureSettingsButtons["recordWindow"]);await Task.Delay(200);
        var added=settingsDraft!.Shortcuts.Single(b=>b.Id==focusedShortcutId);
        Assert(added.Target=="recordWindow"&&added.Keys==""&&!settings.Shortcuts.Any(b=>b.Id==added.Id),
            "Missing shortcut did not remain an unsaved draft");
        await snapshot("shortcut-gear-new");
        // Follow-up actions are reset to Save only. If the card uses the shortcut's SaveTo action,
        // the library count stays the same and the export folder gains exactly one file.
        settingsDraft=null;settings.EnableOcr=false;settings.AutoCategorize=false;
        settings.AfterCapture=new List<CaptureAction>{new("Save")};settings.CaptureMethods.Clear();
        settings.CaptureDelaySeconds=0;int exports=Directory.GetFiles(exportFolder).Length;
        // This waits up to 20 seconds for the capture to finish.
        Navigate("Library");Click(captureButtons[0]);var deadline=DateTime.UtcNow.AddSeconds(20);
        while(busy&&DateTime.UtcNow<deadline)await Task.Delay(100);
        Assert(!busy&&library.Query(new LibraryFilter()).Count==captures&&
            Directory.GetFiles(exportFolder).Length==exports+1,
            "Card ignored shortcut-specific SaveTo action");
        ShowMain();await snapshot("shortcut-card-actions");
    }

    /// <summary>
    /// Looks up a display's bounds by device name. If no display has that name, for example because
    /// it was removed, it throws InvalidOperationException with "CaptureDisplayGone".
    /// </summary>
    static System.Drawing.Rectangle CaptureDisplayBounds(string name)=>
        System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s=>s.DeviceName==name)?.Bounds??
        throw new InvalidOperationException("CaptureDisplayGone");
}
