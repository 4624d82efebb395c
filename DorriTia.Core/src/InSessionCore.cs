/*
 * Wraps a workspace JSON API over one shared HttpClient. It checks the server origin and every
 * request path, sends a bearer token, retries 429 responses, and turns failed statuses into
 * localization keys. It also uploads media and downloads it with size and SHA-256 checks.
 * SendAsync, UploadAsync and DownloadAsync all go through SendWithRateLimitAsync, and ReadAsync
 * turns successful responses into JSON. CloudRouting decides whether a connection uses the hosted
 * identity origin and, if so, rewrites the connection's server fields from assignments in a
 * response.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace DorriTia.Core;
public sealed class CloudClient : IDisposable
{
 readonly HttpClient http;
 public static bool SupportsLocale(string language) =>
  language is "en" or "nl" or "de" or "fr" or "es" or "it";
 /// <summary>
 /// Unsupported languages fall back to "en", so "pt" becomes "en".
 /// </summary>
 public static string ServerLocale(string language) =>
  SupportsLocale(language) ? language : "en";
 public static Uri ValidateServer(string server)
 {
  if (!Uri.TryCreate(server, UriKind.Absolute, out var u) || u.UserInfo.Length > 0 ||
   u.Query.Length > 0 || u.Fragment.Length > 0 || u.AbsolutePath != "/" ||
   (u.Scheme != "https" && !(u.Scheme == "http" && u.IsLoopback))) throw new InvalidOperationException("CloudInvalidServer");
  return u;
 }
 // Redirects are disabled so authenticated requests never follow a Location header.
 public CloudClient(CloudConnection connection, HttpMessageHandler? handler = null)
 {
  // The server is validated first, so a bad server throws before any client or handler exists.
  var baseUri = ValidateServer(connection.Server);
  // A handler passed in by the caller is used as it is, without these settings.
  handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
  // The trailing slash on "api/v1/" makes relative paths such as "workspaces/…" resolve under it.
  // The 15-minute timeout covers every request, including uploads.
  http = new HttpClient(handler) { BaseAddress = new Uri(baseUri, "api/v1/"), Timeout = TimeSpan.FromMinutes(15) };
  http.DefaultRequestHeaders.Accept.Add(new("application/json"));
  var token = SettingsStore.Unprotect(connection.ProtectedToken);
  // An empty token means no Authorization header, so requests go out unauthenticated.
  if (token.Length > 0) http.DefaultRequestHeaders.Authorization = new("Bearer", token);
 }
 /// <summary>
 /// Any form that Guid.TryParse accepts is normalised to lowercase hyphenated text, so a braced or
 /// uppercase id still builds the same path.
 /// </summary>
 public static string Id(string id) { if (!Guid.TryParse(id, out var g)) throw new InvalidOperationException("CloudInvalidInput"); return g.ToString("D"); }
 public static string Workspace(CloudConnection c, string suffix = "") => "workspaces/" + Id(c.WorkspaceId) + suffix;
 /// <summary>
 /// Returns the fallback when the node or key is missing; a value of another JSON kind makes
 /// GetValue throw instead.
 /// </summary>
 public static string Text(JsonNode? n, string key, string fallback = "") => n?[key]?.GetValue<string>() ?? fallback;
 public static long Number(JsonNode? n, string key, long fallback = 0) => n?[key]?.GetValue<long>() ?? fallback;
 public async Task<JsonNode> SendAsync(HttpMethod method, string path, object? data = null,
  CancellationToken ct = default)
 {
  if (string.IsNullOrWhiteSpace(path) || path != path.Trim() || path.StartsWith('/') || path.Contains('\\') ||
   path.Contains(":") || path.Contains("..") || path.Contains('#') || path.Any(char.IsControl)) throw new InvalidOperationException("CloudInvalidInput");
  // Only the part before '?' is decoded and checked again. This catches encoded tricks such as
  // "%2e%2e" that passed the raw check, and a '%' left after one decode rejects double encoding
  // such as "%252e".
  var unescaped = Uri.UnescapeDataString(path.Split('?')[0]);
  if (unescaped.Contains('\\') || unescaped.Contains("..") || unescaped.StartsWith('/') || unescaped.Contains('%')) throw new InvalidOperationException("CloudInvalidInput");
  var target = new Uri(http.BaseAddress!, path);
  // This final guard checks that the fully resolved URI still lies under the api/v1/ base.
  if (!http.BaseAddress!.IsBaseOf(target)) throw new InvalidOperationException("CloudInvalidInput");
  using var response = await SendWithRateLimitAsync(() =>
  {
   // A new request is built on each attempt, because an HttpRequestMessage cannot be sent twice;
   // the body is serialised again each time.
   var req = new HttpRequestMessage(method, path);
   if (data != null) req.Content = new StringContent(JsonSerializer.Serialize(data), System.Text.Encoding.UTF8, "application/json");
   return req;
  }, ct).ConfigureAwait(false);
  return await ReadAsync(response, ct).ConfigureAwait(false);
 }
 async Task<HttpResponseMessage> SendWithRateLimitAsync(Func<HttpRequestMessage> create, CancellationToken ct)
 {
  for (var attempt = 0;; attempt++)
  {
   using var request = create();
   var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
   // Any non-429 response, failures included, goes straight back to the caller. After attempts 0
   // to 3 the last 429 is returned as well.
   if (response.StatusCode != System.Net.HttpStatusCode.TooManyRequests || attempt >= 3) return response;
   // Honor the server's backoff hint and bound the wait: every request is
   // retried at most 3 times, each wait capped at 2 min.
   var delay = response.Headers.RetryAfter?.Delta?.TotalSeconds
    ?? (response.Headers.RetryAfter?.Date is { } at ? (at - DateTimeOffset.UtcNow).TotalSeconds : 60);
   // This response is disposed before waiting because it is never returned.
   response.Dispose();
   await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(delay, 0.1, 120)), ct).ConfigureAwait(false);
  }
 }
 /// <summary>
 /// The error for a failed status, carrying the localization key the program shows for it.
 /// </summary>
 internal static CloudException Failure(System.Net.HttpStatusCode status) => new(status switch
 {
  System.Net.HttpStatusCode.Unauthorized => "CloudSignInRequired",
  System.Net.HttpStatusCode.Forbidden => "CloudAccessDenied",
  System.Net.HttpStatusCode.Conflict => "CloudConflict",
  _ => "CloudRequestFailed",
 }, (int)status);
 static async Task<JsonNode> ReadAsync(HttpResponseMessage response, CancellationToken ct)
 {
  if (!response.IsSuccessStatusCode) throw Failure(response.StatusCode);
  // A 204 has no body to parse, so an empty object stands in for it.
  if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return new JsonObject();
  // A body of literal JSON null parses to null and also becomes an empty object.
  return JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) ?? new JsonObject();
 }
 public async Task<JsonNode> UploadAsync(CloudConnection connection, ScreenshotRecord record, object metadata, CancellationToken ct = default)
 {
  var ext = Path.GetExtension(record.FilePath).ToLowerInvariant();
  // An unknown extension throws before anything is sent.
  var mime = ext switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".gif" => "image/gif", ".mp4" => "video/mp4", ".webm" => "video/webm", _ => throw new InvalidDataException("CloudInvalidInput") };
  // The IsVideo flag must agree with the MIME family, so an ".mp4" record with IsVideo false is
  // rejected.
  if (record.IsVideo != mime.StartsWith("video/", StringComparison.Ordinal)) throw new InvalidDataException("CloudInvalidInput");
  using var response = await SendWithRateLimitAsync(() =>
  {
   var form = new MultipartFormDataContent();
   form.Add(new StringContent(JsonSerializer.Serialize(metadata), System.Text.Encoding.UTF8, "application/json"), "metadata");
   // Opened per attempt so a retried request re-reads the file instead of
   // sending an already-consumed stream.
   var filePart = new StreamContent(File.OpenRead(record.FilePath));
   filePart.Headers.ContentType = new(mime);
   // Only "capture" plus the original extension is sent as the file name, not the local name.
   form.Add(filePart, "file", "capture" + Path.GetExtension(record.FilePath));
   return new HttpRequestMessage(HttpMethod.Post, Workspace(connection, "/media")) { Content = form };
  }, ct).ConfigureAwait(false);
  return await ReadAsync(response, ct).ConfigureAwait(false);
 }
 public async Task DownloadAsync(CloudConnection connection, string id, string destination, string sha256, long expectedSize, CancellationToken ct = default)
 {
  // The expected size must lie between 1 byte and 262,144,000 bytes. The checksum must be exactly
  // 64 hex characters.
  if (expectedSize is < 1 or > 262_144_000 || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("CloudInvalidInput");
  using var response = await SendWithRateLimitAsync(() => new HttpRequestMessage(HttpMethod.Get, Workspace(connection, "/media/" + Id(id) + "/content")), ct).ConfigureAwait(false);
  if (!response.IsSuccessStatusCode) throw Failure(response.StatusCode);
  // A uniquely named temp file sits next to the destination, so a failed download never leaves a
  // partial file under the real name.
  var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
  try
  {
   Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
   await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
   await using (var output = File.Create(temp))
   using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
   {
    var buffer = new byte[81920];
    long total = 0;
    int read;
    while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
    {
     total += read;
     // The download stops as soon as the stream passes the expected size, instead of writing an
     // oversized body to disk.
     if (total > expectedSize) throw new InvalidDataException("CloudChecksumMismatch");
     hash.AppendData(buffer, 0, read);
     await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
    }
    // The hex comparison ignores case because Convert.ToHexString produces uppercase.
    if (total != expectedSize || !Convert.ToHexString(hash.GetHashAndReset()).Equals(sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("CloudChecksumMismatch");
   }
   // The destination is overwritten only after size and hash match. After a successful move the
   // temp file is gone, so the finally block deletes only leftovers from failures.
   File.Move(temp, destination, true);
  }
  finally { if (File.Exists(temp)) File.Delete(temp); }
 }
 /// <summary>
 /// The HttpClient owns its handler, so disposing it also disposes a handler supplied by the
 /// caller.
 /// </summary>
 public void Dispose() => http.Dispose();
}
public static class CloudRouting
{
 public const string IdentityServer = "https://app.capturehub.example";
 /// <summary>
 /// Matches node hostnames with a lowercase alphanumeric label of 4 to 24 characters under either
 /// hosted domain.
 /// </summary>
 static bool IsNode(string host) => Regex.IsMatch(host, @"^[a-z0-9]{4,24}\.servers\.app\.(capturehub|capturehub-app)\.example$", RegexOptions.CultureInvariant);
 public static string IdentityOrigin(CloudConnection c)
 {
  var u = CloudClient.ValidateServer(c.Server);
  return u.Scheme == "https" && u.Port == 443 && (
   u.Host == "app.capturehub.example" || u.Host == "app.capturehub-app.example" || IsNode(u.Host)) ? IdentityServer : u.AbsoluteUri.TrimEnd('/');
 }
 public static string SyncScopeOrigin(CloudConnection c) => IdentityOrigin(c) == IdentityServer ? "https://app.capturehub-app.example" : IdentityOrigin(c);
 public static (string Code, string Origin) ValidateAssignment(JsonNode assignment)
 {
  var code = CloudClient.Text(assignment, "code");
  var uuid = CloudClient.Text(assignment, "uuid");
  // The uuid is optional, but if present it must be in hyphenated "D" form.
  if (uuid.Length > 0 && !Guid.TryParseExact(uuid, "D", out _)) throw new InvalidOperationException("CloudInvalidServer");
  if (!Regex.IsMatch(code, "^[a-z0-9]{4,24}$", RegexOptions.CultureInvariant)) throw new InvalidOperationException("CloudInvalidServer");
  var host = code + ".servers.app.capturehub.example";
  var origin = "https://" + host;
  var absolute = CloudClient.Text(assignment, "url");
  // Both hostname and url must match the host built from code exactly; the url may carry a
  // trailing slash.
  if (CloudClient.Text(assignment, "hostname") != host || (absolute != origin && absolute != origin + "/")) throw new InvalidOperationException("CloudInvalidServer");
  return (code, origin);
 }
 public static void Apply(CloudConnection c, JsonNode response, JsonNode? workspace = null)
 {
  // Self-hosted connections are left untouched.
  if (IdentityOrigin(c) != IdentityServer) return;
  var account = response["server"] ?? response["user"]?["server"];
  if (account == null) return;
  var accountValid = ValidateAssignment(account);
  // Both assignments are validated before any field is written, so a bad one throws and leaves the
  // connection unchanged. Without a workspace assignment, the account's assignment is used for
  // both.
  var workspaceValid = workspace?["server"] is { } workspaceServer ? ValidateAssignment(workspaceServer) : accountValid;
  c.AccountServerCode = accountValid.Code;
  c.ServerCode = workspaceValid.Code;
  c.IdentityServer = IdentityServer;
  // The new server is a node origin, which IsNode matches, so later IdentityOrigin calls still
  // return the identity server.
  c.Server = workspaceValid.Origin;
  c.AccountStorageServerUuid = CloudClient.Text(account, "uuid");
  // The uuid comes from the workspace's assignment when one exists, otherwise from the account's.
  c.StorageServerUuid = CloudClient.Text(workspace?["server"] ?? account, "uuid");
 }
}
/// <summary>
/// Positional record, so two mappings with equal fields compare equal.
/// </summary>
public sealed record CloudMapping(string Type, string LocalId, string RemoteId, long Revision, string Fingerprint, bool Deleted);
