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
private sealed partial class go
{
    /// <summary>
    /// Self-test: the duplicate must get its own options object, so editing its frame rate leaves
    /// the source profile at 24.
    /// </summary>
    async System.Threading.Tasks.Task VerifyDuplicateSharesRecordingProfileAsync()
    {
        InvokeButton(run.FindButton("DuplicateRecordingProfile"));
        await run.SettleAsync();
        duplicateId = settings.editingRecordingProfileId;
        // The editor shows the profile picked just above, so this box edits the duplicate even
        // though the variable says "source".
        var sourceFrameRate = Descendants(settings.mainHost).OfType<NumberBox>().Single(item => Equals(item.Header, settings.l["FramesPerSecond"]));
        sourceFrameRate.Value = 15;
        await run.SettleAsync();
        Require(
            settings.settingsDraft.RecordingProfiles.Single(profile => profile.Id == profileId).Options.FramesPerSecond == 24
            && settings.settingsDraft.RecordingProfiles.Single(profile => profile.Id == duplicateId).Options.FramesPerSecond == 15,
            "Duplicate shares options");
        // Saving and then loading from the store checks the round trip, not just the in-memory
        // draft.
        await settings.SaveSettingsDraftAsync();
        await run.SettleAsync();
        var rt = settings.settingsStore.Load();
        // Two profiles are expected: the original and its duplicate. Duplicating must not change
        // which one is the default.
        Require(rt.RecordingProfiles.Count == 2 && rt.DefaultRecordingProfileId == profileId, "Saved profiles/default not restored");
    }

    async System.Threading.Tasks.Task VerifyInUseProfileInteractionsAsync()
    {
        var shortcuts = settings.settingsDraft.Shortcuts;
        shortcuts.Add(binding);
        settings.SwitchSettingsTab("Shortcuts");
        await run.SettleAsync();
        ((Microsoft.UI.Xaml.Controls.Primitives.Selector)run.RecordingProfileSelector()).SelectedValue = duplicateId;
        await run.SettleAsync();
        await settings.SaveSettingsDraftAsync();
        await run.SettleAsync();
        var s = settings.settingsStore.Load();
        Require(Enumerable.Single(s.Shortcuts).RecordingProfileId == duplicateId, "Shortcut profile did not persist");
        await VerifyInUseDeletionConfirmationAsync("profile-shortcut", 0);
    }

    async System.Threading.Tasks.Task VerifyProfileEditingCancelOpensMethodSettingsAsync()
    {
        // Not awaited on purpose: the call stays pending while the dialog is open, so the test
        // keeps going and drives the dialog itself.
        settings.ShowCaptureMethodSettingsAsync("recordWindow");
        await run.SettleAsync();
        var dialog = settings.captureMethodDialog;
        // Unchecking "use general settings" enables the per-method profile choice. Without it the
        // profile selection would not apply.
        Descendants(dialog).OfType<CheckBox>().Single(item => Equals(item.Content, settings.l["UseGeneralSettings"])).IsChecked = false;
        Descendants(dialog).OfType<ComboBox>().Single(item => Equals(item.Header, settings.l["RecordingProfile"])).SelectedValue = profileId;
        InvokeButton(Descendants(dialog).OfType<Button>().Single(button => button.Name == "PrimaryButton"));
        await run.SettleAsync();
        Require(settings.settingsStore.Load().CaptureMethods["recordWindow"].RecordingProfileId == profileId, "Method assignment not saved");
        settings.ShowCaptureMethodSettingsAsync("recordWindow");
        await run.SettleAsync();
        Descendants(this.settings.captureMethodDialog).OfType<ComboBox>().Single(item => Equals(item.Header, settings.l["RecordingProfile"])).SelectedValue = duplicateId;
        // Hide acts as cancel. The profile picked on the line above must be thrown away, so the
        // applied settings still name profileId.
        settings.captureMethodDialog.Hide();
        await run.SettleAsync();
        Require(settings.settings.CaptureMethods["recordWindow"].RecordingProfileId == profileId, "Cancel changed profile");
    }

    async System.Threading.Tasks.Task VerifyInUseMethodDeletionConfirmationAsync()
    {
        // Start from a fresh copy of the applied settings so edits left by earlier steps don't
        // affect this check.
        settings.settingsDraft = Clone(settings.settings);
        settings.editingRecordingProfileId = profileId;
        settings.SwitchSettingsTab("RecordingSettings");
        await run.SettleAsync();
        InvokeButton(run.FindButton("RemoveRecordingProfile"));
        await run.SettleAsync();
        InvokeButton(Descendants(settings.recordingProfileDeleteDialog).OfType<Button>().Single(button => button.Name == "PrimaryButton"));
        // Deleting a profile in use must move the default back to "default" and clear the method's
        // profile reference to an empty id.
        await run.WaitUntilAsync(() => settings.settingsDraft.DefaultRecordingProfileId == "default" && settings.settingsDraft.CaptureMethods["recordWindow"].RecordingProfileId == "", "Delete left dangling method/default references");
        await run.SettleAsync();
        var saved = settings.settingsStore.Load();
        // Deleting only edits the draft. The store keeps the profile until the draft is saved.
        Require(saved.RecordingProfiles.Any(p => p.Id == profileId), "Delete immediately saved draft");
        await settings.SaveSettingsDraftAsync();
        await run.SettleAsync();
        saved = settings.settingsStore.Load();
        Require(!saved.RecordingProfiles.Any(p => p.Id == profileId), "Deleted profile returned after reload");
    }

    /// <summary>
    /// Removes the profile a shortcut uses through the real confirmation dialog, saving a
    /// screenshot of the dialog as name; the shortcut at index must fall back to the default (an
    /// empty id) in the draft.
    /// </summary>
    async System.Threading.Tasks.Task VerifyInUseDeletionConfirmationAsync(string name, int index)
    {
        settings.editingRecordingProfileId = duplicateId;
        settings.SwitchSettingsTab("RecordingSettings");
        await run.SettleAsync();
        InvokeButton(run.FindButton("RemoveRecordingProfile"));
        await run.SettleAsync();
        Require(settings.recordingProfileDeleteDialog is not null, "In-use profile removed without confirmation");
        await run.SaveScreenshotAsync(name);
        InvokeButton(Descendants(settings.recordingProfileDeleteDialog).OfType<Button>().Single(button => button.Name == "PrimaryButton"));
        await run.WaitUntilAsync(() => settings.settingsDraft.Shortcuts[index].RecordingProfileId == "" && settings.settingsDraft.RecordingProfiles.All(p => p.Id != duplicateId), "Delete left a dangling shortcut reference");
    }
}
}
