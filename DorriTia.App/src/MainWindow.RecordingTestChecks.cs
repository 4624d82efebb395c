/*
 * Self-test routines on the main window that drive the recording-test dialog through its controls
 * and check what it saves, meters, records and deletes. Most checks open the dialog with
 * OpenRecordingTestAsync, change audio mode or profile selectors, click buttons, poll conditions
 * with Until under timeouts, and assert with Require. A closed dialog shows up as the
 * recordingTestDialog field becoming null. The checks share window state: settings, settingsDraft,
 * settingsStore, the library and that dialog field. Test runs each check and records a pass or
 * fail entry, and Capture retries screenshots until they are not blank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    private async Task RecordingTest()
    {
        // The draft is a clone, so the later assertion can tell a draft-only change apart from a
        // change written to the store.
        settingsDraft = Clone(settings);
        settingsTab = "RecordingSettings";
        page = "Settings";
        BuildShell();
        await Task.Delay(400);
        Click(FindButton(mainHost, "TestRecording"));
        await Until(() => recordingTestDialog?.IsLoaded ?? false, 15000);
        var d = recordingTestDialog;
        d.Audio.Mode.SelectedIndex = 1;
        // The primary button saves and closes the dialog, so waiting for the field to become null
        // confirms the close.
        Click(Descendants(d).OfType<Button>().Single(b => b.Name == "PrimaryButton"));
        await Until(() => recordingTestDialog == null, 15000);
        // The draft must now hold System mode while the stored SystemAudio flag is still false.
        // Only SaveSettingsDraftAsync, called next, may write the tested audio mode to the store.
        Require(settingsDraft.Recording.AudioMode == RecordingAudioMode.System &&
                !settingsStore.Load().Recording.SystemAudio,
            "Draft save escaped settings page");
        await SaveSettingsDraftAsync();
        Require(settingsStore.Load().Recording.AudioMode == RecordingAudioMode.System,
            "Settings save lost tested audio");
    }

    private async Task RecordingTestProfiles()
    {
        // Adds a custom profile with 24 fps and 1280 max width, then saves it so the dialog lists
        // it.
        var custom = RecordingProfileStore.Add(settings, "Audio test custom", new RecordingSettings
        {
            FramesPerSecond = 24, MaxWidth = 1280
        });
        settingsStore.Save(settings);
        await OpenRecordingTestAsync();
        var d = recordingTestDialog;
        // The profile selector is found by its localized header and not by a control name.
        var combo = Descendants(d).OfType<ComboBox>().Single(c => Equals(c.Header, l["RecordingProfile"]));
        combo.SelectedItem = ((IEnumerable<RecordingProfile>)combo.ItemsSource).Single(p => p.Id == custom.Id);
        // Waits until the dialog has adopted the custom profile and its 24 fps option before the
        // audio mode changes.
        await Until(() => d.ProfileId == custom.Id && d.Options.FramesPerSecond == 24, 15000);
        await Task.Delay(150);
        d.Audio.Mode.SelectedIndex = (int)RecordingAudioMode.Both;
        await Until(() => d.Options.AudioMode == RecordingAudioMode.Both, 15000);
        Click(Descendants(d).OfType<Button>().Single(b => b.Name == "PrimaryButton"));
        await Until(() => recordingTestDialog == null, 15000);
        var reloaded = settingsStore.Load();
        // The reloaded store must show Both on the custom profile only. Its 24 fps must stay, and
        // the global Microphone flag must stay off.
        Require(reloaded.RecordingProfiles.Single(p => p.Id == custom.Id).Options.AudioMode == RecordingAudioMode.Both &&
                reloaded.RecordingProfiles.Single(p => p.Id == custom.Id).Options.FramesPerSecond == 24 &&
                !reloaded.Recording.Microphone,
            "Save changed unrelated profile/settings");
    }

    private async Task RecordingTestGeometry()
    {
        settings.Theme = "Dark";
        settings.Language = "de";
        l.Language = "de";
        page = "Videos";
        BuildShell();
        // Converts logical size to physical pixels. For example, 144 DPI gives 1.5, so 1100×850
        // becomes 1650×1275.
        double scale = Native.GetDpiForWindow(hwnd) / 96.0;
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(1100 * scale), (int)(850 * scale)));
        await Task.Delay(500);
        await OpenRecordingTestAsync();
        var d = recordingTestDialog;
        // A width above 200 shows that the audio mode input is not clipped in the compact German
        // layout.
        Require(d.RequestedTheme == ElementTheme.Dark && d.Audio.Mode.ActualWidth > 200, "Wrong theme or clipped input");
        await Shot("test-dark-compact");
        await RecordingTestDialogCloseAsync();
    }

    private async Task RecordingTestStop()
    {
        // The dialog is hidden at 0, 600 and 1600 ms after the start, to stop the test at
        // different stages.
        foreach (int delay in new[] { 0, 600, 1_600 })
        {
            await OpenRecordingTestAsync();
            var d = recordingTestDialog;
            await SettleDialogAsync(d, 10);
            Click(FindButton(d, "StartRecordingTest"));
            await Task.Delay(delay);
            // The path is read before hiding, so the file's deletion can still be checked once the
            // dialog is gone.
            string testFile = d.TestFile;
            d.Hide();
            await Until(() => recordingTestDialog == null, 70000);
            Require(d.Running.IsCompleted && !File.Exists(testFile), $"Active test did not stop/clean up at {delay} ms");
        }
    }

    private async Task OpenRecordingTestAsync()
    {
        // The call is not awaited; readiness is detected by polling the dialog field instead.
        TestRecordingAsync(null);
        await Until(() => recordingTestDialog?.IsLoaded ?? false, 15000);
        await Task.Delay(250);
    }

    private async Task RecordingTestMeters(AudioDevices.Device[] inputDevices, AudioDevices.Device[] outputDevices,
        int before)
    {
        await OpenRecordingTestAsync();
        var d = recordingTestDialog;
        Require(!d.RecordingOptions.IsExpanded, "Optional video controls should start collapsed");
        d.Audio.Mode.SelectedIndex = (int)RecordingAudioMode.Both;
        // Each meter must either get a source or report failure, depending on whether devices of
        // that kind exist. For example, with no output devices, SystemAudio.Failed must be set.
        await Until(() => (inputDevices.Length != 0 ? d.Levels.Microphone.Source != null : d.Levels.Microphone.Failed) &&
                          (outputDevices.Length == 0 ? d.Levels.SystemAudio.Failed : d.Levels.SystemAudio.Source != null),
            15000);
        Require(d.Levels.IsRunning, "Meter timer stopped");
        if (inputDevices.Length > 0)
            Require(d.Levels.Microphone.Source!.DeviceId == AudioDevices.DefaultId(true),
                "Microphone meter uses a different device than recording");
        if (outputDevices.Length > 0)
            Require(d.Levels.SystemAudio.Source!.DeviceId == AudioDevices.DefaultId(false),
                "System meter uses a different device than recording");
        // The old source reference is kept, so the check can prove that Refresh created a new
        // meter source.
        var previous = d.Levels.Microphone.Source;
        Click(d.Audio.Refresh);
        await Until(() => inputDevices.Length != 0 ? d.Levels.Microphone.Source != null : d.Levels.Microphone.Failed,
            15000);
        if (inputDevices.Length > 0)
            Require(!ReferenceEquals(previous, d.Levels.Microphone.Source), "Refresh did not restart device meters");
        d.Audio.Mode.SelectedIndex = (int)RecordingAudioMode.System;
        await Until(() => d.Levels.Microphone.Source == null, 15000);
        // With the microphone excluded, its bar must read 0 and its text a dash, while the system
        // meter keeps its source or failure state.
        Require(d.Levels.Microphone.Bar.Value == 0 && d.Levels.Microphone.Percent.Text == "—" &&
                (outputDevices.Length == 0 ? d.Levels.SystemAudio.Failed : d.Levels.SystemAudio.Source != null),
            "Disabled microphone still monitored");
        d.Audio.Mode.SelectedIndex = (int)RecordingAudioMode.None;
        await Until(() => d.Levels.SystemAudio.Source == null, 15000);
        await RecordingTestDialogCloseAsync();
        Require(!d.Levels.IsRunning && d.Levels.Microphone.Source == null && d.Levels.SystemAudio.Source == null,
            "Closing leaked monitoring devices");
        // Live metering alone must leave no test file and no new library entry; before is the
        // caller's entry count.
        Require(d.TestFile == null && library.Query(new LibraryFilter()).Count() == before,
            "Live meters saved a recording");
    }

    private async Task RecordingTestRecording(RecordingAudioMode mode, AudioDevices.Device[] inputDevices, int before,
        string output)
    {
        await OpenRecordingTestAsync();
        var d = recordingTestDialog;
        d.Audio.Mode.SelectedIndex = (int)mode;
        // Precondition: inputDevices must be non-empty whenever the mode includes the microphone,
        // since element 0 is read.
        if (d.Options.Microphone) d.Audio.Microphone.SelectedValue = inputDevices[0].DeviceName;
        await SettleDialogAsync(d, 3);
        System.Media.SoundPlayer? tone = null;
        try
        {
            // For system audio, ffmpeg writes a one-second 440 Hz, 48 kHz, 16-bit WAV. It is
            // played in a loop so that loopback capture has a signal during the run.
            if (d.Options.SystemAudio)
            {
                string wav = Path.Combine(output, "test-tone.wav");
                await MediaTools.RunAsync("ffmpeg",
                [
                    "-v", "error", "-y", "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000", "-t", "1",
                    "-c:a", "pcm_s16le", wav
                ]);
                tone = new System.Media.SoundPlayer(wav);
                tone.Load();
                tone.PlayLooping();
            }
            Click(FindButton(d, "StartRecordingTest"));
            await d.Running;
        }
        finally
        {
            // Stopped and disposed in finally, so the tone ends even if starting or running the
            // test throws.
            tone?.Stop();
            tone?.Dispose();
        }
        // Expects width 640, a duration over 2 seconds, and an audio track exactly when the mode
        // is not None.
        Require(d.Result is { Width: 640, Duration: > 2 } && d.Result.HasAudio == (mode != RecordingAudioMode.None),
            "Test output has wrong dimensions/duration/audio");
        var file = d.TestFile!;
        // Waits until a duration is known, plays until the position passes 150 ms, then pauses.
        await Until(() => d.Player.PlaybackSession.NaturalDuration.TotalSeconds > 1, 15000);
        d.Player.Play();
        await Until(() => d.Player.PlaybackSession.Position.TotalMilliseconds > 150, 15000);
        d.Player.Pause();
        if (mode == RecordingAudioMode.System)
        {
            // Decodes the audio to raw mono signed 16-bit PCM. Each 2-byte pair is one sample, and
            // any sample with an absolute value above 100 counts as sound.
            string pcm = Path.Combine(output, "loopback.pcm");
            await MediaTools.RunAsync("ffmpeg",
                ["-v", "error", "-y", "-i", file, "-vn", "-f", "s16le", "-ac", "1", pcm]
            );
            byte[] raw = File.ReadAllBytes(pcm);
            Require(Enumerable.Range(0, raw.Length / 2).Any(i =>
                    Math.Abs(BitConverter.ToInt16(raw, i * 2)) > 100),
                "Loopback track was silent during test tone");
            File.Delete(pcm);
        }
        if (mode == RecordingAudioMode.None) await Shot("test-playback");
        await RecordingTestDialogCloseAsync();
        // Closing must delete the test file and leave the library count unchanged.
        Require(!File.Exists(file), "Test file remained after closing");
        Require(library.Query(new LibraryFilter()).Count() == before, "Test entered library");
    }

    private async Task RefreshLayout()
    {
        // Waits, then forces a layout pass on the root element.
        await Task.Delay(300);
        ((UIElement)root).UpdateLayout();
    }

    private async Task Test(List<object> results, string name, Func<Task> action)
    {
        try
        {
            await action();
            // Errors are logged and stored as text rather than rethrown, so one failing check does
            // not stop the rest.
            results.Add(new { Name = name, Passed = true, Error = "" });
        }
        catch (Exception error)
        {
            App.Log(error);
            results.Add(new { Name = name, Passed = false, Error = error.ToString() });
        }
    }

    private async Task Capture(string output, string name)
    {
        // Up to three attempts, each after a 200 ms pause.
        string path = Path.Combine(output, name + ".png");
        for (int i = 0; i < 3; i++)
        {
            await Task.Delay(200);
            // The file is emptied first, so the bitmap that is read comes from this attempt's
            // capture.
            File.WriteAllBytes(path, Array.Empty<byte>());
            await WindowCapture.SaveAsync(hwnd, path, false);
            using var image = new System.Drawing.Bitmap(path);
            var colors = new HashSet<int>();
            // Samples a grid every 31 pixels from offset 10; for example, 1100×850 gives 35×27
            // samples. More than 20 distinct colours counts as a real image.
            for (int y = 10; y < image.Height; y += 31)
                for (int x = 10; x < image.Width; x += 31) colors.Add(image.GetPixel(x, y).ToArgb());
            if (colors.Count > 20) return;
        }

        // Reached only after all three attempts looked blank.
        throw new Exception("Blank screenshot");
    }
}
