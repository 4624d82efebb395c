/*
 * Records a screen region or a window selection to a video file through ScreenRecorderLib, and
 * exposes pause, stop and completion state to callers. StartAsync builds the recording source,
 * audio sources and encoder options, creates the recorder and waits for it to report Recording.
 * Recorder events then complete the shared task sources: started releases StartAsync, and
 * completion carries the output path or the failure. Stop and TogglePause act only while no stop
 * has been asked for and completion is still pending, and Dispose releases the recorder and the
 * seed image streams.
 */
using System.Diagnostics;
using ScreenRecorderLib;
using DorriTia.Core;
namespace DorriTia.App;

sealed class VideoRecorder : IDisposable
{
    /// <summary>
    /// Continuations run asynchronously so awaiting code does not run inline inside the recorder's
    /// event handlers.
    /// </summary>
    readonly TaskCompletionSource<string> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource stopRequested = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Stopwatch elapsed = new();
    /// <summary>
    /// Holds the PNG streams built for window sources; they stay open until Dispose instead of
    /// being disposed when StartAsync ends.
    /// </summary>
    readonly List<MemoryStream> seedStreams = [];
    Recorder? recorder;
    internal bool Paused { get; private set; }
    /// <summary>
    /// Set once by Stop and never cleared in this class.
    /// </summary>
    internal bool Stopping { get; private set; }
    internal Task<string> Completion => completion.Task;
    internal Task StopRequested => stopRequested.Task;
    internal TimeSpan Elapsed => elapsed.Elapsed;

