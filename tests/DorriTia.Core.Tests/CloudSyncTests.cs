/*
 * Tests cloud workspace sync against in-process HTTP handlers. FakeServer answers each request
 * from a function, and Workspace_ builds one that imitates a workspace API, logs every call with
 * its body and serves queued sync pages. The tests cover pushing new, trashed and restored
 * captures, pulling remote changes, folder mapping in both directions, and sharing. They also
 * cover the rule that nothing is sent before a sync scope is chosen, CloudClient's path checks,
 * retries and error mapping, checksum-checked downloads, sign-in server routing and clamping of
 * shared preferences. CloudStateStore, reopened on the same directory and connection, holds the
 * local-to-remote id map and the revisions that later syncs read.
 */
using System.Net;
using System.Text;

namespace DorriTia.Core.Tests;

/// <summary>Answers each request in the test process; nothing leaves the machine.</summary>
sealed class FakeServer(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    /// <summary>
    /// Builds a JSON response with the given status, OK unless stated otherwise.
    /// </summary>
    public static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK) => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    /// <summary>
    /// Every request is answered by the function, so nothing reaches the network.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => answer(request);
}

public class CloudSyncTests
{
    /// <summary>
    /// One workspace id is shared by every connection in this class and is stripped from logged
    /// paths.
    /// </summary>
    static readonly string Workspace = Guid.NewGuid().ToString("D");
    /// <summary>
    /// The sync selection is confirmed and existing captures are included, so syncing may proceed.
    /// </summary>
    static CloudConnection Connection() => new() { UserId = Guid.NewGuid().ToString("D"), WorkspaceId = Workspace, SyncSelectionConfirmed = true, IncludeExistingCaptures = true };

