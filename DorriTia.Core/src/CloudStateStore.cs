/*
 * Keeps local SQLite bookkeeping for cloud sync: per-type mappings between local and remote ids,
 * each with a revision, fingerprint and deleted flag, plus a key/value state table holding the
 * sync cursor and an upload-scope flag. Every member opens its own short-lived connection.
 * CanUpload returns false until ConfigureUploads has run, which records which existing library
 * items must stay local.
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace DorriTia.Core;

public sealed class CloudStateStore
{
    private readonly string connectionString;
    public CloudStateStore(string root, CloudConnection connection)
    {
        // The file name is the hex SHA-256 of "origin|user|workspace", so a change in any of the
        // three opens a separate database.
        string scope = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(CloudClient.ValidateServer(CloudRouting.SyncScopeOrigin(connection)).AbsoluteUri + "|" + CloudClient.Id(connection.UserId) + "|" + CloudClient.Id(connection.WorkspaceId))));
        Directory.CreateDirectory(Path.Combine(root, "cloud"));
        connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(root, "cloud", scope + ".db"), Pooling = false }.ToString();
        using var db = Open();
        // Rows are keyed by (type, local_id), and remote_id is unique per type, so mapping one
        // remote id to a second local id of the same type fails in Save.
        using var c = db.CreateCommand(); c.CommandText = "CREATE TABLE IF NOT EXISTS mappings(type TEXT NOT NULL,local_id TEXT NOT NULL,remote_id TEXT NOT NULL,revision INTEGER NOT NULL,fingerprint TEXT NOT NULL,deleted INTEGER NOT NULL,PRIMARY KEY(type,local_id),UNIQUE(type,remote_id)); CREATE TABLE IF NOT EXISTS state(key TEXT PRIMARY KEY,value TEXT NOT NULL);"; c.ExecuteNonQuery();
    }
    private SqliteConnection Open() { SqliteConnection db = new(connectionString); db.Open(); return db; }

    public void ConfigureUploads(LibraryStore library, bool includeExisting)
    {
        using var db = Open();
        using var transaction = db.BeginTransaction(); using var c = db.CreateCommand(); c.Transaction = transaction;
        // The table is created here rather than in the constructor and emptied on each call, so
        // only the latest configuration counts; CanUpload reads it only after the flag exists.
        c.CommandText = "CREATE TABLE IF NOT EXISTS excluded_uploads(local_id TEXT PRIMARY KEY); DELETE FROM excluded_uploads;"; c.ExecuteNonQuery();
        if (!includeExisting)
        {
            // Both normal and trashed items are covered.
            foreach (bool trash in new[] { false, true })
            {
                // Pages of 100 are read until an empty page comes back; with 250 records the
                // offsets are 0, 100, 200, then 300 returns nothing and stops.
                for (int offset = 0; ; offset += 100)
                {
                    List<ScreenshotRecord> page = library.Query(new LibraryFilter("", false, trash, "", null, null, "", "", 0, 100, offset));
                    if (page.Count == 0) break;
                    foreach (ScreenshotRecord record in page)
                    {
                        // OR IGNORE lets an id that shows up twice across pages pass without
                        // error.
                        c.CommandText = "INSERT OR IGNORE INTO excluded_uploads VALUES($id)";
                        c.Parameters.Clear(); c.Parameters.AddWithValue("$id", record.Id); c.ExecuteNonQuery();
                    }
                }
            }
        }
        // The flag is set inside the same transaction, so a failure commits neither the exclusions
        // nor the flag.
        c.CommandText = "INSERT INTO state VALUES('upload_scope','1') ON CONFLICT(key) DO UPDATE SET value='1'"; c.Parameters.Clear(); c.ExecuteNonQuery(); transaction.Commit();
    }
    public bool UploadScopeConfigured { get { using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT value FROM state WHERE key='upload_scope'"; return c.ExecuteScalar() as string == "1"; } }
    public bool CanUpload(string localId)
    {
        if (!UploadScopeConfigured) return false;
        // Media that already has a mapping stays uploadable even if its id is excluded.
        if (Find("media", localId) is not null) return true;
        using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT count(*) FROM excluded_uploads WHERE local_id=$id"; c.Parameters.AddWithValue("$id", localId);
        // Ids absent from the exclusion list are allowed; with includeExisting the list is empty,
        // so every id passes.
        return Convert.ToInt64(c.ExecuteScalar()) == 0;
    }
    /// <summary>
    /// Only the column name is spliced into the SQL; values stay parameterised. The key constraints
    /// allow at most one match, else null.
    /// </summary>
    public CloudMapping? Find(string type, string id, bool remote = false) { using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT type,local_id,remote_id,revision,fingerprint,deleted FROM mappings WHERE type=$type AND " + (remote ? "remote_id" : "local_id") + "=$id"; c.Parameters.AddWithValue("$type", type); c.Parameters.AddWithValue("$id", id); using var r = c.ExecuteReader(); return r.Read() ? new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetString(4), r.GetBoolean(5)) : null; }
    /// <summary>
    /// Upsert on (type, local_id): the type and local id stay fixed and the other columns are
    /// overwritten.
    /// </summary>
    public void Save(CloudMapping m) { using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "INSERT INTO mappings VALUES($type,$local,$remote,$revision,$fingerprint,$deleted) ON CONFLICT(type,local_id) DO UPDATE SET remote_id=$remote,revision=$revision,fingerprint=$fingerprint,deleted=$deleted"; c.Parameters.AddWithValue("$type", m.Type); c.Parameters.AddWithValue("$local", m.LocalId); c.Parameters.AddWithValue("$remote", m.RemoteId); c.Parameters.AddWithValue("$revision", m.Revision); c.Parameters.AddWithValue("$fingerprint", m.Fingerprint); c.Parameters.AddWithValue("$deleted", m.Deleted); c.ExecuteNonQuery(); }
    public List<CloudMapping> All(string type) { using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT type,local_id,remote_id,revision,fingerprint,deleted FROM mappings WHERE type=$type"; c.Parameters.AddWithValue("$type", type); using var r = c.ExecuteReader(); List<CloudMapping> rows = new(); while (r.Read()) rows.Add(new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetString(4), r.GetBoolean(5))); return rows; }
    /// <summary>
    /// A missing or unparsable cursor reads as 0; it is stored as invariant-culture text so parsing
    /// does not depend on locale.
    /// </summary>
    public long Cursor { get { using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT value FROM state WHERE key='cursor'"; return long.TryParse(c.ExecuteScalar() as string, out long v) ? v : 0; } set { using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "INSERT INTO state VALUES('cursor',$value) ON CONFLICT(key) DO UPDATE SET value=$value"; c.Parameters.AddWithValue("$value", value.ToString(System.Globalization.CultureInfo.InvariantCulture)); c.ExecuteNonQuery(); } }
}
