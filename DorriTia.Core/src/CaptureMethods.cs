/*
 * Holds option overrides for each capture mode. FromDefaults seeds an entry from the global
 * settings, Resolve lays a mode's entry over a deep copy of the settings, and Validate checks an
 * entry's ranges. Through Normalize, fixed window and fixed region captures share the window and
 * region entries.
 */
using System.Text.Json;

namespace DorriTia.Core;

public sealed class CaptureMethodOptions
{
    public int DelaySeconds { get; set; }
    public bool IncludeCursor { get; set; }
    public bool AllMonitors { get; set; }

    public bool SaveWindowTitle { get; set; } = true;
    public bool SaveBrowserUrl { get; set; } = true;
    public RecordingSettings Recording { get; set; } = new();
    /// <summary>
    /// For recording modes, a null id makes Validate check the inline Recording values, and any
    /// non-null id skips that check.
    /// </summary>
    public string? RecordingProfileId { get; set; }
    /// <summary>
    /// An empty id inherits the profile through AiProfileStore.SelectedId.
    /// </summary>
    public string AiProfileId { get; set; } = "";
    public ScrollingSettings Scrolling { get; set; } = new();
}
public static class CaptureMethods
{
    /// <summary>
    /// Only the two fixed variants are remapped; every other mode passes through unchanged.
    /// </summary>
    public static string Normalize(string mode) => mode switch { "fixedWindow" => "window", "fixedRegion" => "region", _ => mode };

    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
    public static CaptureMethodOptions FromDefaults(AppSettings settings) => new()
    {
        DelaySeconds = settings.CaptureDelaySeconds,
        IncludeCursor = settings.IncludeCursor,
        AllMonitors = settings.AllMonitors,
        SaveWindowTitle = settings.SaveWindowTitle,
        SaveBrowserUrl = settings.SaveBrowserUrl,
        Recording = RecordingProfileStore.Resolve(settings, "recordScreen", "$default"),
        RecordingProfileId = "",
        Scrolling = Copy(settings.Scrolling)
    };

    /// <summary>
    /// An unknown mode returns a plain copy of the settings. For recording modes, Recording is then
    /// replaced by the profile resolved from the binding, so a method's inline Recording is
    /// overridden. The lookup uses the normalized mode, but the recording check uses the raw mode.
    /// </summary>
    public static AppSettings Resolve(AppSettings settings, string mode, ShortcutBinding? binding = null)
    {
        var result = Copy(settings);
        if (settings.CaptureMethods.TryGetValue(Normalize(mode), out var selected))
        {
            result.CaptureDelaySeconds = selected.DelaySeconds;
            result.IncludeCursor = selected.IncludeCursor;
            result.AllMonitors = selected.AllMonitors;
            result.SaveWindowTitle = selected.SaveWindowTitle;
            result.SaveBrowserUrl = selected.SaveBrowserUrl;
            result.Recording = Copy(selected.Recording);
            result.Scrolling = Copy(selected.Scrolling);
        }
        if (RecordingProfileStore.IsRecording(mode)) result.Recording = RecordingProfileStore.Resolve(settings, mode, binding?.RecordingProfileId);
        return result;
    }

    /// <summary>
    /// Validate needs these exact names, so the fixed variants must be normalized before they are
    /// checked.
    /// </summary>
    public static readonly string[] Modes =
        ["screen", "window", "region", "scroll", "scrollRegion", "recordScreen", "recordWindow", "recordRegion"];
    public static string? Validate(string mode, CaptureMethodOptions options)
    {
        if (!Modes.Contains(mode)) return "InvalidTarget";
        if (options.DelaySeconds is < 0 or > 10) return "InvalidMethodSettings";
        var video = options.Recording;
        var scroll = options.Scrolling;
        // Non-recording modes always check the inline Recording. Recording modes check it only
        // when no profile id is set. For example, FramesPerSecond 4 gives InvalidVideoSettings.
        var invalidVideo = (!RecordingProfileStore.IsRecording(mode) || options.RecordingProfileId is null) && (
            video is null
            || video.FramesPerSecond is < 5 or > 60
            || video.BitrateMbps is < 1 or > 50
            || video.MaxWidth is < 320 or > 3840
            || video.CountdownSeconds is < 0 or > 10
            || video.MaxMinutes is < 1 or > 240);
        if (invalidVideo) return "InvalidVideoSettings";
        // Scrolling is checked for every mode.
        if (scroll is null || scroll.MaxFrames is < 2 or > 100
            || scroll.DelayMilliseconds is < 150 or > 3000
            || scroll.MaxHeight is < 1000 or > 60000) return "InvalidScrollSettings";
        return null;
    }
}
