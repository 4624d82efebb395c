/*
 * Runs OpenAiAnalyzer.AnalyzeAsync against AiApi, an in-process handler that logs each request and
 * answers with fixed labels or an error. Capture writes a small image file and returns a record
 * carrying original labels, plus settings that choose the model automatically and allow auto
 * filing. The tests check which requests are made and which record fields change. They also check
 * when a folder is asked for and created under the filing root, and that a rejected or failed
 * answer leaves both the record and the library unchanged.
 */
using System.Net;
using System.Text.Json;

namespace DorriTia.Core.Tests;

/// <summary>The AI analysis of a new capture against a chat-completions API answered in the test.</summary>
public class AnalysisTests
{
    /// <summary>
    /// The log shows the models list being fetched from /v1/models, a path derived from this
    /// endpoint.
    /// </summary>
    const string Endpoint = "https://ai.test/v1/chat/completions";

    /// <summary>Lists two models on GET and answers every completion with the given labels.</summary>
    sealed class AiApi(object labels, HttpStatusCode status = HttpStatusCode.OK)
    {
        /// <summary>
        /// Each entry is "METHOD path", in arrival order.
        /// </summary>
        public readonly List<string> Requests = [];
        /// <summary>
        /// Holds the most recent POST body, so tests can inspect the prompt and model that were
        /// sent.
        /// </summary>
        public string LastBody = "";
        /// <summary>
        /// A new handler is built on each access, but all of them write to this instance's Requests
        /// and LastBody.
        /// </summary>
        public FakeServer Server => new(async request =>
        {
            Requests.Add(request.Method + " " + request.RequestUri!.AbsolutePath);
            // A non-OK status answers every request with an error body, whose message the analyzer
            // passes on.
            if (status != HttpStatusCode.OK) return FakeServer.Json("""{"error":{"message":"bad key"}}""", status);
            // GET is the model listing; with model auto, the analyzer picks one of these two ids.
            if (request.Method == HttpMethod.Get) return FakeServer.Json("""{"data":[{"id":"gpt-4.1-mini"},{"id":"gpt-6-astra"}]}""");
            LastBody = await request.Content!.ReadAsStringAsync();
            // The labels are serialized twice, first into the content string and then inside the
            // completion envelope, because the message content carries JSON as text.
            return FakeServer.Json(JsonSerializer.Serialize(new { choices = new[] { new { finish_reason = "stop", message = new { content = JsonSerializer.Serialize(labels) } } } }));
        });
    }

    static (ScreenshotRecord, AppSettings) Capture(string dir, string folder = "")
    {
        var path = Path.Combine(dir, "capture.png");
        // Only a few bytes are written; the tests check that they arrive base64-encoded inside an
        // image data URL.
        File.WriteAllBytes(path, [137, 80, 78, 71]);
        // Model auto adds a GET for the models list ahead of the completion request.
        var options = new AppSettings { Language = "en", AiEndpoint = Endpoint, AiModel = "auto", AiAutoFile = true, AiFolderContext = "Group by customer" };
        return (new ScreenshotRecord { FilePath = path, FolderId = folder, Category = "Original", Tags = "original" }, options);
    }

    [Fact]
    public async Task AnalysisLabelsTheCaptureAndFilesItUnderTheRoot()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var (record, options) = Capture(dir.Path);
        options.AiFolderRootId = library.SaveFolder("Clients");
        var api = new AiApi(new { category = "Administration", tags = new[] { "invoice", "acme" }, description = "An invoice", path = new[] { "Acme", "Invoices" } });

        var complete = await OpenAiAnalyzer.AnalyzeAsync(record, options, api.Server, library, categorize: true);

