/*
 * Exercises LibraryStore end to end against a real database in a fresh TempDir per test, so no
 * test sees another's data. The tests cover paging and sort order, text search, the trash, folder
 * totals, folder moves and deletes, cloud folder removal, and file renames through MediaFiles with
 * a save callback. The last test writes a first-version table by hand to check the upgrade that
 * runs when the store opens.
 */
namespace DorriTia.Core.Tests;

public class LibraryTests
{
    /// <summary>
    /// Every record gets the same timestamp except the minute, so the minute argument alone fixes
    /// the sort order: Item("item3", 3) is created at 10:03 and is newer than item2. FilePath is
    /// the title plus ".png".
    /// </summary>
    static ScreenshotRecord Item(string title, int minute, string folder = "", string kind = "image") =>
        new() { Title = title, FilePath = title + ".png", CreatedAt = new DateTimeOffset(2024, 3, 5, 10, minute, 0, TimeSpan.Zero), FolderId = folder, MediaKind = kind };

    [Fact]
    public void PagesFollowTheSortOrderWithoutOverlap()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        library.SaveMany(Enumerable.Range(0, 5).Select(i => Item("item" + i, i)));

        // Pages of two at offsets 0, 2 and 4 are joined. With items created at minutes 0 to 4, the
        // default sort is newest first, so the pages give item4, item3 / item2, item1 / item0, and
        // the last page is short.
        var newestFirst = new[] { 0, 2, 4 }.SelectMany(o => library.Query(new LibraryFilter(Limit: 2, Offset: o))).Select(r => r.Title);
        Assert.Equal(["item4", "item3", "item2", "item1", "item0"], newestFirst);
        // Negative offsets read as 0, and a limit below 1 still returns one row.
        Assert.Equal("item4", Assert.Single(library.Query(new LibraryFilter(Limit: 0, Offset: -3))).Title);
        // Sort 1 runs oldest first: offset 2 skips item0 and item1, and the limit of 2 takes item2
        // and item3.
        Assert.Equal(["item2", "item3"], library.Query(new LibraryFilter(Sort: 1, Limit: 2, Offset: 2)).Select(r => r.Title));
    }

    [Fact]
    public void SearchMatchesShortAndMidWordTextAndKeepsOperatorsLiteral()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        library.Save(new ScreenshotRecord { Title = "Quarterly report", Url = "https://www.example.com/page" });
        library.Save(new ScreenshotRecord { Title = "Holiday", Activity = [new RecordingActivityEntry { AppName = "Notepad" }] });

        Assert.Equal("Quarterly report", Assert.Single(library.Query(new LibraryFilter(Query: "report"))).Title);
        // "ly" sits inside "Quarterly" and "xampl" inside the URL, so matching is on any
        // substring, not only whole words or fields shown in the title.
        Assert.Equal("Quarterly report", Assert.Single(library.Query(new LibraryFilter(Query: "ly"))).Title);
        Assert.Equal("Quarterly report", Assert.Single(library.Query(new LibraryFilter(Query: "xampl"))).Title);
        // Text inside an activity entry's app name is searched too, and the App filter matches the
        // same entry by its full name.
        Assert.Equal("Holiday", Assert.Single(library.Query(new LibraryFilter(Query: "tepa"))).Title);
        Assert.Equal("Holiday", Assert.Single(library.Query(new LibraryFilter(App: "Notepad"))).Title);
        // OR and the stray quote are taken as plain text, so the whole string must occur and
        // nothing matches.
        Assert.Empty(library.Query(new LibraryFilter(Query: "report OR \"holiday")));
        // A null query acts as no text filter and returns both records.
        Assert.Equal(2, library.Query(new LibraryFilter(Query: null!)).Count);
    }

    [Fact]
    public void TrashHidesItemsUntilRestored()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var folder = library.SaveFolder("Work");
        var video = Item("clip", 1, folder, "video");
        library.SaveMany([Item("shot", 2, folder), video]);

        // Saving the same record again with Deleted set updates it in place, since only one record
        // shows in each view afterwards.
        video.Deleted = true; library.Save(video);
        Assert.Equal("shot", Assert.Single(library.Query(new LibraryFilter())).Title);
        Assert.Equal("clip", Assert.Single(library.Query(new LibraryFilter(Trash: true))).Title);
        // The two numbers split images from videos: outside the trash only the image counts, and
        // inside it only the trashed video.
        Assert.Equal(new LibraryCounts(1, 0), library.Counts(new LibraryFilter()));
        Assert.Equal(new LibraryCounts(0, 1), library.Counts(new LibraryFilter(Trash: true)));
        // Folder counts leave out trashed items, so the video is missing from Work's totals until
        // it is restored.
        Assert.Equal((1, 0), library.Folders().Select(f => (f.Count, f.VideoCount)).Single());

        video.Deleted = false; library.Save(video);
        Assert.Equal(new LibraryCounts(1, 1), library.Counts(new LibraryFilter(FolderId: folder)));
        Assert.Empty(library.Query(new LibraryFilter(Trash: true)));
    }

    [Fact]
    public void FolderTreeTotalsAndMoves()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var a = library.SaveFolder("A");
        var b = library.SaveFolder("B", parentId: a);
        var c = library.SaveFolder("C", parentId: b);
        library.SaveMany([Item("a1", 1, a), Item("b1", 2, b), Item("c1", 3, c, "video"), Item("loose", 4, "missing-folder")]);

        var folders = library.Folders().ToDictionary(f => f.Name);
        // A's totals include the whole subtree (a1, b1, c1), and only c1 is a video.
        // SubfolderCount is 1 because only B sits directly under A.
        Assert.Equal((3, 1, 1), (folders["A"].TotalCount, folders["A"].TotalVideoCount, folders["A"].SubfolderCount));
        // B's own count holds only b1, while its total adds c1 from C below it.
        Assert.Equal((1, 2), (folders["B"].Count, folders["B"].TotalCount));
        // An unknown folder id is stored as the root.
        Assert.Equal("", library.Query(new LibraryFilter(Query: "loose")).Single().FolderId);

        // Moving a folder into its own subtree or an unknown parent is refused; a sibling name
        // clash is refused ignoring case.
        Assert.Equal("InvalidFolderParent", Assert.Throws<ArgumentException>(() => library.SaveFolder("A", a, c)).Message);
        Assert.Equal("InvalidFolderParent", Assert.Throws<ArgumentException>(() => library.SaveFolder("B", b, "nope")).Message);
        // A new folder named "b" under A clashes with the existing "B" there.
        Assert.Equal("FolderExists", Assert.Throws<ArgumentException>(() => library.SaveFolder("b", null, a)).Message);
        Assert.Equal("InvalidFolderName", Assert.Throws<ArgumentException>(() => library.SaveFolder("  ")).Message);

        // Renaming with a null parent keeps the folder where it is; moving C to the root takes its
        // items out of A's totals.
        library.SaveFolder("Beta", b);
        // With an empty parent id, C goes to the root, so A's total drops from 3 to 2 and its
        // video total from 1 to 0.
        library.SaveFolder("C", c, "");
        folders = library.Folders().ToDictionary(f => f.Name);
        Assert.Equal(a, folders["Beta"].ParentId);
        Assert.Equal((2, 0), (folders["A"].TotalCount, folders["A"].TotalVideoCount));
    }

    [Fact]
    public void DeletingAFolderMovesItsSubtreeItemsToTheRoot()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var a = library.SaveFolder("A");
        var b = library.SaveFolder("B", parentId: a);
        var keep = library.SaveFolder("Keep");
        library.SaveMany([Item("a1", 1, a), Item("b1", 2, b), Item("k1", 3, keep)]);

        // B goes along with A, and a1 and b1 are moved to the root rather than removed, as the
        // total of 3 shows. Keep is not touched.
        library.DeleteFolder(a);

        Assert.Equal("Keep", Assert.Single(library.Folders()).Name);
        Assert.Equal(2, library.Query(new LibraryFilter(FolderId: "")).Count);
        Assert.Equal(3, library.Counts(new LibraryFilter()).Total);
        // The root, whose id is empty, cannot be deleted.
        Assert.Throws<ArgumentException>(() => library.DeleteFolder(""));
    }

    [Fact]
    public void CloudFolderRemovalLiftsChildrenToTheParent()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var a = library.SaveFolder("A");
        var b = library.SaveFolder("B", parentId: a);
        var c = library.SaveFolder("C", parentId: b);
        library.Save(Item("b1", 1, b));

        // Only B itself is removed: its child C and its item b1 both move up to A.
        library.RemoveCloudFolder(b);

        Assert.Equal(a, library.Folders().Single(f => f.Id == c).ParentId);
        Assert.Equal(a, library.Query(new LibraryFilter()).Single().FolderId);

        // A lifted child whose name a folder under the parent already has, ignoring case.
        var d = library.SaveFolder("D", parentId: a);
        var taken = library.SaveFolder("c", parentId: d);
        library.RemoveCloudFolder(d);
        var lifted = library.Folders().Single(f => f.Id == taken);
        Assert.Equal(a, lifted.ParentId);
        // The lifted "c" would clash with "C" under A, so it is renamed to its name followed by
        // the first eight characters of its id in parentheses.
        Assert.Equal("c (" + taken[..8] + ")", lifted.Name);
        Assert.DoesNotContain(library.Folders(), f => f.Id == d);
    }

    [Fact]
    public void RenameMovesTheFileAndRollsBackWhenSavingFails()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var path = Path.Combine(dir.Path, "old.png");
        File.WriteAllText(path, "x");
        File.WriteAllText(Path.Combine(dir.Path, "taken.png"), "y");
        var record = new ScreenshotRecord { FilePath = path, Title = "old" };
        library.Save(record);

        // Rename moves the file next to itself under the new stem, keeps the extension, then calls
        // the save callback with the updated record.
        MediaFiles.Rename(record, "new name", library.Save);
        Assert.True(File.Exists(Path.Combine(dir.Path, "new name.png")));
        Assert.Equal("new name", library.FindById(record.Id)!.Title);

        // When the callback throws, the exception passes through, and the record's title and path
        // are set back with no file left under the new name.
        Assert.Throws<InvalidOperationException>(() => MediaFiles.Rename(record, "other", _ => throw new InvalidOperationException()));
        Assert.Equal(("new name", Path.Combine(dir.Path, "new name.png")), (record.Title, record.FilePath));
        Assert.False(File.Exists(Path.Combine(dir.Path, "other.png")));

        // A file that already has the target name stops the rename with an IOException.
        Assert.Equal("FileNameExists", Assert.Throws<IOException>(() => MediaFiles.Rename(record, "taken", library.Save)).Message);
        // Refused stems: reserved device names with or without an extension, a path separator, a
        // trailing dot and a leading space.
        foreach (var bad in new[] { "con.txt", "COM1", "a/b", "trailing.", " padded" })
            Assert.False(MediaFiles.ValidStem(bad), bad);
    }

    [Fact]
    public void OpeningAFirstVersionLibraryTurnsCategoriesIntoFolders()
    {
        using var dir = new TempDir();
        // Pooling is off, so disposing the connection releases the database file before
        // LibraryStore opens it.
        using (var c = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(dir.Path, "library.db") + ";Pooling=False"))
        {
            c.Open(); var cmd = c.CreateCommand();
            // The old schema keeps a category text column in place of folders. The two rows differ
            // only in the case of their category.
            cmd.CommandText = """
            CREATE TABLE screenshots (id TEXT PRIMARY KEY, path TEXT NOT NULL, title TEXT NOT NULL, window_title TEXT NOT NULL, app TEXT NOT NULL, url TEXT NOT NULL, category TEXT NOT NULL, tags TEXT NOT NULL, ocr TEXT NOT NULL, description TEXT NOT NULL, created TEXT NOT NULL, width INTEGER NOT NULL, height INTEGER NOT NULL, favorite INTEGER NOT NULL, deleted INTEGER NOT NULL, ai INTEGER NOT NULL);
            INSERT INTO screenshots VALUES('1','a.png','Report one','','Excel','','Work','','','','2024-03-05T10:00:00.0000000+00:00',1,1,0,0,0);
            INSERT INTO screenshots VALUES('2','b.png','Report two','','Excel','','work','','','','2024-03-05T11:00:00.0000000+00:00',1,1,0,0,0);
            """; cmd.ExecuteNonQuery();
        }
        var library = new LibraryStore(dir.Path);
        // "Work" and "work" share one folder.
        Assert.Equal(2, Assert.Single(library.Folders()).Count);
        // The upgraded rows still answer text search and the app filter.
        Assert.Equal(2, library.Query(new LibraryFilter(Query: "report", App: "Excel")).Count);
        // The upgrade keeps a copy of the old database file beside the new one.
        Assert.True(File.Exists(Path.Combine(dir.Path, "library.v1.backup.db")));
        // A second open finds nothing to upgrade and keeps the data as it is.
        Assert.Single(new LibraryStore(dir.Path).Folders());
    }
}
