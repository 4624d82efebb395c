/*
 * Drives the settings window through an AI profile self-test, one named step at a time through
 * Run. It first replaces the settings with a Dutch light-theme set whose base profile has its own
 * fixture model, endpoint and key, and replaces the model list with two fixed ids. The steps share
 * workId and copyId, set in the duplicate step, and later steps read the profiles the earlier ones
 * saved, so their order matters. The capture and action steps replace analyzeWithAi with a
 * recorder that stores a clone of the settings it receives, so the assertions can read which
 * profile was used. The results are written to results.json in the finally block, after which the
 * window closes.
 */
using DorriTia.Core;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using UiColor = Windows.UI.Color;
using UiStorageFolder = Windows.Storage.StorageFolder;
using WinRT.Interop;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
/// <summary>
/// The steps run in this order because later ones depend on what earlier ones saved. An exception
/// that escapes a step lands in the catch below as one failed "AI profile diagnostics" entry.
/// </summary>
internal async void RunAiProfileDiagnostics()
    {
        // The results file and the screenshots go in this folder, and the settings store is
        // expected to sit in its profile subfolder.
        var output=Path.Combine(AppContext.BaseDirectory,"diagnostics","ai-profiles");
        // fixture is declared outside the try so that the finally block can close the capture
        // window even after a failure.
        var results=new List<object>();Window? fixture=null;
        try
        {
            // Checks that the settings store is rooted at output\profile, ignoring case, because
            // every step below saves and reloads settings through that store.
            Assert(Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output,"profile"),StringComparison.OrdinalIgnoreCase),"AI profile checks require isolated data");
            Directory.CreateDirectory(output);
            // The starting state has no shortcuts, Save as the only after-capture action, OCR off,
            // popups that stay open and captures written under the output folder.
            settings=new(){Theme="Light",Language="nl",Shortcuts=[],AfterCapture=[new("Save")],EnableOcr=false,PopupAutoClose=false,StorageFolder=Path.Combine(output,"captures")};
            // The base profile is the settings object seen as AiOptions, and its model
            // "fixture-base" is what the explicit-action and popup steps expect to see. Its key is
            // stored only in protected form.
            var baseAi=(AiOptions)settings;baseAi.AiModel="fixture-base";baseAi.AiEndpoint="https://base.example.test/v1/chat/completions";baseAi.ProtectedApiKey=SettingsStore.Protect("fixture-base-key");
            // Migrate runs before the draft is cloned on the next lines, and an empty list is
            // passed to hotkeys.Apply.
            Workflow.Migrate(settings);hotkeys.Apply([]);l.Language="nl";
            // The model list is fixed at two ids, so the model step can select "fixture-work".
            loadAiModels=(_,_)=>Task.FromResult(new List<string>{"fixture-work","fixture-private"});
            settingsDraft=Clone(settings);page="Settings";settingsTab="AiSettings";BuildShell();await Settle();
            // Both ids stay empty until the duplicate step assigns them, and the later steps look
            // profiles up by these ids.
            string workId="",copyId="";
            await Run("Add AI profile, set connection/model/context and preserve unsaved edits on switching",async()=>
            {
                // Clicks the current tab before adding a profile. The assertion expects two
                // profiles, with the new one also set as the paste profile.
                await Click(settingsTab!);await Click("AddAiProfile");
                Assert(settingsDraft!.AiProfiles.Count==2&&settingsDraft.PasteAiProfileId==settingsDraft.AiProfiles[1].Id,"new profile is not persisted and assigned");
                // Renames the new profile, then leaves the tab and comes back, so the assertion
                // shows whether the unsaved name survived the switch.
                editingAiProfileId=settingsDraft.AiProfiles[1].Id;Type(GetChild<TextBox>("ProfileName")!,"Werk fixture");await Click(settingsTab!);await Click("AiSettings");
                Assert(settingsDraft.AiProfiles[1].Name=="Werk fixture"&&page=="AiSettings","AI settings draft was discarded");
                // Provider index 1 with a loopback endpoint. The save step later checks that this
                // endpoint survives a save and reload of profile 1.
                GetChild<ComboBox>("Provider")!.SelectedIndex=1;GetChild<TextBox>("Endpoint")!.Text="http://127.0.0.1:18081/v1/chat/completions";GetChild<ComboBox>("Model")!.Text="fixture-chat";
                GetChild<TextBox>("AiFolderContext")!.Text="Gebruik projecten en onderwerpen.";Pass();
            });
            await Run("Duplicate, rename and choose default profile, then persist",async()=>
            {
                // Duplicates the profile being edited and names the copy "Reserve". Index 0 is the
                // base, 1 the work profile and 2 the copy.
                await Click("DuplicateRecordingProfile");Type(GetChild<TextBox>("ProfileName")!,"Reserve");
                copyId=settingsDraft!.AiProfiles[2].Id;workId=settingsDraft.AiProfiles[1].Id;
                // Makes the copy the default and saves. The settings are then reloaded from disk,
                // so the assertions read what was persisted.
                await Click("SetDefaultRecordingProfile");await Click("SaveSettings");
                var saved=settingsStore.Load();settings=saved;
                Assert(saved.AiProfiles.Count==3&&saved.AiProfiles.Any(p=>p.Id==copyId&&p.Name=="Reserve")&&saved.DefaultAiProfileId==copyId&&saved.AiProfiles[1].Options.AiEndpoint=="http://127.0.0.1:18081/v1/chat/completions","profile settings did not survive save/load");
                // For every saved profile: no plaintext key, and none of the old flat AI setting
                // names left in its Unknown bag.
                foreach(var c in saved.AiProfiles)
                {
                    Assert(c.Options.AiApiKey.Length==0,"plaintext API key present in profile JSON");
                    foreach(string f in new[]{"EnableAi","AiModel","AiEndpoint","AutoCategorize","PasteAiProfileId","DefaultAiProfileId"}) Assert(!c.Options.Unknown.ContainsKey(f),"flat AI setting was not removed from unknown profile JSON");
                }
                page="Library";BuildShell();
            });
            await Run("Profile model requests cannot overwrite a newly selected profile",async()=>
            {
                page="Settings";settingsTab="AiSettings";BuildShell();await Settle();await Click(settingsTab);
                // Feeds a model-list result of ["old-profile"] into the model box before the
                // profile switch. The assertion then requires that this list is gone after
                // switching to the work profile.
                var model=GetChild<ComboBox>("Model")!;ModelsCompleted(model,["old-profile"],settingsStore);
                // The target is taken from the fixed list before the switch, so it can be selected
                // on the work profile afterwards.
                var target=model.Items.Cast<ModelChoice>().First(c=>c.Id.Equals("fixture-work",StringComparison.OrdinalIgnoreCase));
                ((Selector)GetChild<ComboBox>("AiProfile")!).SelectedValue=workId;await Settle();
                Assert(model.Items.Cast<ModelChoice>().All(c=>c.Id!="old-profile")&&settingsDraft!.SelectedAiProfile.Id==workId,"stale profile request changed the new selection");
                // Selects fixture-work on the work profile and switches to the copy. Profile 1
                // must still hold fixture-work, and the copy must not have received it.
                model.SelectedItem=target;((Selector)GetChild<ComboBox>("AiProfile")!).SelectedValue=copyId;await Settle();
                Assert(settingsDraft.AiProfiles[1].Options.AiModel=="fixture-work","selected model leaked to another existing profile");
                Pass();
            });
            await Run("Shortcut and per-action selectors store independent profile IDs",async()=>
            {
                var workSettings=Clone(settings)!;
                // One shortcut uses "$sel" and one uses the valid workId. Together with the
                // missing id on the desktop-area method, Load has three references to handle
                // separately.
                var shortcuts=workSettings.Shortcuts=new(){new(ShortcutAction.CaptureRegion,"","Ctrl+Shift+Alt+Z",AiProfileId:"$sel"),new(ShortcutAction.CaptureFullScreen,"","Ctrl+Shift+Alt+W",AiProfileId:workId)};
                var removed=workSettings.CaptureMethods[CaptureMethod.DesktopArea].AiProfileId="missing-profile";
                // Clones the AI after-capture action before it is edited, to check afterwards that
                // the clone was not changed through shared objects.
                var beforeAction=Clone(workSettings.AfterCapture.First(c=>c.Action=="AI"))!;
                workSettings.AfterCapture.First(c=>c.Action=="AI").AiProfileId="$sel";
                var loaded=WorkflowProfileCoordinator.Load(workSettings,settingsStore);
                // Expects "$sel" and the missing id to become "default", workId to be kept, and
                // exactly one validation warning counted on the unrepaired settings.
                Assert(loaded.Shortcuts[0].AiProfileId=="default"&&loaded.Shortcuts[1].AiProfileId==workId&&loaded.CaptureMethods[CaptureMethod.DesktopArea].AiProfileId=="default"&&WorkflowProfileCoordinator.ValidationWarnings(workSettings)==1,"invalid profile references were not repaired independently");
                // Points every repaired reference at other ids. The next check reads objects that
                // were not edited, so it fails if Load or Clone shared them.
                loaded.Shortcuts[0].AiProfileId=loaded.Shortcuts[1].AiProfileId=copyId;loaded.CaptureMethods[CaptureMethod.DesktopArea].AiProfileId=workId;loaded.AfterCapture.First(c=>c.Action=="AI").AiProfileId=copyId;
                Assert(loaded.CaptureMethods[CaptureMethod.WindowArea].AiProfileId==""&&beforeAction.AiProfileId=="$sel","profile actions shared mutable state");
                // pendingAiAction is cleared before the rebuild, so no queued action runs on the
                // Library page.
                page="Library";pendingAiAction=null;BuildShell();Pass();
            });
            await Run("Method profile selection saves and cancel keeps previous assignment",async()=>
            {
                page="Settings";settingsTab="Hotkeys";BuildShell();await Settle();
                // The capture method pickers are told apart by their Tag. The desktop-area
                // picker's index is kept so that it can be restored at the end.
                var picker=Children<ComboBox>().First(c=>c.Tag is CaptureMethod m&&m==CaptureMethod.DesktopArea);
                int original=picker.SelectedIndex;
                ((Selector)picker).SelectedValue=workId;await Settle();
                Assert(settingsDraft!.CaptureMethods[CaptureMethod.DesktopArea].AiProfileId==workId,"method profile draft was not updated");
                await Click("SaveSettings");Assert(settingsStore.Load().CaptureMethods[CaptureMethod.DesktopArea].AiProfileId==workId,"method profile was not persisted");
                page="Settings";settingsTab="Hotkeys";BuildShell();await Settle();
                picker=Children<ComboBox>().First(c=>c.Tag is CaptureMethod m&&m==CaptureMethod.DesktopArea);
                ((Selector)picker).SelectedValue="default";await Settle();await Click("Cancel");
                Assert(settingsStore.Load().CaptureMethods[CaptureMethod.DesktopArea].AiProfileId==workId,"canceled method edit changed the saved assignment");
                // Restoring the original index and saving must write "" for the method, as the
                // final assertion expects.
                picker.SelectedIndex=original;await Settle();await Click("SaveSettings");
                Assert(settingsStore.Load().CaptureMethods[CaptureMethod.DesktopArea].AiProfileId=="","method back to default was not persisted");
                page="Library";BuildShell();Pass();
            });
            await Run("Enabling automatic AI asks consent; cancelling does not save",async()=>
            {
                // The consent dialog is answered with None, meaning cancel, without being shown.
                // The saved settings must then lack the confirmed action.
                await Click(settingsTab!);Toggle("AutoShort",true);SetConfirmDialogResultForTesting(ContentDialogResult.None);
                await Click("SaveSettings");var afterCancel=settingsStore.Load();
                Assert(!afterCancel.AfterCapture.Any(c=>c.Action=="Save"&&c.AiProfileId=="work-ai")&&afterCancel.AfterCapture.Any(c=>c.Action=="AI"&&c.AiProfileId==workId),"cancelled consent changed saved settings");
                page="Settings";settingsTab="AiSettings";BuildShell();await Settle();await Click(settingsTab);Toggle("AutoShort",true);
                // Primary confirms the consent. The forced answer is then cleared, so later
                // dialogs are shown as usual.
                SetConfirmDialogResultForTesting(ContentDialogResult.Primary);await Click("SaveSettings");
                SetConfirmDialogResultForTesting(null);settings=settingsStore.Load();
                Assert(settings.AfterCapture.Any(c=>c.Action=="Save"&&c.AiProfileId==workId&&c.Enabled),"confirmed setting was not saved");
                Pass();
            });
            await Run("Compact light/dark profile layout in Dutch, German and French",async()=>
            {
                // Saves and applies a dark German setup before rebuilding, so the layout is
                // measured in that theme and language.
                var dark=Clone(settings)!;dark.Theme="Dark";dark.Language="de";settingsStore.Save(dark);settings=dark;ApplyTheme();page="Settings";settingsTab="AiSettings";BuildShell();await Settle();await Click(settingsTab);
                var picker=GetChild<ComboBox>("AiProfile")!;
                // The picker's field panel must have a positive ZIndex, so that it draws above the
                // controls that follow it.
                Assert(picker.Parent is StackPanel field&&Canvas.GetZIndex(field)>0,"profile picker form is not above following controls");
                // previous starts at MaxValue, so the first title found always passes the position
                // check.
                double previous=double.MaxValue;Canvas? connection=null;
                foreach(var name in new[]{"Connection","AiCategories","AiFiling"})
                {
                    // Only titles nested in Panel, Border and Canvas are checked. A title laid out
                    // any other way is passed over.
                    if(GetChild<TextBlock>(name) is TextBlock title && title.Parent is Panel p && p.Parent is Border card && card.Parent is Canvas c)
                    {
                        var point=title.TransformToVisual(c).TransformPoint(default);
                        // Each title's Y within its own canvas must be below the previous title's,
                        // and the card's top plus its translation must not be negative.
                        Assert(point.Y<previous && card.RenderTransform is TranslateTransform move && Canvas.GetTop(card)+move.Y>=0,$"{name} overlaps or leaves a compact form");
                        previous=point.Y;if(name=="Connection")connection=c;
                    }
                }
                // The test button's top plus 36 must fit inside the connection canvas's height.
                Assert(connection!=null && GetChild<Button>("TestConnection") is Button test && test.TransformToVisual(connection).TransformPoint(default).Y+36<=connection.ActualHeight,"connection action is not vertically centered inside its card");
                await Capture("ai-profile-dark-de");
                var light=Clone(settings)!;light.Theme="Light";light.Language="fr";settingsStore.Save(light);settings=light;ApplyTheme();page="Settings";settingsTab="AiSettings";BuildShell();await Settle();await Click(settingsTab);
                // In French, the picker's field must also start at or below the top of the window
                // content.
                var french=GetChild<ComboBox>("AiProfile")!;Assert(french.Parent is StackPanel frenchField&&Canvas.GetZIndex(frenchField)>0&&frenchField.TransformToVisual(french.XamlRoot.Content).TransformPoint(default).Y>=0,"French profile hides below viewport");
                await Capture("ai-profile-light-fr");
                // Returns to Dutch before the capture steps, keeping the light theme that was just
                // saved.
                var nl=Clone(settings)!;nl.Language="nl";settingsStore.Save(nl);settings=nl;page="Library";BuildShell();Pass();
            });
            // Keyed by the id of the selected profile in the settings passed to analyzeWithAi, so
            // each capture's profile can be looked up.
            var captured=new Dictionary<string,AppSettings>();
            using(var handler=new AiProfileFixtureHandler())
            {
                // The recorder returns true without analyzing anything.
                analyzeWithAi=(_,profileSettings,_,_)=>{captured[profileSettings.SelectedAiProfile.Id]=Clone(profileSettings)!;return Task.FromResult(true);};
                var work=settings.AiProfiles.Single(p=>p.Id==workId);
                var privateProfile=settings.AiProfiles.Single(p=>p.Id==copyId);
                // Both profiles categorize and file every capture into a new root folder of their
                // own, named with a random six-character suffix.
                work.Options.AutoCategorize=true;work.Options.AiAutoFile=true;
                work.Options.AiFolderRootId=library.SaveFolder("Work "+Guid.NewGuid().ToString("N").Substring(0,6),null,null);work.Options.AiFolderOnlyUnfiled=false;
                privateProfile.Options.AutoCategorize=true;privateProfile.Options.AiAutoFile=true;
                privateProfile.Options.AiFolderRootId=library.SaveFolder("Private "+Guid.NewGuid().ToString("N").Substring(0,6),null,null);privateProfile.Options.AiFolderOnlyUnfiled=false;
                // Setting the copy as default makes "$default" resolve to it, which the second
                // tuple expects.
                settings.DefaultAiProfileId=copyId;
                settingsDraft=null;page="Library";BuildShell();await Settle();
                fixture=new Window{Title="AI profile capture fixture",Content=new Border{Background=Ui.RawBrush("E1F2FC"),Child=Ui.Text("Profile capture test",28,"172033"),Padding=new(30)}};
                fixture.AppWindow.Resize(new(700,500));fixture.Activate();await Settle();
                var handle=WindowNative.GetWindowHandle(fixture);var bounds=Native.Bounds(handle);
                // Each tuple holds the reference, the profile that must be used and that profile's
                // model. "" inherits, "$default" takes the default and an explicit id takes that
                // profile.
                foreach(var assignment in new[]{("",workId,"fixture-work"),("$default",copyId,"fixture-private"),(workId,workId,"fixture-work")})
                {
                    await Run("Capture pipeline selects AI profile: "+assignment.Item3+" / "+assignment.Item1,async()=>await RunOnce(()=>
                    {
                        // The current app and its bounds are taken from the fixture window.
                        // openPopup only records that it was called.
                        var opened=false;getCurrentAppForTesting=()=>new(fixture);nativeBoundsForTesting=_=>bounds;
                        openPopup=(_,_,_,_,_,_,_,_,_,_,_,_)=>{opened=true;};
                        // The store root is switched to the captures folder only for the Capture
                        // call and restored right after it.
                        var root=settingsStore.Root;settingsStore.Root=Path.Combine(output,"captures");
                        // Only an inherited reference uses the Library popup position, and for
                        // that case the check expects no popup.
                        var cs=Clone(settings!)!;cs.Theme="Dark";cs.AfterCapture=[new("AI"){AiProfileId=assignment.Item1}];cs.AiPopup=assignment.Item1==""?PopupPosition.Library:PopupPosition.Cursor;
                        cs.ExportPngEnabled=false;cs.ExportJpegEnabled=false;cs.PopupAutoClose=false;
                        // A blank 12 × 8 image, 4 bytes per pixel, which is 384 bytes.
                        var image=ImageCodec.EncodeArgb(new byte[4*12*8],12,8);
                        var record=Capture(cs,captures,library,image);settingsStore.Root=root;
                        // Waits, with 20000 as the limit, until processing has finished.
                        WaitFor(()=>finished&&!processing,20000);
                        if(assignment.Item1=="")Assert(!opened,"editor opened unexpectedly");else Assert(opened,"popup did not open");
                        // Passes only if the recorder saw the expected profile id with its model
                        // and the record persisted that same id.
                        Assert(captured.TryGetValue(assignment.Item2,out var used)&&used.SelectedAiProfile.Options.AiModel==assignment.Item3&&record.AiProfileId==assignment.Item2,"wrong profile or persisted metadata");
                    }));
                }
                // The query with empty filter values takes the first library record, which the
                // next steps act on.
                fixture.Close();fixture=null;ShowMain();await Settle();var recordForAction=library.Query(new("",false,false,"",null,null,"","",0,null,0)).First();
                await Run("Explicit action overrides capture profile; base profile remains independent",async()=>await RunOnce(()=>
                {
                    // Queues an action with a clone of the selected profile for that record. The
                    // rebuild must run it with the base model fixture-base.
                    captured.Clear();pendingAiAction=(settings!.SelectedAiProfile.Clone(),recordForAction.Id);
                    analyzeWithAi=(_,profileSettings,_,_)=>{captured["explicit"]=Clone(profileSettings)!;return Task.FromResult(true);};
                    Assert(library.Text(recordForAction.Id)!="","popup action did not load image data");
                    page="Library";BuildShell();Assert(captured["explicit"].AiModel=="fixture-base","explicit action profile was not used");Pass();
                }));
                await Run("Popup action retains capture profile snapshot after settings change",async()=>
                {
                    // Changes profile 0's model only in the saved file. The popup action must
                    // still use the fixture-base snapshot taken at capture time.
                    captured.Clear();var draft=Clone(settings!)!;draft.AiProfiles[0].Options.AiModel="fixture-popup-changed";settingsStore.Save(draft);
                    analyzeWithAi=(_,profileSettings,_,_)=>{captured["after-change"]=Clone(profileSettings)!;return Task.FromResult(true);};
                    page="Library";BuildShell();await Settle();var cards=Children<Border>().Where(c=>c.Tag is ScreenshotRecord).ToList();
                    // Right-taps the first record card, then runs its AI context action.
                    RightTapped(cards[0],new RightTappedRoutedEventArgs());ContextAi(cards[0]);await Settle();
                    Assert(captured["after-change"].AiModel=="fixture-base","profile action followed mutated settings");
                });
                await Run("Video AI action analyzes only its preview image",async()=>await RunOnce(()=>
                {
                    captured.Clear();var draft=Clone(settings!)!;var prepared=VideoCaptureService.Prepare(draft,output);
                    var folderId=library.SaveFolder("Videos",null,null);
                    // Reads the thumbnail index from the pre-capture log line "Preview:
                    // …\thumb-N.png", so the recorder can compare against that preview.
                    var match=new Regex(@"Preview: .*\\thumb-(\d+)\.png").Match(prepared.PreCaptureLog.First(l=>l.Contains("Preview:",StringComparison.Ordinal)));
                    Assert(match.Success,"preview index was not logged");var index=match.Groups[1].Value;
                    // Merges a run of two clips, where only the first has a duration.
                    VideoCaptureService.Merge(library,prepared,new(true,prepared.PlanCount,prepared.Output,new List<VideoClipResult>{new(prepared.Clips[0].Duration,new()),new(new(),new())}));
                    // Besides recording, this checks that the analyzed pixels hash the same as the
                    // logged preview and that the thumbnail file is among the excluded files.
                    analyzeWithAi=(r,profileSettings,library,_)=>{captured["video"]=Clone(profileSettings)!;var bytes=ImageCodec.DecodePng(library.ReadImage(r.Id));Assert(SHA256.HashData(bytes.Pixels).SequenceEqual(SHA256.HashData(prepared.PreviewImages[index])) && prepared.ExcludedFiles.Any(f=>f.EndsWith($"thumb-{index}.png",StringComparison.OrdinalIgnoreCase)),"video AI used the wrong clip/source image");return Task.FromResult(true);};
                    ((Selector)GetChild<ComboBox>("Folder")!).SelectedValue=folderId;page="Library";BuildShell();
                    // Takes the single video card that belongs to the run and is not a ".clip"
                    // file.
                    var image=Children<Border>().Single(c=>c.Tag is ScreenshotRecord r&&r.MediaKind=="Video"&&r.RecordingPartOfRun && !r.FileName.Contains(".clip"));
                    RightTapped(image,new RightTappedRoutedEventArgs());ContextAi(image);Assert(captured["video"].AiModel=="fixture-base","preview was not analyzed");
                }));
                await Run("Delete assigned default profile rewires draft references; cancel and save work",async()=>
                {
                    var saved=Clone(settingsStore.Load())!;editingAiProfileId=saved.DefaultAiProfileId;settingsDraft=Clone(saved);
                    // Points the draft's default, desktop-area method and AI action at a missing
                    // id before the delete, so the reset of every reference can be checked.
                    settingsDraft!.DefaultAiProfileId="missing-profile";settingsDraft.CaptureMethods[CaptureMethod.DesktopArea].AiProfileId="missing-profile";settingsDraft.AfterCapture.First(c=>c.Action=="AI").AiProfileId="missing-profile";
                    page="Settings";settingsTab="AiSettings";BuildShell();
                    editingAiProfileId=saved.DefaultAiProfileId;await Click("RemoveAiProfile");
                    // After the first removal, the draft must hold one profile, and each of the
                    // three references must read "default".
                    Assert(settingsDraft.AiProfiles.Count==1&&settingsDraft.DefaultAiProfileId=="default"&&settingsDraft.CaptureMethods[CaptureMethod.DesktopArea].AiProfileId=="default"&&settingsDraft.AfterCapture.First(c=>c.Action=="AI").AiProfileId=="default","delete did not normalize draft references");
                    // Clicking the tab again must restore three profiles in both the draft and the
                    // saved file.
                    await Click(settingsTab);Assert(settingsDraft!.AiProfiles.Count==3&&settingsStore.Load().AiProfiles.Count==3,"canceled delete changed draft/saved settings");
                    // The second removal is confirmed by typing DELETE and then saved, and the
                    // reloaded settings are then checked with Ensure.
                    await Click("RemoveAiProfile");
                    ((TextBox)GetChild<Border>("profile-delete-confirmation")!.Child).Text="DELETE";ConfirmProfileDeletion();
                    await Click("SaveSettings");settings=settingsStore.Load();Ensure("missing-profile");
                    Pass();
                });
            }
        }
        catch(Exception ex){results.Add(new{name="AI profile diagnostics",pass=false,detail=ex.ToString()});App.Log(ex);}
        finally
        {
            // Iterates a snapshot of the popups, so closing them does not enumerate the live
            // collection.
            fixture?.Close();foreach(var popup in capturePopups.ToArray())popup.Close();
            // The results are written even when a step threw, since the catch has already added
            // the failure entry.
            Directory.CreateDirectory(output);File.WriteAllText(Path.Combine(output,"results.json"),JsonSerializer.Serialize(results,new JsonSerializerOptions{WriteIndented=true}));
            // quitting is set before Close, and the window then closes.
            quitting=true;Close();
        }
    }
}
