/*
 * Posts a screenshot or recording as one multipart form field to a configured HTTPS endpoint and
 * reads the returned link from its JSON reply. Both the endpoint and the returned link must pass
 * ValidUrl, and the bearer token is unprotected from settings only for this request.
 */
using System.Text.Json;
using System.Net.Http.Headers;

namespace DorriTia.Core;

public static class UploadClient
{
    // Capture endpoints are public enough to share, but credentials embedded in their URL are not.
    public static bool ValidUrl(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;

    public static async Task<string> UploadAsync(string path, UploadSettings settings, HttpMessageHandler? testHandler = null, CancellationToken cancellationToken = default)
    {
        if (!ValidUrl(settings.Endpoint)) throw new InvalidOperationException("InvalidUploadEndpoint");
        // Carriage returns, line feeds or quotes in the field name would break the form's
        // Content-Disposition header.
        if (string.IsNullOrWhiteSpace(settings.FileField) || settings.FileField.IndexOfAny(['\r', '\n', '"']) >= 0) throw new InvalidOperationException("InvalidUploadField");
        // Redirects are not followed, so the POST and its token are not resent to another address.
        var handler = testHandler ?? new HttpClientHandler { AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked token puts the same 60-second limit on the body read below, because with
        // ResponseHeadersRead the client timeout stops applying once the headers arrive.
        cancellation.CancelAfter(TimeSpan.FromSeconds(60));
        using var request = new HttpRequestMessage(HttpMethod.Post, settings.Endpoint);
        var token = SettingsStore.Unprotect(settings.ProtectedToken);
        if (token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var recording = extension is ".mp4" or ".webm" or ".mkv" or ".mov" or ".avi";
        using var form = new MultipartFormDataContent();
        using var body = File.OpenRead(path);
        using var file = new StreamContent(body);
        // Known video extensions pick their media type and a "recording" file name, so ".MOV"
        // gives video/quicktime and recording.mov. Any other file is sent as screenshot.png with
        // image/png.
        file.Headers.ContentType = new MediaTypeHeaderValue(recording ? extension == ".webm" ? "video/webm" : extension == ".mov" ? "video/quicktime" : extension == ".mkv" ? "video/x-matroska" : extension == ".avi" ? "video/x-msvideo" : "video/mp4" : "image/png");
        form.Add(file, settings.FileField, recording ? "recording" + extension : "screenshot.png");
        request.Content = form;
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Upload: HTTP {(int)response.StatusCode}");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation.Token);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int count;
        while ((count = await stream.ReadAsync(chunk, cancellation.Token)) > 0)
        {
            // The reply is read in 4096-byte chunks and rejected once it would exceed 64 KiB.
            if (buffer.Length + count > 65536) throw new InvalidOperationException("InvalidUploadResponse");
            buffer.Write(chunk, 0, count);
        }
        using var document = JsonDocument.Parse(buffer.ToArray());
        JsonElement value = document.RootElement;
        // UrlProperty is a dotted path, so "data.link" reads the link member inside the data
        // object. An empty path uses the root, which must then be a string.
        foreach (var property in settings.UrlProperty.Split('.', StringSplitOptions.RemoveEmptyEntries))
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(property, out value)) throw new InvalidOperationException("InvalidUploadResponse");
        var url = value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        if (!ValidUrl(url)) throw new InvalidOperationException("InvalidUploadResponse");
        return url;
    }
}
