using DorriTia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// The AI settings tab: the profile picker and its actions (locals in AiProfileEditor, MainWindow.AiProfileForms.cs), then the
    /// selected profile's connection, categories and filing (BuildAiConnectionOptions, locals in
    /// AiConnectionForm). Every change of profile collects the form into the draft and rebuilds the page.
    /// </summary>
    void BuildAiProfilePage(StackPanel content)
    {
        var editor = new AiProfileEditor { window = this, draft = settingsDraft! };
        var profiles = AiProfileStore.All(editor.draft);
        // An editing id that names no profile (none yet, or a deleted one) opens the default
        // profile.
        editor.selected = profiles.FirstOrDefault(editor.IsEditingProfile) ?? profiles.First(editor.IsDefaultProfile);
        editingAiProfileId = editor.selected.Id;
        var panel = Ui.Stack(14, Orientation.Vertical);
        panel.Children.Add(Ui.Text(l["AiProfilesHint"], 14, "738196"));
        editor.picker = new ComboBox { Header = l["AiProfile"], ItemsSource = profiles.Select(editor.ToProfileChoice).ToList(), DisplayMemberPath = "Label", SelectedValuePath = "Id", SelectedValue = editor.selected.Id, HorizontalAlignment = HorizontalAlignment.Stretch };
        Ui.Name(editor.picker, l["AiProfile"]); panel.Children.Add(editor.picker);
        editor.picker.SelectionChanged += editor.OnProfilePicked;
        var actions = new WrapPanel { Gap = 8 };
        // AiProfileStore.Add throws past the limit, so adding and duplicating are disabled there.
        var add = Ui.Button(l["AddAiProfile"], editor.AddProfile, "plus"); add.IsEnabled = editor.draft.AiProfiles.Count < AiProfileStore.MaximumProfiles; actions.Children.Add(add);
        var duplicate = Ui.Button(l["DuplicateRecordingProfile"], editor.DuplicateProfile, "copy"); duplicate.IsEnabled = add.IsEnabled; actions.Children.Add(duplicate);
        var makeDefault = Ui.Button(l["SetDefaultRecordingProfile"], editor.MakeDefault, "check"); makeDefault.IsEnabled = editor.draft.DefaultAiProfileId != editor.selected.Id; actions.Children.Add(makeDefault);
        // The built-in profile can't be removed; any other asks first (ConfirmRemoveProfileAsync).
        var remove = Ui.Button(l["RemoveAiProfile"], editor.RemoveProfile, "trash"); remove.IsEnabled = editor.selected.Id != AiProfileStore.BuiltInId; actions.Children.Add(remove);
        panel.Children.Add(actions);
        editor.name = Ui.Field(l["ProfileName"], editor.selected.Name); editor.name.MaxLength = 80; editor.name.IsReadOnly = editor.selected.Id == AiProfileStore.BuiltInId;
        editor.name.TextChanged += editor.OnNameChanged; panel.Children.Add(editor.name);
        if (editor.selected.Id == AiProfileStore.BuiltInId) panel.Children.Add(Ui.Text(l["BaseAiProfileHint"], 12, "738196"));
        // Shortcuts, capture methods and Analyze actions that name this profile explicitly.
        var assigned = (editor.draft.Shortcuts ?? []).Count(editor.ShortcutUsesProfile) + editor.draft.CaptureMethods.Values.Count(editor.MethodUsesProfile) + AiProfileStore.AllActions(editor.draft).Count(editor.ActionUsesProfile);
        panel.Children.Add(Ui.Text(l["ProfileAssignments"] + ": " + assigned, 12, "738196"));
        content.Children.Add(Ui.Card(panel));
        BuildAiConnectionOptions(content, editor.selected.Options);
    }

    void BuildAiConnectionOptions(StackPanel content, AiOptions editing)
    {
        var form = new AiConnectionForm { window = this, editing = editing };
        var connection = Ui.Stack(14, Orientation.Vertical);
        connection.Children.Add(Ui.Text(l["Connection"], 20, "172033", true));
        // Index 0 is the fixed OpenAI endpoint, index 1 a custom provider (EndpointUrl).
        form.provider = new ComboBox { ItemsSource = new[] { "OpenAI", l["CustomProvider"] }, SelectedIndex = editing.AiEndpoint == "https://api.openai.com/v1/chat/completions" ? 0 : 1, HorizontalAlignment = HorizontalAlignment.Stretch };
        connection.Children.Add(FormRow(l["Provider"], form.provider, 36));
        form.endpoint = Ui.Field(l["Endpoint"], editing.AiEndpoint); form.endpoint.IsEnabled = form.provider.SelectedIndex == 1; connection.Children.Add(form.endpoint);
        // The stored key is shown, and belongs to the origin of the stored endpoint (OnEndpointLostFocus).
        form.key = new PasswordBox { Header = l["ApiKey"], Password = SettingsStore.Unprotect(editing.ProtectedApiKey), PasswordRevealMode = PasswordRevealMode.Peek };
        Ui.Name(form.key, l["ApiKey"]); connection.Children.Add(form.key);
        form.credentialOrigin = ApiOrigin(editing.AiEndpoint);
        form.model = new ComboBox { Header = l["Model"], DisplayMemberPath = "Label", SelectedValuePath = "Id", HorizontalAlignment = HorizontalAlignment.Stretch, IsEditable = form.provider.SelectedIndex == 1 };
        aiModelPicker = form.model; Ui.Name(form.model, l["Model"]); connection.Children.Add(form.model);
        form.status = Ui.Text(l["AiEnterKey"], 12, "738196"); connection.Children.Add(form.status);
        form.FillModelPicker([]);
        form.model.SelectionChanged += form.OnModelSelected; form.model.TextSubmitted += form.OnModelSubmitted;
        form.key.PasswordChanged += form.OnKeyChanged; form.provider.SelectionChanged += form.OnProviderChanged;
        form.endpoint.TextChanged += form.OnEndpointTextChanged; form.endpoint.LostFocus += form.OnEndpointLostFocus;
        var actions = new WrapPanel { Gap = 8 };
        actions.Children.Add(Ui.Button(l["AiReloadModels"], form.ReloadModels, ""));
        actions.Children.Add(Ui.Button(l["TestConnection"], form.TestConnection, "", false, true));
        connection.Children.Add(actions); PairFields(connection, form.key, form.model); connection.Children.Add(Ui.Text(l["AiAutoModelHint"], 12, "738196"));
        content.Children.Add(Ui.Card(connection));
        var categories = Ui.Stack(12, Orientation.Vertical); categories.Children.Add(Ui.Text(l["AiCategories"], 20, "172033", true));
        SettingsToggle(categories, "AutoShort", editing.AutoCategorize, form.SetAutoCategorize); content.Children.Add(Ui.Card(categories));
        var filing = Ui.Stack(14, Orientation.Vertical); filing.Children.Add(Ui.Text(l["AiFiling"], 20, "172033", true));
        SettingsToggle(filing, "AiAutoFile", editing.AiAutoFile, form.SetAutoFile);
        // Entry 0 is "no root folder"; a saved root that no longer exists keeps an entry of its
        // own, so its id survives until another folder is picked.
        form.folders = library.Folders(); form.options = form.folders.OrderBy(form.FolderSortKey).ToList(); form.options.Insert(0, new("", l["Folders"], 0, "", 0, 0, 0, 0));
        if (editing.AiFolderRootId.Length > 0 && !form.options.Any(form.IsRootFolder)) form.options.Add(new(editing.AiFolderRootId, l["AiFolderRootMissing"], 0, "", 0, 0, 0, 0));
        form.rootFolder = new ComboBox { Header = l["AiRootFolder"], ItemsSource = form.options.Select(form.FolderLabel).ToList(), SelectedIndex = form.options.FindIndex(form.IsSelectedRoot), HorizontalAlignment = HorizontalAlignment.Stretch };
        form.rootFolder.SelectionChanged += form.OnRootFolderChanged; filing.Children.Add(form.rootFolder);
        SettingsToggle(filing, "AiCreateFolders", editing.AiCreateFolders, form.SetCreateFolders);
        SettingsToggle(filing, "AiOnlyUnfiled", editing.AiFolderOnlyUnfiled, form.SetOnlyUnfiled);
        MediaNumber(filing, "AiFolderDepth", editing.AiFolderMaxDepth, 1, 5, form.SetMaxDepth);
        form.context = Ui.Field(l["AiFolderContext"], editing.AiFolderContext, true); form.context.MinHeight = 120; form.context.MaxLength = 8000; form.context.PlaceholderText = l["AiFolderExample"];
        filing.Children.Add(form.context); filing.Children.Add(Ui.Text(l["AiFilingHint"], 12, "738196")); content.Children.Add(Ui.Card(filing));
        content.Children.Add(Ui.Text(l["AiPrivacy"], 12, "738196"));
        // The connection fields and the folder context are written into the profile when the
        // form is collected (tab switch, profile switch, Save).
        collectSettingsDraft = form.CollectDraft;
        form.model.Loaded += form.OnModelPickerLoaded; form.model.Unloaded += form.OnModelPickerUnloaded;
    }
}
