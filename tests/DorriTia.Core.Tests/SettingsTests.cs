/*
 * Tests cover Workflow.Migrate, Workflow.Validate and SettingsStore. Migrate fills empty settings
 * with four default shortcuts, moves the old ScreenHotkey into the first one, and sets the
 * after-capture actions and the default profile ids; it gives an id to any shortcut without one.
 * SettingsStore saves to FilePath and loads that file back, and a corrupt file is set aside under
 * a new name while defaults load.
 */
namespace DorriTia.Core.Tests;

/// <summary>The settings the main window loads at start-up: migration and the settings file.</summary>
public class SettingsTests
{
    [Fact]
    public void MigrateFillsEmptySettings()
    {
        // Only the old single hotkey is set; Shortcuts starts empty, so Migrate must build the
        // defaults.
        var settings = new AppSettings { ScreenHotkey = "Ctrl+Shift+1" };

        Workflow.Migrate(settings);

        Assert.Equal(["screen", "window", "region", "library"], settings.Shortcuts.Select(s => s.Target));
        Assert.Equal("Ctrl+Shift+1", settings.Shortcuts[0].Keys);
        // The old hotkey keeps working, with the after-capture actions it always ran.
        Assert.True(settings.Shortcuts[0].Enabled && settings.Shortcuts[0].UseDefaultActions);
        Assert.Equal(["Save", "Popup"], settings.AfterCapture.Select(a => a.Kind));
        Assert.Equal("", settings.ExportFolder);
        Assert.Equal(RecordingProfileStore.BuiltInId, settings.DefaultRecordingProfileId);
        Assert.Equal(AiProfileStore.BuiltInId, settings.DefaultAiProfileId);
    }

    [Fact]
    public void FreshSettingsPassValidation()
    {
        // What a first start loads: the settings page saves it through Validate.
        Assert.Null(Workflow.Validate(new AppSettings { Language = "en" }));
    }

    [Fact]
    public void FixedShortcutsWithoutTheirWindowOrAreaAreRefused()
    {
        // A new shortcut aimed at a fixed window or area before one is chosen.
        Assert.Equal("ChooseWindow", Workflow.Validate(new AppSettings { Shortcuts = [new() { Target = "fixedWindow", Enabled = true }] }));
        // A fixed-region shortcut without an area gives ChooseArea, matching ChooseWindow for the
        // fixed window.
        Assert.Equal("ChooseArea", Workflow.Validate(new AppSettings { Shortcuts = [new() { Target = "fixedRegion", Enabled = true }] }));
    }

    [Fact]
    public void MigrateKeepsExistingShortcutsAndGivesEachAnId()
    {
        // Existing shortcuts mean no defaults are added and the old hotkey is not turned into a
        // new shortcut.
        var settings = new AppSettings { ScreenHotkey = "Ctrl+Shift+1", Shortcuts = [new() { Id = "kept", Target = "window" }, new() { Target = "region" }] };

        Workflow.Migrate(settings);

        Assert.Equal(["window", "region"], settings.Shortcuts.Select(s => s.Target));
        Assert.Equal("kept", settings.Shortcuts[0].Id);
        Assert.False(string.IsNullOrEmpty(settings.Shortcuts[1].Id));
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        using var dir = new TempDir();
        var store = new SettingsStore(dir.Path);
        // Loading from an empty folder already yields at least one shortcut, so Shortcuts[0]
        // exists.
        var settings = store.Load();
        settings.Language = "nl";
        settings.Theme = "Dark";
        settings.Shortcuts[0].Keys = "Ctrl+Alt+S";
        settings.Shortcuts[0].Enabled = true;

        store.Save(settings);
        var loaded = new SettingsStore(dir.Path).Load();

        Assert.Equal("nl", loaded.Language);
        Assert.Equal("Dark", loaded.Theme);
        Assert.Equal("Ctrl+Alt+S", loaded.Shortcuts[0].Keys);
        Assert.True(loaded.Shortcuts[0].Enabled);
        // Saving must leave no .tmp file next to the settings file.
        Assert.False(File.Exists(store.FilePath + ".tmp"));
    }

    [Fact]
    public void CorruptSettingsFileIsKeptAndDefaultsLoad()
    {
        using var dir = new TempDir();
        var store = new SettingsStore(dir.Path);
        File.WriteAllText(store.FilePath, "{ not json");

        var loaded = store.Load();

        Assert.False(loaded.StartWithWindows);
        Assert.Null(loaded.Language);
        Assert.NotNull(loaded.Shortcuts);
        // The unreadable content is kept byte for byte in a file named settings.json.invalid-*.
        var kept = Assert.Single(Directory.GetFiles(dir.Path, "settings.json.invalid-*"));
        Assert.Equal("{ not json", File.ReadAllText(kept));
    }
}