    /// <summary>A workspace API that records each call and body, and serves a queue of sync pages.</summary>
    sealed class Workspace_
    {
        /// <summary>
        /// "METHOD path" entries are interleaved with the body logged right after each one.
        /// </summary>
        public readonly List<string> Log = [];
        /// <summary>
        /// Once the queue is empty, each sync request gets an empty page with cursor 0.
        /// </summary>
        public readonly Queue<string> SyncPages = new();
        /// <summary>
        /// Bytes keyed by media id, served by the /content route.
        /// </summary>
        public readonly Dictionary<string, byte[]> Content = [];
        public string Folders = "[]";
        public string ShareUrl = "https://share.example/s/1";
        /// <summary>
        /// The revision reported by GET /media/{id}.
        /// </summary>
        public int MediaRevision = 1;
        public FakeServer Server => new(async request =>
        {
            // Removes the workspace prefix so the routes below match workspace-relative paths.
            var path = request.RequestUri!.PathAndQuery.Replace("/api/v1/workspaces/" + Workspace, "");
            Log.Add(request.Method + " " + path);
            // Uploads log their metadata part, other calls their JSON body.
            if (request.Content is MultipartFormDataContent form) Log.Add(await form.First().ReadAsStringAsync());
            else if (request.Content is not null) Log.Add(await request.Content.ReadAsStringAsync());
            // Each POST to /media or /folders gets a fresh id at revision 1.
            var created = FakeServer.Json($$"""{"id":"{{Guid.NewGuid():D}}","revision":1}""");
            // Arms are tried in order, so /media/{id}/content is matched before the broader
            // /media/ prefix. Split('/')[2] is the id, because the path starts with "/media/".
            // Anything unmatched gets 404.
            return (request.Method.Method, path) switch
            {
                ("POST", "/media" or "/folders") => created,
                ("POST", var p) when p.EndsWith("/restore") => FakeServer.Json("""{"revision":3}"""),
                ("PATCH", _) => FakeServer.Json("""{"revision":4}"""),
                ("POST", "/shares") => FakeServer.Json($$"""{"url":"{{ShareUrl}}"}"""),
                ("GET", "/folders") => FakeServer.Json(Folders),
                ("GET", var p) when p.StartsWith("/sync?limit=100&cursor=") => FakeServer.Json(SyncPages.Count > 0 ? SyncPages.Dequeue() : """{"changes":[],"next_cursor":0,"has_more":false}"""),
                ("GET", "/storage") => FakeServer.Json("""{"used_bytes":10,"limit_bytes":100}"""),
                ("GET", var p) when p.EndsWith("/content") => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Content[p.Split('/')[2]]) },
                ("GET", var p) when p.StartsWith("/media/") => FakeServer.Json($$"""{"revision":{{MediaRevision}}}"""),
                ("DELETE", _) => new HttpResponseMessage(HttpStatusCode.NoContent),
                _ => new HttpResponseMessage(HttpStatusCode.NotFound)
            };
        });
    }

    static ScreenshotRecord Capture(string dir, string title, bool deleted = false)
    {
        var path = Path.Combine(dir, title + ".png");
        File.WriteAllText(path, "png");
        return new ScreenshotRecord { FilePath = path, Title = title, Deleted = deleted };
    }

    [Fact]
    public async Task SyncUploadsANewCaptureAndDeletesATrashedOne()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var connection = Connection();
        var parent = library.SaveFolder("A");
        var fresh = Capture(dir.Path, "fresh");
        fresh.FolderId = library.SaveFolder("B", parentId: parent);
        // The trashed capture has never been uploaded.
        library.SaveMany([fresh, Capture(dir.Path, "never sent", deleted: true)]);
        var state = new CloudStateStore(dir.Path, connection);
        // Choosing the upload scope is required before a sync may send anything.
        state.ConfigureUploads(library, true);
        var server = new Workspace_();
        using var api = new CloudClient(connection, server.Server);
        var sync = new CloudSync(api, connection, dir.Path, library);

        await sync.SynchronizeAsync();
        // A sync reads remote folders, pulls changes from cursor 0, then reads storage usage.
        Assert.Equal(["GET /folders", "GET /sync?limit=100&cursor=0", "GET /storage"], server.Log.Where(l => l.StartsWith("GET")));
        // A is created before B, its child, and both before the media. The never-uploaded trashed
        // capture causes no request.
        Assert.Equal(["POST /folders", "POST /folders", "POST /media"], server.Log.Where(l => l.StartsWith("POST")));
        // JSON bodies and the upload's metadata part are the only log lines starting with '{', in
        // the order folder A, folder B, media.
        var bodies = server.Log.Where(l => l.StartsWith('{')).ToList();
        // B is created under A's remote id.
        Assert.Contains($"\"parent_id\":\"{state.Find("folder", parent)!.RemoteId}\"", bodies[1]);
        Assert.Contains($"\"folder_id\":\"{state.Find("folder", fresh.FolderId)!.RemoteId}\"", bodies[2]);
        Assert.Contains("\"title\":\"fresh\"", bodies[2]);
        // The storage figures are saved with the connection on disk.
        Assert.Equal((10, 100), (CloudConnection.Load(dir.Path).UsedBytes, CloudConnection.Load(dir.Path).LimitBytes));

        // An unchanged capture is not sent again; a trashed one is deleted remotely once.
        server.Log.Clear();
        await sync.SynchronizeAsync();
        // An unchanged capture is not uploaded again.
        Assert.DoesNotContain(server.Log, l => l.Contains("/media"));
        fresh.Deleted = true; library.Save(fresh);
        await sync.SynchronizeAsync();
        await sync.SynchronizeAsync();
        // Two syncs after trashing still give a single remote delete.
        Assert.Single(server.Log, l => l.StartsWith("DELETE /media/"));
    }

    [Fact]
    public async Task PullAddsANewRemoteCaptureAndTrashesARemotelyDeletedOne()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var connection = Connection();
        new CloudStateStore(dir.Path, connection).ConfigureUploads(library, true);
        var server = new Workspace_();
        string remote = Guid.NewGuid().ToString("D"), folder = Guid.NewGuid().ToString("D");
        var bytes = "remote png"u8.ToArray();
        server.Content[remote] = bytes;
        server.Folders = $$"""[{"id":"{{folder}}","name":"Shared","parent_id":null,"revision":3}]""";
        // The sha256 and size match the bytes, so the download passes its check; has_more true
        // makes the sync ask for the next page at cursor 7.
        server.SyncPages.Enqueue($$$"""
            {"changes":[{"type":"media","id":"{{{remote}}}","operation":"upsert","revision":1,"data":{
              "mime_type":"image/png","sha256":"{{{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))}}}","size_bytes":{{{bytes.Length}}},
              "title":"From phone","tags":["a","b"],"captured_at":"2024-03-05T10:00:00Z","is_favorite":true,"kind":"image",
              "duration_seconds":0,"width":4,"height":3,"folder_id":"{{{folder}}}","activity":[]} }],
             "next_cursor":7,"has_more":true}
            """);
        server.SyncPages.Enqueue("""{"changes":[],"next_cursor":7,"has_more":false}""");
        using var api = new CloudClient(connection, server.Server);
        var sync = new CloudSync(api, connection, dir.Path, library);

        await sync.SynchronizeAsync();
        var pulled = Assert.Single(library.Query(new LibraryFilter()));
        // Remote tags are joined with ", ".
        Assert.Equal(("From phone", "a, b", true), (pulled.Title, pulled.Tags, pulled.Favorite));
        // The remote folder is created locally and the pulled capture is filed in it.
        Assert.Equal("Shared", library.Folders().Single(f => f.Id == pulled.FolderId).Name);
        Assert.Equal(bytes, File.ReadAllBytes(pulled.FilePath));
        Assert.Contains("GET /sync?limit=100&cursor=7", server.Log);

        server.SyncPages.Enqueue($$"""{"changes":[{"type":"media","id":"{{remote}}","operation":"delete","revision":2}],"next_cursor":8,"has_more":false}""");
        await sync.SynchronizeAsync();
        Assert.Empty(library.Query(new LibraryFilter()));
        // A remote delete moves the capture to the trash instead of removing it.
        Assert.Equal(pulled.Id, Assert.Single(library.Query(new LibraryFilter(Trash: true))).Id);
        // The trashed copy matches the remote state, so nothing is sent back.
        Assert.DoesNotContain(server.Log, l => l.StartsWith("DELETE") || l.StartsWith("POST"));

        // Restoring it locally restores it remotely, then sends the metadata with the new revision.
        var restored = library.FindById(pulled.Id)!;
        restored.Deleted = false; library.Save(restored);
        // GET /media now reports revision 2.
        server.Log.Clear(); server.MediaRevision = 2;
        await sync.SynchronizeAsync();
        // A local restore is sent as a restore and then a metadata PATCH, in that order.
        Assert.Equal([$"POST /media/{remote}/restore", $"PATCH /media/{remote}"], server.Log.Where(l => l.StartsWith("POST") || l.StartsWith("PATCH")));
        // The PATCH carries revision 3, taken from the restore answer.
        Assert.Contains("\"revision\":3", server.Log[server.Log.IndexOf($"PATCH /media/{remote}") + 1]);
        // A fresh store reads revision 4, from the PATCH answer, so the state was persisted.
        Assert.Equal(4, new CloudStateStore(dir.Path, connection).Find("media", pulled.Id)!.Revision);
    }

    [Fact]
    public async Task FolderChangesSyncBothWays()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var connection = Connection();
        var gone = library.SaveFolder("Old");
        new CloudStateStore(dir.Path, connection).ConfigureUploads(library, true);
        var server = new Workspace_();
        using var api = new CloudClient(connection, server.Server);
        var sync = new CloudSync(api, connection, dir.Path, library);
        await sync.SynchronizeAsync();
        // The first sync recorded Old's remote id.
        var remoteOld = new CloudStateStore(dir.Path, connection).Find("folder", gone)!.RemoteId;

        // A local folder removed since the last sync is deleted remotely; a remote folder whose
        // name clashes with a local one gets the start of its id added.
        library.DeleteFolder(gone);
        library.SaveFolder("Clients");
        var remote = "abcdef12-0000-0000-0000-000000000000";
        // The remote "clients" has the same name as local Clients apart from case.
        server.Folders = $$"""[{"id":"{{remote}}","name":"clients","parent_id":null,"revision":1}]""";
        server.Log.Clear();
        await sync.SynchronizeAsync();
        Assert.Contains($"DELETE /folders/{remoteOld}", server.Log);
        // The clashing remote folder is named with the first eight characters of its id in
        // parentheses.
        Assert.Contains("clients (abcdef12)", library.Folders().Select(f => f.Name));
        server.Log.Clear();
        await sync.SynchronizeAsync();
        // A further sync neither renames nor deletes anything, so the suffixed name does not
        // bounce back.
        Assert.DoesNotContain(server.Log, l => l.StartsWith("PATCH") || l.StartsWith("DELETE"));
    }

    [Fact]
    public async Task SharingACaptureOrFolderUploadsItsFolderChainFirst()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var connection = Connection();
        var a = library.SaveFolder("A");
        var b = library.SaveFolder("B", parentId: a);
        library.SaveFolder("Unrelated");
        var inB = Capture(dir.Path, "in b"); inB.FolderId = b;
        var inA = Capture(dir.Path, "in a"); inA.FolderId = a;
        library.SaveMany([inB, inA]);
        var server = new Workspace_();
        using var api = new CloudClient(connection, server.Server);
        var sync = new CloudSync(api, connection, dir.Path, library);

        // No upload scope is configured here, yet sharing uploads on demand. The blank password is
        // sent as null.
        Assert.Equal(server.ShareUrl, await sync.ShareAsync(inB, null, " ", null, true));
        // The folder chain A then B is created, then the capture, then the share.
        Assert.Equal(["POST /folders", "POST /folders", "POST /media", "POST /shares"], server.Log.Where(l => l.StartsWith("POST")));
        Assert.Contains("\"password\":null", server.Log[^1]);

        server.Log.Clear();
        // Shares folder A with a password.
        await sync.ShareAsync(null, a, "pw", null, false);
        // A and B are mapped already; only the capture not yet uploaded goes up.
        Assert.Equal(["POST /media", "POST /shares"], server.Log.Where(l => l.StartsWith("POST")));
        // The share body names A's remote id.
        Assert.Contains($"\"folder_id\":\"{new CloudStateStore(dir.Path, connection).Find("folder", a)!.RemoteId}\"", server.Log[^1]);

        server.ShareUrl = "http://share.example/s/2";
        // An http share URL in the answer is refused.
        Assert.Equal("CloudInvalidInput", (await Assert.ThrowsAsync<InvalidOperationException>(() => sync.ShareAsync(inA, null, null, null, true))).Message);
    }

    [Fact]
    public async Task NothingIsSentBeforeTheUserChoosesWhatToSync()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var connection = Connection();
        var server = new Workspace_();
        using var api = new CloudClient(connection, server.Server);
        // Without ConfigureUploads, syncing stops before any request is made.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new CloudSync(api, connection, dir.Path, library).SynchronizeAsync());
        Assert.Equal("CloudChooseScope", error.Message);

        // Captures that existed when the scope was chosen without them stay local.
        library.Save(Capture(dir.Path, "old"));
        connection.IncludeExistingCaptures = false;
        // Old existed when the scope was chosen without existing captures.
        new CloudStateStore(dir.Path, connection).ConfigureUploads(library, false);
        library.Save(Capture(dir.Path, "new"));
        await new CloudSync(api, connection, dir.Path, library).SynchronizeAsync();
        // Only the capture saved after that choice is uploaded.
        Assert.Contains("\"title\":\"new\"", Assert.Single(server.Log, l => l.StartsWith('{')));
    }

    [Fact]
    public async Task ClientRefusesEscapingPathsAndMapsErrors()
    {
        var requests = new List<string>();
        var answers = new Queue<HttpResponseMessage>();
        // Answers come off the queue in order, and each request URL is logged.
        using var api = new CloudClient(new CloudConnection { Server = "http://127.0.0.1:9/" }, new FakeServer(r => { requests.Add(r.RequestUri!.AbsoluteUri); return Task.FromResult(answers.Dequeue()); }));

        // The paths are, in turn, a parent step, an absolute path, encoded dots, double-encoded
        // dots and a full URL on another host.
        foreach (var path in new[] { "../x", "/abs", "a/%2e%2e/b", "a%252e", "http://other.example/x" })
            Assert.Equal("CloudInvalidInput", (await Assert.ThrowsAsync<InvalidOperationException>(() => api.SendAsync(HttpMethod.Get, path))).Message);
        // Each of them is refused before sending.
        Assert.Empty(requests);

        var limited = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
        // A zero Retry-After lets the retry happen at once.
        limited.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.Zero);
        answers.Enqueue(limited); answers.Enqueue(FakeServer.Json("""{"ok":"yes"}"""));
        // The 429 is retried once and the second answer is read; Text reads a string property.
        Assert.Equal("yes", CloudClient.Text(await api.SendAsync(HttpMethod.Get, "me"), "ok"));
        // Relative paths are sent under /api/v1/ on the server.
        Assert.Equal(["http://127.0.0.1:9/api/v1/me", "http://127.0.0.1:9/api/v1/me"], requests);

        foreach (var (status, key) in new[] { (HttpStatusCode.Unauthorized, "CloudSignInRequired"), (HttpStatusCode.Conflict, "CloudConflict"), (HttpStatusCode.BadGateway, "CloudRequestFailed") })
        {
            answers.Enqueue(new HttpResponseMessage(status));
            var error = await Assert.ThrowsAsync<CloudException>(() => api.SendAsync(HttpMethod.Get, "me"));
            // Each status maps to its message key and keeps the numeric code.
            Assert.Equal((key, (int)status), (error.Message, error.StatusCode));
        }
        // Plain http to a non-loopback host is refused.
        Assert.Throws<InvalidOperationException>(() => CloudClient.ValidateServer("http://cloud.example/"));
        // A server URL with a path is refused.
        Assert.Throws<InvalidOperationException>(() => CloudClient.ValidateServer("https://cloud.example/api"));
    }

    [Fact]
    public async Task DownloadKeepsNoFileWhenTheChecksumFails()
    {
        using var dir = new TempDir();
        var connection = Connection();
        using var api = new CloudClient(connection, new FakeServer(_ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent("tampered"u8.ToArray()) })));
        var destination = Path.Combine(dir.Path, "media", "a.png");

        // A digest of all zeros cannot match, so the download fails its checksum.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => api.DownloadAsync(connection, Guid.NewGuid().ToString(), destination, new string('0', 64), 8));
        Assert.Equal("CloudChecksumMismatch", error.Message);
        // The media folder exists but holds no file after the failure.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(destination)!));
        // A checksum that is not 64 characters long is refused as input.
        Assert.Equal("CloudInvalidInput", (await Assert.ThrowsAsync<InvalidDataException>(() => api.DownloadAsync(connection, Guid.NewGuid().ToString(), destination, "abc", 8))).Message);
    }

    [Fact]
    public void SignInMovesHostedAccountsToTheirAssignedServer()
    {
        static System.Text.Json.Nodes.JsonNode Answer(string host) => System.Text.Json.Nodes.JsonNode.Parse($$$"""
            {"user":{"server":{"code":"abcd1234","uuid":"{{{Guid.Empty}}}","hostname":"{{{host}}}","url":"https://{{{host}}}/"} } }
            """)!;
        var hosted = new CloudConnection { Server = "https://app.capturehub.example" };
        // A hosted connection moves to the assigned hostname under its own servers subdomain and
        // records the code.
        CloudRouting.Apply(hosted, Answer("abcd1234.servers.app.capturehub.example"));
        Assert.Equal(("https://abcd1234.servers.app.capturehub.example", "abcd1234"), (hosted.Server, hosted.ServerCode));
        // Sign-in still uses the identity server after the move.
        Assert.Equal(CloudRouting.IdentityServer, CloudRouting.IdentityOrigin(hosted));

        var tampered = new CloudConnection { Server = "https://app.capturehub.example" };
        // A hostname outside that subdomain throws, and the server is left unchanged.
        Assert.Throws<InvalidOperationException>(() => CloudRouting.Apply(tampered, Answer("abcd1234.evil.example")));
        Assert.Equal("https://app.capturehub.example", tampered.Server);

        var selfHosted = new CloudConnection { Server = "https://cloud.example" };
        // A self-hosted connection ignores the routing answer.
        CloudRouting.Apply(selfHosted, Answer("abcd1234.servers.app.capturehub.example"));
        Assert.Equal("https://cloud.example", selfHosted.Server);
    }

    [Fact]
    public void SharedPreferencesAreClampedBothWays()
    {
        var settings = new AppSettings { Language = "ja", Theme = "Dark", PopupAutoCloseSeconds = 500, CaptureDelaySeconds = -2 };
        var sent = System.Text.Json.JsonSerializer.SerializeToNode(CloudSync.SafePreferences(settings))!;
        // 500 is clamped to 120 and -2 to 0, and language is not sent.
        Assert.Equal((120, 0, null), (sent["popup_auto_close_seconds"]!.GetValue<int>(), sent["capture_delay_seconds"]!.GetValue<int>(), sent["language"]));

        CloudSync.ApplySafePreferences(settings, System.Text.Json.Nodes.JsonNode.Parse("""{"language":"de","theme":"neon","capture_delay_seconds":99}""")!);
        // While the local language is ja, the incoming de is ignored; an unknown theme becomes
        // Auto and 99 is clamped to 10.
        Assert.Equal(("ja", "Auto", 10), (settings.Language, settings.Theme, settings.CaptureDelaySeconds));
        settings.Language = "en";
        CloudSync.ApplySafePreferences(settings, System.Text.Json.Nodes.JsonNode.Parse("""{"language":"de"}""")!);
        // With the local language set to en, the same incoming de is applied.
        Assert.Equal("de", settings.Language);
    }
}
