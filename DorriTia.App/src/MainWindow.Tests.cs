/*
 * Test and editor code for recording profiles and the recording test dialog, kept in a part of
 * MainWindow. ProfileRecordingCase starts a screen recording through a shortcut bound to one
 * profile and checks the on-screen recording control. After stopping, it probes the new library
 * record's width, duration, audio and frame rate. RecordingProfileEditor handlers change a draft
 * settings object and the shared editingRecordingProfileId, then call BuildSettings to redraw.
 * RecordingTestSuite runs named async tests, logs their outcomes, and drives the recording test
 * dialog through audio modes, live level meters and a missing microphone.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;
using System.Text.Json;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Id of the profile shown in the settings editor. IsEditing compares against it, and each
    /// editor action that changes the selection sets it before BuildSettings.
    /// </summary>
    private string editingRecordingProfileId = "";
    /// <summary>
    /// Set only while the remove-profile confirmation is open; ConfirmRemoveAsync clears it in a
    /// finally block.
    /// </summary>
    private ContentDialog? recordingProfileDeleteDialog;

    private sealed partial class ProfileRecordingCase
    {
        public RecordingProfileChecks fixture;
        /// <summary>
        /// Item1 is the profile id put on the binding, Item2 the expected output width, and Item3
        /// the expected whole-number frame rate.
        /// </summary>
        public (string, int, int) choice;

        internal async Task RunAsync()
        {
            MainWindow window = fixture.run.window;
            // UseDefaultActions is false and Actions is empty, so no follow-up action should run.
            // The check at the end relies on this.
            ShortcutBinding binding = new() { Target = "recordScreen", RecordingProfileId = choice.Item1, UseDefaultActions = false, Actions = [] };
            // The same filter is queried here and after the recording, so the set difference
            // isolates exactly the file this run produced.
            HashSet<string> before = window.library.Query(new LibraryFilter("", false, false, "", null, null, "", "", 0, null, 0)).Select(r => r.Id).ToHashSet();
            try
            {
                await window.StartRecordingAsync("recordScreen", fixture.fixtureHandle, binding, null, null);
                Ensure(window.recording is not null, "Recording did not start");
                await Task.Delay(1400);
                FrameworkElement control = (FrameworkElement)window.recordingControl.Content;
                // The expected label comes from resolving the binding's profile id through
                // RecordingProfileStore.SelectedId, not from Item1 directly.
                string expectedName = window.ProfileName(window.settings, RecordingProfileStore.SelectedId(window.settings, "recordScreen", choice.Item1));
                Ensure(VisualDescendants(control).OfType<TextBlock>().Any(t => t.Text.Contains(expectedName)), "Active profile label missing");
                // Every button needs a non-zero height, and its bottom edge must fit inside the
                // control with 1 pixel of slack. For example, a button at Y=40 that is 32 high
                // needs a control at least 71 high.
                Ensure(VisualDescendants(control).OfType<Button>().All(b => b.ActualHeight > 0 && b.TransformToVisual(control).TransformPoint(default).Y + b.ActualHeight <= control.ActualHeight + 1), "Recording buttons clipped");
            }
            finally
            {
                // Stopping sits in finally so a failed check still ends the recording. Polling
                // every 150 ms for up to 45 seconds lets it finish writing.
                window.StopRecording();
                DateTime deadline = DateTime.UtcNow.AddSeconds(45);
                while (window.recording is not null && DateTime.UtcNow < deadline) await Task.Delay(150);
            }
            Ensure(window.recording is null, "Recording did not finish");
            await fixture.run.SettleAsync();
            // Single throws if the recording produced no new record or more than one.
            ScreenshotRecord record = window.library.Query(new LibraryFilter("", false, false, "", null, null, "", "", 0, null, 0)).Single(r => !before.Contains(r.Id));
            MediaInfo media = await MediaTools.ProbeAsync(record.FilePath);
            // Duration above 1 second fits the roughly 1.4-second wait while the recording ran.
            Ensure(media.Width == choice.Item2 && media.Duration > 1 && !media.HasAudio, "Wrong output dimensions/duration/audio");
            using JsonDocument probe = JsonDocument.Parse(await MediaTools.RunAsync("ffprobe", ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=r_frame_rate", "-of", "json", record.FilePath]));
            string? fps = probe.RootElement.GetProperty("streams")[0].GetProperty("r_frame_rate").GetString();
            // ffprobe reports r_frame_rate as a fraction, so 30 fps must appear as "30/1".
            Ensure(fps == choice.Item3.ToString() + "/1", "Wrong recorded FPS: " + fps);
            Ensure(window.capturePopups.Count == 0 && window.mediaWindows.Count == 0, "Profile/shortcut ignored follow-up actions");
        }
    }

    private sealed class RecordingProfileEditor
    {
        public MainWindow window;
        public AppSettings draft;
        public ComboBox picker;
        public RecordingProfile selected;
        public TextBox name;

        internal bool IsEditing(RecordingProfile p) => p.Id == window.editingRecordingProfileId;

        internal bool IsDefault(RecordingProfile p) => p.Id == draft.DefaultRecordingProfileId;

        /// <summary>
        /// The default profile's label gets a separator and the localized default marker appended.
        /// </summary>
        internal RecordingProfileChoice ToChoice(RecordingProfile p) => new(p.Id, p.Name + (p.Id == draft.DefaultRecordingProfileId ? " · " + window.l["DefaultRecordingProfile"] : ""));

        internal void OnPickerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Events that leave no RecordingProfileChoice selected, such as a cleared selection,
            // change nothing.
            if (picker.SelectedItem is RecordingProfileChoice c) { window.editingRecordingProfileId = c.Id; window.BuildSettings(); }
        }

        internal void AddProfile() { window.editingRecordingProfileId = RecordingProfileStore.Add(draft, window.l["NewRecordingProfile"], null).Id; window.BuildSettings(); }

        /// <summary>
        /// The copy takes the selected profile's options. The new profile's Id becomes the edited
        /// one.
        /// </summary>
        internal void CopyProfile() { window.editingRecordingProfileId = RecordingProfileStore.Add(draft, selected.Name + " · " + window.l["ProfileCopy"], selected.Options).Id; window.BuildSettings(); }

        internal void MakeDefault() { draft.DefaultRecordingProfileId = selected.Id; window.BuildSettings(); }

        internal void RemoveProfile() => window.Run(ConfirmRemoveAsync);

        internal async Task ConfirmRemoveAsync()
        {
            ThemedContentDialog dialog = new() { XamlRoot = window.root.XamlRoot, Title = window.l["RemoveRecordingProfile"], Content = selected.Name + "\n\n" + window.l["RemoveRecordingProfileHint"], PrimaryButtonText = window.l["RemoveRecordingProfile"], CloseButtonText = window.l["Cancel"] };
            window.recordingProfileDeleteDialog = dialog;
            // Any result other than Primary returns before removal. The finally clears the dialog
            // field on cancel and on exceptions alike.
            try { if (await dialog.ShowAsync() != ContentDialogResult.Primary) return; } finally { window.recordingProfileDeleteDialog = null; }
            // Once the profile is removed, the editor falls back to whatever id is the draft's
            // default.
            RecordingProfileStore.Remove(draft, selected.Id); window.editingRecordingProfileId = draft.DefaultRecordingProfileId; window.BuildSettings();
        }

        internal void OnNameChanged(object sender, TextChangedEventArgs e)
        {
            // A read-only name box never writes back. Otherwise the name is stored trimmed.
            if (!name.IsReadOnly) selected.Name = name.Text.Trim();
        }

        /// <summary>
        /// Matches recording shortcuts that point at the selected profile. IsProfileMethod applies
        /// the same test to capture method entries.
        /// </summary>
        internal bool IsProfileBinding(ShortcutBinding b) => RecordingProfileStore.IsRecording(b.Target) && b.RecordingProfileId == selected.Id;

        internal bool IsProfileMethod(KeyValuePair<string, CaptureMethodOptions> m) => RecordingProfileStore.IsRecording(m.Key) && m.Value.RecordingProfileId == selected.Id;
    }

    private sealed partial class RecordingTestSuite
    {
        public List<object> results;
        public MainWindow window;
        public string output;

        public async Task Test(string name, Func<Task> test)
        {
            // Failures are logged and recorded, not rethrown, so later tests still run.
            try { await test(); results.Add(new { name, pass = true }); }
            catch (Exception e) { App.Log(e); results.Add(new { name, pass = false, error = e.ToString() }); }
        }

        /// <summary>
        /// Single throws unless exactly one button carries the localized automation name for key.
        /// </summary>
        public Button FindButton(DependencyObject parent, string key) => Descendants(parent).OfType<Button>().Single(b => AutomationProperties.GetName(b) == window.l[key]);

        public bool IsTestDialogLoaded() => window.recordingTestDialog?.IsLoaded ?? false;

        public async Task CloseRecordingTestAsync()
        {
            window.recordingTestDialog?.Hide();
            // Closing is confirmed only once the dialog field becomes null, within the 15000 limit
            // passed to WaitForAsync.
            await WaitForAsync(() => window.recordingTestDialog is null, 15000);
            await Task.Delay(200);
        }

        public async Task SetTestDurationAsync(RecordingTestDialog dialog, int seconds = 3)
        {
            // The options section is expanded first so the duration combo box can be found among
            // the descendants.
            dialog.RecordingOptions.IsExpanded = true;
            await Task.Delay(200);
            Descendants(dialog).OfType<ComboBox>().Single(c => AutomationProperties.GetName(c) == window.l["TestDuration"]).SelectedItem = seconds;
        }

        public async Task Shot(string name)
        {
            await Task.Delay(300);
            string path = Path.Combine(output, name + ".png");
            // Creates or empties the file before WindowCapture.SaveAsync writes the image to it.
            File.WriteAllBytes(path, ReadOnlySpan<byte>.Empty);
            await WindowCapture.SaveAsync(window.hwnd, path, false);
        }

        public bool IsRootReady() => window.root.IsLoaded && window.root.XamlRoot is not null;

        public async Task TestAudioModesAsync()
        {
            Click(FindButton(window.mainHost, "TestRecording"));
            await WaitForAsync(() => window.recordingTestDialog?.IsLoaded ?? false, 15000);
            RecordingTestDialog dialog = window.recordingTestDialog!;
            // Covers indices 0 to 3. Each mode must update Options.AudioMode, and each device
            // picker's enabled state must match its option flag.
            for (int i = 0; i < 4; i++)
            {
                dialog.Audio.Mode.SelectedIndex = i;
                Check((int)dialog.Options.AudioMode == i && dialog.Audio.Microphone.IsEnabled == dialog.Options.Microphone && dialog.Audio.Output.IsEnabled == dialog.Options.SystemAudio, "Mode/device state mismatch");
            }
            await Shot("test-ready"); await CloseRecordingTestAsync();
            // The dialog was closed without saving, so neither the live microphone flag nor the
            // stored system-audio flag may be set.
            Check(!window.settings.Recording.Microphone && !window.settingsStore.Load().Recording.SystemAudio, "Cancel saved changes");
        }

        public async Task TestLiveLevelsAsync()
        {
            await window.OpenRecordingTestAsync();
            RecordingTestDialog dialog = window.recordingTestDialog!;
            dialog.Audio.Mode.SelectedIndex = 1;
            await WaitForAsync(() => dialog.Levels.SystemAudio.Source is not null, 15000);
            string wav = Path.Combine(output, "meter-tone.wav");
            // Writes a one-second 640 Hz sine at 48 kHz as 16-bit PCM, which then loops to give
            // the meter a steady signal.
            await MediaTools.RunAsync("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i", "sine=frequency=640:sample_rate=48000", "-t", "1", "-c:a", "pcm_s16le", wav]);
            using System.Media.SoundPlayer tone = new(wav);
            tone.Load();
            try
            {
                tone.PlayLooping();
                // The meter must rise above 3, then show a non-"0%" percentage with the bar capped
                // at 100.
                await WaitForAsync(() => dialog.Levels.SystemAudio.Bar.Value > 3, 15000);
                Check(dialog.Levels.SystemAudio.Percent.Text != "0%" && dialog.Levels.SystemAudio.Bar.Value <= 100, "Percentage/bar mismatch");
                await Shot("live-audio-levels");
            }
            finally { tone.Stop(); }
            // With the tone stopped, the bar must fall back to exactly 0 and the text to "0%".
            await WaitForAsync(() => dialog.Levels.SystemAudio.Bar.Value == 0, 15000);
            Check(dialog.Levels.SystemAudio.Percent.Text == "0%", "Silent signal did not settle");
            await CloseRecordingTestAsync();
        }

        public async Task TestMissingMicrophoneAsync()
        {
            // A device name that should not exist. It is reset to empty at the end only if every
            // check before that passes.
            window.settings.Recording.MicrophoneDevice = "missing-test-microphone";
            await window.OpenRecordingTestAsync();
            RecordingTestDialog dialog = window.recordingTestDialog!;
            dialog.Audio.Mode.SelectedIndex = 2;
            Click(dialog.Audio.Refresh);
            // Refreshing the device list must keep the missing device selected rather than
            // switching to another.
            Check(dialog.Options.MicrophoneDevice == "missing-test-microphone" && dialog.Audio.Microphone.SelectedValue?.ToString() == "missing-test-microphone", "Refresh lost selected device");
            await WaitForAsync(() => dialog.Levels.Microphone.Failed, 15000);
            Check(dialog.Levels.Microphone.Bar.Value == 0, "Missing device displayed stale level");
            await SetTestDurationAsync(dialog, 3);
            Click(FindButton(dialog, "StartRecordingTest"));
            // Waits for the test run to end. No result may be produced, and the missing-device
            // message must be shown.
            await dialog.Running;
            Check(dialog.Result is null && Descendants(dialog).OfType<TextBlock>().Any(t => t.Text.Contains(window.l["AudioDeviceMissing"])), "Missing microphone was not reported");
            await CloseRecordingTestAsync();
            window.settings.Recording.MicrophoneDevice = "";
        }
    }
}
