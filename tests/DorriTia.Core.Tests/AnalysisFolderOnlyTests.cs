using System.Text.Json;

namespace DorriTia.Core.Tests;

/// <summary>AI analysis with labelling off: only the folder of a capture may be asked for.</summary>
public class AnalysisFolderOnlyTests
{
    static (ScreenshotRecord, AppSettings, LibraryStore, List<string>, FakeServer) Setup(string dir, string? folder = null)
    {
        var library = new LibraryStore(dir);
        var path = Path.Combine(dir, "capture.png");
        File.WriteAllBytes(path, [137, 80, 78, 71]);
        var options = new AppSettings { Language = "en", AiEndpoint = "https://ai.test/v1/chat/completions", AiModel = "gpt-4.1", AiAutoFile = true, AiFolderRootId = library.SaveFolder("Clients") };
        var record = new ScreenshotRecord { FilePath = path, FolderId = folder ?? "", Category = "Original", Tags = "original", Description = "Own note" };
        var requests = new List<string>();
        var labels = JsonSerializer.Serialize(new { category = "Administration", tags = new[] { "invoice" }, description = "An invoice", path = new[] { "Acme" } });
        var server = new FakeServer(request =>
        {
            requests.Add(request.Method + " " + request.RequestUri!.AbsolutePath);
            return Task.FromResult(FakeServer.Json(JsonSerializer.Serialize(new { choices = new[] { new { finish_reason = "stop", message = new { content = labels } } } })));
        });
        return (record, options, library, requests, server);
    }

    [Fact]
    public async Task FolderOnlyAnalysisFilesTheCaptureButKeepsItsLabels()
    {
        using var dir = new TempDir();
        var (record, options, library, requests, server) = Setup(dir.Path);

        Assert.True(await OpenAiAnalyzer.AnalyzeAsync(record, options, server, library, categorize: false));

        var acme = library.Folders().Single(f => f.Id == record.FolderId);
        Assert.Equal(("Acme", options.AiFolderRootId), (acme.Name, acme.ParentId));
        Assert.Equal(("Original", "original", "Own note", false), (record.Category, record.Tags, record.Description, record.AiProcessed));
        Assert.Equal(["POST /v1/chat/completions"], requests);
    }

    [Fact]
    public async Task AFiledCaptureWithNothingToLabelMakesNoRequest()
    {
        using var dir = new TempDir();
        var (record, options, library, requests, server) = Setup(dir.Path, "manual-folder");

        Assert.True(await OpenAiAnalyzer.AnalyzeAsync(record, options, server, library, categorize: false));

        Assert.Empty(requests);
        Assert.Equal(("manual-folder", "Original"), (record.FolderId, record.Category));
    }
}
