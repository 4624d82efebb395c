/*
 * Runs developer visual checks on the main window's recording profiles, its capture-to-AI-profile
 * assignment and its activity search dialog. VisualQaRun wraps each named check so that any
 * exception is logged and stored as a failed result, and the next check can still run. It also
 * finds controls by localized automation name or header, waits for layout, and writes screenshots
 * into the output folder. RecordingProfileChecks and AssignedCaptureCheck drive the UI or the
 * capture path. They then compare draft settings, library records and the data seen by the request
 * handler against expected values through Require. ActivityFilter rebuilds one record's activity
 * list on every search edit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;
using Windows.Graphics;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class AssignedCaptureCheck
    {
        public AiProfileRunState state;
        /// <summary>
        /// Item1 is the AI profile id placed on the binding, Item2 the id of the settings profile
        /// whose options are expected, and Item3 the expected record category.
        /// </summary>
        public (string, string, string) assignment;

        internal async Task VerifyAssignedCaptureAsync()
        {
            state.checks.fixture.Activate();
            await state.checks.SettleAsync();
            // Ids from before the capture let the new record be isolated afterwards by difference.
            var before = state.checks.window.library.Query(new LibraryFilter("", false, false, "", null, null, "", "", 0, null, 0))
                .Select(r => r.Id)
                .ToHashSet();
            var binding = new ShortcutBinding
            {
                Target = "fixedRegion",
                AiProfileId = assignment.Item1,
                UseDefaultActions = false,
                Actions = [new CaptureAction("Save")],
                Area = new PixelArea { X = state.bounds.X + 30, Y = state.bounds.Y + 70, Width = 300, Height = 200 },
            };
            await state.checks.window.CaptureAsync("fixedRegion", state.handle, binding, null, null, false);
            // Single throws if the capture added no record or more than one.
            var record = state.checks.window.library.Query(new LibraryFilter("", false, false, "", null, null, "", "", 0, null, 0))
                .Single(r => !before.Contains(r.Id));
            var profile = state.checks.window.settings.AiProfiles.Single(p => p.Id == assignment.Item2);
            // The record's folder must sit directly under the profile's AI folder root, not in the
            // root itself.
            Require(record.Category == assignment.Item3
                && state.checks.window.library.Folders().Single(f => f.Id == record.FolderId).ParentId == profile.Options.AiFolderRootId,
                "Capture used wrong model/folder");
            // The handler recorded what the capture actually sent. The token is compared with the
            // decrypted stored key, and the request body must contain the folder context text.
            Require(state.handler.Endpoint == profile.Options.AiEndpoint
                && state.handler.Token == SettingsStore.Unprotect(profile.Options.ProtectedApiKey)
                && state.handler.Body.Contains(profile.Options.AiFolderContext),
                "Capture used wrong connection/key/context");
        }
    }

    private sealed class ActivityFilter
    {
        public TextBox searchActivity;
        public ScreenshotRecord record;
        public ListView rows;
        public TextBlock matches;
        public ThemedContentDialog dialog;

        internal void Refresh()
        {
            // Trimming makes a whitespace-only term count as empty, so every entry is shown.
            var term = searchActivity.Text.Trim();
            // Each entry is searched on its own through a one-element collection, matched
            // case-insensitively in the current culture.
            var filtered = record.Activity
                .Where(e => term.Length == 0 || RecordingActivityTimeline.SearchText([e]).Contains(term, StringComparison.CurrentCultureIgnoreCase))
                .Select(e => new ActivityRow(e))
                .ToList();
            rows.ItemsSource = filtered;
            // For example, 3 matches out of 10 entries shows "3 / 10".
            matches.Text = filtered.Count.ToString() + " / " + record.Activity.Count.ToString();
            // The primary button is disabled after every rebuild, and OnSelectionChanged enables
            // it again only when an ActivityRow is selected.
            dialog.IsPrimaryButtonEnabled = false;
        }

        internal void OnSearchTextChanged(object sender, TextChangedEventArgs e) => Refresh();

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            dialog.IsPrimaryButtonEnabled = rows.SelectedItem is ActivityRow;
        }
    }

    private sealed class VisualQaRun
    {
        public List<object> results;
        public MainWindow window;
        public string output;

        /// <summary>
        /// Catching every exception lets one failing check be recorded with its full exception text
        /// while the remaining checks continue.
        /// </summary>
        [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "Developer-only screenshot harness collects all failures.")]
        internal async Task RunAsync(string name, Func<Task> test)
        {
            try
            {
                await test();
                results.Add(new { Name = name, Passed = true, Message = "" });
            }
            catch (Exception exception)
            {
                App.Log(exception);
                results.Add(new { Name = name, Passed = false, Message = exception.ToString() });
            }
        }

        /// <summary>
        /// Single throws when no button, or more than one, carries the localized name for the key.
        /// </summary>
        internal Button FindButton(string key) => Descendants(window.mainHost).OfType<Button>().Single(b => AutomationProperties.GetName(b) == window.l[key]);

        internal ComboBox RecordingProfileSelector() => Descendants(window.mainHost).OfType<ComboBox>().Single(c => Equals(c.Header, window.l["RecordingProfile"]));

        /// <summary>
        /// A fixed 300 ms pause is followed by a layout pass, so ActualWidth reads reflect the
        /// latest changes.
        /// </summary>
        internal async Task SettleAsync()
        {
            await Task.Delay(300);
            window.root.UpdateLayout();
        }

        internal async Task WaitUntilAsync(Func<bool> ready, string error)
        {
            // The check polls every 100 ms for up to 8 seconds. ready is evaluated once more after
            // the loop, so the state at the deadline decides pass or fail.
            var deadline = DateTime.UtcNow.AddSeconds(8);
            while (!ready() && DateTime.UtcNow < deadline) { await Task.Delay(100); window.root.UpdateLayout(); }
            Require(ready(), error);
        }

        internal async Task SaveScreenshotAsync(string name, nint handle = 0)
        {
            await Task.Delay(350);
            var path = Path.Combine(output, name + ".png");
            // The target file is created empty first, then WindowCapture.SaveAsync writes the
            // image to that path.
            File.WriteAllBytes(path, []);
            // A handle of 0 means the main window is captured.
            await WindowCapture.SaveAsync(handle == 0 ? window.hwnd : handle, path, false);
        }

        internal async Task CheckBaseProfileAsync()
        {
            Require(RecordingProfileSelector().SelectedValue?.ToString() == "default", "Default profile not selected");
            // The base profile can be neither removed nor made default, so both buttons must be
            // disabled.
            Require(!FindButton("RemoveRecordingProfile").IsEnabled && !FindButton("SetDefaultRecordingProfile").IsEnabled, "Base deletion/default state incorrect");
            await SaveScreenshotAsync("profiles-base");
        }

        internal async Task CheckShortcutProfileVisibilityAsync()
        {
            var target = Descendants(window.mainHost).OfType<ComboBox>().Single(c => Equals(c.Header, window.l["CaptureTarget"]));
            target.SelectedIndex = Array.IndexOf(Workflow.Targets, "recordStop");
            await SettleAsync();
            // A profile selector may exist in the tree but must have zero width for the stop
            // target.
            Require(!Descendants(window.mainHost).OfType<ComboBox>().Any(c => Equals(c.Header, window.l["RecordingProfile"]) && c.ActualWidth > 0), "Stop shortcut shows profile");
            target.SelectedIndex = Array.IndexOf(Workflow.Targets, "screen");
            await SettleAsync();
            Require(!Descendants(window.mainHost).OfType<ComboBox>().Any(c => Equals(c.Header, window.l["RecordingProfile"]) && c.ActualWidth > 0), "Screenshot shortcut shows profile");
            // The selector ends on a recording target after the two negative checks.
            target.SelectedIndex = Array.IndexOf(Workflow.Targets, "recordScreen");
            await SettleAsync();
        }

        internal async Task CheckCompactLayoutAsync()
        {
            // The physical size scales with DPI. For example, 144 dpi gives a scale of 1.5 and a
            // window of 1650×1275.
            var scale = Native.GetDpiForWindow(window.hwnd) / 96d;
            window.AppWindow.Resize(new SizeInt32((int)(1100 * scale), (int)(850 * scale)));
            foreach (var language in new[] { "nl", "de", "fr" })
            {
                // The localizer and the draft both get the language before BuildSettings recreates
                // the controls with the new texts.
                window.l.Language = language;
                window.settingsDraft.Language = language;
                window.BuildSettings();
                await SettleAsync();
                // The selector must be wider than 300 and narrower than the host in each language.
                Require(RecordingProfileSelector().ActualWidth > 300 && RecordingProfileSelector().ActualWidth < window.mainHost.ActualWidth, "Profile selector clipped");
                Require(FindButton("AddRecordingProfile").ActualWidth < window.mainHost.ActualWidth, "Profile action clipped");
                await SaveScreenshotAsync($"profiles-compact-{language}");
            }
            // The saved settings, not the draft, are set back to "nl" after the loop.
            window.l.Language = "nl";
            window.settings.Language = "nl";
        }
    }

    private sealed partial class RecordingProfileChecks
    {
        public string profileId;
        public string duplicateId;
        public ShortcutBinding binding;
        public nint fixtureHandle;
        public RecordingProfile small;
        public VisualQaRun run;
        public MainWindow window;

        internal async Task CheckCustomProfileAsync()
        {
            Click(run.FindButton("AddRecordingProfile"));
            await run.SettleAsync();
            // Clicking Add puts the new profile into editing, so its id is read from the window.
            profileId = run.window.editingRecordingProfileId;
            Descendants(run.window.mainHost).OfType<TextBox>().Single(t => Equals(t.Header, run.window.l["ProfileName"])).Text = "Tutorial compact";
            Descendants(run.window.mainHost).OfType<NumberBox>().Single(n => Equals(n.Header, run.window.l["FramesPerSecond"])).Value = 24;
            Descendants(run.window.mainHost).OfType<NumberBox>().Single(n => Equals(n.Header, run.window.l["MaximumWidth"])).Value = 1280;
            await run.SettleAsync();
            var profile = run.window.settingsDraft.RecordingProfiles.Single(p => p.Id == profileId);
            // Edits reach the draft asynchronously, so the check polls rather than reading the
            // values once.
            await run.WaitUntilAsync(() => profile.Name == "Tutorial compact" && profile.Options.FramesPerSecond == 24, "Profile edits did not reach the draft");
            // Only the profile changed to 24 fps. The base recording options must still be at 30.
            Require(run.window.settingsDraft.Recording.FramesPerSecond == 30, "Editing profile changed base");
            Click(run.FindButton("SetDefaultRecordingProfile"));
            await run.WaitUntilAsync(() => run.window.settingsDraft.DefaultRecordingProfileId == profileId, "Default button did not update draft");
            await run.SettleAsync();
            await run.SaveScreenshotAsync("profiles-custom");
        }
    }
}
