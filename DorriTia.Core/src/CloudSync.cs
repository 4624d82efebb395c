/*
 * Synchronizes the local screenshot library with a remote workspace through CloudClient, in both
 * directions. A full sync pushes folders, uploads or updates each record's media page by page
 * (live records, then trash), pulls remote folders and a cursor-paged change feed, then stores
 * storage usage and the sync time on the connection. CloudStateStore keeps one mapping per
 * "folder" or "media" item: remote id, revision, a fingerprint of the content last synced, and a
 * deleted flag. A changed fingerprint marks local edits, and a revision mismatch raises a
 * conflict. Sharing reuses the push path on a folder subtree, and a fixed set of settings is
 * exported and imported as preferences.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorriTia.Core;

/// <summary>
/// The root directory holds the sync state and the folder that receives downloaded media.
/// </summary>
public sealed class CloudSync(CloudClient api, CloudConnection connection, string root, LibraryStore library)
{
	/// <summary>
	/// Holds the local-to-remote mappings and the change-feed cursor for this root and connection.
	/// </summary>
	readonly CloudStateStore state = new(root, connection);

	string Path(string suffix) => CloudClient.Workspace(connection, suffix);

	/// <summary>
	/// The fingerprint is the uppercase hex SHA-256 of the JSON form, so a change to any serialized
	/// property gives a different hash.
	/// </summary>
	static string Hash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
	/// <summary>
	/// Returns "" for null or empty input, otherwise at most the first length characters, e.g.
	/// Clip("abcdef", 4) gives "abcd".
	/// </summary>
	static string Clip(string s, int length) => string.IsNullOrEmpty(s) ? "" : s.Length <= length ? s : s[..length];
	/// <summary>
	/// Keeps only absolute http or https URLs, clipped to 4096 characters. Relative URLs, other
	/// schemes and empty strings become null.
	/// </summary>
	static string? Url(string s) => Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme is "http" or "https") ? Clip(s, 4096) : null;

	/// <summary>
	/// Builds the upload or patch body and caps every field. Tags are split on commas, trimmed,
	/// stripped of empties and limited to 30 of 80 characters each, so "a, ,b" becomes ["a","b"].
	/// Activity is limited to 2000 entries, and the capture time is sent as UTC round-trip ISO
	/// 8601.
	/// </summary>
	public static object Metadata(ScreenshotRecord r, string folder, long revision = 0)
	{
		var tags = r.Tags.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Take(30).Select(x => Clip(x, 80)).ToArray();
		var activity = r.Activity.Take(2000).Select(a => new { app_name = Clip(a.AppName, 160), window_title = Clip(a.WindowTitle, 2048), url = Url(a.Url), start_seconds = a.StartSeconds, end_seconds = a.EndSeconds }).ToArray();
		return new { id = CloudClient.Id(r.Id), revision, title = Clip(r.Title, 255), folder_id = folder, category = Clip(r.Category, 100), app_name = Clip(r.AppName, 160), window_title = Clip(r.WindowTitle, 2048), source_url = Url(r.Url), tags, ocr_text = Clip(r.OcrText, 100_000), description = Clip(r.Description, 10_000), is_favorite = r.Favorite, captured_at = r.CreatedAt.ToUniversalTime().ToString("O"), duration_seconds = r.DurationSeconds, activity };
	}

	/// <summary>
	/// Covers the metadata with the local folder id plus the deleted flag, so editing, moving or
	/// trashing a record all count as changes. File bytes are not part of it.
	/// </summary>
	static string Fingerprint(ScreenshotRecord r) => Hash(new { meta = Metadata(r, r.FolderId), r.Deleted });
	/// <summary>
	/// Only the name and parent take part, so other folder fields never trigger a push.
	/// </summary>
	static string Fingerprint(ScreenshotFolder f) => Hash(new { f.Name, f.ParentId });

	public async Task SynchronizeAsync(IProgress<string>? progress = null, CancellationToken ct = default)
	{
		// Both a confirmed selection and a configured upload scope are required.
		if (!connection.SyncSelectionConfirmed || !state.UploadScopeConfigured)
			throw new InvalidOperationException("CloudChooseScope");
		// Folders go first so EnsureMediaAsync can resolve each record's remote folder id.
		await PushFoldersAsync(ct).ConfigureAwait(false);
		var count = 0;
		// The first pass covers live records and the second covers trashed ones, 100 per page.
		foreach (var trash in new[] { false, true })
		{
			var offset = 0;
			while (true)
			{
				var records = library.Query(new("", false, trash, "", Limit: 100, Offset: offset));
				if (records.Count == 0) break;
				foreach (var record in records)
				{
					ct.ThrowIfCancellationRequested();
					// Records outside the upload scope are skipped. A trashed record is sent only
					// if it already has a media mapping, so its deletion can reach the server.
					if (state.CanUpload(record.Id) && ((!record.Deleted) || state.Find("media", record.Id, false) is not null))
						await EnsureMediaAsync(record, ct).ConfigureAwait(false);
					// The count includes every record visited, skipped ones too.
					if (progress is not null) progress.Report((++count).ToString(CultureInfo.InvariantCulture));
				}
				offset += 100;
			}
		}
		// Pulling after pushing lets the fingerprints written by the push serve as the baseline
		// for the pull's conflict checks.
		await PullAsync(ct).ConfigureAwait(false);
		var storage = await api.SendAsync(HttpMethod.Get, Path("/storage"), ct: ct).ConfigureAwait(false);
		connection.UsedBytes = CloudClient.Number(storage, "used_bytes");
		connection.LimitBytes = CloudClient.Number(storage, "limit_bytes");
		connection.LastSync = DateTimeOffset.UtcNow;
		connection.Save(root);
	}

	/// <summary>
	/// With shareFolders, only those folders are pushed and nothing is deleted remotely. After a
	/// confirmed selection without existing captures, the set is the mapped folders plus the
	/// folders of uploadable live records, with their ancestors. Otherwise every local folder is
	/// pushed.
	/// </summary>
	public async Task PushFoldersAsync(CancellationToken ct = default, ISet<string>? shareFolders = null)
	{
		var pending = library.Folders();
		var all = pending.ToDictionary(f => f.Id);
		if (shareFolders is not null)
			pending = pending.Where(f => shareFolders.Contains(f.Id)).ToList();
		else if (connection.SyncSelectionConfirmed && !connection.IncludeExistingCaptures)
		{
			// Mapped folders start the set so they keep receiving updates.
			var needed = state.All("folder").Select(m => m.LocalId).ToHashSet();
			for (var offset = 0; ; offset += 100)
			{
				var records = library.Query(new("", false, false, "", Limit: 100, Offset: offset));
				if (records.Count == 0) break;
				foreach (var record in records)
					if (state.CanUpload(record.Id) && record.FolderId.Length > 0)
						needed.Add(record.FolderId);
			}
			foreach (var start in needed.ToArray())
			{
				var id = start;
				// The ancestor walk stops after 33 levels, which also ends a parent cycle.
				for (var depth = 0; depth < 33 && all.TryGetValue(id, out var folder) && folder.ParentId.Length > 0; depth++)
				{
					needed.Add(folder.ParentId);
					id = folder.ParentId;
				}
			}
			pending = pending.Where(f => needed.Contains(f.Id)).ToList();
		}
		// A folder is sent only once its parent is mapped, so each round adds at least one level.
		// A round with no progress throws "CloudConflict", for example when a parent is neither
		// pending nor mapped.
		for (var round = 0; pending.Count > 0 && round < 33; round++)
		{
			var progress = false;
			foreach (var f in pending.ToArray())
			{
				var parent = f.ParentId.Length == 0 ? null : state.Find("folder", f.ParentId, false);
				if (f.ParentId.Length > 0 && parent is null) continue;
				var mapping = state.Find("folder", f.Id, false);
				var fp = Fingerprint(f);
				if (mapping is null || mapping.Fingerprint != fp)
				{
					// New folders are created with POST. Mapped ones are patched with the stored
					// revision.
					var url = mapping is null ? Path("/folders") : Path("/folders/" + mapping.RemoteId);
					var body = new { id = CloudClient.Id(f.Id), name = Clip(f.Name, 120), parent_id = parent?.RemoteId, revision = mapping?.Revision ?? 0 };
					var response = await api.SendAsync(mapping is null ? HttpMethod.Post : HttpMethod.Patch, url, body, ct).ConfigureAwait(false);
					// A response carrying deleted_at is treated as a conflict.
					if (response["deleted_at"] is not null) throw CloudClient.Failure(HttpStatusCode.Conflict);
					state.Save(new("folder", f.Id, CloudClient.Text(response, "id"), CloudClient.Number(response, "revision"), fp, false));
				}
				pending.Remove(f); progress = true;
			}
			if (!progress) throw new InvalidOperationException("CloudConflict");
		}
		// Only in a full push: mapped folders whose local folder is gone are deleted remotely and
		// kept in the state marked deleted.
		foreach (var mapped in state.All("folder").Where(m => shareFolders is null && !m.Deleted && !all.ContainsKey(m.LocalId)))
		{
			await api.SendAsync(HttpMethod.Delete, Path("/folders/" + mapped.RemoteId), new { revision = mapped.Revision }, ct).ConfigureAwait(false);
			state.Save(mapped with { Deleted = true });
		}
	}

	/// <summary>
	/// Returns the remote media id, uploading, patching, deleting or restoring as the mapping and
	/// fingerprint require.
	/// </summary>
	public async Task<string> EnsureMediaAsync(ScreenshotRecord r, CancellationToken ct = default)
	{
		var mapped = state.Find("media", r.Id, false); var fp = Fingerprint(r);
		// Null when the record has no folder or its folder is unmapped.
		var folder = r.FolderId.Length > 0 ? state.Find("folder", r.FolderId, false)?.RemoteId : null;
		if (mapped is null)
		{
			// A trashed record with no remote copy cannot be uploaded.
			if (r.Deleted) throw new InvalidOperationException("CloudInvalidInput");
			var response = await api.UploadAsync(connection, r, Metadata(r, folder), ct).ConfigureAwait(false);
			if (response["deleted_at"] is not null) throw CloudClient.Failure(HttpStatusCode.Conflict);
			mapped = new("media", r.Id, CloudClient.Text(response, "id"), CloudClient.Number(response, "revision"), fp, false);
			state.Save(mapped);
			return mapped.RemoteId;
		}
		// An unchanged fingerprint needs no network call.
		if (mapped.Fingerprint == fp) return mapped.RemoteId;
		var remote = await api.SendAsync(HttpMethod.Get, Path("/media/" + mapped.RemoteId), ct: ct).ConfigureAwait(false);
		// The remote revision must still equal the one last synced, otherwise the remote copy
		// changed and a conflict is raised.
		if (CloudClient.Number(remote, "revision") != mapped.Revision) throw CloudClient.Failure(HttpStatusCode.Conflict);
		if (r.Deleted)
		{
			await api.SendAsync(HttpMethod.Delete, Path("/media/" + mapped.RemoteId), new { revision = mapped.Revision }, ct).ConfigureAwait(false);
			// The remote revision after the delete is taken to be the stored one plus one.
			state.Save(mapped with { Revision = mapped.Revision + 1, Fingerprint = fp, Deleted = true });
			return mapped.RemoteId;
		}
		var revision = mapped.Revision;
		// A mapping marked deleted is restored first, and the patch uses the revision the restore
		// returns, e.g. stored 5, restore returns 6, patch sent with 6.
		if (mapped.Deleted) revision = CloudClient.Number(await api.SendAsync(HttpMethod.Post, Path("/media/" + mapped.RemoteId + "/restore"), new { revision = mapped.Revision }, ct).ConfigureAwait(false), "revision");
		var response2 = await api.SendAsync(HttpMethod.Patch, Path("/media/" + mapped.RemoteId), Metadata(r, folder, revision), ct).ConfigureAwait(false);
		state.Save(mapped with { Revision = CloudClient.Number(response2, "revision"), Fingerprint = fp, Deleted = false });
		return mapped.RemoteId;
	}

	/// <summary>
	/// Applies the remote folder tree to the library in the same level-by-level way as the push,
	/// matching by remote id.
	/// </summary>
	async Task PullFoldersAsync(CancellationToken ct)
	{
		var folders = (await api.SendAsync(HttpMethod.Get, Path("/folders"), ct: ct).ConfigureAwait(false)).AsArray().Select(f => f!).ToList();
		var localById = library.Folders().ToDictionary(f => f.Id);
		// A folder is handled only once its parent is mapped. Because mappings are saved
		// immediately, a child later in the same pass can still be handled. Anything left after 33
		// passes throws "CloudConflict".
		for (var depth = 0; folders.Count > 0 && depth < 33; depth++)
		{
			foreach (var folder in folders.ToArray())
			{
				var rid = CloudClient.Text(folder, "id");
				var parentRid = CloudClient.Text(folder, "parent_id");
				var parent = parentRid.Length == 0 ? null : state.Find("folder", parentRid, true);
				if (parentRid.Length > 0 && parent is null) continue;
				var mapping = state.Find("folder", rid, true);
				var lid = mapping?.LocalId ?? Guid.NewGuid().ToString("N");
				var name = Clip(CloudClient.Text(folder, "name"), 120);
				var localFolder = localById.GetValueOrDefault(lid);
				// A mapped folder edited locally since the last sync raises a conflict instead of
				// being overwritten.
				if (mapping is not null && localFolder is not null && Fingerprint(localFolder) != mapping.Fingerprint)
					throw CloudClient.Failure(HttpStatusCode.Conflict);
				try { library.SaveFolder(name, lid, parent?.LocalId ?? ""); }
				catch (ArgumentException e) when (e.Message == "FolderExists") { name = Clip(name, 106) + " (" + rid[..8] + ")"; library.SaveFolder(name, lid, parent?.LocalId ?? ""); }
				// The fingerprint is recorded from the name actually saved, including any suffix.
				state.Save(new("folder", lid, rid, CloudClient.Number(folder, "revision"), Fingerprint(new ScreenshotFolder(lid, name, 0, parent?.LocalId ?? "", 0, 0, 0, 0)), false));
				folders.Remove(folder);
			}
		}
		if (folders.Count > 0) throw new InvalidOperationException("CloudConflict");
	}

	async Task PullAsync(CancellationToken ct)
	{
		await PullFoldersAsync(ct).ConfigureAwait(false);
		do
		{
			// The cursor lives in the state store, so each sync resumes where the last one ended.
			var result = await api.SendAsync(HttpMethod.Get, Path("/sync?limit=100&cursor=" + state.Cursor), ct: ct).ConfigureAwait(false);
			foreach (var change in result["changes"]!.AsArray())
			{
				ct.ThrowIfCancellationRequested();
				var type = CloudClient.Text(change, "type"); var id = CloudClient.Text(change, "id"); var operation = CloudClient.Text(change, "operation");
				var mapped = state.Find(type, id, remote: true); var revision = CloudClient.Number(change, "revision");
				if (type == "folder")
				{
					// Folder upserts were already applied by PullFoldersAsync, so only removals
					// are handled here.
					if (operation != "upsert" && mapped is not null && !mapped.Deleted)
					{
						library.RemoveCloudFolder(mapped.LocalId);
						state.Save(mapped with { Revision = revision, Deleted = true });
					}
					continue;
				}
				var existing = mapped is null ? null : library.FindById(mapped.LocalId);
				// The pull stops with a conflict when the server has a newer revision and the
				// local record was changed since the last sync.
				if (mapped is not null && existing is not null && revision > mapped.Revision && Fingerprint(existing) != mapped.Fingerprint) throw CloudClient.Failure(HttpStatusCode.Conflict);
				// A removal moves the local record to trash. Storing a fingerprint that includes
				// Deleted=true keeps the next push from sending the delete back.
				if (operation != "upsert") { if (existing is not null) { existing.Deleted = true; library.Save(existing); state.Save(mapped! with { Revision = revision, Deleted = true, Fingerprint = Fingerprint(existing) }); } continue; }
				// Revisions already applied are skipped, but a mapped record missing locally is
				// fetched again.
				if (mapped is not null && mapped.Revision >= revision && existing is not null) continue;
				var data = change["data"]!; var local = mapped?.LocalId ?? Guid.NewGuid().ToString("N");
				// Only these MIME types are accepted, and any other aborts the pull.
				var mime = CloudClient.Text(data, "mime_type"); var ext = mime switch { "image/png" => ".png", "image/jpeg" => ".jpg", "image/gif" => ".gif", "image/webp" => ".webp", "video/mp4" => ".mp4", "video/webm" => ".webm", _ => throw new InvalidDataException("CloudInvalidInput") };
				// Existing records keep their file path. New ones go to
				// root/cloud-media/<workspace id>/<remote id><extension>.
				var destination = existing?.FilePath ?? System.IO.Path.Combine(root, "cloud-media", CloudClient.Id(connection.WorkspaceId), CloudClient.Id(id) + ext);
				// The expected SHA-256 and size are passed to the download, which is skipped when
				// the file exists.
				if (!File.Exists(destination)) await api.DownloadAsync(connection, id, destination, CloudClient.Text(data, "sha256"), CloudClient.Number(data, "size_bytes"), ct).ConfigureAwait(false);
				// The record is rebuilt from the remote data, keeping the local thumbnail and
				// upload URL. An unmapped remote folder puts it at the library root.
				var remoteFolder = CloudClient.Text(data, "folder_id"); var record = new ScreenshotRecord { Id = local, FilePath = destination, Title = CloudClient.Text(data,"title"), WindowTitle=CloudClient.Text(data,"window_title"), AppName=CloudClient.Text(data,"app_name"), Url=CloudClient.Text(data,"source_url"), Category=CloudClient.Text(data,"category"), Tags=string.Join(", ",data["tags"]!.AsArray().Select(x=>x!.GetValue<string>())), OcrText=CloudClient.Text(data,"ocr_text"), Description=CloudClient.Text(data,"description"), CreatedAt=DateTimeOffset.Parse(CloudClient.Text(data,"captured_at"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal), Width=(int)CloudClient.Number(data,"width"), Height=(int)CloudClient.Number(data,"height"), Favorite=data["is_favorite"]!.GetValue<bool>(), MediaKind=CloudClient.Text(data,"kind"), DurationSeconds=data["duration_seconds"]!.GetValue<double>(), FolderId=remoteFolder.Length == 0 ? "" : state.Find("folder", remoteFolder, true)?.LocalId ?? "", InLibrary=true, ThumbnailPath=existing?.ThumbnailPath ?? "", UploadUrl=existing?.UploadUrl ?? "", Activity=data["activity"]!.AsArray().Select(a=>new RecordingActivityEntry{AppName=CloudClient.Text(a,"app_name"),WindowTitle=CloudClient.Text(a,"window_title"),Url=CloudClient.Text(a,"url"),StartSeconds=a["start_seconds"]!.GetValue<double>(),EndSeconds=a["end_seconds"]?.GetValue<double>()??0}).ToList() };
				// A record that already exists keeps its local capture time.
				if (existing is not null) record.CreatedAt = existing.CreatedAt;
				// The fingerprint comes from the record as saved, so the next push does not
				// re-upload it.
				library.Save(record); state.Save(new("media", local, id, revision, Fingerprint(record), false));
			}
			// The cursor advances only after a page's changes are applied, and paging ends when
			// has_more is false.
			state.Cursor = CloudClient.Number(result, "next_cursor"); if (!result["has_more"]!.GetValue<bool>()) break;
		} while (true);
	}

	/// <summary>
	/// Shares either one record or a folder with its descendants, and returns the share URL the
	/// server sends back.
	/// </summary>
	public async Task<string> ShareAsync(ScreenshotRecord? record, string? folderId, string? password, DateTimeOffset? expires, bool download, CancellationToken ct = default)
	{
		var folders = library.Folders(); var byId = folders.ToDictionary(f=>f.Id); HashSet<string> selected=new();
		// For a record share, the record's folder takes precedence over folderId.
		var start = record?.FolderId ?? folderId ?? "";
		if (start.Length > 0) { if (!byId.ContainsKey(start)) throw new InvalidOperationException("CloudInvalidInput"); selected.Add(start); }
		if (record is null)
		{
			if (selected.Count == 0) throw new InvalidOperationException("CloudInvalidInput");
			// Repeats until no pass adds a child, collecting the whole subtree of the chosen
			// folder.
			var changed = true;
			while (changed)
			{
				changed = false;
				foreach (var folder in folders)
					if (selected.Contains(folder.ParentId) && selected.Add(folder.Id)) changed = true;
			}
		}
		// Ancestors are pushed so the remote parent chain exists, but media is uploaded only for
		// the selected folders.
		var toUpload = new HashSet<string>(selected);
		foreach (var initial in selected)
		{
			var current = initial;
			for (var depth = 0; depth < 33 && byId.TryGetValue(current, out var folder) && folder.ParentId.Length > 0; depth++)
			{
				toUpload.Add(folder.ParentId);
				current = folder.ParentId;
			}
		}
		await PushFoldersAsync(ct, toUpload).ConfigureAwait(false); string? remoteMedia=null; string? remoteFolder=null;
		if (record is not null) remoteMedia = await EnsureMediaAsync(record, ct).ConfigureAwait(false);
		else
		{
			if (folderId is null || state.Find("folder", folderId, false) is null) throw new InvalidOperationException("CloudInvalidInput");
			foreach (var localFolder in selected)
				for (var offset = 0; ; offset += 100)
				{
					var records = library.Query(new("", false, false, "", FolderId: localFolder, Limit: 100, Offset: offset));
					if (records.Count == 0) break;
					// Every live record in the selected folders is uploaded, whatever the sync
					// scope.
					foreach (var r in records) await EnsureMediaAsync(r, ct).ConfigureAwait(false);
				}
			remoteFolder = state.Find("folder", folderId, false)!.RemoteId;
		}
		// A blank password becomes null, and the expiry is sent as UTC ISO 8601.
		var body = new { media_id=remoteMedia, folder_id=remoteFolder, password=string.IsNullOrWhiteSpace(password)?null:password, expires_at=expires?.ToUniversalTime().ToString("O"), allow_download=download };
		var result = await api.SendAsync(HttpMethod.Post, Path("/shares"), body, ct).ConfigureAwait(false);
		var url = CloudClient.Text(result,"url");
		// Only an absolute https URL, or an http URL to a loopback host, is accepted.
		if (!Uri.TryCreate(url,UriKind.Absolute,out var parsed) || !(parsed.Scheme=="https" || (parsed.Scheme=="http" && parsed.IsLoopback))) throw new InvalidOperationException("CloudInvalidInput");
		return url;
	}

	/// <summary>
	/// Exports only these settings, with seconds clamped to 1–120 and the delay to 0–10. Language
	/// is added only when supported.
	/// </summary>
	public static object SafePreferences(AppSettings s)
	{
		var d = new Dictionary<string, object>
		{
			["theme"] = s.Theme, ["include_cursor"] = s.IncludeCursor, ["enable_ocr"] = s.EnableOcr,
			["save_window_title"] = s.SaveWindowTitle, ["save_browser_url"] = s.SaveBrowserUrl,
			["popup_auto_close"] = s.PopupAutoClose,
			["popup_auto_close_seconds"] = Math.Clamp(s.PopupAutoCloseSeconds, 1, 120),
			["capture_delay_seconds"] = Math.Clamp(s.CaptureDelaySeconds, 0, 10)
		};
		if (CloudClient.SupportsLocale(s.Language)) d["language"] = s.Language;
		return d;
	}

	public static void ApplySafePreferences(AppSettings s, JsonNode p)
	{
		// Language changes only when both the current and the incoming values are supported.
		if (CloudClient.SupportsLocale(s.Language) && p["language"] is JsonNode l && CloudClient.SupportsLocale(l.GetValue<string>())) s.Language = l.GetValue<string>();
		// Keys that are missing leave the matching setting unchanged.
		if (p["theme"] is JsonNode t) s.Theme = ThemePreference.Normalize(t.GetValue<string>());
		if (p["include_cursor"] is JsonNode c) s.IncludeCursor = c.GetValue<bool>();
		if (p["enable_ocr"] is JsonNode o) s.EnableOcr = o.GetValue<bool>();
		if (p["save_window_title"] is JsonNode w) s.SaveWindowTitle = w.GetValue<bool>();
		if (p["save_browser_url"] is JsonNode u) s.SaveBrowserUrl = u.GetValue<bool>();
		if (p["popup_auto_close"] is JsonNode popup) s.PopupAutoClose = popup.GetValue<bool>();
		// Incoming values are clamped like the export, so 300 becomes 120.
		if (p["popup_auto_close_seconds"] is JsonNode seconds) s.PopupAutoCloseSeconds = Math.Clamp(seconds.GetValue<int>(), 1, 120);
		if (p["capture_delay_seconds"] is JsonNode delay) s.CaptureDelaySeconds = Math.Clamp(delay.GetValue<int>(), 0, 10);
	}
}
