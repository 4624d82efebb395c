/*
 * Describes an edited image in a shape suited to serialization. ImageProject holds a version
 * number, a source string and an ordered list of ImageEdit entries, and each ImageEdit carries a
 * tool name, float points and styling values with fixed defaults.
 */
namespace DorriTia.Core;
public sealed record EditPoint(float X, float Y);
public sealed class ImageEdit
{
    public string Tool { get; set; } = "Pen";
    public List<EditPoint> Points { get; set; } = [];
    public string Color { get; set; } = "#FF3030";
    public float Width { get; set; } = 4;
    public string Text { get; set; } = "";
    public int Size { get; set; } = 28;
    public int Value { get; set; }
    /// <summary>
    /// Opacity is nullable, so an edit can leave it unset, unlike the other numbers, which always
    /// carry a value.
    /// </summary>
    public int? Opacity { get; set; }
    public bool Filled { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public string FontFamily { get; set; } = "Segoe UI";
    public bool TextBackground { get; set; }
    public string BackgroundColor { get; set; } = "#FFFFFF";
    public string Icon { get; set; } = "Check";
}
public sealed class ImageProject
{
    public int Version { get; set; } = 1;
    public string Source { get; set; } = "";
    public List<ImageEdit> Edits { get; set; } = [];
}
