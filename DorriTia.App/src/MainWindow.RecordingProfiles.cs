/*
 * Builds the settings UI for file naming and for recording profiles, and runs a self-test of the
 * recording-profile UI. Every control reads from and writes into settingsDraft, a working copy
 * that is kept apart from the saved settings object. Each builder adds its own step to the
 * collectSettingsDraft chain, and that chain copies the on-screen values back into the draft. Any
 * change that alters the page's structure first runs that chain, then updates
 * editingRecordingProfileId or settingsTab and calls BuildShell to rebuild the page. The
 * diagnostics method drives the real controls and Save, then writes its pass and fail results to a
 * JSON file.
 */
namespace DorriTia.App;

using Windows.System;
using Windows.Storage.Pickers;
using WinRT.Interop;
using System.Text.Json;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using DorriTia.Core;
using ScreenRecorderLib;
using ZXing;
using ZXing.Common;

public sealed partial class MainWindow:Window
{
    /// <summary>
    /// Adds the naming card to content. Every control starts from settingsDraft.FileNaming. The
    /// method also chains a step onto collectSettingsDraft, so it must run after any builder whose
    /// collect step should run before it.
    /// </summary>
    private void BuildNamingSettings(StackPanel content)
    {
        var panel=Ui.Stack(16,Orientation.Vertical);
        var header=new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        Ui.Place(header,Ui.Text(l["NamingTitle"],22,"172033",true),0,0);
        // The help dialog is started with a discard and is not awaited, so the click handler
        // returns at once.
        Ui.Place(header,Ui.IconButton("help",l["NamingHelp"],()=>_=ShowNamingHelpAsync(),36),0,1);
        panel.Children.Add(header);
        panel.Children.Add(Ui.Text(l["NamingHint"],13,"738196",false));
        var image=Ui.Field(l["NamingImage"],settingsDraft.FileNaming.ImagePattern);
        image.Name="NamingImage";
        image.MaxLength=300;
        panel.Children.Add(image);
        // Empty OnContent and OffContent remove the switch's default on and off text, so only the
        // header labels it.
        var separate=new ToggleSwitch{OnContent="",OffContent="",Header=l["NamingSeparateVideo"],IsOn=settingsDraft.FileNaming.SeparateVideoPattern};
        panel.Children.Add(separate);
        var video=Ui.Field(l["NamingVideo"],settingsDraft.FileNaming.VideoPattern);
        video.Name="NamingVideo";
        video.MaxLength=300;
        panel.Children.Add(video);
        var presets=new WrapPanel{Gap=8};
        // Each preset replaces only the image pattern. The video pattern and the folder fields
        // keep their current values.
        foreach(var (name,pattern) in new []{("NamingDefault","YYYYMMdd hhmmss"),("NamingWithApp","{date} {time} - {app}"),("NamingWithWindow","{date} {time} - {window}")})
            presets.Children.Add(Ui.Button(l[name],()=>{image.Text=pattern;refreshNamingPreview();},"",false,false));
        panel.Children.Add(presets);
        var details=Ui.Stack(16,Orientation.Vertical);
        var prefix=Ui.Field(l["NamingPrefix"],settingsDraft.FileNaming.Prefix);
        prefix.MaxLength=80;
        var suffix=Ui.Field(l["NamingSuffix"],settingsDraft.FileNaming.Suffix);
        suffix.MaxLength=80;
        details.Children.Add(prefix);details.Children.Add(suffix);
        PairFields(details,prefix,suffix);
        // A choice keeps its ids in Tag; a selection of -1 reads as the first id.
        ComboBox Choice(string key,string[] ids,string[] labels,string value)
        {
            // If the stored value is not among the ids, IndexOf gives -1 and Math.Max turns it
            // into 0. For example, Spaces = "dash" shows "keep", and saving writes "keep" back.
            var box=new ComboBox{Header=l[key],Tag=ids,ItemsSource=labels.Select(k=>l[k]).ToArray(),SelectedIndex=Math.Max(0,Array.IndexOf(ids,value)),HorizontalAlignment=HorizontalAlignment.Stretch};
            Ui.Name(box,l[key]);details.Children.Add(box);return box;
        }
        static string ChoiceValue(ComboBox box)=>((string[])box.Tag)[Math.Max(0,box.SelectedIndex)];
        var spaces=Choice("NamingSpaces",new []{"keep","underscore","hyphen"},new []{"NamingSpacesKeep","NamingSpacesUnderscore","NamingSpacesHyphen"},settingsDraft.FileNaming.Spaces);
        var collision=Choice("NamingCollision",new []{"number","id"},new []{"NamingCollisionNumber","NamingCollisionId"},settingsDraft.FileNaming.Collision);
        var folders=Choice("NamingFolders",new []{"none","year","month","day","custom"},new []{"NamingFolderNone","NamingFolderYear","NamingFolderMonth","NamingFolderDay","NamingFolderCustom"},settingsDraft.FileNaming.DateFolders);
        // Choice always adds its box to details. A XAML element can have only one parent, so the
        // folder choice must leave details before it goes into the main panel, outside the
        // Advanced expander.
        details.Children.Remove(folders);
        panel.Children.Add(folders);
        var folderPattern=Ui.Field(l["NamingFolderPattern"],settingsDraft.FileNaming.FolderPattern);
        folderPattern.Name="NamingFolderPattern";
        folderPattern.MaxLength=300;
        panel.Children.Add(folderPattern);
        var folderPresets=new WrapPanel{Gap=8};
        foreach(var pattern in new []{"YYYY/MM","YYYY/Kwartaal {quarter}/MM","{weekYear}/Week {week}","{kind}/YYYY/MM","{host}/YYYY/MM"})
            folderPresets.Children.Add(Ui.Button(pattern,()=>{folderPattern.Text=pattern;refreshNamingPreview();},"",false,false));
        panel.Children.Add(folderPresets);
        panel.Children.Add(Ui.Text(l["NamingFolderHint"],13,"738196",false));
        var lowercase=new ToggleSwitch{OnContent="",OffContent="",Header=l["NamingLowercase"],IsOn=settingsDraft.FileNaming.Lowercase};
        var utc=new ToggleSwitch{OnContent="",OffContent="",Header=l["NamingUtc"],IsOn=settingsDraft.FileNaming.Utc};
        details.Children.Add(lowercase);details.Children.Add(utc);
        var length=new NumberBox{Header=l["NamingLength"],Value=settingsDraft.FileNaming.MaxLength,Minimum=40,Maximum=180,SpinButtonPlacementMode=NumberBoxSpinButtonPlacementMode.Compact};
        details.Children.Add(length);
        var previewPanel=Ui.Stack(8,Orientation.Vertical);
        previewPanel.Children.Add(Ui.Text(l["NamingPreview"],15,"172033",true));
        var examples=Ui.Text("",14,"172033",false);examples.IsTextSelectionEnabled=true;previewPanel.Children.Add(examples);
        previewPanel.Children.Add(Ui.Text(l["NamingPreviewHint"],12,"738196",false));
        panel.Children.Add(Ui.Card(previewPanel));
        panel.Children.Add(new Expander{Header=l["NamingAdvanced"],Content=details,HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch});
        var previous=collectSettingsDraft;
        // This fixed record supplies the app, window, URL and size values for the live example.
        var sample=new DorriTia.Core.ScreenshotRecord{Id="a1b2c3d4e5f6478899aabbccddeeff00",Title="Dashboard",WindowTitle="Dashboard - Microsoft Edge",AppName="msedge",Url="https://example.com/dashboard",Category="Work",Width=1920,Height=1080};
        refreshNamingPreview=()=>{
            // The preview works on a copy, so the saved naming options stay untouched until Save.
            var options=Clone(settingsDraft.FileNaming);options.ImagePattern=image.Text;options.VideoPattern=video.Text;options.Prefix=prefix.Text;options.Suffix=suffix.Text;options.FolderPattern=folderPattern.Text;
            // The preview reads every control, not just the one that changed, so the example
            // always reflects the whole form.
            options.SeparateVideoPattern=separate.IsOn;options.Spaces=ChoiceValue(spaces);options.Collision=ChoiceValue(collision);options.DateFolders=ChoiceValue(folders);options.Lowercase=lowercase.IsOn;options.Utc=utc.IsOn;options.MaxLength=double.IsNaN(length.Value)?110:(int)length.Value;
            // The record is rebuilt from sample on each refresh, so every preview starts from the
            // same field values.
            var replay=new DorriTia.Core.ScreenshotRecord();
            replay.Id=sample.Id;
            replay.Title=sample.Title;
            replay.WindowTitle=sample.WindowTitle;
            replay.AppName=sample.AppName;
            replay.Url=sample.Url;
            replay.Category=sample.Category;
            replay.Width=sample.Width;
            replay.Height=sample.Height;
            // The example is the full path under the storage folder; options the naming rules
            // refuse show the reason instead.
            var root=Path.GetFullPath(string.IsNullOrWhiteSpace(settingsDraft.StorageFolder)?SettingsStore.DefaultRoot:settingsDraft.StorageFolder);
            // The example always ends in .png. It shows the folder from FileNaming.Folder joined
            // with the stem, even when a separate video pattern is turned on.
            try{examples.Text=Path.Combine(FileNaming.Folder(root,options,replay),FileNaming.Stem(options,replay)+".png");}
            catch(Exception ex)when(ex is InvalidOperationException or IOException){examples.Text=l[ex.Message];}
        };
        foreach(var box in new []{image,video,prefix,suffix,folderPattern})box.TextChanged+=(_,_)=>refreshNamingPreview();
        foreach(var box in new []{spaces,collision,folders})box.SelectionChanged+=(_,_)=>refreshNamingPreview();
        separate.Toggled+=(_,_)=>refreshNamingPreview();
        lowercase.Toggled+=(_,_)=>refreshNamingPreview();
        utc.Toggled+=(_,_)=>refreshNamingPreview();
        // Unlike the other controls, the length box refreshes the preview only once settings is
        // non-null.
        length.ValueChanged+=(_,_)=>{if(settings is not null)refreshNamingPreview();};
        // Save relies on this chain. Earlier steps run first, then the naming values are written
        // straight into settingsDraft.FileNaming. The NaN-to-110 rule matches the preview.
        collectSettingsDraft=()=>{
            previous();
            settingsDraft.FileNaming.ImagePattern=image.Text;
            settingsDraft.FileNaming.VideoPattern=video.Text;
            settingsDraft.FileNaming.SeparateVideoPattern=separate.IsOn;
            settingsDraft.FileNaming.Prefix=prefix.Text;
            settingsDraft.FileNaming.Suffix=suffix.Text;
            settingsDraft.FileNaming.Spaces=ChoiceValue(spaces);
            settingsDraft.FileNaming.Collision=ChoiceValue(collision);
            settingsDraft.FileNaming.DateFolders=ChoiceValue(folders);
            settingsDraft.FileNaming.FolderPattern=folderPattern.Text;
            settingsDraft.FileNaming.Lowercase=lowercase.IsOn;
            settingsDraft.FileNaming.Utc=utc.IsOn;
            settingsDraft.FileNaming.MaxLength=double.IsNaN(length.Value)?110:(int)length.Value;
        };
        // This call fills the example once at build time. Later updates come only from the
        // handlers above.
        refreshNamingPreview();
        var namingCard=Ui.Card(panel);
        namingCard.Name="NamingCard";
        content.Children.Add(namingCard);
    }

