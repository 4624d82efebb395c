// Stand-in for the Windows screen-recording library ScreenRecorderLib, which no package registry
// here serves: it declares only the types and members DorriTia calls (VideoRecorder.cs,
// App.RecordingControl.cs, MainWindow.ThemeChecks.cs). The real library is a capture device and video
// encoder; this one accepts the options, raises the status events in the order the real one does,
// and writes no video: Stop raises OnRecordingFailed saying so, never OnRecordingComplete.
// SetExcludeFromCapture does what the real one does.
using System.Runtime.InteropServices;
namespace ScreenRecorderLib;

public enum RecorderStatus { Idle, Recording, Paused, Finishing }
public enum RecorderMode { Video, Slideshow, Screenshot }
public enum RecorderApi { DesktopDuplication, WindowsGraphicsCapture }
public enum Anchor { TopLeft, TopCenter, TopRight, CenterLeft, Center, CenterRight, BottomLeft, BottomCenter, BottomRight }
public enum LogLevel { Trace, Debug, Info, Warn, Error }
public enum H264BitrateControlMode { CBR, Quality, UnconstrainedVBR }

public record struct ScreenSize(double Width, double Height);
public record struct ScreenRect(double Left, double Top, double Width, double Height);

public sealed class RecordingStatusEventArgs(RecorderStatus status) : EventArgs { public RecorderStatus Status { get; } = status; }
public sealed class RecordingCompleteEventArgs(string filePath) : EventArgs { public string FilePath { get; } = filePath; }
public sealed class RecordingFailedEventArgs(string error, string filePath) : EventArgs { public string Error { get; } = error; public string FilePath { get; } = filePath; }

public sealed class RecorderOptions
{
    public LogOptions? LogOptions { get; set; }
    public SourceOptions? SourceOptions { get; set; }
    public AudioOptions? AudioOptions { get; set; }
    public OutputOptions? OutputOptions { get; set; }
    public VideoEncoderOptions? VideoEncoderOptions { get; set; }
    public MouseOptions? MouseOptions { get; set; }
    public OverlayOptions? OverlayOptions { get; set; }
}
public sealed class LogOptions { public bool IsLogEnabled { get; set; } public string? LogFilePath { get; set; } public LogLevel LogSeverityLevel { get; set; } = LogLevel.Info; }
public sealed class SourceOptions { public List<RecordingSourceBase> RecordingSources { get; set; } = []; }
public sealed class OutputOptions { public RecorderMode RecorderMode { get; set; } public ScreenSize OutputFrameSize { get; set; } }
public sealed class MouseOptions { public bool IsMousePointerEnabled { get; set; } = true; public bool IsMouseClicksDetected { get; set; } }
public sealed class OverlayOptions { public List<WindowOverlay> Overlays { get; set; } = []; }
public sealed class VideoEncoderOptions
{
    public H264VideoEncoder Encoder { get; set; } = new();
    public int Framerate { get; set; } = 30;
    public int Bitrate { get; set; } = 4_000_000;
    public bool IsFixedFramerate { get; set; }
    public bool IsHardwareEncodingEnabled { get; set; } = true;
    public bool IsMp4FastStartEnabled { get; set; }
}
public sealed class H264VideoEncoder { public H264BitrateControlMode BitrateMode { get; set; } = H264BitrateControlMode.Quality; }

public sealed class AudioOptions { public bool IsAudioEnabled { get; set; } public List<AudioSource> AudioSources { get; } = []; }
public abstract class AudioSource(string deviceId) { public string DeviceId { get; } = deviceId; }
/// <summary>Records what an output (render) endpoint plays.</summary>
public sealed class LoopbackAudioSource(string deviceId) : AudioSource(deviceId);
/// <summary>Records an input (capture) endpoint such as a microphone.</summary>
public sealed class CaptureAudioSource(string deviceId) : AudioSource(deviceId);

public abstract class RecordingSourceBase { public ScreenSize? OutputSize { get; set; } }
public sealed class ImageRecordingSource(Stream stream) : RecordingSourceBase { public Stream Stream { get; } = stream; }
public sealed class DisplayRecordingSource(string deviceName) : RecordingSourceBase
{
    public string DeviceName { get; } = deviceName;
    public RecorderApi RecorderApi { get; set; }
    public bool IsCursorCaptureEnabled { get; set; } = true;
    public bool IsBorderRequired { get; set; }
    public ScreenRect? SourceRect { get; set; }
}
public sealed class WindowOverlay(nint handle)
{
    public nint Handle { get; } = handle;
    public ScreenSize Size { get; set; }
    public Anchor AnchorPoint { get; set; }
    public ScreenSize Offset { get; set; }
    public bool IsCursorCaptureEnabled { get; set; } = true;
}

public sealed class Recorder : IDisposable
{
    RecorderStatus status = RecorderStatus.Idle;
    string path = "";
    Recorder() { }
    public event EventHandler<RecordingStatusEventArgs>? OnStatusChanged;
    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    /// <summary>Raised by Stop: the stand-in has no encoder, so no recording is ever written.</summary>
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    /// <summary>The options are accepted as given; with no device or encoder behind it, nothing reads them.</summary>
    public static Recorder CreateRecorder(RecorderOptions options) => new();

    /// <summary>Hides (true) or shows again (false) a window in screen captures and recordings.</summary>
    public static void SetExcludeFromCapture(nint hwnd, bool isExcluded) => SetWindowDisplayAffinity(hwnd, isExcluded ? 0x11u : 0u); // WDA_EXCLUDEFROMCAPTURE : WDA_NONE

    public void Record(string filePath) { path = filePath; SetStatus(RecorderStatus.Recording); }
    public void Pause() { if (status == RecorderStatus.Recording) SetStatus(RecorderStatus.Paused); }
    public void Resume() { if (status == RecorderStatus.Paused) SetStatus(RecorderStatus.Recording); }
    /// <summary>Ends a recording: Finishing, then a failure for the requested path (no file is written there), then Idle.</summary>
    public void Stop()
    {
        if (status is not (RecorderStatus.Recording or RecorderStatus.Paused)) return;
        SetStatus(RecorderStatus.Finishing);
        OnRecordingFailed?.Invoke(this, new("The ScreenRecorderLib stand-in writes no video.", path));
        SetStatus(RecorderStatus.Idle);
    }
    public void Dispose() { OnStatusChanged = null; OnRecordingComplete = null; OnRecordingFailed = null; }

    void SetStatus(RecorderStatus value) { status = value; OnStatusChanged?.Invoke(this, new(value)); }

    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
}
