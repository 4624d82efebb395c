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
    /// The AI settings tab: the profile picker and its actions (locals in iw, MainWindow.AiProfileForms.cs), then the
    /// selected profile's connection, categories and filing (BuildAiConnectionOptions, locals in
    /// ix). Every change of profile collects the form into the draft and rebuilds the page.
    /// </summary>
    void BuildAiProfilePage(StackPanel content)
    {
        var editor = new iw { cwa = this, draft = settingsDraft! };
        var profiles = AiProfileStore.All(editor.draft);
        // An editing id that names no profile (none yet, or a deleted one) opens the default
        // profile.
        editor.selected = profiles.FirstOrDefault(editor.cwc) ?? profiles.First(editor.cwd);
        editingAiProfileId = editor.selected.Id;
        var panel = Ui.Stack(14, Orientation.Vertical);
        panel.Children.Add(Ui.Text(l["AiProfilesHint"], 14, "738196"));
        editor.picker = new ComboBox { Header = l["AiProfile"], ItemsSource = profiles.Select(editor.cwe).ToList(), DisplayMemberPath = "Label", SelectedValuePath = "Id", SelectedValue = editor.selected.Id, HorizontalAlignment = HorizontalAlignment.Stretch };
        Ui.Name(editor.picker, l["AiProfile"]); panel.Children.Add(editor.picker);
        editor.picker.SelectionChanged += editor.cwg;
        var actions = new WrapPanel { Gap = 8 };
        // AiProfileStore.Add throws past the limit, so adding and duplicating are disabled there.
        var add = Ui.Button(l["AddAiProfile"], editor.cwh, "plus"); add.IsEnabled = editor.draft.AiProfiles.Count < AiProfileStore.MaximumProfiles; actions.Children.Add(add);
        var duplicate = Ui.Button(l["DuplicateRecordingProfile"], editor.cwi, "copy"); duplicate.IsEnabled = add.IsEnabled; actions.Children.Add(duplicate);
        var makeDefault = Ui.Button(l["SetDefaultRecordingProfile"], editor.cwj, "check"); makeDefault.IsEnabled = editor.draft.DefaultAiProfileId != editor.selected.Id; actions.Children.Add(makeDefault);
        // The built-in profile can't be removed; any other asks first (cwl).
        var remove = Ui.Button(l["RemoveAiProfile"], editor.cwk, "trash"); remove.IsEnabled = editor.selected.Id != AiProfileStore.BuiltInId; actions.Children.Add(remove);
        panel.Children.Add(actions);
        editor.name = Ui.Field(l["ProfileName"], editor.selected.Name); editor.name.MaxLength = 80; editor.name.IsReadOnly = editor.selected.Id == AiProfileStore.BuiltInId;
        editor.name.TextChanged += editor.cwm; panel.Children.Add(editor.name);
        if (editor.selected.Id == AiProfileStore.BuiltInId) panel.Children.Add(Ui.Text(l["BaseAiProfileHint"], 12, "738196"));
        // Shortcuts, capture methods and Analyze actions that name this profile explicitly.
        var assigned = (editor.draft.Shortcuts ?? []).Count(editor.cwn) + editor.draft.CaptureMethods.Values.Count(editor.cwo) + AiProfileStore.AllActions(editor.draft).Count(editor.cwp);
        panel.Children.Add(Ui.Text(l["ProfileAssignments"] + ": " + assigned, 12, "738196"));
        content.Children.Add(Ui.Card(panel));
        BuildAiConnectionOptions(content, editor.selected.Options);
    }

    void BuildAiConnectionOptions(StackPanel content, AiOptions editing)
    {
        var form = new ix { cwq = this, editing = editing };
        var connection = Ui.Stack(14, Orientation.Vertical);
        connection.Children.Add(Ui.Text(l["Connection"], 20, "172033", true));
        // Index 0 is the fixed OpenAI endpoint, index 1 a custom provider (cws).
        form.provider = new ComboBox { ItemsSource = new[] { "OpenAI", l["CustomProvider"] }, SelectedIndex = editing.AiEndpoint == "https://api.openai.com/v1/chat/completions" ? 0 : 1, HorizontalAlignment = HorizontalAlignment.Stretch };
        connection.Children.Add(FormRow(l["Provider"], form.provider, 36));
        form.endpoint = Ui.Field(l["Endpoint"], editing.AiEndpoint); form.endpoint.IsEnabled = form.provider.SelectedIndex == 1; connection.Children.Add(form.endpoint);
        // The stored key is shown, and belongs to the origin of the stored endpoint (cxb).
        form.key = new PasswordBox { Header = l["ApiKey"], Password = SettingsStore.Unprotect(editing.ProtectedApiKey), PasswordRevealMode = PasswordRevealMode.Peek };
        Ui.Name(form.key, l["ApiKey"]); connection.Children.Add(form.key);
        form.credentialOrigin = ApiOrigin(editing.AiEndpoint);
        form.model = new ComboBox { Header = l["Model"], DisplayMemberPath = "Label", SelectedValuePath = "Id", HorizontalAlignment = HorizontalAlignment.Stretch, IsEditable = form.provider.SelectedIndex == 1 };
        aiModelPicker = form.model; Ui.Name(form.model, l["Model"]); connection.Children.Add(form.model);
        form.status = Ui.Text(l["AiEnterKey"], 12, "738196"); connection.Children.Add(form.status);
        form.cwu([]);
        form.model.SelectionChanged += form.cwv; form.model.TextSubmitted += form.cww;
        form.key.PasswordChanged += form.cwy; form.provider.SelectionChanged += form.cwz;
        form.endpoint.TextChanged += form.cxa; form.endpoint.LostFocus += form.cxb;
        var actions = new WrapPanel { Gap = 8 };
        actions.Children.Add(Ui.Button(l["AiReloadModels"], form.cxc, ""));
        actions.Children.Add(Ui.Button(l["TestConnection"], form.cxd, "", false, true));
        connection.Children.Add(actions); PairFields(connection, form.key, form.model); connection.Children.Add(Ui.Text(l["AiAutoModelHint"], 12, "738196"));
        content.Children.Add(Ui.Card(connection));
        var categories = Ui.Stack(12, Orientation.Vertical); categories.Children.Add(Ui.Text(l["AiCategories"], 20, "172033", true));
        SettingsToggle(categories, "AutoShort", editing.AutoCategorize, form.cxf); content.Children.Add(Ui.Card(categories));
        var filing = Ui.Stack(14, Orientation.Vertical); filing.Children.Add(Ui.Text(l["AiFiling"], 20, "172033", true));
        SettingsToggle(filing, "AiAutoFile", editing.AiAutoFile, form.cxg);
        // Entry 0 is "no root folder"; a saved root that no longer exists keeps an entry of its
        // own, so its id survives until another folder is picked.
        form.folders = library.Folders(); form.options = form.folders.OrderBy(form.cxh).ToList(); form.options.Insert(0, new("", l["Folders"], 0, "", 0, 0, 0, 0));
        if (editing.AiFolderRootId.Length > 0 && !form.options.Any(form.cxi)) form.options.Add(new(editing.AiFolderRootId, l["AiFolderRootMissing"], 0, "", 0, 0, 0, 0));
        form.rootFolder = new ComboBox { Header = l["AiRootFolder"], ItemsSource = form.options.Select(form.cxj).ToList(), SelectedIndex = form.options.FindIndex(form.cxk), HorizontalAlignment = HorizontalAlignment.Stretch };
        form.rootFolder.SelectionChanged += form.cxl; filing.Children.Add(form.rootFolder);
        SettingsToggle(filing, "AiCreateFolders", editing.AiCreateFolders, form.cxm);
        SettingsToggle(filing, "AiOnlyUnfiled", editing.AiFolderOnlyUnfiled, form.cxn);
        MediaNumber(filing, "AiFolderDepth", editing.AiFolderMaxDepth, 1, 5, form.cxo);
        form.context = Ui.Field(l["AiFolderContext"], editing.AiFolderContext, true); form.context.MinHeight = 120; form.context.MaxLength = 8000; form.context.PlaceholderText = l["AiFolderExample"];
        filing.Children.Add(form.context); filing.Children.Add(Ui.Text(l["AiFilingHint"], 12, "738196")); content.Children.Add(Ui.Card(filing));
        content.Children.Add(Ui.Text(l["AiPrivacy"], 12, "738196"));
        // The connection fields and the folder context are written into the profile when the
        // form is collected (tab switch, profile switch, Save).
        collectSettingsDraft = form.cxp;
        form.model.Loaded += form.cxq; form.model.Unloaded += form.cxr;
    }
}
