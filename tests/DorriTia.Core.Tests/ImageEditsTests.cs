/*
 * Tests round-trip ImageProject and VideoProject through System.Text.Json and check the rules
 * behind VideoProject.Validate, VideoProject.Duration, and VideoAnnotation's ActiveAt and IsValid.
 * Validate returns null for a valid project, or else one key string naming the first problem it
 * finds. Tests whose checks touch the disk write empty files into a TempDir, so that the paths
 * exist.
 */
using System.Text.Json;

namespace DorriTia.Core.Tests;

/// <summary>
/// The project files the editors save and reopen (.seimage holds an ImageProject, .sevideo a
/// VideoProject), and the rules those projects carry.
/// </summary>
public class ImageEditsTests
{
    [Fact]
    public void ImageProjectFileKeepsEditsInOrder()
    {
        // Arrow comes before Crop; the reopened list must keep that order and the last point of
        // the first edit.
        var project = new ImageProject { Source = "shot.png", Edits = [new() { Tool = "Arrow", Points = [new(40, 40), new(240, 140)] }, new() { Tool = "Crop", Points = [new(20, 20), new(320, 220)] }] };

        var reopened = JsonSerializer.Deserialize<ImageProject>(JsonSerializer.Serialize(project))!;

        Assert.Equal(["Arrow", "Crop"], reopened.Edits.Select(e => e.Tool));
        Assert.Equal(new EditPoint(240, 140), reopened.Edits[0].Points[^1]);
    }

    [Fact]
    public void OpacityLeftOutOfAFileStaysUnsetWhileZeroIsKept()
    {
        // The first edit has no Opacity key and the second has an explicit 0, so a missing value
        // and zero stay distinct after loading.
        var edits = JsonSerializer.Deserialize<List<ImageEdit>>("""[{"Tool":"Highlight"},{"Tool":"Redact","Opacity":0}]""")!;

        Assert.Null(edits[0].Opacity);
        Assert.Equal(0, edits[1].Opacity);
    }

    [Fact]
    public void VideoProjectFileReopensValid()
    {
        using var dir = new TempDir();
        var clip = Path.Combine(dir.Path, "clip.mp4");
        File.WriteAllText(clip, "");
        // The clip runs .5 to 2.5 seconds at speed 2, which gives 1 second of timeline; a fade of
        // .2 fits within half of that.
        var project = new VideoProject { Clips = [new() { Path = clip, Start = .5, End = 2.5 }], Speed = 2, FadeSeconds = .2, Annotations = [new() { Kind = "Highlight", Start = .2, End = .8 }] };

        var reopened = JsonSerializer.Deserialize<VideoProject>(JsonSerializer.Serialize(project))!;

        Assert.Null(reopened.Validate());
        // The annotation Id assigned at creation must come back unchanged after the round trip.
        Assert.Equal(project.Annotations[0].Id, reopened.Annotations[0].Id);
    }

    [Fact]
    public void VideoProjectWhoseClipWasMovedAwayIsRefused()
    {
        // A random GUID file name in the temp folder gives a clip path that does not exist.
        var project = new VideoProject { Clips = [new() { Path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mp4"), End = 3 }] };

        Assert.Equal("InvalidClips", project.Validate());
    }

    [Fact]
    public void BadAnnotationIsReportedBeforeBadClips()
    {
        // This project has no clips and an unknown annotation Kind, yet the expected key is the
        // annotation one, so annotations are checked before clips.
        var project = new VideoProject { Annotations = [new() { Kind = "Sticker" }] };

        Assert.Equal("InvalidVideoAnnotation", project.Validate());
    }

    [Fact]
    public void DurationSumsTrimmedClipsDividedBySpeedAndIgnoresNegativeSpans()
    {
        // The spans are 10, 10 and 8 to 3, which counts as 0 rather than -5; (10 + 10 + 0) / 2 =
        // 10.
        var project = new VideoProject { Speed = 2, Clips = [new() { Start = 0, End = 10 }, new() { Start = 5, End = 15 }, new() { Start = 8, End = 3 }] };

        Assert.Equal(10, project.Duration);
    }

    [Fact]
    public void FadeLongerThanHalfTheTimelineIsRefused()
    {
        using var dir = new TempDir();
        var clip = Path.Combine(dir.Path, "clip.mp4");
        File.WriteAllText(clip, "");
        // Two seconds of clip at speed 2 give 1 second of timeline; half is .5, and a fade of .6
        // exceeds it.
        var project = new VideoProject { Clips = [new() { Path = clip, End = 2 }], Speed = 2, FadeSeconds = .6 };

        Assert.Equal("InvalidVideoSettings", project.Validate());
    }

    [Fact]
    public void AnnotationIsShownUntilButNotAtItsEnd()
    {
        // The end is exclusive: 4.99 is shown and 5 is not; a hidden annotation is never active.
        var annotation = new VideoAnnotation { Start = 1, End = 5 };

        Assert.True(annotation.ActiveAt(4.99));
        Assert.False(annotation.ActiveAt(5));
        Assert.False(new VideoAnnotation { Start = 1, End = 5, Visible = false }.ActiveAt(2));
    }

    [Fact]
    public void AnnotationBoxMustStayInsideTheFrame()
    {
        // The box must satisfy X + Width within the frame: .7 + .3 reaches the edge and passes,
        // while .8 + .3 overflows.
        Assert.True(new VideoAnnotation { X = .7, Width = .3 }.IsValid);
        Assert.False(new VideoAnnotation { X = .8, Width = .3 }.IsValid);
    }

    [Fact]
    public void OnlyAWatermarkMayCarryAnImage()
    {
        using var dir = new TempDir();
        var logo = Path.Combine(dir.Path, "logo.png");
        File.WriteAllText(logo, "");

        // An image is refused on a Text annotation, and a .gif path that was never written is
        // refused even on a Watermark.
        Assert.True(new VideoAnnotation { Kind = "Watermark", ImagePath = logo }.IsValid);
        Assert.False(new VideoAnnotation { Kind = "Text", ImagePath = logo }.IsValid);
        Assert.False(new VideoAnnotation { Kind = "Watermark", ImagePath = Path.ChangeExtension(logo, ".gif") }.IsValid);
    }
}
