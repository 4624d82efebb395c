/*
 * Tests AccountStore in a temporary folder and reloads through a new store, so that only what was
 * saved to accounts.json counts.
 */
namespace DorriTia.Core.Tests;

/// <summary>Local profiles: each with its own data folder, created, switched and renamed through the account index.</summary>
public class AccountStoreTests
{
    [Fact]
    public void CreatedProfileGetsItsOwnFolderAndBecomesActiveAfterSwitching()
    {
        using var dir = new TempDir();
        var store = new AccountStore(dir.Path);
        var index = store.Load();
        var current = new SettingsStore(store.AccountRoot(index.ActiveId)).Load();
        current.Theme = "Dark";
        current.StorageFolder = Path.Combine(dir.Path, "mine");
        current.ProtectedApiKey = "stored-key";

        // The padded name is stored trimmed, and with credentials false the copy keeps the new
        // profile's own empty key instead of stored-key.
        var work = store.Create(index, "  Work ", "business", current, credentials: false, "nl");
        store.Activate(index, work.Id);

        // A new store over the same folder reads the saved index, which shows that Activate wrote
        // the switch to disk.
        var reloaded = new AccountStore(dir.Path).Load();
        Assert.Equal(work.Id, reloaded.ActiveId);
        // The built-in profile stays first and the new profile is appended after it.
        Assert.Equal(["local", work.Id], reloaded.Accounts.Select(a => a.Id));
        Assert.Equal(("Work", "business"), (reloaded.Accounts[1].Name, reloaded.Accounts[1].Kind));
        Assert.NotEqual(store.AccountRoot("local"), store.AccountRoot(work.Id));
        var copied = new SettingsStore(store.AccountRoot(work.Id)).Load();
        Assert.Equal("Dark", copied.Theme);
        // The theme is copied, but the capture folder is the new profile's own Captures folder,
        // not the source's mine folder.
        Assert.Equal(Path.Combine(store.AccountRoot(work.Id), "Captures"), copied.StorageFolder);
        Assert.Equal("", copied.ProtectedApiKey);
    }

    [Fact]
    public void NamesMustBeValidAndUniqueIgnoringCase()
    {
        using var dir = new TempDir();
        var store = new AccountStore(dir.Path);
        var index = store.Load();
        var work = store.Create(index, "Work", "business", null, false, "en");

        // Uniqueness ignores case, so WORK clashes with Work, and the slash fails ValidName.
        Assert.Throws<InvalidOperationException>(() => store.Create(index, "WORK", "personal", null, false, "en"));
        Assert.Throws<InvalidOperationException>(() => store.Create(index, "Bad/Name", "personal", null, false, "en"));
        // A blank name trims to nothing and is rejected before the stored name changes.
        Assert.Throws<InvalidOperationException>(() => store.Rename(index, work.Id, " "));
        store.Rename(index, work.Id, "Shop");
        Assert.Equal("Shop", new AccountStore(dir.Path).Load().Accounts.Single(a => a.Id == work.Id).Name);
    }

    [Fact]
    public void CopyingPreferencesKeepsTheTargetsMediaAndCopiesKeysOnlyWhenAsked()
    {
        // Only theme, storage folder, API key and upload token differ between the two; all other
        // settings keep their defaults on both sides.
        var source = new AppSettings { Theme = "Dark", StorageFolder = "source-media", ProtectedApiKey = "source-key", Upload = new() { ProtectedToken = "source-token" } };
        var target = new AppSettings { Theme = "Light", StorageFolder = "target-media", ProtectedApiKey = "target-key", Upload = new() { ProtectedToken = "target-token" } };

        var without = AccountStore.CopyPreferences(source, target, credentials: false);
        var with = AccountStore.CopyPreferences(source, target, credentials: true);

        Assert.Equal(("Dark", "target-media", "target-key", "target-token"), (without.Theme, without.StorageFolder, without.ProtectedApiKey, without.Upload.ProtectedToken));
        // With credentials the source's key and token come across, while the media folder still
        // stays the target's.
        Assert.Equal(("target-media", "source-key", "source-token"), (with.StorageFolder, with.ProtectedApiKey, with.Upload.ProtectedToken));
    }

    [Fact]
    public void AnIndexNamingAMissingProfileOpensTheBuiltInOne()
    {
        using var dir = new TempDir();
        var store = new AccountStore(dir.Path);
        // Load puts the built-in profile back into the empty list and falls back to it for the
        // unknown id; its root is the data root itself.
        store.Save(new AccountIndex { ActiveId = "gone", Accounts = [] });

        var index = store.Load();

        Assert.Equal("local", index.ActiveId);
        Assert.Equal(dir.Path, store.AccountRoot(index.ActiveId));
    }
}
