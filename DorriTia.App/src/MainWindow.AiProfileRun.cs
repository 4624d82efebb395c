using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;
using Windows.Graphics;
using WinRT.Interop;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// --ai-profiles-test: the run whose locals are AiProfileChecks (window, output, results),
    /// AiProfileRunState (the two profiles, the fixture handler and window) and AssignedCaptureCheck
    /// (one capture assignment). Every check is recorded through AiProfileChecks.RunTestAsync under
    /// diagnostics/ai-profiles; no request leaves the process, as model lists are fixed and every AI
    /// request goes to the fixture handler.
    /// </summary>
    internal async void RunAiProfileDiagnostics() => await RunIsolatedAsync("ai-profiles", async (output, results) =>
    {
        var ai = new AiProfileChecks { results = results, window = this, output = output };
        var run = new AiProfileRunState { checks = ai, handler = new AiProfileFixtureHandler() };
        // The base profile (the settings themselves) has its own model, endpoint and key, so a
        // check can tell it apart from the custom profiles.
        settings = new AppSettings { Theme = "Light", Language = "nl", Shortcuts = [], AfterCapture = [new("Save")], EnableOcr = false, PopupAutoClose = false, StorageFolder = Path.Combine(output, "captures") };
        var baseAi = (AiOptions)settings; baseAi.AiModel = "fixture-base"; baseAi.AiEndpoint = "https://base.example.test/v1/chat/completions"; baseAi.ProtectedApiKey = SettingsStore.Protect("fixture-base-key");
        Workflow.Migrate(settings); settingsStore.Save(settings); l.Language = "nl";
        loadAiModels = (_, _) => Task.FromResult(new List<string> { "fixture-work", "fixture-private" });
        analyzeWithAi = (record, options, store, categorize) => OpenAiAnalyzer.AnalyzeAsync(record, options, run.handler, store, categorize);
        settingsDraft = Clone(settings); page = "Settings"; settingsTab = "AiSettings"; BuildShell(); await ai.SettleAsync();
        try
        {
            await ai.RunTestAsync("Add AI profile; switching profiles keeps its unsaved connection, model and context", run.VerifyProfileSwitchKeepsDraftAsync);
            // The second profile, made the default: "$default" captures and the video action use
            // it, and deleting it must reset the default and the one shortcut action that names
            // it. The region method names the work profile, so a capture that inherits ("") goes
            // through the method.
            var copy = AiProfileStore.Add(settingsDraft!, "Privé", new AiOptions { AiEndpoint = "https://private.example.test/v1/chat/completions", AiModel = "fixture-private", ProtectedApiKey = SettingsStore.Protect("fixture-private-key"), AiFolderContext = "Sort private papers by household topic." });
            run.copyId = copy.Id;
            settingsDraft!.DefaultAiProfileId = run.copyId;
            var region = CaptureMethods.FromDefaults(settingsDraft); region.AiProfileId = run.workId; settingsDraft.CaptureMethods["region"] = region;
            settingsDraft.Shortcuts = [new ShortcutBinding { Target = "region", Keys = "", Enabled = false, UseDefaultActions = false, Actions = [new CaptureAction("Analyze") { AiProfileId = run.copyId }] }];
            await SaveSettingsDraftAsync();
            var saved = settingsStore.Load();
            Require(saved.AiProfiles.Any(p => p.Id == run.workId) && saved.AiProfiles.Any(p => p.Id == run.copyId) && saved.DefaultAiProfileId == run.copyId, "AI profile fixture was not saved");
            await ai.RunTestAsync("Enabling automatic AI asks consent; cancel keeps it off, confirm saves it", () => VerifyAiConsentPromptAsync(run.workId, ai.SettleAsync));
            await ai.RunTestAsync("Profile picker fits in Dutch, German and French, light and dark", ai.VerifyPickerFitsLanguagesAsync);
            // Both profiles categorize and file every capture into a root folder of their own.
            run.work = settings.AiProfiles.Single(run.isWorkProfile ??= run.IsWorkProfile);
            foreach (var profile in new[] { run.work, settings.AiProfiles.Single(p => p.Id == run.copyId) })
            {
                profile.Options.AutoCategorize = true; profile.Options.AiAutoFile = true; profile.Options.AiFolderOnlyUnfiled = false;
                profile.Options.AiFolderRootId = library.SaveFolder(profile.Name + " " + Guid.NewGuid().ToString("N")[..6], null, null);
            }
            settingsStore.Save(settings); settingsDraft = Clone(settings); page = "Library"; BuildShell(); await ai.SettleAsync();
            ai.fixture = new Window { Title = "AI profile capture fixture", Content = new Border { Background = Ui.RawBrush("E1F2FC"), Child = Ui.Text("Profile capture test", 28, "172033"), Padding = new Thickness(30) } };
            ai.fixture.AppWindow.Resize(new SizeInt32(700, 500)); ai.fixture.Activate(); await ai.SettleAsync();
            run.handle = WindowNative.GetWindowHandle(ai.fixture); run.bounds = Native.Bounds(run.handle);
            // Each tuple: the shortcut's profile reference, the profile that must be used and
            // that profile's model. "" inherits through the region method, "$default" skips the
            // method for the default profile, and an explicit id wins over both.
            foreach (var assignment in new[] { ("", run.workId, "fixture-work"), ("$default", run.copyId, "fixture-private"), (run.workId, run.workId, "fixture-work") })
            {
                var capture = new AssignedCaptureCheck { state = run, assignment = assignment };
                await ai.RunTestAsync("Capture uses AI profile " + assignment.Item3 + " for reference '" + assignment.Item1 + "'", capture.VerifyAssignedCaptureAsync);
            }
            // A capture that finishes leaves the main window in the background.
            ai.fixture.Close(); ai.fixture = null; ShowMain(); await ai.SettleAsync();
            run.recordForAction = library.Query(new LibraryFilter("", false, false, "", null, null, "", "", 0, null, 0)).First();
            await ai.RunTestAsync("Explicit base-profile action overrides the capture profile", () => VerifyExplicitBaseProfileActionAsync(run.recordForAction, run.workId, run.handler));
            await ai.RunTestAsync("Popup action keeps the capture-time profile after a settings change", () => VerifyPopupCaptureSnapshotAsync(run.recordForAction, run.work, run.workId, run.handler, ai.SettleAsync));
            await ai.RunTestAsync("Video AI action sends its thumbnail with its own profile", () => VerifyVideoActionUsesThumbnailAsync(output, run.recordForAction, run.copyId, run.handler));
            await ai.RunTestAsync("Deleting the default profile asks first, resets its references and saves only on Save", () => VerifyAiProfileDeleteAsync(run.copyId, ai.SettleAsync, ai.ButtonByName));
        }
        finally
        {
            ai.fixture?.Close();
            foreach (var popup in capturePopups.ToArray()) popup.Close();
        }
    });
}
