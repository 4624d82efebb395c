/*
 * Checks capture rules that run without any UI. These are validation and ordering of after-capture
 * actions, range checks on capture method options, region moves held on screen, the upload client,
 * and file naming for stems, date folders and copies that never overwrite. Uploads run against
 * FakeServer handlers and file tests work in a TempDir. Taken fixes the capture time in UTC so
 * names built from dates are predictable.
 */
using System.Net;

namespace DorriTia.Core.Tests;

public class CaptureRulesTests
{
    static readonly DateTimeOffset Taken = new(2024, 3, 5, 14, 7, 9, TimeSpan.Zero);

    [Fact]
    public void ActionListsAreValidatedAndOrdered()
    {
        // A disabled unknown action is not checked, and CopyUploadUrl is accepted when Upload is
        // enabled.
        Assert.Null(Workflow.ValidateActions([new("Upload"), new("CopyUploadUrl"), new("Popup"), new("Bogus") { Enabled = false }]));
        // A Popup action is refused in a list validated with popup true.
        Assert.Equal("InvalidAction", Workflow.ValidateActions([new("Popup")], popup: true));
        Assert.Equal("InvalidAction", Workflow.ValidateActions([new("Bogus")]));
        // SaveTo needs an absolute folder; a relative one asks the user to choose.
        Assert.Equal("ChooseFolder", Workflow.ValidateActions([new("SaveTo") { Folder = "relative/dir" }]));
        // CopyUploadUrl needs an enabled Upload.
        Assert.Equal("UploadRequired", Workflow.ValidateActions([new("CopyUploadUrl"), new("Upload") { Enabled = false }]));

        var order = Workflow.Ordered([new("Popup"), new("CopyUploadUrl"), new("Upload"), new("Save") { Enabled = false }, new("Copy")]);
        // Disabled Save is dropped, and the rest run as Upload, Copy, CopyUploadUrl, Popup,
        // whatever order they were given in.
        Assert.Equal(["Upload", "Copy", "CopyUploadUrl", "Popup"], order.Select(a => a.Kind));
    }

    [Fact]
    public void CaptureMethodOptionsAreRangeChecked()
    {
        Assert.Null(CaptureMethods.Validate("region", new CaptureMethodOptions()));
        // The default options give fixedRegion no valid target.
        Assert.Equal("InvalidTarget", CaptureMethods.Validate("fixedRegion", new CaptureMethodOptions()));
        // A delay of 11 seconds is out of range.
        Assert.Equal("InvalidMethodSettings", CaptureMethods.Validate("screen", new CaptureMethodOptions { DelaySeconds = 11 }));
        var badVideo = new RecordingSettings { FramesPerSecond = 120 };
        // Inline video settings are checked even for a still-capture mode.
        Assert.Equal("InvalidVideoSettings", CaptureMethods.Validate("screen", new CaptureMethodOptions { Recording = badVideo }));
        // A recording mode that points at a profile leaves the inline video settings unchecked.
        Assert.Null(CaptureMethods.Validate("recordScreen", new CaptureMethodOptions { Recording = badVideo, RecordingProfileId = "" }));
        // A 100 ms scroll delay is out of range.
        Assert.Equal("InvalidScrollSettings", CaptureMethods.Validate("scroll", new CaptureMethodOptions { Scrolling = new ScrollingSettings { DelayMilliseconds = 100 } }));
    }

    [Fact]
    public void RegionMovesStayInsideTheScreen()
    {
        var bounds = new PixelArea { X = 0, Y = 0, Width = 100, Height = 50 };
        // X would move from 60 to 110 but is held at 100 - 30 = 70. A Y step of int.MinValue holds
        // at 0, and the size is unchanged.
        var moved = Workflow.Move(new PixelArea { X = 60, Y = 10, Width = 30, Height = 20 }, 50, int.MinValue, bounds);
        Assert.Equal((70, 0, 30, 20), (moved.X, moved.Y, moved.Width, moved.Height));
    }

