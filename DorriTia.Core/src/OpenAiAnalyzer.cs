using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorriTia.Core;

/// <summary>
/// Talks to the chat-completions API the user configured (endpoint and key of an AI profile): lists
/// its models, tests the connection and labels and files a capture. A handler can be passed in
/// place of the network (self-tests).
/// </summary>
public static class OpenAiAnalyzer
{
    static readonly HttpClient shared = new() { Timeout = TimeSpan.FromSeconds(90) };

    static HttpClient Client(HttpMessageHandler? handler) => handler is null ? shared : new HttpClient(handler, false) { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>
    /// Sends the request with the bearer key (none when the key is empty) and returns the JSON
    /// answer. A failed status throws HttpRequestException carrying the API's error message.
    /// </summary>
    static async Task<JsonNode> SendAsync(HttpRequestMessage request, string key, HttpMessageHandler? handler, CancellationToken ct)
    {
        if (key.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        var client = Client(handler);
        try
        {
            using var response = await client.SendAsync(request, ct);
            var text = response.Content is null ? "" : await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                string? message = null;
                try { message = JsonNode.Parse(text)?["error"]?["message"]?.GetValue<string>(); } catch (JsonException) { }
                throw new HttpRequestException(message ?? response.ReasonPhrase ?? response.StatusCode.ToString(), null, response.StatusCode);
            }
            return JsonNode.Parse(text) ?? throw new InvalidOperationException("AiInvalidResponse");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException(); }
        finally { if (handler is not null) client.Dispose(); }
    }

    /// <summary>
    /// The model ids the endpoint offers, sorted; empty when no key is set.
    /// </summary>
    public static async Task<List<string>> ModelsAsync(AiOptions options, CancellationToken ct = default, HttpMessageHandler? handler = null)
    {
        var key = SettingsStore.Unprotect(options.ProtectedApiKey);
        return key.Length == 0 ? [] : await ModelsAsync(options.AiEndpoint, key, ct, handler);
    }

    static async Task<List<string>> ModelsAsync(string endpoint, string key, CancellationToken ct, HttpMessageHandler? handler)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, AiModels.ModelsEndpoint(endpoint));
        var answer = await SendAsync(request, key, handler, ct);
        return (answer["data"] as JsonArray ?? []).Select(m => m?["id"]?.GetValue<string>()).OfType<string>().Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// "auto" (or nothing) picks the best vision model the endpoint lists.
    /// </summary>
    static async Task<string> ModelAsync(string model, string endpoint, string key, HttpMessageHandler? handler, CancellationToken ct) =>
        string.IsNullOrWhiteSpace(model) || model == "auto" ? AiModels.Best(await ModelsAsync(endpoint, key, ct, handler)) : model.Trim();

