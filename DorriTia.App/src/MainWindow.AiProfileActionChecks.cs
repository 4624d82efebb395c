/*
 * Runs self-checks that drive the real settings UI and capture actions against a fixture AI
 * handler, then assert the results with Check. The checks cover five behaviours. Enabling
 * automatic categorization asks for consent. An explicit profile id on an action beats the
 * capture's profile. A popup keeps the settings snapshot taken at capture time. A video action
 * sends its thumbnail. Deleting a profile can be cancelled, clears references, and is stored only
 * on save. All of them share window state (settings, settingsDraft, editingAiProfileId and the
 * dialog fields), which each check sets up before driving the UI.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    private async Task VerifyAiConsentPromptAsync(string workId, Func<Task> settleAsync)
    {
        // Edits go to a cloned draft; the saved settings change only when SaveSettingsDraftAsync
        // commits it.
        settingsDraft = Clone<AppSettings>(settings);
        editingAiProfileId = workId;
        SwitchSettingsTab("AiSettings");
        await settleAsync();
        Descendants(mainHost).OfType<ToggleSwitch>().Single(t => AutomationProperties.GetName(t) == l["AutoShort"]).IsOn = true;
        // The save is started but not awaited because it stays pending on the consent dialog,
        // which the check must answer first.
        var saving = SaveSettingsDraftAsync();
        await WaitForUiAsync(() => aiConsentDialog != null);
        // Hiding the dialog without the primary button counts as a refusal, so the profile must
        // keep automatic categorization off.
        aiConsentDialog!.Hide();
        await saving;
        Check(!settings.AiProfiles.Single(p => p.Id == workId).Options.AutoCategorize, "Cancel enabled automatic AI");
        // The draft toggle is still on, so a second save raises the prompt again.
        saving = SaveSettingsDraftAsync();
        await WaitForUiAsync(() => aiConsentDialog != null);
        await settleAsync();
        ClickButton(Descendants(aiConsentDialog!).OfType<Button>().Single(b => b.Name == "PrimaryButton"));
        await saving;
        Check(settings.AiProfiles.Single(p => p.Id == workId).Options.AutoCategorize, "Consent did not save");
    }

    private async Task VerifyExplicitBaseProfileActionAsync(ScreenshotRecord recordForAction, string workId, AiProfileFixtureHandler handler)
    {
        // The capture context is the work profile while the action names "default", so the handler
        // must receive the base endpoint and the base category.
        await ExecuteCaptureActionAsync(recordForAction, new CaptureAction("Analyze") { AiProfileId = "default" }, hwnd, Clone<AppSettings>(settings), workId);
        Check(handler.Endpoint == ((AiOptions)settings).AiEndpoint && handler.Body.Contains("fixture-base") && recordForAction.Category == "fixture-base", "Action inherited capture profile instead of explicit base");
    }

    private async Task VerifyPopupCaptureSnapshotAsync(ScreenshotRecord recordForAction, AiProfile work, string workId, AiProfileFixtureHandler handler, Func<Task> settleAsync)
    {
        var snapshot = Clone<AppSettings>(settings);
        // The snapshot has a single Analyze action, so RunActionAsync(0) runs exactly that one.
        snapshot.PopupActions = [new CaptureAction("Analyze")];
        ShowCapturePopup(recordForAction, snapshot, workId);
        await settleAsync();
        var popup = capturePopups.OfType<CapturePopup>().Last();
        var originalModel = work.Options.AiModel;
        // The live profile changes after the popup opened, yet the request must still carry the
        // captured "fixture-work" model.
        work.Options.AiModel = "changed-after-capture";
        try
        {
            await popup.RunActionAsync(0);
            Check(handler.Body.Contains("fixture-work") && !handler.Body.Contains("changed-after-capture"), "Popup lost capture snapshot");
        }
        finally
        {
            // Restoring in finally keeps later checks on the original model even if the action or
            // check throws.
            work.Options.AiModel = originalModel;
            popup.Close();
        }
    }

    private async Task VerifyVideoActionUsesThumbnailAsync(string output, ScreenshotRecord recordForAction, string copyId, AiProfileFixtureHandler handler)
    {
        var videoPath = Path.Combine(output, "not-uploaded.mp4");
        // ffmpeg's lavfi source writes a one-second 320x180 blue clip, so a real video file exists
        // on disk.
        await MediaTools.RunAsync("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i", "color=blue:size=320x180:rate=10", "-t", "1", "-c:v", "libopenh264", videoPath], default, null);
        var video = new ScreenshotRecord { MediaKind = "video", FilePath = videoPath, ThumbnailPath = recordForAction.FilePath };
        // With no settings snapshot or context passed, the profile can come only from copyId on
        // the action.
        await ExecuteCaptureActionAsync(video, new CaptureAction("Analyze") { AiProfileId = copyId }, hwnd, null, null);
        // The body must hold a PNG data URL from the thumbnail and never the video file name.
        Check(handler.Body.Contains("data:image/png;base64,") && !handler.Body.Contains("not-uploaded.mp4") && video.Category == "fixture-private", "Video action did not use thumbnail/profile");
    }

    private async Task VerifyAiProfileDeleteAsync(string copyId, Func<Task> settleAsync, Func<string, Button> findButton)
    {
        settings.AiProfiles.ForEach(p =>
        {
            p.Options.AutoCategorize = false;
            p.Options.AiAutoFile = false;
        });
        settingsStore.Save(settings);
        settingsDraft = Clone<AppSettings>(settings);
        editingAiProfileId = copyId;
        page = "Settings";
        settingsTab = "AiSettings";
        // The settings page is rebuilt with the copy selected, so the RemoveAiProfile button
        // belongs to it.
        BuildShell();
        await settleAsync();
        ClickButton(findButton("RemoveAiProfile"));
        await WaitForUiAsync(() => aiProfileDeleteDialog != null);
        aiProfileDeleteDialog!.Hide();
        await WaitForUiAsync(() => aiProfileDeleteDialog == null);
        Check(settingsDraft!.AiProfiles.Any(p => p.Id == copyId), "Cancel deleted profile");
        ClickButton(findButton("RemoveAiProfile"));
        await WaitForUiAsync(() => aiProfileDeleteDialog != null);
        await settleAsync();
        ClickButton(Descendants(aiProfileDeleteDialog!).OfType<Button>().Single(b => b.Name == "PrimaryButton"));
        await WaitForUiAsync(() => aiProfileDeleteDialog == null);
        await settleAsync();
        // Confirming resets the draft default to "default" and blanks the shortcut's reference,
        // while the stored settings still hold the profile.
        Check(settingsDraft!.DefaultAiProfileId == "default"
            && settingsDraft.Shortcuts.Single().Actions[0].AiProfileId == ""
            && settingsStore.Load().AiProfiles.Any(p => p.Id == copyId), "Delete lost references or saved early");
        // Only committing the draft removes the profile from the store.
        await SaveSettingsDraftAsync();
        Check(!settingsStore.Load().AiProfiles.Any(p => p.Id == copyId), "Deleted profile returned on reload");
    }
}