    [Fact]
    public async Task UploadSendsTheFileAndReadsTheLinkFromTheResponse()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "clip.webm");
        File.WriteAllText(path, "video");
        string? sent = null;
        var server = new FakeServer(async request =>
        {
            // Records the target URL and the multipart body that was sent.
            sent = request.RequestUri + "\n" + await request.Content!.ReadAsStringAsync();
            return FakeServer.Json("""{"data":{"link":"https://files.example/abc"}}""");
        });

        // UrlProperty is a dotted path into the JSON answer, here data then link.
        var url = await UploadClient.UploadAsync(path, new UploadSettings { Endpoint = "https://up.example/api", FileField = "media", UrlProperty = "data.link" }, server);

        Assert.Equal("https://files.example/abc", url);
        Assert.Contains("https://up.example/api", sent);
        // The part is named after FileField, and the file name sent is recording.webm, not the
        // local clip.webm.
        Assert.Contains("name=media; filename=recording.webm", sent);
        Assert.Contains("video/webm", sent);
    }

    [Fact]
    public async Task UploadRefusesUnsafeEndpointsAndAnswers()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "shot.png");
        File.WriteAllText(path, "png");
        // Counts the requests that actually reach the handler.
        var requests = 0;
        Task<string> Upload(string endpoint, HttpResponseMessage answer, string field = "file") =>
            UploadClient.UploadAsync(path, new UploadSettings { Endpoint = endpoint, FileField = field }, new FakeServer(_ => { requests++; return Task.FromResult(answer); }));
        async Task<string> Error(Task<string> upload) => (await Assert.ThrowsAsync<InvalidOperationException>(() => upload)).Message;

        // Plain http is refused, even for a loopback address.
        Assert.Equal("InvalidUploadEndpoint", await Error(Upload("http://127.0.0.1/up", FakeServer.Json("{}"))));
        // User credentials in the endpoint are refused.
        Assert.Equal("InvalidUploadEndpoint", await Error(Upload("https://user:pw@up.example/", FakeServer.Json("{}"))));
        // A quote in the field name is refused.
        Assert.Equal("InvalidUploadField", await Error(Upload("https://up.example/", FakeServer.Json("{}"), "a\"b")));
        // The three checks above happen before any request is sent.
        Assert.Equal(0, requests);
        // An error status is reported as "Upload: HTTP" followed by the code.
        Assert.Equal("Upload: HTTP 500", await Error(Upload("https://up.example/", new HttpResponseMessage(HttpStatusCode.InternalServerError))));
        // A returned link must be https.
        Assert.Equal("InvalidUploadResponse", await Error(Upload("https://up.example/", FakeServer.Json("""{"url":"http://files.example/a"}"""))));
        // A link under a property other than the configured one is not accepted.
        Assert.Equal("InvalidUploadResponse", await Error(Upload("https://up.example/", FakeServer.Json("""{"link":"https://files.example/a"}"""))));
        // A 70,000-character answer is refused.
        Assert.Equal("InvalidUploadResponse", await Error(Upload("https://up.example/", FakeServer.Json("\"" + new string('a', 70_000) + "\""))));
    }

    [Fact]
    public void SavedFileNamesFollowThePatternAndAreMadeSafe()
    {
        var options = new FileNamingOptions { ImagePattern = "{app} YYYYMMdd-hhmmss {title}", Utc = true, Spaces = "underscore" };
        var record = new ScreenshotRecord { AppName = "Excel", Title = "Q1: plan?", CreatedAt = Taken };
        // Excel is followed by 20240305-140709 from YYYYMMdd-hhmmss; in "Q1: plan?", the colon,
        // space and question mark each become '_', giving Q1__plan_.
        Assert.Equal("Excel_20240305-140709_Q1__plan_", FileNaming.Stem(options, record));

        var plain = new FileNamingOptions { ImagePattern = "{title}", Utc = true };
        // A reserved device name such as con gets a leading underscore.
        Assert.Equal("_con", FileNaming.Stem(plain, new ScreenshotRecord { Title = "con", CreatedAt = Taken }));
        // A title of only a space and dots leaves nothing usable, so the stem falls back to the
        // date and time.
        Assert.Equal("20240305 140709", FileNaming.Stem(plain, new ScreenshotRecord { Title = " ..", CreatedAt = Taken }));
        var video = new FileNamingOptions { SeparateVideoPattern = true, VideoPattern = "{kind}-{id}", Lowercase = true };
        // {id} takes the first eight characters of the id, and Lowercase lowers the whole stem.
        Assert.Equal("video-abcdef12", FileNaming.Stem(video, new ScreenshotRecord { Id = "ABCDEF1234", MediaKind = "video" }));
    }

    [Fact]
    public void NamingOptionsAreRejectedBeforeUse()
    {
        Assert.Equal("NamingInvalidVariable", FileNaming.Validate(new FileNamingOptions { ImagePattern = "{nope}" }));
        // An unclosed brace counts as an invalid variable.
        Assert.Equal("NamingInvalidVariable", FileNaming.Validate(new FileNamingOptions { ImagePattern = "{date" }));
        // A maximum length of 20 is refused.
        Assert.Equal("NamingInvalid", FileNaming.Validate(new FileNamingOptions { MaxLength = 20 }));
        // A '..' segment in the folder pattern is refused.
        Assert.Equal("NamingFolderInvalid", FileNaming.Validate(new FileNamingOptions { DateFolders = "custom", FolderPattern = "YYYY/../x" }));
        // Stem checks the pattern itself and throws the same key for a stray brace.
        Assert.Equal("NamingInvalidVariable", Assert.Throws<InvalidOperationException>(() => FileNaming.Stem(new FileNamingOptions { ImagePattern = "}" }, new ScreenshotRecord())).Message);
    }

    [Fact]
    public void SavedFilesLandInDateFoldersAndNeverOverwrite()
    {
        using var dir = new TempDir();
        var source = Path.Combine(dir.Path, "capture.tmp.png");
        File.WriteAllText(source, "png");
        var record = new ScreenshotRecord { AppName = "Excel", CreatedAt = Taken };
        var options = new FileNamingOptions { ImagePattern = "{app}", Utc = true };

        var folder = FileNaming.Folder(Path.Combine(dir.Path, "out"), options, record);
        // The default date folder is year-month under the base folder.
        Assert.Equal(Path.Combine(dir.Path, "out", "2024-03"), folder);
        var custom = new FileNamingOptions { DateFolders = "custom", FolderPattern = "{app}/YYYY", Utc = true };
        // The custom pattern is resolved relative to the base folder, so {app}/YYYY gives
        // Excel/2024.
        Assert.Equal(Path.Combine(dir.Path, "Excel", "2024"), FileNaming.Folder(dir.Path, custom, record));

        var first = FileNaming.Copy(source, folder, options, record);
        var second = FileNaming.Copy(source, folder, options, record);
        var third = FileNaming.Copy(source, folder, new FileNamingOptions { ImagePattern = "{app}", Collision = "id" }, record);
        // The second copy of the same name gets " (2)" instead of overwriting the first.
        Assert.Equal([Path.Combine(folder, "Excel.png"), Path.Combine(folder, "Excel (2).png")], new[] { first, second });
        // Collision "id" appends an underscore and eight hex characters instead.
        Assert.Matches(@"Excel_[0-9a-f]{8}\.png$", third);
        // The copy holds the source's bytes, and the source stays in place for every copy.
        Assert.Equal("png", File.ReadAllText(second));
    }
}
