/*
 * These checks drive the live main window to test recording profiles: a duplicate gets its own
 * options, shortcuts and capture methods can point at a profile and keep it after saving,
 * cancelling the method dialog changes nothing, and deleting a profile in use asks first and
 * clears its references. The methods share profileId, duplicateId, binding, window and run from
 * the enclosing class. Order matters: duplicateId is set by VerifyDuplicateHasOwnOptionsAsync, and
 * the later checks read it. Most UI steps are followed by run.SettleAsync so bindings and dialogs
 * catch up before anything is asserted.
 */
using System;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using DorriTia.Core;
using WinRT.Interop;
using Windows.System;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace DorriTia.App;
public sealed partial class MainWindow : Window
{
private sealed partial class RecordingProfileChecks
{
    async System.Threading.Tasks.Task VerifyDuplicateHasOwnOptionsAsync()
    {
        InvokeButton(run.FindButton("DuplicateRecordingProfile"));
        await run.SettleAsync();
        // Duplicating selects the new profile in the editor, so its id is read from
        // editingRecordingProfileId and kept for the later checks.
        duplicateId = window.editingRecordingProfileId;
        // The editor shows the profile picked just above, so this box edits the duplicate, not
        // the source profile.
        var duplicateFrameRate = Descendants(window.mainHost).OfType<NumberBox>().Single(item => Equals(item.Header, window.l["FramesPerSecond"]));
        duplicateFrameRate.Value = 15;
        await run.SettleAsync();
        // The source must still read 24 while the duplicate reads 15, which shows the two profiles
        // do not share one options object.
        Require(
            window.settingsDraft.RecordingProfiles.Single(profile => profile.Id == profileId).Options.FramesPerSecond == 24
            && window.settingsDraft.RecordingProfiles.Single(profile => profile.Id == duplicateId).Options.FramesPerSecond == 15,
            "Duplicate shares options");
        await window.SaveSettingsDraftAsync();
        await run.SettleAsync();
        // Reloading from the store checks what was persisted, not the in-memory draft.
        var rt = window.settingsStore.Load();
        Require(rt.RecordingProfiles.Count == 2 && rt.DefaultRecordingProfileId == profileId, "Saved profiles/default not restored");
    }

    async System.Threading.Tasks.Task VerifyInUseProfileInteractionsAsync()
    {
        var shortcuts = window.settingsDraft.Shortcuts;
        // The shortcut list is expected to hold only this binding, since the Single call below and
        // index 0 in the deletion check both depend on it.
        shortcuts.Add(binding);
        window.SwitchSettingsTab("Shortcuts");
        await run.SettleAsync();
        ((Microsoft.UI.Xaml.Controls.Primitives.Selector)run.RecordingProfileSelector()).SelectedValue = duplicateId;
        await run.SettleAsync();
        await window.SaveSettingsDraftAsync();
        await run.SettleAsync();
        var s = window.settingsStore.Load();
        Require(Enumerable.Single(s.Shortcuts).RecordingProfileId == duplicateId, "Shortcut profile did not persist");
        // Index 0 is the binding added above, which is the only shortcut.
        await VerifyInUseDeletionConfirmationAsync("profile-shortcut", 0);
    }

    async System.Threading.Tasks.Task VerifyProfileEditingCancelOpensMethodSettingsAsync()
    {
        window.ShowCaptureMethodSettingsAsync("recordWindow");
        await run.SettleAsync();
        var dialog = window.captureMethodDialog;
        // Unchecking this box lets the method use its own profile instead of the general one, so
        // the profile box below takes effect.
        Descendants(dialog).OfType<CheckBox>().Single(item => Equals(item.Content, window.l["UseGeneralSettings"])).IsChecked = false;
        Descendants(dialog).OfType<ComboBox>().Single(item => Equals(item.Header, window.l["RecordingProfile"])).SelectedValue = profileId;
        // The primary button confirms the dialog, and the store is then checked for the saved
        // assignment.
        InvokeButton(Descendants(dialog).OfType<Button>().Single(button => button.Name == "PrimaryButton"));
        await run.SettleAsync();
        Require(window.settingsStore.Load().CaptureMethods["recordWindow"].RecordingProfileId == profileId, "Method assignment not saved");
        window.ShowCaptureMethodSettingsAsync("recordWindow");
        await run.SettleAsync();
        Descendants(this.window.captureMethodDialog).OfType<ComboBox>().Single(item => Equals(item.Header, window.l["RecordingProfile"])).SelectedValue = duplicateId;
        // Hiding the dialog without pressing the primary button acts as a cancel, so the applied
        // settings must keep profileId.
        window.captureMethodDialog.Hide();
        await run.SettleAsync();
        Require(window.settings.CaptureMethods["recordWindow"].RecordingProfileId == profileId, "Cancel changed profile");
    }

    async System.Threading.Tasks.Task VerifyInUseMethodDeletionConfirmationAsync()
    {
        // A fresh draft cloned from the applied settings starts the deletion with profileId as the
        // default and as the recordWindow method's profile.
        window.settingsDraft = Clone(window.settings);
        window.editingRecordingProfileId = profileId;
        window.SwitchSettingsTab("RecordingSettings");
        await run.SettleAsync();
        InvokeButton(run.FindButton("RemoveRecordingProfile"));
        await run.SettleAsync();
        InvokeButton(Descendants(window.recordingProfileDeleteDialog).OfType<Button>().Single(button => button.Name == "PrimaryButton"));
        // After deletion the default must fall back to "default" and the method's profile id must
        // become empty.
        await run.WaitUntilAsync(() => window.settingsDraft.DefaultRecordingProfileId == "default" && window.settingsDraft.CaptureMethods["recordWindow"].RecordingProfileId == "", "Delete left dangling method/default references");
        await run.SettleAsync();
        var saved = window.settingsStore.Load();
        // The store still holds the profile, so deletion only changes the draft until it is saved.
        Require(saved.RecordingProfiles.Any(p => p.Id == profileId), "Delete immediately saved draft");
        await window.SaveSettingsDraftAsync();
        await run.SettleAsync();
        saved = window.settingsStore.Load();
        Require(!saved.RecordingProfiles.Any(p => p.Id == profileId), "Deleted profile returned after reload");
    }

    /// <summary>
    /// Removes the profile a shortcut uses through the real confirmation dialog, saving a
    /// screenshot of the dialog as name; the shortcut at index must fall back to the default (an
    /// empty id) in the draft.
    /// </summary>
    async System.Threading.Tasks.Task VerifyInUseDeletionConfirmationAsync(string name, int index)
    {
        window.editingRecordingProfileId = duplicateId;
        window.SwitchSettingsTab("RecordingSettings");
        await run.SettleAsync();
        InvokeButton(run.FindButton("RemoveRecordingProfile"));
        await run.SettleAsync();
        // A null dialog here would mean the profile was removed without asking.
        Require(window.recordingProfileDeleteDialog is not null, "In-use profile removed without confirmation");
        await run.SaveScreenshotAsync(name);
        InvokeButton(Descendants(window.recordingProfileDeleteDialog).OfType<Button>().Single(button => button.Name == "PrimaryButton"));
        await run.WaitUntilAsync(() => window.settingsDraft.Shortcuts[index].RecordingProfileId == "" && window.settingsDraft.RecordingProfiles.All(p => p.Id != duplicateId), "Delete left a dangling shortcut reference");
    }
}
}
