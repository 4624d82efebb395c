/*
 * Plain data classes for capture actions, shortcut bindings, screen areas in pixels and upload
 * targets; apart from PixelArea's validity check and display text, they only hold values.
 */
namespace DorriTia.Core;

public sealed class CaptureAction
{
    /// <summary>
    /// Each new action gets a fresh 32-hex-digit id, because the "N" format drops the hyphens, so
    /// two actions of the same kind stay distinct.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Kind { get; set; } = "Copy";
    public string Label { get; set; } = "";
    public string Folder { get; set; } = "";
    public string AiProfileId { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public CaptureAction() { }
    /// <summary>
    /// Sets only the kind; every other property keeps its default, including a newly generated Id.
    /// </summary>
    public CaptureAction(string kind) { Kind = kind; }
}

public sealed class ShortcutBinding
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Keys { get; set; }
    public string? Target { get; set; }
    public bool Enabled { get; set; } = true;
    public bool UseDefaultActions { get; set; }
    public string? RecordingProfileId { get; set; }
    public string? AiProfileId { get; set; }
    public List<CaptureAction>? Actions { get; set; }
    public string? WindowTitle { get; set; }
    public string? WindowProcess { get; set; }
    public PixelArea? Area { get; set; }
}

public sealed class PixelArea
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// An area with zero or negative width or height, such as a freshly constructed one, counts as
    /// unset.
    /// </summary>
    public bool IsValid => Width > 0 && Height > 0;
    public override string ToString() => $"X {X}, Y {Y} · {Width} × {Height} px";
}

public sealed class UploadSettings
{
    public string Endpoint { get; set; } = "";
    public string FileField { get; set; } = "file";
    // Dot-separated response property path that contains the shared URL.
    public string UrlProperty { get; set; } = "url";
    /// <summary>
    /// AccountStore.CopyPreferences keeps the target profile's own token here unless credentials
    /// are copied.
    /// </summary>
    public string ProtectedToken { get; set; } = "";
}