    /// <summary>
    /// Checks endpoint, key and model with a minimal completion and returns the model used.
    /// </summary>
    public static async Task<string> TestAsync(AiOptions options, string endpoint, string key, HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        if (!AiModels.ValidEndpoint(endpoint)) throw new InvalidOperationException("InvalidEndpoint");
        if (key.Length == 0) throw new InvalidOperationException("MissingKey");
        var model = await ModelAsync(options.AiModel, endpoint, key, handler, ct);
        var body = new JsonObject { ["model"] = model, ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = "ping" }) };
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        await SendAsync(request, key, handler, ct);
        return model;
    }

    /// <summary>
    /// Text for a failed call: the HTTP status with the API's message, or the timeout.
    /// </summary>
    public static string HttpFailure(Exception error) => error switch
    {
        HttpRequestException { StatusCode: { } status } => $"HTTP {(int)status}: {error.Message}",
        TimeoutException => "Timeout",
        _ => error.Message,
    };

    /// <summary>
    /// Asks the model for the capture's category, tags and description (when categorize is set)
    /// and for a folder path (when options file captures and the record may still be filed). The
    /// folder is resolved before any label is set, so an invalid path changes nothing. A failed
    /// call throws InvalidOperationException with the failure text. Returns whether the answer was
    /// complete (not cut off, and with a category when one was asked for).
    /// </summary>
    public static async Task<bool> AnalyzeAsync(ScreenshotRecord record, AppSettings options, HttpMessageHandler? handler, LibraryStore library, bool categorize, CancellationToken ct = default)
    {
        var filing = options.AiAutoFile && (!options.AiFolderOnlyUnfiled || record.FolderId.Length == 0);
        if (!categorize && !filing) return true;
        var key = SettingsStore.Unprotect(options.ProtectedApiKey);
        var endpoint = options.AiEndpoint;
        if (!AiModels.ValidEndpoint(endpoint)) throw new InvalidOperationException("InvalidEndpoint");
        var image = record.PreviewPath;
        var mime = Path.GetExtension(image).ToLowerInvariant() is ".jpg" or ".jpeg" ? "image/jpeg" : "image/png";
        var instructions = new StringBuilder("You label screenshots for a personal library. Reply with one JSON object only, with these keys: ");
        instructions.Append(categorize ? "category (one or two words), tags (array of up to 5 short lowercase tags), description (one sentence)" : "");
        instructions.Append(categorize && filing ? ", " : "").Append(filing ? "path (the folder_path described below)" : "").Append('.');
        if (categorize) instructions.Append(" Write category, tags and description in the language with code ").Append(Localizer.NormalizeLanguage(options.Language)).Append('.');
        if (filing) instructions.Append(' ').Append(AiFiling.Prompt(options, library.Folders()));
        JsonNode answer;
        try
        {
            var model = await ModelAsync(options.AiModel, endpoint, key, handler, ct);
            var content = new JsonArray(
                new JsonObject { ["type"] = "text", ["text"] = $"Window title: {record.WindowTitle}\nApplication: {record.AppName}\nAddress: {record.Url}" },
                new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = $"data:{mime};base64," + Convert.ToBase64String(await File.ReadAllBytesAsync(image, ct)) } });
            var body = new JsonObject
            {
                ["model"] = model,
                ["response_format"] = new JsonObject { ["type"] = "json_object" },
                ["messages"] = new JsonArray(new JsonObject { ["role"] = "system", ["content"] = instructions.ToString() }, new JsonObject { ["role"] = "user", ["content"] = content }),
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
            answer = await SendAsync(request, key, handler, ct);
        }
        catch (Exception error) when (error is HttpRequestException or TimeoutException) { throw new InvalidOperationException(HttpFailure(error), error); }
        var choice = answer["choices"]?[0];
        JsonNode? labels;
        try { labels = JsonNode.Parse(choice?["message"]?["content"]?.GetValue<string>() ?? ""); }
        catch (JsonException) { throw new InvalidOperationException("AiInvalidResponse"); }
        if (labels is not JsonObject) throw new InvalidOperationException("AiInvalidResponse");
        string Text(string name) => labels[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : "";
        if (filing)
        {
            var path = (labels["path"] as JsonArray ?? []).Select(p => p is JsonValue v && v.TryGetValue<string>(out var s) ? s : throw new InvalidOperationException("AiInvalidFolderPath")).ToList();
            var folder = path.Count == 0 ? null : library.ResolveAiFolderPath(options.AiFolderRootId, path, options.AiCreateFolders, options.AiFolderMaxDepth);
            if (folder is not null) record.FolderId = folder;
        }
        var category = Text("category");
        if (categorize)
        {
            if (category.Length > 0) record.Category = category;
            var tags = (labels["tags"] as JsonArray ?? []).Select(t => t is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "").Where(t => t.Length > 0).ToList();
            if (tags.Count > 0) record.Tags = string.Join(", ", tags);
            var description = Text("description");
            if (description.Length > 0) record.Description = description;
            record.AiProcessed = true;
        }
        return choice?["finish_reason"]?.GetValue<string>() != "length" && (!categorize || category.Length > 0);
    }
}