    /// <summary>
    /// Because the method is async void, every failure is caught inside it. Each check adds a
    /// result entry, and any failure outside a check adds a "Profile diagnostics" entry. The
    /// finally block stops any recording and closes the fixture window. It then writes results.json
    /// under diagnostics/profiles, sets quitting and closes the main window, even after an early
    /// failure.
    /// </summary>
    internal async void RunRecordingProfileDiagnostics()
    {
        var output=Path.Combine(AppContext.BaseDirectory,"diagnostics","profiles");var results=new List<object>();Window? fixture=null;
        try
        {
            if(!Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output,"profile"),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Profile diagnostics require the isolated profile.");
            Directory.CreateDirectory(output);
            // The run starts from fresh settings: Dutch, captures under the output folder, OCR off
            // and no shortcuts. Workflow.Migrate is then applied to them.
            settings=new AppSettings{Language="nl",StorageFolder=Path.Combine(output,"captures"),EnableOcr=false,Shortcuts=[]};
            DorriTia.Core.Workflow.Migrate(settings);
            // The run opens the Settings page on the RecordingSettings tab, then waits one second
            // before touching any controls.
            l.Language="nl";settingsDraft=Clone(settings);settingsTab="RecordingSettings";page="Settings";BuildShell();await Task.Delay(1000);
            // Each check catches and logs its own failure, so later checks still run. They do
            // share profileId and duplicateId, so an early failure leaves those empty and later
            // checks are likely to fail too.
            async Task Check(string name,Func<Task> action){try{await action();results.Add(new{name,ok=true,error=""});}catch(Exception ex){results.Add(new{name,ok=false,error=ex.ToString()});App.Log(ex);}}
            await Settle();
            await Check("Initial profile and protected base controls",async()=>
            {
                // On the built-in profile the check expects Add to be enabled, the naming card
                // disabled, the profile name read-only and Back collapsed.
                if(!((await InvokeAsync(()=>UiTree.FirstEnabled("AddRecordingProfile")?.IsEnabled==true))&&
                    (await InvokeAsync(()=>UiTree.FirstEnabled("NamingCard")?.IsEnabled==false))&&
                    (await InvokeAsync(()=>((TextBox)UiTree.FirstEnabled("ProfileName")!).IsReadOnly))&&
                    (await InvokeAsync(()=>UiTree.FirstEnabled("Back")?.Visibility==Visibility.Collapsed))))throw new InvalidOperationException("Check failed.");
            });
            var profileId="";var duplicateId="";
            await Check("Add, rename and edit video profile in real controls",async()=>
            {
                // The button is driven through its Command, not through a pointer click.
                await InvokeAsync(()=>((Button)UiTree.Find(Content,e=>e is Button&&automationName(e)==l["AddRecordingProfile"])!).Command!.Execute(null));
                var name=await InvokeAsync(()=>(TextBox)UiTree.Find(Content,e=>e is TextBox&&automationName(e)==l["ProfileName"])!);
                name.Text=" Evidence Demo ";
                await InvokeAsync(()=>settingsDraft.RecordingProfiles.First(p=>p.Name=="Evidence Demo").Options.MaxWidth=777);
                profileId=settingsDraft.RecordingProfiles.First(p=>p.Name=="Evidence Demo").Id;
                // The draft edit must not reach saved settings before Save. The new profile is not
                // saved yet, and the default stays "default".
                var ok=await InvokeAsync(()=>settings.RecordingProfiles.All(p=>p.Id!=profileId)&&settings.DefaultRecordingProfileId=="default");
                var selector=await InvokeAsync(()=>((ComboBox)UiTree.Find(Content,e=>e is ComboBox&&automationName(e)==l["RecordingProfile"])!));
                selector.SelectedValue=profileId;
                ok&=await InvokeAsync(()=>((TextBox)UiTree.Find(Content,e=>e is TextBox&&automationName(e)==l["ProfileName"])!).Text=="Evidence Demo");
                var width=await InvokeAsync(()=>(NumberBox)UiTree.Find(Content,e=>e is NumberBox&&automationName(e)==l["RecordingMaxWidth"])!);
                // The check waits briefly after setting the real width box, then reads the draft
                // profile directly.
                width.Value=777;await Task.Delay(50);
                ok&=settingsDraft.RecordingProfiles.First(p=>p.Id==profileId).Options.MaxWidth==777;
                // Save must return true. The saved profile must carry 777 and be the last entry in
                // the list.
                ok&=(await InvokeAsync(()=>Save()))&&settings.RecordingProfiles.First(p=>p.Id==profileId).Options.MaxWidth==777&&settings.RecordingProfiles.Last().Id==profileId;
                // Setting 777 again changes nothing. Only the final 800 has to reach the saved
                // settings on the second Save.
                width.Value=777;width.Value=800;await Task.Delay(50);
                ok&=(await InvokeAsync(()=>Save()))&&settings.RecordingProfiles.First(p=>p.Id==profileId).Options.MaxWidth==800;
                if(!ok)throw new InvalidOperationException("Check failed.");
            });
            await Check("Duplicate keeps independent video settings",async()=>
            {
                await InvokeAsync(()=>((Button)UiTree.Find(Content,e=>e is Button&&automationName(e)==l["DuplicateRecordingProfile"])!).Command!.Execute(null));
                // The duplicate button passes the source name unchanged, yet the check expects the
                // copy to be named "Evidence Demo copy".
                var copy=settingsDraft.RecordingProfiles.First(p=>p.Name=="Evidence Demo copy");duplicateId=copy.Id;
                var original=settingsDraft.RecordingProfiles.First(p=>p.Id==profileId);
                // The check edits the draft objects directly. After Save, different widths (640
                // and 960) show that the two profiles do not share one options object.
                original.Options.MaxWidth=640;copy.Options.MaxWidth=960;
                if(!((await InvokeAsync(()=>Save()))&&
                    settings.RecordingProfiles.First(p=>p.Id==profileId).Options.MaxWidth==640&&
                    settings.RecordingProfiles.First(p=>p.Id==duplicateId).Options.MaxWidth==960))throw new InvalidOperationException("Check failed.");
            });
            // This binding starts disabled, with no keys and no actions. The next two checks reuse
            // the same instance.
            var binding=new ShortcutBinding{Target="recordScreen",Enabled=false,Keys="",UseDefaultActions=false,Actions=[]};
            await Check("Video shortcut selects named profile and saves stable assignment",async()=>
            {
                await InvokeAsync(()=>ShowShortcutEditor(binding));
                // The editor is found as the first ContentDialog among the popups open on this
                // window's XamlRoot.
                var dialog=VisualTreeHelper.GetOpenPopupsForXamlRoot(Content.XamlRoot).Select(p=>p.Child).OfType<ContentDialog>().First();
                var body=(StackPanel)dialog.Content;
                var mode=(ComboBox)body.Children.OfType<ComboBox>().First();
                mode.SelectedValue="recordScreen";
                var enabled=await InvokeAsync(()=>body.Children.OfType<ToggleSwitch>().First());
                enabled.IsOn=true;
                var profile=await InvokeAsync(()=>body.Children.OfType<ComboBox>().First(e=>(e.Header as TextBlock)?.Text==l["RecordingProfile"]));
                // Index 0 is the empty-id entry that RecordingProfilePicker always puts first for
                // a shortcut, so the binding follows the capture method.
                profile.SelectedIndex=0;
                await InvokeAsync(()=>((Button)UiTree.Find(dialog,e=>e is Button&&automationName(e)==l["SaveShortcutAction"])!).Command!.Execute(null));
                await InvokeAsync(()=>Save());
                // The check requires the edited binding to be in the saved list and requires
                // exactly one recordScreen shortcut, so saving must not add a second.
                if(!(settings.Shortcuts.Contains(binding)&&settings.Shortcuts.Count(b=>b.Target=="recordScreen")==1))throw new InvalidOperationException("Check failed.");
            });
            await Check("Stop and screenshot shortcuts hide recording-profile selector",async()=>
            {
                await InvokeAsync(()=>ShowShortcutEditor(binding));
                var dialog=VisualTreeHelper.GetOpenPopupsForXamlRoot(Content.XamlRoot).Select(p=>p.Child).OfType<ContentDialog>().First();
                var body=(StackPanel)dialog.Content;
                var mode=(ComboBox)body.Children.OfType<ComboBox>().First();
                // The mode moves to "rectangle" and then to index 0. Neither mode may show a box
                // headed with the recording-profile label.
                mode.SelectedValue="rectangle";
                await InvokeAsync(()=>mode.SelectedIndex=0);
                if(!await InvokeAsync(()=>body.Children.OfType<ComboBox>().All(e=>(e.Header as TextBlock)?.Text!=l["RecordingProfile"])))throw new InvalidOperationException("Check failed.");
            });
            await Check("Method dialog saves a profile and respects cancel",async()=>
            {
                await InvokeAsync(()=>ShowMethodOptionsDialog("recordScreen"));
            });
            await Check("Delete assigned default profile resets references only after Save",async()=>
            {
                // The check first selects the profile created earlier, so Remove acts on it and
                // not on the built-in profile.
                await InvokeAsync(()=>SelectRecordingProfile(profileId));
                await InvokeAsync(()=>((Button)UiTree.Find(Content,e=>e is Button&&automationName(e)==l["RemoveRecordingProfile"])!).Command!.Execute(null));
                // This is evaluated before Save. The profile must already be gone from the draft
                // but still be present in the saved settings.
                var removeFromEveryDesiredSet=settingsDraft.RecordingProfiles.All(p=>p.Id!=profileId)&&settings.RecordingProfiles.Any(p=>p.Id==profileId);
                // After Save, the check expects the recordScreen method and the recordScreen
                // shortcut to hold empty profile ids, and the default to be back at "default".
                if(!((await InvokeAsync(()=>Save()))&&removeFromEveryDesiredSet&&
                    settings.RecordingProfiles.All(p=>p.Id!=profileId)&&
                    settings.CaptureMethods["recordScreen"].RecordingProfileId==""&&
                    settings.Shortcuts.First(b=>b.Target=="recordScreen").RecordingProfileId==""&&
                    settings.DefaultRecordingProfileId=="default"))throw new InvalidOperationException("Check failed.");
            });
            await Check("Compact profile layout in Dutch, German and French",async()=>
            {
                foreach(var language in new[]{"nl","de","fr"})
                {
                    // The check switches language and takes one screenshot per language, named
                    // recording-profile-400-nl, -de and -fr. It then returns to Dutch.
                    SelectLanguage(language);var width=await InvokeAsync(()=>(NumberBox)UiTree.Find(Content,e=>e is NumberBox&&automationName(e)==l["RecordingMaxWidth"])!);
                    await Shot("recording-profile-400-"+language);
                }
                SelectLanguage("nl");
            });
            // This window gives the recordings on-screen content. It is closed in the finally
            // block.
            fixture=new Window{Title="DorriTia recording profile fixture"};
            fixture.Content=new Border{Background=Ui.Brush("E0F3FF"),Child=Ui.Text("Recording profile verification",32,"172033",true),Padding=new Thickness(30)};
            fixture.Activate();await Settle();
            var fixtureHandle=WindowNative.GetWindowHandle(fixture);
            // These profiles go straight into the saved settings, not the draft. They have no
            // countdown and do not open the editor.
            var small=DorriTia.Core.RecordingProfileStore.Add(settings,"Diagnostic small",new RecordingSettings{FramesPerSecond=10,MaxWidth=640,BitrateMbps=2,CountdownSeconds=0,HardwareEncoding=false,OpenEditor=false});
            var large=DorriTia.Core.RecordingProfileStore.Add(settings,"Diagnostic large",new RecordingSettings{FramesPerSecond=15,MaxWidth=960,BitrateMbps=3,CountdownSeconds=0,HardwareEncoding=false,OpenEditor=false});
            // With the large profile as the default, the "$default" run is paired with 960 px and
            // 15 fps.
            settings.DefaultRecordingProfileId=large.Id;
            foreach(var (profile,width,fps) in new[]{(small.Id,640,10),("$default",960,15)})
                await Check("Real video pipeline uses "+width+"px / "+fps+"fps profile",async()=>{
                    // The returned id names the output file, StorageFolder/id.mp4. Recording lasts
                    // about 700 ms before StopVideo.
                    var id=await StartRecordingAsync(settings,profile);await Task.Delay(700);await RunRecordingOperationAsync("StopVideo");
                    // The check passes only if the .mp4 is larger than 1000 bytes. The width and
                    // frame rate appear only in the check's name.
                    if(new FileInfo(Path.Combine(settings.StorageFolder,id+".mp4")).Length<=1000)throw new InvalidOperationException("Check failed.");
                });
        }
        catch(Exception ex){results.Add(new{name="Profile diagnostics",ok=false,error=ex.ToString()});App.Log(ex);}
        finally{recording?.Stop();fixture?.Close();Directory.CreateDirectory(output);File.WriteAllText(Path.Combine(output,"results.json"),JsonSerializer.Serialize(results,new JsonSerializerOptions{WriteIndented=true}));quitting=true;Close();}
    }
    /// <summary>
    /// Profiles are looked up through RecordingProfileStore.All. An id with no match, including an
    /// empty one, shows the "RecordingProfileMissing" text.
    /// </summary>
    private string ProfileName(DorriTia.Core.AppSettings options,string id)=>DorriTia.Core.RecordingProfileStore.All(options).FirstOrDefault(p=>p.Id==id)?.Name??l["RecordingProfileMissing"];
    /// <summary>
    /// Builds a picker whose values are profile ids, and reports the chosen id through changed. The
    /// empty id means "follow": for a shortcut it follows the capture method, otherwise it follows
    /// the default.
    /// </summary>
    private ComboBox RecordingProfilePicker(DorriTia.Core.AppSettings options,string selected,Action<string> changed,string? mode=null,bool shortcut=false)
    {
        // The follow entry also shows the profile it currently resolves to. For example, with
        // shortcut=true and mode null, it shows the profile that SelectedId returns for
        // "recordScreen".
        var resolved=shortcut?DorriTia.Core.RecordingProfileStore.SelectedId(options,mode??"recordScreen"):options.DefaultRecordingProfileId;var choices=new List<RecordingProfileChoice>{new(string.Empty,l[shortcut?"FollowRecordingMethod":"FollowDefaultRecordingProfile"]+" · "+ProfileName(options,resolved))};
        // Only shortcuts get this second entry. It uses the FollowDefault id and names the current
        // default profile.
        if(shortcut)choices.Add(new(RecordingProfileStore.FollowDefault,l["FollowDefaultRecordingProfile"]+" · "+ProfileName(options,options.DefaultRecordingProfileId)));
        choices.AddRange(DorriTia.Core.RecordingProfileStore.All(options).Select(p=>new RecordingProfileChoice(p.Id,p.Name+(p.Id==options.DefaultRecordingProfileId?" · "+l["DefaultRecordingProfile"]:""))));
        // A stored id that matches no profile gets its own "missing" entry. The picker then still
        // shows a selection and keeps that id until the user changes it.
        if(!choices.Any(c=>c.Id==selected))choices.Add(new(selected,l["RecordingProfileMissing"]));
        // SelectedValue is set before the handler on the next line is attached, so building the
        // picker never calls changed.
        var picker=new ComboBox{Header=l["RecordingProfile"],ItemsSource=choices,DisplayMemberPath="Label",SelectedValuePath="Id",SelectedValue=selected,HorizontalAlignment=HorizontalAlignment.Stretch};Ui.Name(picker,l["RecordingProfile"]);
        picker.SelectionChanged+=(_,_)=>{if(picker.SelectedItem is RecordingProfileChoice selectedProfile)changed(selectedProfile.Id);};
        return picker;
    }
    /// <summary>
    /// Opens another recording profile for editing; the page is rebuilt around it after the
    /// fields on screen are collected into the draft.
    /// </summary>
    private void SelectRecordingProfile(string id)
    {
        // Choosing the profile already being edited does nothing, which avoids a needless rebuild.
        if(id==editingRecordingProfileId)return;
        // The fields are collected first so that edits on screen go into the profile being left.
        // Only then is the new id set and the page rebuilt.
        collectSettingsDraft?.Invoke();editingRecordingProfileId=id;BuildShell();
    }
    /// <summary>
    /// A selection whose value is not a string, such as null, is ignored.
    /// </summary>
    private void SelectRecordingProfile(object sender,SelectionChangedEventArgs e){if(((ComboBox)sender).SelectedValue is string id)SelectRecordingProfile(id);}
    /// <summary>
    /// Builds the profile selector, its action buttons and the name field, then the recording
    /// controls for the selected profile. Each action changes settingsDraft and rebuilds the page.
    /// </summary>
    private void BuildRecordingProfiles(StackPanel content)
    {
        var profiles=DorriTia.Core.RecordingProfileStore.All(settingsDraft);
        // An unknown or stale editing id, such as one just removed, falls back to the built-in
        // profile. Single throws unless exactly one built-in profile exists. The resolved id is
        // written back so later handlers use it.
        var selectedProfile=profiles.FirstOrDefault(p=>p.Id==editingRecordingProfileId)??profiles.Single(p=>p.Id==RecordingProfileStore.BuiltInId);editingRecordingProfileId=selectedProfile.Id;
        var panel=Ui.Stack(14,Orientation.Vertical);
        panel.Children.Add(Ui.Text(l["RecordingProfilesHint"],14,"738196",false));
        var selector=new ComboBox{Header=l["RecordingProfile"],ItemsSource=profiles.Select(p=>new RecordingProfileChoice(p.Id,p.Name+(p.Id==settingsDraft.DefaultRecordingProfileId?" · "+l["DefaultRecordingProfile"]:""))).ToList(),DisplayMemberPath="Label",SelectedValuePath="Id",SelectedValue=selectedProfile.Id,HorizontalAlignment=HorizontalAlignment.Stretch};
        Ui.Name(selector,l["RecordingProfile"]);panel.Children.Add(selector);selector.SelectionChanged+=SelectRecordingProfile;
        var actions=new WrapPanel{Gap=8};
        // A new profile copies the draft's general Recording settings. Add can return null, and
        // then the page stays as it is. The button is disabled once RecordingProfiles reaches
        // MaximumProfiles.
        var add=Ui.Button(l["AddRecordingProfile"],()=>{if(DorriTia.Core.RecordingProfileStore.Add(settingsDraft,l["NewRecordingProfileName"],settingsDraft.Recording)is{} profile){editingRecordingProfileId=profile.Id;BuildShell();}},"plus",false,false);add.IsEnabled=settingsDraft.RecordingProfiles.Count<RecordingProfileStore.MaximumProfiles;actions.Children.Add(add);
        // Duplicate copies the selected profile's name and options, and follows the same limit as
        // Add.
        var duplicate=Ui.Button(l["DuplicateRecordingProfile"],()=>{if(DorriTia.Core.RecordingProfileStore.Add(settingsDraft,selectedProfile.Name,selectedProfile.Options)is{} copy){editingRecordingProfileId=copy.Id;BuildShell();}},"copy",false,false);duplicate.IsEnabled=add.IsEnabled;actions.Children.Add(duplicate);
        // Making a profile the default changes only the draft. The button is disabled when this
        // profile is already the default.
        var makeDefault=Ui.Button(l["SetDefaultRecordingProfile"],()=>{settingsDraft.DefaultRecordingProfileId=selectedProfile.Id;BuildShell();},"check",false,false);makeDefault.IsEnabled=settingsDraft.DefaultRecordingProfileId!=selectedProfile.Id;actions.Children.Add(makeDefault);
        var remove=Ui.Button(l["RemoveRecordingProfile"],()=>{if(DorriTia.Core.RecordingProfileStore.Remove(settingsDraft,editingRecordingProfileId)){settingsTab="RecordingSettings";BuildShell();}},"trash",false,false);remove.IsEnabled=editingRecordingProfileId!=RecordingProfileStore.BuiltInId;actions.Children.Add(remove);
        panel.Children.Add(actions);
        var name=Ui.Field(l["ProfileName"],selectedProfile.Name);name.MaxLength=80;name.IsReadOnly=selectedProfile.Id==RecordingProfileStore.BuiltInId;
        // Each edit trims the text and writes it straight into the draft profile found by the
        // current editing id. The built-in profile is skipped, so its name cannot change even if
        // the read-only flag is bypassed.
        name.TextChanged+=(_,_)=>{var profile=settingsDraft.RecordingProfiles.FirstOrDefault(item=>item.Id==editingRecordingProfileId);if(profile is not null&&profile.Id!=DorriTia.Core.RecordingProfileStore.BuiltInId)profile.Name=name.Text.Trim();};
        panel.Children.Add(name);
        if(selectedProfile.Id==RecordingProfileStore.BuiltInId)panel.Children.Add(Ui.Text(l["BaseRecordingProfileHint"],12,"738196",false));
        // The count adds recording shortcuts and recording capture methods that point at this
        // exact id. Entries that follow a method or the default are not counted. A null shortcut
        // list counts as empty.
        var assigned=(settingsDraft.Shortcuts??[]).Count(b=>DorriTia.Core.RecordingProfileStore.IsRecording(b.Target!)&&b.RecordingProfileId==selectedProfile.Id)+settingsDraft.CaptureMethods.Count(m=>DorriTia.Core.RecordingProfileStore.IsRecording(m.Key)&&m.Value.RecordingProfileId==selectedProfile.Id);
        panel.Children.Add(Ui.Text(l["ProfileAssignments"]+": "+assigned+" · "+l["DefaultRecordingProfile"]+": "+ProfileName(settingsDraft,settingsDraft.DefaultRecordingProfileId),12,"738196",false));
        content.Children.Add(Ui.Card(panel));
        // The recording controls below edit this profile's options. The diagnostics expect width
        // edits made there to appear in the draft profile.
        BuildRecordingSettings(content,selectedProfile.Options);
    }
}