    internal async Task StartAsync(string path, nint window, Rectangle region, RecordingSettings settings)
    {
        // One recording per instance: a second start while a recorder exists is rejected.
        if (recorder is not null) throw new InvalidOperationException("RecordingActive");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        RecordingSourceBase source;
        WindowOverlay? overlay = null;
        int width, height;
        if (window != 0)
        {
            var bounds = Native.Bounds(window);
            if (region.IsEmpty) region = bounds;
            // The crop must fit inside the window and be at least 2x2 pixels, because the output
            // size is later rounded down to even numbers no smaller than 2.
            if (!bounds.Contains(region) || region.Width < 2 || region.Height < 2) throw new InvalidOperationException("InvalidCrop");
            width = region.Width;
            height = region.Height;
            // Record a still PNG of the selection and lay the live window over
            // it as an overlay anchored top-left.
            var seedPath = Path.Combine(SettingsStore.DefaultRoot, $"recording-seed-{Guid.NewGuid():N}.png");
            try
            {
                // Creates an empty file first because WindowCapture.SaveAsync opens the path with
                // StorageFile.GetFileFromPathAsync, which needs an existing file.
                File.WriteAllBytes(seedPath, []);
                await WindowCapture.SaveAsync(window, seedPath, false);
                using var seed = new Bitmap(seedPath);
                // Converts the screen-space region to bitmap coordinates: with bounds.X 100 and
                // region.X 150, the crop starts at x 50.
                using var selection = seed.Clone(new Rectangle(region.X - bounds.X, region.Y - bounds.Y, width, height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                var stream = new MemoryStream();
                selection.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                seedStreams.Add(stream);
                source = new ImageRecordingSource(stream) { OutputSize = new(width, height) };
            }
            finally { File.Delete(seedPath); }
            // The negative-or-zero offset shifts the full-size window so the selected area lands
            // at the frame origin, for example -50 for the case above.
            overlay = new WindowOverlay(window) { Size = new(bounds.Width, bounds.Height), AnchorPoint = Anchor.TopLeft, Offset = new(bounds.X - region.X, bounds.Y - region.Y), IsCursorCaptureEnabled = settings.Cursor };
        }
        else
        {
            var screen = System.Windows.Forms.Screen.FromRectangle(region);
            if (!screen.Bounds.Contains(region) || region.Width < 2 || region.Height < 2) throw new InvalidOperationException("RecordingOneMonitor");
            width = region.Width;
            height = region.Height;
            source = new DisplayRecordingSource(screen.DeviceName) { RecorderApi = RecorderApi.WindowsGraphicsCapture, IsCursorCaptureEnabled = settings.Cursor, IsBorderRequired = true, SourceRect = new(region.X - screen.Bounds.X, region.Y - screen.Bounds.Y, width, height) };
        }
        // The width is capped at MaxWidth and the aspect ratio is kept, and each side is then
        // rounded down to an even number. For width 2000, height 1001 and MaxWidth 1000, the ratio
        // is 0.5 and the output is 1000x500. An odd 1921 width below the cap becomes 1920.
        double ratio = Math.Min(1, (double)settings.MaxWidth / width);
        int w = Math.Max(2, (int)(width * ratio) / 2 * 2), h = Math.Max(2, (int)(height * ratio) / 2 * 2);
        var audio = new AudioOptions { IsAudioEnabled = settings.SystemAudio || settings.Microphone };
        if (settings.SystemAudio)
        {
            // An empty device name means the default device; a named device that is not in the
            // loopback list fails the start.
            if (settings.OutputDevice.Length > 0 && !AudioDevices.Loopback().Any(d => d.DeviceName == settings.OutputDevice)) throw new InvalidOperationException("AudioDeviceMissing");
            var deviceId = settings.OutputDevice.Length > 0 ? settings.OutputDevice : AudioDevices.DefaultId(capture: false);
            if (deviceId is null) throw new InvalidOperationException("AudioDeviceMissing"); // No sink device to loop back.
            audio.AudioSources.Add(new LoopbackAudioSource(deviceId));
        }
        if (settings.Microphone)
        {
            if (settings.MicrophoneDevice.Length > 0 && !AudioDevices.Capture().Any(d => d.DeviceName == settings.MicrophoneDevice)) throw new InvalidOperationException("AudioDeviceMissing");
            var deviceId = settings.MicrophoneDevice.Length > 0 ? settings.MicrophoneDevice : AudioDevices.DefaultId(capture: true);
            if (deviceId is null) throw new InvalidOperationException("AudioDeviceMissing");
            audio.AudioSources.Add(new CaptureAudioSource(deviceId));
        }
        var options = new RecorderOptions
        {
            LogOptions = new()
            {
                IsLogEnabled = Environment.GetCommandLineArgs().Contains("--media-test"),
                LogFilePath = Path.Combine(SettingsStore.DefaultRoot, "recorder.log"),
                LogSeverityLevel = LogLevel.Info,
            },
            SourceOptions = new() { RecordingSources = [source] },
            AudioOptions = audio,
            OutputOptions = new() { RecorderMode = RecorderMode.Video, OutputFrameSize = new(w, h) },
            VideoEncoderOptions = new()
            {
                Encoder = new H264VideoEncoder { BitrateMode = H264BitrateControlMode.UnconstrainedVBR },
                Framerate = settings.FramesPerSecond,
                Bitrate = settings.BitrateMbps * 1_000_000,
                IsFixedFramerate = true,
                IsHardwareEncodingEnabled = settings.HardwareEncoding,
                IsMp4FastStartEnabled = true,
            },
            MouseOptions = new() { IsMousePointerEnabled = settings.Cursor, IsMouseClicksDetected = settings.Clicks },
        };
        if (overlay is not null) options.OverlayOptions = new() { Overlays = [overlay] };
        // Stop may have been called during the awaited seed capture; the start is abandoned here
        // before any recorder exists.
        if (Stopping) throw new OperationCanceledException();
        recorder = Recorder.CreateRecorder(options);
        recorder.OnStatusChanged += (_, e) => { if (e.Status == RecorderStatus.Recording) started.TrySetResult(); };
        // Cancels started so StartAsync stops waiting if the recording ends before it ever reports
        // Recording.
        recorder.OnRecordingComplete += (_, e) => { elapsed.Stop(); completion.TrySetResult(e.FilePath); started.TrySetCanceled(); };
        recorder.OnRecordingFailed += (_, e) => { elapsed.Stop(); var error = new InvalidOperationException(e.Error); completion.TrySetException(error); started.TrySetException(error); };
        recorder.Record(path);
        // This waits up to 25 seconds for the Recording status, and a timeout throws
        // TimeoutException. The elapsed time counts only once recording is confirmed. On any
        // failure, Stop asks the recorder to end before the exception is rethrown.
        try { await started.Task.WaitAsync(TimeSpan.FromSeconds(25)); if (Stopping) throw new OperationCanceledException(); elapsed.Start(); }
        catch { Stop(); throw; }
    }

    internal void TogglePause()
    {
        // This is ignored before start, after Stop, or once the recording has finished. Otherwise
        // it keeps the stopwatch in step with the recorder.
        if (recorder is null || Stopping || completion.Task.IsCompleted) return;
        if (Paused) { recorder.Resume(); elapsed.Start(); }
        else { recorder.Pause(); elapsed.Stop(); }
        Paused = !Paused;
    }

    internal void Stop()
    {
        // Repeated calls do nothing. Completion is resolved later by the recorder's completion or
        // failure event, not here.
        if (Stopping || completion.Task.IsCompleted) return;
        Stopping = true; elapsed.Stop(); stopRequested.TrySetResult(); recorder?.Stop();
    }

    /// <summary>
    /// This does not resolve Completion, so a caller still awaiting it depends on the recorder
    /// having already raised its completion or failure event.
    /// </summary>
    public void Dispose()
    {
        elapsed.Stop();
        recorder?.Dispose();
        recorder = null;
        foreach (var stream in seedStreams) stream.Dispose();
        seedStreams.Clear();
    }
}
