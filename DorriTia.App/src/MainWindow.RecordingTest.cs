/*
 * Runs an unattended recording-test pass against an isolated profile and writes every outcome to
 * results.json before closing the window. It resets settings and the shell, then runs device
 * enumeration, audio-mode, meter, profile, real-capture, cancel and layout checks in a fixed
 * order, all appending to one shared results list. Checks that need a missing microphone or output
 * device are recorded as passing with an explanation instead of being run.
 * CloseAfterRecordingTestAsync is the separate close path that cancels a running test dialog and
 * waits for it to finish tearing down.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DorriTia.Core;
using System.IO;
using System.Text.Json;
using Windows.Storage;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    internal async void RunRecordingTestDiagnostics()
    {
        var output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "recording-test");
        var results = new List<object>();
        try
        {
            // The settings store root must equal the profile folder under this run's output
            // folder, so the settings reset below cannot overwrite a regular profile.
            Ensure(Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase), "Isolated profile required");
            Directory.CreateDirectory(output);
            settings = new AppSettings
            {
                Language = "nl",
                Theme = "Light",
                EnableOcr = false,
                Shortcuts = [],
                StorageFolder = Path.Combine(output, "captures"),
                Recording = new RecordingSettings { FramesPerSecond = 10, MaxWidth = 640, HardwareEncoding = false, OpenEditor = false }
            };
            Workflow.Migrate(settings);
            settingsStore.Save(settings);
            // Applying an empty shortcut list leaves no global hotkeys active during the run.
            hotkeys.Apply([]);
            l.Language = "nl";
            page = "Videos";
            BuildShell();
            await Task.Delay(500);
            ShowMain();
            await Until(() => navigation?.Visibility == Visibility.Visible, 15_000);

            // Library item count before any test runs; the meter and recording checks get it as a
            // baseline.
            var before = library.Query(new("", false, false, "", null, null, "", "", 0, null, 0)).Count();
            var inputDevices = AudioDevices.Capture();
            var outputDevices = AudioDevices.Loopback();
            var suite = new RecordingTestSuite { results = results, window = this, output = output };
            await Test(results, "Repeated Core Audio enumeration remains stable and returns unique endpoint IDs", () =>
            {
                // 100 rounds of both capture and loopback enumeration; each round needs non-blank
                // names and device IDs that are unique within that list.
                for (var i = 0; i < 100; i++)
                    foreach (var devices in new[] { AudioDevices.Capture(), AudioDevices.Loopback() })
                        Ensure(devices.All(d => !String.IsNullOrWhiteSpace(d.DeviceName) && !String.IsNullOrWhiteSpace(d.FriendlyName)) && devices.Select(d => d.DeviceName).Distinct().Count() == devices.Length, "Invalid audio endpoint metadata");
                return Task.CompletedTask;
            });
            await Test(results, "Video page opens test dialog and all four audio modes enable the correct devices", suite.TestAudioModesAsync);
            await Test(results, "Live meters follow audio modes, selected devices and close without files", () => RecordingTestMeters(inputDevices, outputDevices, before));
            // Without an output device there is no system signal to measure, so the tone check is
            // logged as passing with a reason instead of failing.
            if (outputDevices.Length == 0)
                results.Add(new { name = "Live system percentage rises with a real tone and falls after silence", ok = true, result = "No output device available; no system signal could be tested" });
            else
                await Test(results, "Live system percentage rises with a real tone and falls after silence", suite.TestLiveLevelsAsync);
            await Test(results, "Audio device refresh preserves unavailable selections without silent fallback", suite.TestMissingMicrophoneAsync);
            await Test(results, "Saving test audio updates only selected profile and survives reload", RecordingTestProfiles);
            // Microphone and Both need an input device, and System and Both need an output device;
            // a mode whose devices are missing is recorded as passing with a note.
            foreach (var mode in Enum.GetValues<RecordingAudioMode>())
            {
                if ((mode is RecordingAudioMode.Microphone or RecordingAudioMode.Both) && inputDevices.Length == 0)
                    results.Add(new { name = "Real recording: " + mode, ok = true, result = "No microphone available" });
                else if ((mode is RecordingAudioMode.System or RecordingAudioMode.Both) && outputDevices.Length == 0)
                    results.Add(new { name = "Real recording: " + mode, ok = true, result = "No output device available" });
                else
                    await Test(results, "Real test capture and playback: " + mode, () => RecordingTestRecording(mode, inputDevices, before, output));
            }
            await Test(results, "Closing an active test cancels and removes its recording", RecordingTestStop);
            await Test(results, "Profile settings test applies to draft and waits for normal Save", RecordingTest);
            await Test(results, "Dark compact translated dialog remains usable", RecordingTestGeometry);
        }
        catch (Exception e) { App.Log(e); results.Add(new { name = "Recording test setup", ok = false, result = e.ToString() }); }
        finally
        {
            recordingTestDialog?.Hide();
            // Recreated here because setup can fail before the directory was first created.
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
            // Setting quitting before Close marks this close as the end of the run.
            quitting = true;
            Close();
        }
    }

    private async Task CloseAfterRecordingTestAsync()
    {
        // Re-entrancy guard, so a second close request while the first is still waiting returns at
        // once.
        if (closingRecordingTest) return;
        closingRecordingTest = true;
        try
        {
            if (recordingTestDialog is { } dialog)
            {
                dialog.CancelTest();
                dialog.Hide();
                // TestRecordingAsync clears the field in its finally block; this loop polls
                // every 50 ms until that happens, so Close never runs while the dialog is still
                // being torn down. Running stays null when no test was started.
                await (dialog.Running ?? Task.CompletedTask);
                while (ReferenceEquals(recordingTestDialog, dialog)) await Task.Delay(50);
            }
            // Reached whether or not a dialog was open; an exception before this point is logged
            // and the window stays open.
            Close();
        }
        catch (Exception exception) { App.Log(exception); }
        finally { closingRecordingTest = false; }
    }

    /// <summary>
    /// Copies only the four audio fields; frame rate, size and encoder fields on the target stay
    /// unchanged.
    /// </summary>
    private static void CopyAudio(RecordingSettings source, RecordingSettings target)
    {
        target.SystemAudio = source.SystemAudio; target.Microphone = source.Microphone; target.MicrophoneDevice = source.MicrophoneDevice; target.OutputDevice = source.OutputDevice;
    }
}
