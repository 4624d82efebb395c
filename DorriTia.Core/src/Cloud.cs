/*
 * Holds cloud account state, stored as cloud.json in a given folder, together with an exception
 * that carries an HTTP status code. Load returns fresh defaults when the file is missing or
 * deserializes to null. Save writes indented JSON.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace DorriTia.Core;

public sealed class CloudConnection
{
    public string Server { get; set; } = "https://cloud.example";
    public string ServerCode { get; set; } = "";
    public string AccountServerCode { get; set; } = "";
    public string StorageServerUuid { get; set; } = "";
    public string AccountStorageServerUuid { get; set; } = "";
    public string IdentityServer { get; set; } = "";
    public string ProtectedToken { get; set; } = "";
    public string UserId { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>
    /// The default limit is 2 × 1024³ = 2147483648 bytes.
    /// </summary>
    public long LimitBytes { get; set; } = 2L * 1024 * 1024 * 1024;
    public long UsedBytes { get; set; }
    public bool AutoSync { get; set; }
    public bool SyncSelectionConfirmed { get; set; }
    public bool IncludeExistingCaptures { get; set; }
    public DateTimeOffset? LastSync { get; set; }
    /// <summary>
    /// Requires a non-empty token and a UserId and WorkspaceId that both parse as GUIDs. Email is
    /// not considered.
    /// </summary>
    public bool Connected => ProtectedToken.Length > 0 && Guid.TryParse(UserId, out _) && Guid.TryParse(WorkspaceId, out _);
    public static CloudConnection Load(string root)
    {
        var path = Path.Combine(root, "cloud.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<CloudConnection>(File.ReadAllText(path)) ?? new() : new();
    }
    public void Save(string root)
    {
        Directory.CreateDirectory(root);
        // The JSON is written to a .tmp file first and then moved over cloud.json with overwrite,
        // so a failed write leaves the earlier file in place.
        var path = Path.Combine(root, "cloud.json"); File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); File.Move(path + ".tmp", path, true);
    }
}
/// <summary>
/// StatusCode holds the HTTP status that goes with the failure message.
/// </summary>
public sealed class CloudException(string message, int statusCode) : Exception(message) { public int StatusCode { get; } = statusCode; }