        Assert.True(complete);
        // The tags array is stored joined with ", ".
        Assert.Equal(("Administration", "invoice, acme", "An invoice", true), (record.Category, record.Tags, record.Description, record.AiProcessed));
        var folders = library.Folders();
        var invoices = folders.Single(f => f.Id == record.FolderId);
        Assert.Equal("Invoices", invoices.Name);
        // Acme is created under Clients and Invoices under Acme, so the grandparent of the
        // record's folder is the root.
        Assert.Equal(options.AiFolderRootId, folders.Single(f => f.Id == invoices.ParentId).ParentId);
        Assert.Equal(["GET /v1/models", "POST /v1/chat/completions"], api.Requests);
        // The model chosen from the listing is gpt-6-astra, not gpt-4.1-mini.
        Assert.Contains("\"model\":\"gpt-6-astra\"", api.LastBody);
        Assert.Contains("data:image/png;base64,iVBORw==", api.LastBody);
        Assert.Contains("Group by customer", api.LastBody);
    }

    [Fact]
    public async Task AFiledCaptureIsNotAskedForAFolder()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var manual = library.SaveFolder("Manual");
        var (record, options) = Capture(dir.Path, manual);
        var api = new AiApi(new { category = "Chat", tags = new[] { "team" }, description = "A chat" });

        await OpenAiAnalyzer.AnalyzeAsync(record, options, api.Server, library, categorize: true);

        // The record keeps its manual folder while taking the new category.
        Assert.Equal((manual, "Chat"), (record.FolderId, record.Category));
        // The request body carries no folder_path.
        Assert.DoesNotContain("folder_path", api.LastBody);
    }

    [Fact]
    public async Task AnUnsafeFolderAnswerChangesNothing()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var (record, options) = Capture(dir.Path);
        var api = new AiApi(new { category = "Administration", tags = new[] { "invoice" }, path = new[] { "Acme", ".." } });

        // An unsafe segment in the path makes the whole call throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => OpenAiAnalyzer.AnalyzeAsync(record, options, api.Server, library, categorize: true));

        // Nothing from the answer is applied, labels included.
        Assert.Equal(("Original", "original", ""), (record.Category, record.Tags, record.FolderId));
        Assert.Empty(library.Folders());
    }

    [Fact]
    public async Task ARefusedKeyFailsWithTheApisMessage()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var (record, options) = Capture(dir.Path);
        // A fixed model skips the models listing.
        options.AiModel = "gpt-4.1";
        var api = new AiApi(new { }, HttpStatusCode.Unauthorized);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => OpenAiAnalyzer.AnalyzeAsync(record, options, api.Server, library, categorize: true));

        // The message is "HTTP", the status code, then the error message from the body.
        Assert.Equal("HTTP 401: bad key", error.Message);
        Assert.Equal("Original", record.Category);
    }

    // With labelling off, only the folder of a capture may be asked for.
    [Fact]
    public async Task FolderOnlyAnalysisFilesTheCaptureButKeepsItsLabels()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var (record, options) = Capture(dir.Path);
        record.Description = "Own note";
        options.AiModel = "gpt-4.1";
        options.AiFolderRootId = library.SaveFolder("Clients");
        var api = new AiApi(new { category = "Administration", tags = new[] { "invoice" }, description = "An invoice", path = new[] { "Acme" } });

        // With categorize false, only a folder is asked for.
        Assert.True(await OpenAiAnalyzer.AnalyzeAsync(record, options, api.Server, library, categorize: false));

        var acme = library.Folders().Single(f => f.Id == record.FolderId);
        Assert.Equal(("Acme", options.AiFolderRootId), (acme.Name, acme.ParentId));
        // The category, tags, description and AiProcessed stay as they were, even though the
        // answer carries labels.
        Assert.Equal(("Original", "original", "Own note", false), (record.Category, record.Tags, record.Description, record.AiProcessed));
        // A single POST, with no models listing because the model is fixed.
        Assert.Equal(["POST /v1/chat/completions"], api.Requests);
    }

    [Fact]
    public async Task AFiledCaptureWithNothingToLabelMakesNoRequest()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var (record, options) = Capture(dir.Path, "manual-folder");
        options.AiFolderRootId = library.SaveFolder("Clients");
        var api = new AiApi(new { category = "Administration" });

        // The record is filed and there is nothing to label, yet the call still reports
        // completion.
        Assert.True(await OpenAiAnalyzer.AnalyzeAsync(record, options, api.Server, library, categorize: false));

        Assert.Empty(api.Requests);
        Assert.Equal(("manual-folder", "Original"), (record.FolderId, record.Category));
    }
}
