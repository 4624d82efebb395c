/*
 * Defines serializable settings for screen recording and scrolling capture, and the project model
 * for the video editor. VideoProject holds clips, output format, crop, redaction, caption, fade
 * and a list of VideoAnnotation overlays. Validate checks all of these against fixed limits and
 * returns the first failing message key, or null when everything passes. Timed ranges are in
 * seconds, with 36,000 as the default end.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace DorriTia.Core;
public sealed class RecordingSettings
{
    public int FramesPerSecond { get; set; } = 30;
    public int BitrateMbps { get; set; } = 8;
    public int MaxWidth { get; set; } = 1920;
    public bool SystemAudio { get; set; }
    public bool Microphone { get; set; }
    /// <summary>
    /// AudioMode is derived from the two stored flags and is not serialized itself. Setting Both
    /// turns both flags on, and None turns both off.
    /// </summary>
    [JsonIgnore] public RecordingAudioMode AudioMode
    {
        // SystemAudio true with Microphone false gives System, and false with true gives
        // Microphone.
        get => SystemAudio ? Microphone ? RecordingAudioMode.Both : RecordingAudioMode.System : Microphone ? RecordingAudioMode.Microphone : RecordingAudioMode.None;
        set { SystemAudio = value is RecordingAudioMode.System or RecordingAudioMode.Both; Microphone = value is RecordingAudioMode.Microphone or RecordingAudioMode.Both; }
    }
    public int CountdownSeconds { get; set; } = 3;
    public int MaxMinutes { get; set; } = 30;
    public bool Clicks { get; set; }
    public bool TrackActivity { get; set; }
    public string MicrophoneDevice { get; set; } = "";
    public string OutputDevice { get; set; } = "";
    public bool Cursor { get; set; } = true;
    public bool HardwareEncoding { get; set; } = true;
    public bool OpenEditor { get; set; } = true;
}
public sealed class ScrollingSettings
{
    public bool DetectAutomatically { get; set; } = true;
    public int MaxFrames { get; set; } = 30;
    public int DelayMilliseconds { get; set; } = 450;
    public int MaxHeight { get; set; } = 30_000;
}
public sealed class VideoClip
{
    public string Path { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
}
public sealed class VideoProject
{
    public int Version { get; set; } = 1;
    public List<VideoClip> Clips { get; set; } = [];
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public int Fps { get; set; } = 30;
    public double Speed { get; set; } = 1.0;
    public double Volume { get; set; } = 1.0;
    public bool Mute { get; set; }
    public PixelArea Crop { get; set; } = new();
    public PixelArea Redaction { get; set; } = new();
    public double RedactionEnd { get; set; } = 36_000;
    public string Caption { get; set; } = "";
    public int CaptionSize { get; set; } = 32;
    public string CaptionColor { get; set; } = "#FFFFFF";
    public int CaptionOpacity { get; set; } = 100;
    public string CaptionPosition { get; set; } = "Bottom";
    public bool CaptionBackground { get; set; } = true;
    public bool FlipHorizontal { get; set; }
    public int Rotation { get; set; }
    public double RedactionStart { get; set; }
    public bool KeepAspect { get; set; } = true;
    public double CaptionStart { get; set; }
    public double CaptionEnd { get; set; } = 36_000;
    public double FadeSeconds { get; set; }
    public List<VideoAnnotation> Annotations { get; set; } = [];
    /// <summary>
    /// Clip lengths are summed, with a reversed clip counted as zero, and the total is divided by
    /// Speed. Clips of 0–10 s and 5–20 s at Speed 2 give (10 + 15) / 2 = 12.5 s.
    /// </summary>
    public double Duration => Clips.Sum(c => Math.Max(0, c.End - c.Start)) / Speed;
    public string? Validate()
    {
        // Annotations are checked first. A null list, more than 24 entries, or any null or invalid
        // entry fails.
        if (Annotations == null || Annotations.Count > 24 || Annotations.Any(a => a == null || !a.IsValid)) return "InvalidVideoAnnotation";
        // Validate needs 1 to 100 clips, each existing on disk with finite times and 0 <= Start <
        // End, so validation touches the file system.
        if (Clips.Count is < 1 or > 100 || Clips.Any(c => !File.Exists(c.Path) || !double.IsFinite(c.Start) || !double.IsFinite(c.End) || c.Start < 0 || c.End <= c.Start)) return "InvalidClips";
        // Speed is checked before FadeSeconds, so Duration is only computed with Speed between
        // 0.25 and 4. A 12.5 s project allows a fade of at most 6.25 s.
        if (!double.IsFinite(Speed) || Speed is < .25 or > 4 || !double.IsFinite(Volume) || Volume is < 0 or > 3 || Width is < 64 or > 3840 || Height is < 64 or > 2160 || Fps is < 5 or > 60 || Rotation is < 0 or > 3 || !double.IsFinite(FadeSeconds) || FadeSeconds < 0 || FadeSeconds > Duration / 2 || CaptionSize is < 8 or > 160 || CaptionOpacity is < 0 or > 100 || !Regex.IsMatch(CaptionColor, @"^#[0-9A-Fa-f]{6}$") || CaptionPosition is not ("Top" or "Center" or "Bottom")) return "InvalidVideoSettings";
        // The caption and redaction windows must each be finite and non-empty, starting at zero or
        // later.
        if (!double.IsFinite(CaptionStart) || !double.IsFinite(CaptionEnd) || CaptionStart < 0 || CaptionEnd <= CaptionStart || !double.IsFinite(RedactionStart) || !double.IsFinite(RedactionEnd) || RedactionStart < 0 || RedactionEnd <= RedactionStart) return "InvalidVideoSettings";
        return null;
    }
}
public sealed class VideoAnnotation
{
    /// <summary>
    /// Lists the only Kind values that IsValid accepts.
    /// </summary>
    public static readonly string[] Kinds = ["Arrow","Text","Icon","Highlight","Rectangle","Ellipse","Watermark","Redact"];
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Kind { get; set; } = "Arrow";
    public string Text { get; set; } = "DorriTia";
    public string Icon { get; set; } = "Check";
    public string ImagePath { get; set; } = "";
    public string Color { get; set; } = "#FF4545";
    /// <summary>
    /// Position and size are fractions of the frame, so the defaults cover 30% by 25% starting at
    /// 20% from the top-left corner.
    /// </summary>
    public double X { get; set; } = .2; public double Y { get; set; } = .2; public double Width { get; set; } = .3; public double Height { get; set; } = .25;
    public int Opacity { get; set; } = 100; public int Thickness { get; set; } = 6; public int FontSize { get; set; } = 36;
    public double Start { get; set; }
    public double End { get; set; } = 36_000;
    public int Direction { get; set; }
    public bool Visible { get; set; } = true;
    public bool Bold { get; set; } = true;
    public bool Background { get; set; }
    /// <summary>
    /// The time range is half-open: with Start 2 and End 5, the annotation shows at 2.0 and 4.99
    /// but not at 5.
    /// </summary>
    public bool ActiveAt(double seconds) => Visible && seconds >= Start && seconds < End;
    /// <summary>
    /// The small tolerance on X + Width and Y + Height lets a box reach the right or bottom edge
    /// despite rounding. Icon must come from the list even for kinds that draw no icon. A non-empty
    /// ImagePath is only allowed for a Watermark whose file exists with a .png, .jpg, .jpeg or .bmp
    /// extension.
    /// </summary>
    public bool IsValid => Kinds.Contains(Kind) && !string.IsNullOrEmpty(Id) && Text != null && Text.Length <= 2000 && Color != null && ImagePath != null && Regex.IsMatch(Color, @"^#[0-9A-Fa-f]{6}$")
        && new[] { X, Y, Width, Height, Start, End }.All(double.IsFinite) && X >= 0 && Y >= 0 && Width >= .01 && Height >= .01 && X + Width <= 1.000001
        && Y + Height <= 1.000001 && Start >= 0 && End > Start && Opacity is >= 0 and <= 100 && Thickness is >= 1 and <= 40 && FontSize is >= 8 and <= 240
        && Direction is >= 0 and <= 3 && new[] { "Check", "Cross", "Star", "Heart", "Info", "Warning", "Phone", "Mail", "Arrow", "Circle" }.Contains(Icon)
        && (ImagePath.Length == 0 || Kind == "Watermark" && File.Exists(ImagePath) && new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(Path.GetExtension(ImagePath).ToLowerInvariant()));
}
public sealed record MediaInfo(int Width, int Height, double Duration, bool HasAudio);
