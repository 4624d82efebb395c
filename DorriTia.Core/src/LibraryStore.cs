/*
 * Keeps screenshot and recording records in a SQLite file under a given root folder, with
 * full-text search tables, a per-item app list and a folder tree kept beside the main table. The
 * constructor creates or upgrades the schema on every start, first copying the database to a
 * versioned backup file for each kind of upgrade it is about to run, when that backup does not
 * exist yet. Each public method opens its own connection through Open and disposes it before
 * returning. Writes that touch several tables run in one transaction. SaveMany keeps search_index,
 * search_substrings and media_apps in step with screenshots through the shared rowid and id.
 * FilterSql builds the WHERE clause that both Query and Counts use.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace DorriTia.Core;

public sealed class LibraryStore
{
    /// <summary>
    /// Built once in the constructor. Pooling is off, so disposing a connection closes the database
    /// file instead of parking it in a pool.
    /// </summary>
    private readonly string connectionString;

    public LibraryStore(string root)
    {
        Directory.CreateDirectory(root);
        connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(root, "library.db"), Pooling = false }.ToString();
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Every statement here is IF NOT EXISTS, so running it against an existing library is
        // harmless. journal_mode=DELETE removes the rollback journal after each transaction
        // instead of keeping a write-ahead log beside library.db. The unicode61 tokenizer with
        // remove_diacritics 2 lets an unaccented search term match accented text.
        cmd.CommandText = """
        PRAGMA journal_mode=DELETE;
        CREATE TABLE IF NOT EXISTS screenshots (
          id TEXT PRIMARY KEY, path TEXT NOT NULL, title TEXT NOT NULL, window_title TEXT NOT NULL,
          app TEXT NOT NULL, url TEXT NOT NULL, category TEXT NOT NULL, tags TEXT NOT NULL,
          ocr TEXT NOT NULL, description TEXT NOT NULL, created TEXT NOT NULL,
          width INTEGER NOT NULL, height INTEGER NOT NULL, favorite INTEGER NOT NULL,
          deleted INTEGER NOT NULL, ai INTEGER NOT NULL);
        CREATE VIRTUAL TABLE IF NOT EXISTS search_index USING fts5(id UNINDEXED, title, window_title, app, url, category, tags, ocr, description, tokenize='unicode61 remove_diacritics 2');
        CREATE INDEX IF NOT EXISTS idx_created ON screenshots(created DESC);
        """;
        cmd.ExecuteNonQuery();
        // table_info returns one row per column, with the name at ordinal 1. The list is captured
        // before any ALTER below, so every later check sees the schema as it was when the store
        // was opened.
        using var inspect = c.CreateCommand(); inspect.CommandText = "PRAGMA table_info(screenshots)";
        var columns = new List<string>();
        using (var table = inspect.ExecuteReader()) while (table.Read()) columns.Add(table.GetString(1));
        var backup = Path.Combine(root, "library.v1.backup.db");
        // A missing folder_id marks the oldest schema. The whole database is copied once, and an
        // existing backup file is never overwritten.
        if (!columns.Contains("folder_id") && !File.Exists(backup))
            using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = backup, Pooling = false }.ToString())) { destination.Open(); c.BackupDatabase(destination); }
        var folderColumns = c.CreateCommand();
        try
        {
            // For a database that has no folders table yet, table_info returns no rows and
            // folderNames stays empty.
            folderColumns.CommandText = "PRAGMA table_info(folders)"; var folderNames = new List<string>();
            using (var reader = folderColumns.ExecuteReader()) while (reader.Read()) folderNames.Add(reader.GetString(1));
            var treeBackup = Path.Combine(root, "library.v2.backup.db");
            // Count > 0 limits this backup to a folders table that exists but still lacks
            // parent_id. A database with no folders table at all was already copied to the v1
            // backup above.
            if (folderNames.Count > 0 && !folderNames.Contains("parent_id") && !File.Exists(treeBackup))
                using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = treeBackup, Pooling = false }.ToString())) { destination.Open(); c.BackupDatabase(destination); }
            if (columns.Contains("folder_id") && !columns.Contains("media_kind") && !File.Exists(Path.Combine(root, "library.v3.backup.db")))
                using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(root, "library.v3.backup.db"), Pooling = false }.ToString())) { destination.Open(); c.BackupDatabase(destination); }
            if (columns.Contains("media_kind") && !columns.Contains("activity_json") && !File.Exists(Path.Combine(root, "library.v4.backup.db")))
                using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(root, "library.v4.backup.db"), Pooling = false }.ToString())) { destination.Open(); c.BackupDatabase(destination); }
            // All column and table upgrades run in one transaction. If a statement fails, the
            // transaction is disposed without Commit and nothing is applied.
            using var transaction = c.BeginTransaction();
            cmd.Transaction = transaction;
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS folders (id TEXT PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE);";
            cmd.ExecuteNonQuery();
            if (!columns.Contains("folder_id"))
            {
                // Turns categories into folders: one folder per category, grouped
                // case-insensitively, with a random 32-hex-digit id. Every row then points at the
                // folder whose name matches its category, or at '' when none does. For example,
                // rows tagged "Work" and "work" end up in the same single folder.
                cmd.CommandText = """
                ALTER TABLE screenshots ADD COLUMN folder_id TEXT NOT NULL DEFAULT '';
                INSERT OR IGNORE INTO folders SELECT lower(hex(randomblob(16))),category FROM screenshots WHERE category<>'' GROUP BY category COLLATE NOCASE;
                UPDATE screenshots SET folder_id=coalesce((SELECT id FROM folders WHERE name=screenshots.category COLLATE NOCASE),'');
                """; cmd.ExecuteNonQuery();
            }
            if (!columns.Contains("upload_url")) { cmd.CommandText = "ALTER TABLE screenshots ADD COLUMN upload_url TEXT NOT NULL DEFAULT '';"; cmd.ExecuteNonQuery(); }
            // SQLite cannot add a UNIQUE constraint with ALTER, so the table is rebuilt and every
            // old folder is copied in as a root folder. folderNames is also empty for a brand-new
            // database, so the folders table created just above is rebuilt here as well. Names
            // become unique per parent and case-insensitive through the column's NOCASE collation.
            if (!folderNames.Contains("parent_id")) { cmd.CommandText = """
            ALTER TABLE folders RENAME TO folders_v2;
            CREATE TABLE folders (id TEXT PRIMARY KEY,name TEXT NOT NULL COLLATE NOCASE,parent_id TEXT NOT NULL DEFAULT '',UNIQUE(parent_id,name));
            INSERT INTO folders(id,name,parent_id) SELECT id,name,'' FROM folders_v2;
            DROP TABLE folders_v2;
            """;cmd.ExecuteNonQuery();}
            // Existing rows become images with no thumbnail and zero duration.
            if (!columns.Contains("media_kind")) { cmd.CommandText = "ALTER TABLE screenshots ADD COLUMN media_kind TEXT NOT NULL DEFAULT 'image'; ALTER TABLE screenshots ADD COLUMN thumbnail TEXT NOT NULL DEFAULT ''; ALTER TABLE screenshots ADD COLUMN duration REAL NOT NULL DEFAULT 0;"; cmd.ExecuteNonQuery(); }
            // The '[]' default lets FindById and Query deserialize old rows into an empty activity
            // list.
            if (!columns.Contains("activity_json")) { cmd.CommandText = "ALTER TABLE screenshots ADD COLUMN activity_json TEXT NOT NULL DEFAULT '[]'; ALTER TABLE screenshots ADD COLUMN activity_search TEXT NOT NULL DEFAULT '';"; cmd.ExecuteNonQuery(); }
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_folder ON screenshots(folder_id); CREATE INDEX IF NOT EXISTS idx_folder_parent ON folders(parent_id);"; cmd.ExecuteNonQuery();
            transaction.Commit();
            // The command is detached from the committed transaction so that it can run statements
            // outside it.
            cmd.Transaction = null;
            cmd.CommandText = "PRAGMA user_version";
            // user_version reads 0 on a database that has never been through this step. Any value
            // below 6 triggers a full rebuild of the derived tables.
            if (Convert.ToInt32(cmd.ExecuteScalar()) < 6)
            {
                var versionBackup = Path.Combine(root, "library.v5.backup.db");
                if (!File.Exists(versionBackup)) using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = versionBackup, Pooling=false }.ToString())) { destination.Open(); c.BackupDatabase(destination); }
                using var migration = c.BeginTransaction(); cmd.Transaction = migration;
                // Rebuilds every table derived from screenshots. Rowids are copied from
                // screenshots so that FilterSql can match search hits by rowid. search_index gets
                // description, a newline, then activity_search, the same shape SaveMany writes.
                // search_substrings uses the trigram tokenizer so that fragments inside words can
                // match. media_apps gets one row per item and app, taken from the app column and
                // from each AppName in activity_json, with the primary key dropping duplicates.
                // Setting user_version inside the transaction means the version only advances if
                // the rebuild commits.
                cmd.CommandText = """
                DELETE FROM search_index;
                INSERT INTO search_index(rowid,id,title,window_title,app,url,category,tags,ocr,description)
                  SELECT rowid,id,title,window_title,app,url,category,tags,ocr,description || char(10) || activity_search FROM screenshots;
                DROP TABLE IF EXISTS search_substrings;
                CREATE VIRTUAL TABLE search_substrings USING fts5(title,url,activity_search,tokenize='trigram');
                INSERT INTO search_substrings(rowid,title,url,activity_search) SELECT rowid,title,url,activity_search FROM screenshots;
                DROP TABLE IF EXISTS media_apps;
                CREATE TABLE media_apps(media_id TEXT NOT NULL,app TEXT NOT NULL,PRIMARY KEY(media_id,app));
                INSERT OR IGNORE INTO media_apps SELECT id,app FROM screenshots WHERE app<>'';
                INSERT OR IGNORE INTO media_apps SELECT s.id,json_extract(j.value,'$.AppName') FROM screenshots s,json_each(s.activity_json) j WHERE coalesce(json_extract(j.value,'$.AppName'),'')<>'';
                CREATE INDEX idx_media_app ON media_apps(app,media_id);
                CREATE INDEX IF NOT EXISTS idx_media_date ON screenshots(deleted,media_kind,created DESC,id);
                CREATE INDEX IF NOT EXISTS idx_active_date ON screenshots(deleted,created DESC,id);
                CREATE INDEX IF NOT EXISTS idx_favorite_date ON screenshots(deleted,favorite,created DESC,id);
                CREATE INDEX IF NOT EXISTS idx_folder_date ON screenshots(folder_id,deleted,created DESC,id);
                CREATE INDEX IF NOT EXISTS idx_title ON screenshots(deleted,title COLLATE NOCASE,id);
                CREATE INDEX IF NOT EXISTS idx_categories ON screenshots(deleted,category);
                CREATE INDEX IF NOT EXISTS idx_favorite_counts ON screenshots(deleted,favorite,media_kind);
                CREATE INDEX IF NOT EXISTS idx_folder_counts ON screenshots(folder_id,deleted,media_kind);
                PRAGMA user_version=6;
                """;
                cmd.ExecuteNonQuery();
                migration.Commit(); cmd.Transaction = null;
            }
        }
        finally { folderColumns.Dispose(); }
    }

    private SqliteConnection Open() { var connection = new SqliteConnection(connectionString); connection.Open(); return connection; }

    public ScreenshotRecord? FindById(string id)
    {
        // Deleted rows are returned too; there is no filter on the deleted column.
        using var c = Open();
        using var command = c.CreateCommand();
        command.CommandText = """
        SELECT id,path,title,window_title,app,url,category,tags,ocr,description,created,width,height,favorite,deleted,ai,folder_id,upload_url,media_kind,thumbnail,duration,activity_json FROM screenshots WHERE id=$id
        """;
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        // Ordinals follow the SELECT list and must stay aligned with it and with the copy in
        // Query. created is stored as a round-trip string and is parsed back with the invariant
        // culture.
        return !reader.Read() ? null : new ScreenshotRecord {
            Id = reader.GetString(0), FilePath = reader.GetString(1), Title = reader.GetString(2), WindowTitle = reader.GetString(3), AppName = reader.GetString(4), Url = reader.GetString(5), Category = reader.GetString(6), Tags = reader.GetString(7), OcrText = reader.GetString(8), Description = reader.GetString(9), CreatedAt = DateTimeOffset.Parse(reader.GetString(10), CultureInfo.InvariantCulture), Width = reader.GetInt32(11), Height = reader.GetInt32(12), Favorite = reader.GetBoolean(13), Deleted = reader.GetBoolean(14), AiProcessed = reader.GetBoolean(15), FolderId = reader.GetString(16), UploadUrl=reader.GetString(17), MediaKind=reader.GetString(18), ThumbnailPath=reader.GetString(19), DurationSeconds=reader.GetDouble(20), Activity=JsonSerializer.Deserialize<List<RecordingActivityEntry>>(reader.GetString(21)) ?? [],
            InLibrary = true };
    }

    /// <summary>
    /// Items and child folders of the removed folder move up to its parent, or to the root when it
    /// has none, before the row itself is deleted. A child whose name is already taken there gets
    /// the start of its id as a suffix, as a pulled folder does. An unknown id changes nothing.
    /// </summary>
    public void RemoveCloudFolder(string id)
    {
        using var c = Open(); using var transaction = c.BeginTransaction(); using var command=c.CreateCommand(); command.Transaction=transaction; command.Parameters.AddWithValue("$id",id);
        // The order matters. Items are moved first, then the direct children are renamed and
        // reparented, and the row is deleted last, so each parent_id subquery still finds the
        // folder. Only direct children move; grandchildren stay under their own parent. For
        // example, if the new parent already has a child named "X", a moved child "X" whose id
        // starts "3f2a1b4c" becomes "X (3f2a1b4c)". Cutting the name at 106 characters keeps the
        // suffixed name within 117 characters.
        command.CommandText="UPDATE screenshots SET folder_id=coalesce((SELECT parent_id FROM folders WHERE id=$id),'') WHERE folder_id=$id; UPDATE folders SET name=CASE WHEN EXISTS(SELECT 1 FROM folders s WHERE s.parent_id=coalesce((SELECT parent_id FROM folders WHERE id=$id),'') AND s.id<>$id AND s.name=folders.name) THEN substr(name,1,106)||' ('||substr(id,1,8)||')' ELSE name END,parent_id=coalesce((SELECT parent_id FROM folders WHERE id=$id),'') WHERE parent_id=$id; DELETE FROM folders WHERE id=$id";command.ExecuteNonQuery();transaction.Commit();
    }

    public void Save(ScreenshotRecord r) => SaveMany([r]);

    /// <summary>
    /// Upserts each record and rewrites its search and app rows. InLibrary is set only after the
    /// whole batch commits, so a failure leaves every flag unchanged.
    /// </summary>
    public void SaveMany(IEnumerable<ScreenshotRecord> records)
    {
        using var c = Open();
        using var transaction = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = transaction;
        var added = new List<ScreenshotRecord>();
        // Parameters are cleared on each pass because AddWithValue would otherwise add the same
        // names again. On conflict, created is not in the update list, so an existing row keeps
        // its original timestamp. folder_id falls back to '' when $folder names no existing
        // folder. Each search row is deleted and reinserted under the screenshots rowid.
        foreach (var r in records) { cmd.Parameters.Clear(); cmd.CommandText = """
        INSERT INTO screenshots (id,path,title,window_title,app,url,category,tags,ocr,description,created,width,height,favorite,deleted,ai,folder_id,upload_url,media_kind,thumbnail,duration,activity_json,activity_search)
        VALUES ($id,$path,$title,$window,$app,$url,$category,$tags,$ocr,$description,$created,$width,$height,$favorite,$deleted,$ai,coalesce((SELECT id FROM folders WHERE id=$folder),''),$upload,$kind,$thumbnail,$duration,$activity,$activitySearch)
        ON CONFLICT(id) DO UPDATE SET path=$path,title=$title,window_title=$window,app=$app,url=$url,category=$category,tags=$tags,ocr=$ocr,description=$description,width=$width,height=$height,favorite=$favorite,deleted=$deleted,ai=$ai,folder_id=excluded.folder_id,upload_url=$upload,media_kind=$kind,thumbnail=$thumbnail,duration=$duration,activity_json=$activity,activity_search=$activitySearch;
        DELETE FROM search_index WHERE rowid=(SELECT rowid FROM screenshots WHERE id=$id);
        INSERT INTO search_index(rowid,id,title,window_title,app,url,category,tags,ocr,description) SELECT rowid,$id,$title,$window,$app,$url,$category,$tags,$ocr,$searchDescription FROM screenshots WHERE id=$id;
        DELETE FROM search_substrings WHERE rowid=(SELECT rowid FROM screenshots WHERE id=$id);
        INSERT INTO search_substrings(rowid,title,url,activity_search) SELECT rowid,$title,$url,$activitySearch FROM screenshots WHERE id=$id;
        DELETE FROM media_apps WHERE media_id=$id;
        INSERT OR IGNORE INTO media_apps SELECT $id,$app WHERE $app<>'';
        INSERT OR IGNORE INTO media_apps SELECT $id,json_extract(value,'$.AppName') FROM json_each($activity) WHERE coalesce(json_extract(value,'$.AppName'),'')<>'';
        """;
        (string name, object value)[] values = [("id",r.Id),("path",r.FilePath),("title",r.Title),("window",r.WindowTitle),("app",r.AppName),("url",r.Url),("category",r.Category),("tags",r.Tags),("ocr",r.OcrText),("description",r.Description),("created",r.CreatedAt.ToUniversalTime().ToString("O")),("width",r.Width),("height",r.Height),("favorite",r.Favorite),("deleted",r.Deleted),("ai",r.AiProcessed)];
        // created is converted to UTC in the "O" format. Every stored value therefore has the same
        // layout, so text comparison in ORDER BY and in the >= $since filter follows time order.
        foreach (var (name, value) in values) cmd.Parameters.AddWithValue("$"+name, value);
        cmd.Parameters.AddWithValue("$folder",r.FolderId);
        cmd.Parameters.AddWithValue("$upload",r.UploadUrl);
        cmd.Parameters.AddWithValue("$kind",r.MediaKind); cmd.Parameters.AddWithValue("$thumbnail",r.ThumbnailPath); cmd.Parameters.AddWithValue("$duration",r.DurationSeconds);
        // A null Activity is replaced on the record itself, so the caller's object also ends up
        // with an empty list.
        r.Activity ??= [];
        var activitySearch = RecordingActivityTimeline.SearchText(r.Activity);
        cmd.Parameters.AddWithValue("$activity",JsonSerializer.Serialize(r.Activity));
        cmd.Parameters.AddWithValue("$activitySearch",activitySearch);
        // Must match the description || char(10) || activity_search shape of the migration, so
        // that rebuilt and freshly saved rows index the same text.
        cmd.Parameters.AddWithValue("$searchDescription",r.Description + "\n" + activitySearch);
        cmd.ExecuteNonQuery(); added.Add(r);
}
        transaction.Commit(); foreach (var r in added) r.InLibrary = true;
    }

    /// <summary>
    /// Appends parameters to cmd, so the caller must run the returned clause on the same command.
    /// Comparing deleted with filter.Trash makes the trash view and the live view exclude each
    /// other.
    /// </summary>
    private static string FilterSql(LibraryFilter filter, SqliteCommand cmd)
    {
        var sql = "deleted=$deleted"; cmd.Parameters.AddWithValue("$deleted", filter.Trash);
        // Matching through media_apps means an item also matches an app that appears only in its
        // recorded activity.
        if (filter.App.Length > 0) { sql += " AND id IN (SELECT media_id FROM media_apps WHERE app=$appFilter)"; cmd.Parameters.AddWithValue("$appFilter", filter.App); }
        if (filter.MediaKind.Length>0) {sql+=" AND media_kind=$mediaKind";cmd.Parameters.AddWithValue("$mediaKind",filter.MediaKind);} if (filter.FavoritesOnly) {sql+=" AND favorite=1";}
        // A null FolderId means any folder, while an empty string selects only items outside every
        // folder.
        if (filter.FolderId != null) { sql += " AND folder_id=$folder"; cmd.Parameters.AddWithValue("$folder", filter.FolderId); }
        if (filter.Category.Length > 0) { sql += " AND category=$category"; cmd.Parameters.AddWithValue("$category", filter.Category); }
        if (filter.Since is not null) { sql += " AND created >= $since"; cmd.Parameters.AddWithValue("$since", filter.Since.Value.ToUniversalTime().ToString("O")); }
        var terms = filter.Query?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
        if (terms.Length > 0) {
            // Queries of three or more runes use the trigram table, which cannot match shorter
            // strings. Shorter queries fall back to a case-insensitive instr scan of the same
            // three columns. Runes are counted so that a character outside the BMP counts once.
            var more = filter.Query.EnumerateRunes().Count() >= 3 ? "SELECT rowid FROM search_substrings WHERE search_substrings MATCH $substring" : "SELECT rowid FROM screenshots WHERE instr(lower(url),lower($raw))>0 OR instr(lower(title),lower($raw))>0 OR instr(lower(activity_search),lower($raw))>0";
            // Each term is quoted with inner quotes doubled and gets a * for prefix matching, and
            // the terms are ANDed. For example, the query red "car becomes "red"* AND """car"*.
            // The result is the union of these token hits and the substring hits.
            sql += " AND rowid IN (SELECT rowid FROM search_index WHERE search_index MATCH $query UNION "+more+")"; cmd.Parameters.AddWithValue("$query", string.Join(" AND ", terms.Select(w => "\"" + w.Replace("\"", "\"\"") + "\"*")));
            // The whole query, spaces included, becomes a single quoted trigram phrase, so "abc
            // def" matches only that exact run of text.
            if(filter.Query.EnumerateRunes().Count()>=3) cmd.Parameters.AddWithValue("$substring","\""+filter.Query.Replace("\"","\"\"")+"\"");else cmd.Parameters.AddWithValue("$raw",filter.Query); }
        return sql; }

    public List<ScreenshotRecord> Query(LibraryFilter filter)
    {
        using var c = Open(); using var cmd = c.CreateCommand();
        var where = FilterSql(filter, cmd);
        // Sort 1 is oldest first, 2 is title without case, and any other value is newest first. id
        // breaks ties so that pages stay stable.
        var order=filter.Sort==1?"created ASC,id ASC":filter.Sort==2?"title COLLATE NOCASE,id":"created DESC,id ASC";
        // When a limit is given, the page is chosen in a subquery and the outer query sorts it
        // again. The limit is clamped to 1..500 and the offset is raised to at least 0: a limit of
        // 1000 becomes 500, 0 becomes 1, and an offset of -5 becomes 0.
        if(filter.Limit is {} limit){where="rowid IN (SELECT rowid FROM screenshots WHERE "+where+" ORDER BY "+order+" LIMIT $limit OFFSET $offset)";cmd.Parameters.AddWithValue("$limit",Math.Clamp(limit,1,500));cmd.Parameters.AddWithValue("$offset",Math.Max(0,filter.Offset));}
        cmd.CommandText = "SELECT id,path,title,window_title,app,url,category,tags,ocr,description,created,width,height,favorite,deleted,ai,folder_id,upload_url,media_kind,thumbnail,duration,activity_json FROM screenshots WHERE "+where+" ORDER BY "+order;
        using var r = cmd.ExecuteReader(); var items = new List<ScreenshotRecord>();
        while (r.Read()) items.Add(new ScreenshotRecord { Id=r.GetString(0),FilePath=r.GetString(1),Title=r.GetString(2),WindowTitle=r.GetString(3),AppName=r.GetString(4),Url=r.GetString(5),Category=r.GetString(6),Tags=r.GetString(7),OcrText=r.GetString(8),Description=r.GetString(9),CreatedAt=DateTimeOffset.Parse(r.GetString(10),CultureInfo.InvariantCulture),Width=r.GetInt32(11),Height=r.GetInt32(12),Favorite=r.GetBoolean(13),Deleted=r.GetBoolean(14),AiProcessed=r.GetBoolean(15),FolderId=r.GetString(16),UploadUrl=r.GetString(17),MediaKind=r.GetString(18),ThumbnailPath=r.GetString(19),DurationSeconds=r.GetDouble(20),Activity=JsonSerializer.Deserialize< List<RecordingActivityEntry>>(r.GetString(21))??[],InLibrary=true});
        return items;
    }

    /// <summary>
    /// sum over media_kind='video' counts the videos, and coalesce turns the NULL sum of zero rows
    /// into 0. The first value is the non-video count: 10 matches with 3 videos give (7, 3).
    /// </summary>
    public LibraryCounts Counts(LibraryFilter filter) { using var c = Open(); using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT count(*),coalesce(sum(media_kind='video'),0) FROM screenshots WHERE " + FilterSql(filter, cmd); using var r = cmd.ExecuteReader(); r.Read(); var total=r.GetInt32(0); var videos=r.GetInt32(1); return new(total-videos,videos); }
    public List<string> Categories() { return DistinctValues("SELECT DISTINCT category FROM screenshots WHERE deleted=0 AND category<>'' ORDER BY category", ""); }
    /// <summary>
    /// Reads media_apps, so apps seen only in activity entries are listed too. kind narrows the
    /// list by media kind only when it is not empty.
    /// </summary>
    public List<string> Apps(string kind="") { return DistinctValues("SELECT DISTINCT a.app FROM media_apps a JOIN screenshots s ON s.id=a.media_id WHERE s.deleted=0"+(kind.Length>0?" AND s.media_kind=$kind":"")+" ORDER BY a.app", kind); }

    private List<string> DistinctValues(string sql, string kind="")
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // $kind is bound only when it is used. Categories passes "", so its SQL needs no
        // parameter.
        if(kind.Length>0) cmd.Parameters.AddWithValue("$kind",kind);
        using var r = cmd.ExecuteReader();
        var values = new List<string>();
        while (r.Read()) values.Add(r.GetString(0));
        return values;
    }

    public List<ScreenshotFolder> Folders()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // The counts are direct counts of non-deleted items in each folder; the tree totals are
        // added below.
        cmd.CommandText = "SELECT f.id,f.name,(SELECT count(*) FROM screenshots s WHERE s.folder_id=f.id AND s.deleted=0),f.parent_id,(SELECT count(*) FROM screenshots s WHERE s.folder_id=f.id AND s.deleted=0 AND s.media_kind='video') FROM folders f ORDER BY f.name COLLATE NOCASE";
        using var r = cmd.ExecuteReader();
        var folders = new List<ScreenshotFolder>();
        while (r.Read()) folders.Add(new ScreenshotFolder(r.GetString(0), r.GetString(1), r.GetInt32(2),r.GetString(3),0,0,r.GetInt32(4),0));
        var videoTotals = folders.ToDictionary(f => f.Id, f => f.VideoCount);
        var byId = folders.ToDictionary(f => f.Id);
        var totals = folders.ToDictionary(f => f.Id, f => f.Count);
        // Root folders are grouped under the key "", which is never a folder id. SubfolderCount
        // therefore counts direct children only.
        var children = folders.GroupBy(f => f.ParentId).ToDictionary(g => g.Key, g => g.Count());
        foreach (var f in folders)
        {
            var seen = new HashSet<string> { f.Id };
            var p = f.ParentId;
            // Adds each folder's direct counts to every ancestor. The seen set stops the walk on a
            // parent cycle, and a missing parent ends it. Example: with A above B above C, where C
            // holds 2 items, B holds 1 and A holds 0, the totals are A=3, B=3 and C=2.
            while (p.Length > 0 && seen.Add(p) && byId.TryGetValue(p, out var parent)) { totals[p] += f.Count; videoTotals[p] += f.VideoCount; p = parent.ParentId; }
        }
        return folders.Select(f => f with { TotalCount = totals[f.Id], SubfolderCount = children.GetValueOrDefault(f.Id), TotalVideoCount = videoTotals[f.Id] }).ToList();
    }

    public string SaveFolder(string name, string? id = null, string? parentId = null)
    {
        // The trimmed name must be 1 to 120 characters long. An empty id is rejected, while a null
        // id creates a new 32-hex-digit id.
        name = name.Trim();
        if (name.Length == 0 || name.Length > 120) throw new ArgumentException("InvalidFolderName");
        id ??= Guid.NewGuid().ToString("N");
        if (id.Length == 0) throw new ArgumentException("InvalidFolderParent");
        using var c = Open(); using var transaction = c.BeginTransaction();
        using var cmd = c.CreateCommand(); cmd.Transaction = transaction;
        cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$name", name);
        // A null parentId keeps the current parent of an existing folder, or means root for a new
        // one. Passing "" moves the folder to the root explicitly.
        cmd.CommandText = "SELECT parent_id FROM folders WHERE id=$id"; parentId ??= cmd.ExecuteScalar() as string ?? "";
        cmd.Parameters.AddWithValue("$parent", parentId);
        if (parentId.Length > 0)
        {
            cmd.CommandText = "SELECT count(*) FROM folders WHERE id=$parent";
            if (Convert.ToInt32(cmd.ExecuteScalar()) != 1) throw new ArgumentException("InvalidFolderParent");
            // Collects the folder and all its descendants. A parent inside that set, the folder
            // itself included, would create a cycle. For example, moving A under its grandchild C
            // sees C in {A, B, C} and is refused.
            cmd.CommandText = "WITH RECURSIVE tree(id) AS (SELECT $id UNION SELECT f.id FROM folders f JOIN tree t ON f.parent_id=t.id) SELECT count(*) FROM tree WHERE id=$parent";
            if (Convert.ToInt32(cmd.ExecuteScalar()) > 0) throw new ArgumentException("InvalidFolderParent");
        }
        cmd.CommandText = "INSERT INTO folders(id,name,parent_id) VALUES($id,$name,$parent) ON CONFLICT(id) DO UPDATE SET name=$name,parent_id=$parent";
        // A constraint error here can only be a case-insensitive sibling name clash, because an id
        // clash is handled by the upsert. The transaction is then disposed without Commit.
        try { cmd.ExecuteNonQuery(); transaction.Commit(); } catch (SqliteException e) when (e.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT) { throw new ArgumentException("FolderExists"); }
        return id;
    }

    public string? ResolveAiFolderPath(string root, IEnumerable<string> path, bool create, int maximumDepth)
    {
        // Returns the id of the last folder on the path. It returns null for a path that validates
        // to no names, or when a level is missing and create is false. An empty root means the top
        // level.
        var names = AiFiling.ValidatePath(path, maximumDepth);
        if (names.Length == 0) return null;
        using var c = Open(); using var transaction = c.BeginTransaction(); using var cmd = c.CreateCommand(); cmd.Transaction = transaction;
        if (root.Length > 0) {
            cmd.CommandText = "SELECT count(*) FROM folders WHERE id=$root";
            cmd.Parameters.AddWithValue("$root", root);
            if (Convert.ToInt32(cmd.ExecuteScalar()) != 1) throw new InvalidOperationException("AiFolderRootMissing");
        }
        var parent = root;
        foreach (var name in names)
        {
            // Parameters are cleared on each level because $id is added only when a folder is
            // inserted.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("$parent", parent); cmd.Parameters.AddWithValue("$name", name);
            // Matches names without case, like the folders name column. For example, with only
            // "Work" present under the root, ["work", "Invoices"] finds Work, creates Invoices
            // inside it and returns the new id.
            cmd.CommandText = "SELECT id FROM folders WHERE parent_id=$parent AND name=$name COLLATE NOCASE";
            var existing = cmd.ExecuteScalar() as string;
            if (existing is null)
            {
                if (!create) return null;
                existing = Guid.NewGuid().ToString("N");
                cmd.Parameters.AddWithValue("$id", existing);
                cmd.CommandText = "INSERT INTO folders(id,name,parent_id) VALUES($id,$name,$parent)";
                cmd.ExecuteNonQuery();
            }
            parent = existing;
        }
        // Folders created along the path are committed together, only after every level has
        // resolved.
        transaction.Commit();
        return parent;
    }

    public void DeleteFolder(string id)
    {
        if (string.IsNullOrEmpty(id)) throw new ArgumentException("InvalidFolderParent");
        using var c = Open(); using var transaction = c.BeginTransaction(); using var cmd = c.CreateCommand(); cmd.Transaction = transaction;
        // Removes the folder and every descendant, unlike RemoveCloudFolder, which moves children
        // up. Items in any of these folders move to the root rather than being deleted. Items are
        // updated first because each recursive tree is read from folders, which the second
        // statement empties.
        cmd.CommandText = """
        WITH RECURSIVE tree(id) AS (SELECT $id UNION SELECT f.id FROM folders f JOIN tree t ON f.parent_id=t.id)
        UPDATE screenshots SET folder_id='' WHERE folder_id IN (SELECT id FROM tree);
        WITH RECURSIVE tree(id) AS (SELECT $id UNION SELECT f.id FROM folders f JOIN tree t ON f.parent_id=t.id)
        DELETE FROM folders WHERE id IN (SELECT id FROM tree);
        """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery(); transaction.Commit();
    }
}
