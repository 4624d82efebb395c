namespace DorriTia.Core.Tests;

public class LibraryStoreTests
{
    [Fact]
    public void SavedCaptureIsFoundBySearch()
    {
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        library.Save(new ScreenshotRecord { FilePath = System.IO.Path.Combine(dir.Path, "a.png"), Title = "Quarterly report", AppName = "Excel" });
        library.Save(new ScreenshotRecord { FilePath = System.IO.Path.Combine(dir.Path, "b.png"), Title = "Holiday photo", AppName = "Photos" });

        var found = library.Query(new LibraryFilter(Query: "report"));

        Assert.Equal("Quarterly report", Assert.Single(found).Title);
    }
}
