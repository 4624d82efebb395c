/*
 * Builds the settings UI for AI profiles, which are named sets of AI options kept in the settings
 * draft and referenced by id from shortcuts, capture methods and actions. AiProfilePicker gives
 * other pages a drop-down for choosing or inheriting a profile. BuildAiSettings lists the
 * profiles, offers add, duplicate, set-default, remove and rename, then hands the chosen profile's
 * options to BuildAiProfileOptions. That method edits the connection, model, categorising and
 * filing options in place and assigns collectSettingsDraft to commit the connection fields.
 * Model-list loads share modelLoadAttempt and modelLoadCts, so only the newest load may update the
 * screen.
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
    string AiProfileName(AppSettings source,string id)
    {
        // If no profile has the id, or the match has no name, the localised missing-profile label
        // is returned instead.
        return AiProfileStore.All(source).FirstOrDefault(p=>p.Id==id)?.Name??l["AiProfileMissing"];
    }

    /// <summary>
    /// Each choice pairs a stored id with a label. The empty id means "inherit" and is passed
    /// unchanged to changed, so callers store "" rather than a resolved profile id.
    /// </summary>
    ComboBox AiProfilePicker(AppSettings source,string selected,Action<string> changed,string? mode=null,bool action=false)
    {
        // The profile that an empty selection would resolve to for this mode. It names the
        // inherited profile in the first entry's label.
        string inherited=AiProfileStore.SelectedId(source,mode);
        // With mode null and action false, the first entry reads "FollowDefaultAiProfile · <name
        // of inherited profile>". An action's entry says it follows the capture profile and names
        // no profile.
        var choices=new List<AiProfileChoice>{new("",l[action?"FollowCaptureAiProfile":mode is null?"FollowDefaultAiProfile":"FollowMethodAiProfile"]+(action?"":" · "+AiProfileName(source,inherited)))};
        // Method and action pickers also get the FollowDefault entry, which skips the method level
        // and names the current default profile.
        if(mode is not null || action)choices.Add(new(AiProfileStore.FollowDefault,l["FollowDefaultAiProfile"]+" · "+AiProfileName(source,source.DefaultAiProfileId)));
        choices.AddRange(AiProfileStore.All(source).Select(p=>new AiProfileChoice(p.Id,p.Name+(p.Id==source.DefaultAiProfileId?" · "+l["DefaultAiProfile"]:""))));
        // A stored id with no matching profile gets its own missing entry, so SelectedValue still
        // matches and the reference is not silently replaced.
        if(!choices.Any(c=>c.Id==selected))choices.Add(new(selected,l["AiProfileMissing"]));
        var picker=new ComboBox{Header=l["AiProfile"],ItemsSource=choices,DisplayMemberPath="Label",SelectedValuePath="Id",SelectedValue=selected,HorizontalAlignment=HorizontalAlignment.Stretch};
        Ui.Name(picker,l["AiProfile"]);
        picker.SelectionChanged+=((_,_)=>{if(picker.SelectedItem is AiProfileChoice choice)changed(choice.Id);});return picker;
    }

    /// <summary>
    /// The page is rebuilt through Navigate after every change, so each handler only mutates the
    /// draft and editingAiProfileId and then redraws.
    /// </summary>
    void BuildAiSettings(StackPanel content)
    {
        // An unknown or null editingAiProfileId falls back to the built-in profile.
        var draft=settingsDraft!;var profiles=AiProfileStore.All(draft);var selected=profiles.FirstOrDefault(p=>p.Id==editingAiProfileId)??profiles.Single(p=>p.Id==AiProfileStore.BuiltInId);
        // Written back so the fallback choice survives the next rebuild.
        editingAiProfileId=selected.Id;
        var selector=Ui.Stack(14,Orientation.Vertical);selector.Children.Add(Ui.Text(l["AiProfilesHint"],14,"738196"));ComboBox picker;
        selector.Children.Add(picker=new ComboBox{Header=l["AiProfile"],ItemsSource=profiles.Select(p=>new AiProfileChoice(p.Id,p.Name)).ToList(),DisplayMemberPath="Label",SelectedValuePath="Id",SelectedValue=selected.Id,HorizontalAlignment=HorizontalAlignment.Stretch});
        Ui.Name(picker,l["AiProfile"]);
        // The id check keeps the initial selection from triggering a rebuild.
        picker.SelectionChanged+=((_,_)=>{if((string)picker.SelectedValue is string id && id!=editingAiProfileId){editingAiProfileId=id;Navigate(page!);}});
        var actions=new WrapPanel{Gap=8};
        // New and duplicated profiles become the profile being edited. A null default id is set
        // to "default" so the reference always points at an existing profile.
        var add=Ui.Button(l["AddAiProfile"],()=>{AiProfileStore.Add(draft,l["AiProfileName"]);draft.DefaultAiProfileId??=AiProfileStore.BuiltInId;editingAiProfileId=draft.AiProfiles[^1].Id;Navigate(page!);},"plus");
        // Adding is disabled once the draft holds MaximumProfiles profiles. Duplicate shares this
        // limit.
        add.IsEnabled=draft.AiProfiles.Count<AiProfileStore.MaximumProfiles;actions.Children.Add(add);
        // The copy takes the selected profile's name and options, and then becomes the profile
        // being edited.
        var duplicate=Ui.Button(l["DuplicateRecordingProfile"],()=>{AiProfileStore.Add(draft,selected.Name,selected.Options);draft.DefaultAiProfileId??=AiProfileStore.BuiltInId;editingAiProfileId=draft.AiProfiles[^1].Id;Navigate(page!);},"copy");
        duplicate.IsEnabled=add.IsEnabled;actions.Children.Add(duplicate);
        var makeDefault=Ui.Button(l["SetDefaultRecordingProfile"],()=>{draft.DefaultAiProfileId=selected.Id;Navigate(page!);},"check");
        makeDefault.IsEnabled=draft.DefaultAiProfileId!=selected.Id;actions.Children.Add(makeDefault);
        // Clearing the editing id makes the rebuilt page fall back to the built-in profile.
        var remove=Ui.Button(l["RemoveAiProfile"],()=>{AiProfileStore.Remove(draft,selected.Id);editingAiProfileId=null;Navigate(page!);},"trash");
        // The built-in profile can't be removed, so the fallback in the first line of this method
        // always has a target.
        remove.IsEnabled=selected.Id != AiProfileStore.BuiltInId;actions.Children.Add(remove);
        selector.Children.Add(actions);
        // The built-in profile's name is read-only, and other names are capped at 80 characters.
        var name=Ui.Field(l["ProfileName"],selected.Name);name.MaxLength=80;name.IsReadOnly=selected.Id==AiProfileStore.BuiltInId;
        // The name is trimmed, and an empty entry is never stored. The base profile falls back to
        // its localised name, and any other profile falls back to the localised generic profile
        // name.
        name.TextChanged+=((_,_)=>{string requested=(name.Text??"").Trim();selected.Name=requested.Length==0&&selected.Id==AiProfileStore.BuiltInId?l["BaseAiProfile"]:(requested.Length==0?l["AiProfileName"]:requested);});
        selector.Children.Add(name);
        if(selected.Id==AiProfileStore.BuiltInId)selector.Children.Add(Ui.Text(l["BaseAiProfileHint"],12,"738196"));
        // Counts only explicit references from shortcuts, capture methods and actions. Entries
        // that inherit through an empty id are not included.
        int actionAssignments=(draft.Shortcuts??[]).Count(s=>s.AiProfileId==selected.Id)+draft.CaptureMethods.Values.Count(m=>m.AiProfileId==selected.Id)+AiProfileStore.AllActions(draft).Count(a=>a.AiProfileId==selected.Id);
        selector.Children.Add(Ui.Text(l["ProfileAssignments"]+": "+actionAssignments.ToString()+" · "+l["DefaultAiProfile"]+": "+AiProfileName(draft,draft.DefaultAiProfileId!),12,"738196"));
        // The options editor receives selected.Options itself, so its edits land directly in the
        // draft profile.
        content.Children.Add(Ui.Card(selector));BuildAiProfileOptions(content,selected.Options);
    }

    /// <summary>
    /// Edits the given options object in place. The provider index is 0 for the fixed OpenAI
    /// endpoint and 1 for a custom endpoint.
    /// </summary>
    void BuildAiProfileOptions(StackPanel content,AiOptions editing)
    {
        const string openAiEndpoint="https://api.openai.com/v1/chat/completions";
        var connection=Ui.Stack(14,Orientation.Vertical);
        connection.Children.Add(Ui.Text(l["Connection"],20,"172033",true));
        // OpenAI is preselected only when the stored endpoint exactly equals the fixed one. Any
        // other value, including a blank one, shows as custom.
        var provider=new ComboBox{ItemsSource=new[]{"OpenAI",l["CustomProvider"]},SelectedIndex=editing.AiEndpoint==openAiEndpoint?0:1,HorizontalAlignment=HorizontalAlignment.Stretch};
        connection.Children.Add(FormRow(l["Provider"],provider,36));
        var endpoint=Ui.Field(l["Endpoint"],editing.AiEndpoint);endpoint.IsEnabled=provider.SelectedIndex==1;connection.Children.Add(endpoint);
        // The stored key is shown unprotected so it can be viewed with peek.
        var key=new PasswordBox{Header=l["ApiKey"],Password=SettingsStore.Unprotect(editing.ProtectedApiKey),PasswordRevealMode=PasswordRevealMode.Peek};
        Ui.Name(key,l["ApiKey"]);connection.Children.Add(key);
        // Free model text is allowed only for a custom provider.
        var model=new ComboBox{Header=l["Model"],DisplayMemberPath="Label",SelectedValuePath="Id",HorizontalAlignment=HorizontalAlignment.Stretch,IsEditable=provider.SelectedIndex==1};
        aiModelPicker=model;Ui.Name(model,l["Model"]);connection.Children.Add(model);
        var status=Ui.Text(l["AiEnterKey"],12,"738196");connection.Children.Add(status);
        // filling stops the model handlers from writing to editing.AiModel while the list is being
        // replaced. credentialOrigin records the origin the stored key was saved for.
        bool filling=false;string? credentialOrigin=ApiOrigin(editing.AiEndpoint);void Fill(IEnumerable<string> values)
        {
            // The saved model is passed in, so it stays selectable even when the list lacks it.
            filling=true;var result=AiModelCatalog.Prepare(values,editing.AiModel,l["AiAutoModel"],l["AiCustomModel"],l["AiModifiedModel"]);
            // An empty list has no status of its own, so the current hint stays.
            model.ItemsSource=result.Choices;model.SelectedValue=result.Selected;if(result.Status.Length>0)status.Text=result.Status;filling=false;
        }
        async Task ReloadModelsAsync()
        {
            // Each call takes a new attempt number and a 20-second token, and cancels the previous
            // load, so an older request can't overwrite a newer one.
            var attemptId=++modelLoadAttempt;var cts=new CancellationTokenSource(TimeSpan.FromSeconds(20));modelLoadCts?.Cancel();modelLoadCts?.Dispose();modelLoadCts=cts;
            endpoint.IsEnabled=provider.SelectedIndex==1;var current=provider.SelectedIndex==1?endpoint.Text:openAiEndpoint;
            // With no key at all nothing is requested.
            if(string.IsNullOrWhiteSpace(key.Password)&&SettingsStore.Unprotect(editing.ProtectedApiKey).Length==0){Fill([]);status.Text=l["AiEnterKey"];return;}
            // With no key typed, a stored key only belongs to the origin it was saved for. If the
            // endpoint now points at another origin, the model list is emptied and no request
            // carries that key there.
            if(string.IsNullOrWhiteSpace(key.Password)&&credentialOrigin is not null&&!credentialOrigin.Equals(ApiOrigin(current),StringComparison.OrdinalIgnoreCase)){Fill([]);status.Text=l["ApiKeyOriginChanged"];return;}
            // A preliminary list and status are shown while the request runs. The status is set
            // again after Fill, because Fill may replace it.
            var loading=AiModelCatalog.Load(l);status.Text=loading.Status;Fill(loading.Models);status.Text=loading.Status;
            // The list is asked for with the endpoint on screen and the typed key, or else the
            // profile's stored key.
            var probe=AiProfileStore.Apply(settingsDraft!,editing);probe.AiEndpoint=current;if(key.Password.Trim().Length>0)probe.ProtectedApiKey=SettingsStore.Protect(key.Password.Trim());
            List<string> loaded;
            // loadAiModels is a delegate field, so the request itself is supplied elsewhere.
            try{loaded=await loadAiModels(probe,cts.Token);}
            catch(Exception ex)when(ex is HttpRequestException or TimeoutException or InvalidOperationException){loaded=[];if(attemptId==modelLoadAttempt&&ReferenceEquals(modelLoadCts,cts))status.Text=l["AiLoadFailed"]+" · "+(ex is InvalidOperationException?l[ex.Message]:OpenAiAnalyzer.HttpFailure(ex));return;}
            catch(OperationCanceledException){return;}
            // Results from a superseded or unloaded load are dropped.
            if(attemptId!=modelLoadAttempt||!ReferenceEquals(modelLoadCts,cts))return;
            if(loaded.Count>0)Fill(loaded);else if(attemptId==modelLoadAttempt)status.Text=l["AiModelsFailed"];
        }
        // Starts with no fetched models, so the picker shows just the entries Prepare builds
        // around the saved model.
        Fill([]);
        model.SelectionChanged+=((_,_)=>{if(!filling&&model.SelectedValue is string id)editing.AiModel=id;});
        model.TextSubmitted+=((_,args)=>{if(!filling)editing.AiModel=args.Text.Trim();});
        // Typing a key only suggests a reload and sends no request.
        key.PasswordChanged+=((_,_)=>{if(key.Password.Trim().Length>0)status.Text=l["AiReloadModels"];});
        // Switching provider leaves the endpoint text unchanged. The model list reloads when the
        // endpoint loses focus or on request.
        provider.SelectionChanged+=((_,_)=>{endpoint.IsEnabled=provider.SelectedIndex==1;model.IsEditable=provider.SelectedIndex==1;});
        // Only a warning. The origin check inside ReloadModelsAsync is what actually stops the
        // stored key from being sent.
        endpoint.TextChanged+=((_,_)=>{if(string.IsNullOrWhiteSpace(key.Password)&&credentialOrigin is not null&&!credentialOrigin.Equals(ApiOrigin(endpoint.Text),StringComparison.OrdinalIgnoreCase))status.Text=l["ApiKeyOriginChanged"];});
        endpoint.LostFocus+=((_,_)=>_=ReloadModelsAsync());
        var actions=new WrapPanel{Gap=8};
        actions.Children.Add(Ui.Button(l["AiReloadModels"],()=>_=ReloadModelsAsync(),""));
        // The test uses the endpoint on screen with the typed key, or else the stored one.
        // Endpoint, model and key are committed to the profile only after it succeeds.
        actions.Children.Add(Ui.Button(l["TestConnection"],async()=>
        {
            try
            {
                status.Text=l["Testing"];
                var current=provider.SelectedIndex==1?endpoint.Text:openAiEndpoint;
                var typed=key.Password.Trim();await OpenAiAnalyzer.TestAsync(editing,current,typed.Length>0?typed:SettingsStore.Unprotect(editing.ProtectedApiKey));
                // credentialOrigin is updated before the reload so that the origin check accepts
                // the newly tested endpoint.
                editing.AiEndpoint=current;editing.AiModel=model.SelectedValue as string??model.Text.Trim();credentialOrigin=ApiOrigin(editing.AiEndpoint);
                // The success text is set after the reload so it replaces whatever status the
                // reload left.
                if(typed.Length>0)editing.ProtectedApiKey=SettingsStore.Protect(typed);await ReloadModelsAsync();status.Text=l["AiTestSuccessful"];
            }
            catch(Exception ex)when(ex is HttpRequestException or TimeoutException){status.Text=OpenAiAnalyzer.HttpFailure(ex);}
            catch(Exception ex){status.Text=ex.Message;}
        },"",false,true));
        connection.Children.Add(actions);PairFields(connection,key,model);connection.Children.Add(Ui.Text(l["AiAutoModelHint"],12,"738196"));
        content.Children.Add(Ui.Card(connection));
        var categories=Ui.Stack(12,Orientation.Vertical);categories.Children.Add(Ui.Text(l["AiCategories"],20,"172033",true));
        SettingsToggle(categories,"AutoShort",editing.AutoCategorize,v=>editing.AutoCategorize=v);content.Children.Add(Ui.Card(categories));
        var filing=Ui.Stack(14,Orientation.Vertical);filing.Children.Add(Ui.Text(l["AiFiling"],20,"172033",true));SettingsToggle(filing,"AiAutoFile",editing.AiAutoFile,v=>editing.AiAutoFile=v);
        // Folders are sorted by full path. Index 0 is an empty-id entry meaning no root folder.
        var folders=library.Folders();var options=folders.OrderBy(f=>FolderPath(f,folders)).ToList();options.Insert(0,new("",l["Folders"],0,"",0,0,0,0));
        // A root id that no longer exists keeps a missing entry, so saving doesn't clear it.
        if(editing.AiFolderRootId.Length>0&&!options.Any(f=>f.Id==editing.AiFolderRootId))options.Add(new(editing.AiFolderRootId,l["AiFolderRootMissing"],0,"",0,0,0,0));
        // FindIndex gives -1 when nothing matches, and Math.Max turns that into the no-root entry.
        var rootFolder=new ComboBox{Header=l["AiRootFolder"],ItemsSource=options.Select(f=>FolderPath(f,folders)).ToList(),SelectedIndex=Math.Max(0,options.FindIndex(f=>f.Id==editing.AiFolderRootId)),HorizontalAlignment=HorizontalAlignment.Stretch};
        filing.Children.Add(rootFolder);
        // The index maps back to options because the ItemsSource was built from that same list in
        // the same order.
        rootFolder.SelectionChanged+=((_,_)=>{if(rootFolder.SelectedIndex is int i&&i>=0&&i<options.Count)editing.AiFolderRootId=options[i].Id;});
        SettingsToggle(filing,"AiCreateFolders",editing.AiCreateFolders,v=>editing.AiCreateFolders=v);
        SettingsToggle(filing,"AiOnlyUnfiled",editing.AiFolderOnlyUnfiled,v=>editing.AiFolderOnlyUnfiled=v);
        // Folder depth is limited to 1 through 5.
        MediaNumber(filing,"AiFolderDepth",editing.AiFolderMaxDepth,1,5,v=>editing.AiFolderMaxDepth=v);
        var folderContext=Ui.Field(l["AiFolderContext"],editing.AiFolderContext);folderContext.AcceptsReturn=true;folderContext.TextWrapping=TextWrapping.Wrap;folderContext.MinHeight=120;folderContext.MaxLength=8000;
        folderContext.PlaceholderText=l["AiFolderExample"];filing.Children.Add(folderContext);
        filing.Children.Add(Ui.Text(l["AiFilingHint"],12,"738196"));content.Children.Add(Ui.Card(filing));
        // The connection fields are read only when this delegate runs. The toggles and folder
        // choices above write to the options at once.
        content.Children.Add(Ui.Text(l["AiPrivacy"],12,"738196"));collectSettingsDraft=()=>{
            var before=(credentialOrigin,endpoint:editing.AiEndpoint,key:SettingsStore.Unprotect(editing.ProtectedApiKey),model:editing.AiModel);
            // An editable picker supplies its typed text. Otherwise the selected id is used, with
            // the text as a fallback.
            string modelText=((model.IsEditable?model.Text:model.SelectedValue as string)??model.Text).Trim();
            // A blank custom endpoint keeps the previous endpoint rather than storing an empty
            // one.
            editing.AiEndpoint=provider.SelectedIndex==0?openAiEndpoint:(endpoint.Text.Trim()==""?editing.AiEndpoint:endpoint.Text.Trim());
            editing.AiModel=modelText;string replacement=key.Password.Trim();
            // With both the model and the key fields empty, the endpoint, model and key are all
            // restored to their earlier values, so this save changes none of them.
            if(modelText.Length==0&&replacement.Length==0){editing.AiEndpoint=before.endpoint;editing.AiModel=before.model;editing.ProtectedApiKey=SettingsStore.Protect(before.key);return;}
            // A typed key replaces the stored one. With none typed, the stored key stays only while
            // the kept endpoint has the origin it was saved for. After that, credentialOrigin
            // follows the endpoint that was actually kept.
            var sameOrigin=(ApiOrigin(editing.AiEndpoint)??"").Equals(credentialOrigin??"",StringComparison.OrdinalIgnoreCase);
            editing.ProtectedApiKey=SettingsStore.Protect(replacement.Length>0?replacement:sameOrigin?before.key:"");credentialOrigin=ApiOrigin(editing.AiEndpoint);
        };model.Loaded+=((_,_)=>{var reload=new MenuFlyoutItem{Text=l["AiReloadModels"]};reload.Click+=(_,_)=>_=ReloadModelsAsync();model.ContextFlyout=new MenuFlyout{Items={reload}};_=ReloadModelsAsync();});
        // Bumping the attempt and cancelling makes any load still running discard its result once
        // the picker is gone.
        model.Unloaded+=((_,_)=>{modelLoadAttempt++;modelLoadCts?.Cancel();modelLoadCts?.Dispose();modelLoadCts=null;});
    }
}
