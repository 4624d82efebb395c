using DorriTia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Linq;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// The recording settings tab: the profile picker and its actions (locals in
    /// RecordingProfileEditor, Tests.cs), then the selected profile's video and audio options
    /// (BuildRecordingSettings). Removing a profile asks first.
    /// </summary>
    void BuildRecordingProfilePage(StackPanel content)
    {
        var editor = new RecordingProfileEditor { window = this, draft = settingsDraft! };
        var profiles = RecordingProfileStore.All(editor.draft);
        // An editing id that names no profile (none yet, or a deleted one) opens the default
        // profile.
        editor.selected = profiles.FirstOrDefault(editor.IsEditing) ?? profiles.First(editor.IsDefault);
        editingRecordingProfileId = editor.selected.Id;
        var panel = Ui.Stack(14, Orientation.Vertical);
        panel.Children.Add(Ui.Text(l["RecordingProfilesHint"], 14, "738196"));
        editor.picker = new ComboBox { Header = l["RecordingProfile"], ItemsSource = profiles.Select(editor.ToChoice).ToList(), DisplayMemberPath = "Label", SelectedValuePath = "Id", SelectedValue = editor.selected.Id, HorizontalAlignment = HorizontalAlignment.Stretch };
        Ui.Name(editor.picker, l["RecordingProfile"]); panel.Children.Add(editor.picker);
        editor.picker.SelectionChanged += editor.OnPickerSelectionChanged;
        var actions = new WrapPanel { Gap = 8 };
        // RecordingProfileStore.Add throws past the limit, so adding and duplicating are disabled
        // there.
        var add = Ui.Button(l["AddRecordingProfile"], editor.AddProfile, "plus"); add.IsEnabled = editor.draft.RecordingProfiles.Count < RecordingProfileStore.MaximumProfiles; actions.Children.Add(add);
        var duplicate = Ui.Button(l["DuplicateRecordingProfile"], editor.CopyProfile, "copy"); duplicate.IsEnabled = add.IsEnabled; actions.Children.Add(duplicate);
        var makeDefault = Ui.Button(l["SetDefaultRecordingProfile"], editor.MakeDefault, "check"); makeDefault.IsEnabled = editor.draft.DefaultRecordingProfileId != editor.selected.Id; actions.Children.Add(makeDefault);
        // The built-in profile can't be removed; any other asks first (ConfirmRemoveAsync).
        var remove = Ui.Button(l["RemoveRecordingProfile"], editor.RemoveProfile, "trash"); remove.IsEnabled = editor.selected.Id != RecordingProfileStore.BuiltInId; actions.Children.Add(remove);
        panel.Children.Add(actions);
        editor.name = Ui.Field(l["ProfileName"], editor.selected.Name); editor.name.MaxLength = 80; editor.name.IsReadOnly = editor.selected.Id == RecordingProfileStore.BuiltInId;
        editor.name.TextChanged += editor.OnNameChanged; panel.Children.Add(editor.name);
        if (editor.selected.Id == RecordingProfileStore.BuiltInId) panel.Children.Add(Ui.Text(l["BaseRecordingProfileHint"], 12, "738196"));
        // Recording shortcuts and recording methods that name this profile explicitly.
        var assigned = (editor.draft.Shortcuts ?? []).Count(editor.IsProfileBinding) + editor.draft.CaptureMethods.Count(editor.IsProfileMethod);
        panel.Children.Add(Ui.Text(l["ProfileAssignments"] + ": " + assigned + " · " + l["DefaultRecordingProfile"] + ": " + ProfileName(editor.draft, editor.draft.DefaultRecordingProfileId), 12, "738196"));
        content.Children.Add(Ui.Card(panel));
        // The recording controls below edit this profile's Options object directly.
        BuildRecordingSettings(content, editor.selected.Options);
    }
}
