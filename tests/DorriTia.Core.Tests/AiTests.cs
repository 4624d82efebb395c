/*
 * Exercises the AI filing helpers without any network. The helpers covered are resolving a
 * suggested folder path inside a chosen root, validating paths, listing existing paths and
 * building the prompt from them, and picking a model from a model list. The profile store, which
 * lays per-profile options over the settings, is also covered. Each test builds its own
 * LibraryStore in a TempDir or works on in-memory AppSettings, so no state passes between tests.
 */
namespace DorriTia.Core.Tests;

public class AiTests
{
    [Fact]
    public void SuggestedFolderPathIsReusedOrCreatedUnderTheRoot()
    {
        // The using declaration disposes the TempDir when the test method ends.
        using var dir = new TempDir();
        var library = new LibraryStore(dir.Path);
        var root = library.SaveFolder("Filed");
        var work = library.SaveFolder("Work", parentId: root);

        // With create false only a lookup happens. 'work' matches Work regardless of case, but
        // Invoices does not exist yet, so the result is null and the folder count below stays at
        // two.
        Assert.Null(library.ResolveAiFolderPath(root, ["work", "Invoices"], create: false, maximumDepth: 3));
        Assert.Equal(2, library.Folders().Count);
        // Segments are trimmed before matching, so ' work ' reuses Work and only the missing
        // Invoices is created, as Work's child.
        var invoices = library.ResolveAiFolderPath(root, [" work ", "Invoices"], create: true, maximumDepth: 3);
        Assert.Equal(work, library.Folders().Single(f => f.Id == invoices).ParentId);
        // Different casing finds the folder just created rather than adding a second one.
        Assert.Equal(invoices, library.ResolveAiFolderPath(root, ["Work", "invoices"], create: false, maximumDepth: 3));
        // An empty path gives null even when creation is allowed.
        Assert.Null(library.ResolveAiFolderPath(root, [], create: true, maximumDepth: 3));
        // An unknown root throws with a message key instead of returning null.
        Assert.Equal("AiFolderRootMissing", Assert.Throws<InvalidOperationException>(() => library.ResolveAiFolderPath("gone", ["x"], true, 3)).Message);

        var record = new ScreenshotRecord { Title = "Invoice March", FolderId = invoices!, AiProcessed = true };
        library.Save(record);
        // The capture sits two levels below Filed, in Filed/Work/Invoices, yet the root's
        // TotalCount is 1, so totals roll up through descendants.
        Assert.Equal(1, library.Folders().Single(f => f.Id == root).TotalCount);
    }

    [Fact]
    public void UnsafeFolderSuggestionsAreRejected()
    {
        // With a maximum depth of 2, each path breaks one rule: three segments, a '..' segment, a
        // separator inside a segment, an empty segment, a 101-character segment, and a tab
        // character.
        foreach (var path in new[] { new[] { "a", "b", "c" }, ["..", "x"], ["a/b"], [""], [new string('x', 101)], ["tab\there"] })
            Assert.Equal("AiInvalidFolderPath", Assert.Throws<InvalidOperationException>(() => AiFiling.ValidatePath(path, 2)).Message);
        // A maximum depth of 6 is refused whatever the path.
        Assert.Throws<InvalidOperationException>(() => AiFiling.ValidatePath(["a"], 6));
    }

    [Fact]
    public void PromptListsExistingPathsBelowTheRootWithinTheDepth()
    {
        // An empty parent id places the folder at the top level.
        ScreenshotFolder F(string id, string name, string parent = "") => new(id, name, 0, parent);
        // x and y are each other's parents, a cycle reachable from no top-level folder; both
        // listings must still finish and leave them out.
        List<ScreenshotFolder> folders = [F("r", "Root"), F("w", "work", "r"), F("i", "Invoices", "w"), F("d", "Deep", "i"), F("o", "Other"), F("x", "Loop", "y"), F("y", "Loop2", "x")];

        // Paths are relative to the root, which is not listed itself. Depth 2 stops at
        // work/Invoices, so Deep, a third level, is dropped.
        Assert.Equal(["work", "work/Invoices"], AiFiling.ExistingPaths(folders, "r", 2).Select(p => string.Join('/', p)));
        // An empty root id lists from the top level, giving Other and Root at depth 1 and
        // Root/work at depth 2.
        Assert.Equal(["Other", "Root", "Root/work"], AiFiling.ExistingPaths(folders, "", 2).Select(p => string.Join('/', p)));
        Assert.Throws<InvalidOperationException>(() => AiFiling.ExistingPaths(folders, "missing", 2));

        var prompt = AiFiling.Prompt(new AppSettings { AiFolderRootId = "r", AiFolderMaxDepth = 2, AiCreateFolders = false, AiFolderContext = "by client" }, folders);
        // Existing paths are embedded as a JSON array of segment arrays.
        Assert.Contains("[[\"work\"],[\"work\",\"Invoices\"]]", prompt);
        // With AiCreateFolders false, the prompt limits the model to existing paths.
        Assert.Contains("Use only an existing path", prompt);
        // The user's folder context is appended last.
        Assert.EndsWith("by client", prompt);
    }

    [Fact]
    public void BestModelFollowsTheFamilyRankAndPrefersTheBareAlias()
    {
        // whisper-1 is ignored and gpt-4.1 outranks gpt-4o-mini. Among the gpt-4.1 entries, the
        // bare alias wins over its dated snapshot.
        Assert.Equal("gpt-4.1", AiModels.Best(["gpt-4o-mini", "gpt-4.1-2025-04-14", "gpt-4.1", "whisper-1"]));
        // With no bare alias present, the later-dated gpt-4o snapshot is chosen, and gpt-4o-mini
        // ranks below both.
        Assert.Equal("gpt-4o-2024-11-20", AiModels.Best(["gpt-4o-2024-08-06", "gpt-4o-2024-11-20", "gpt-4o-mini"]));
        // Neither entry is accepted, so there is nothing to choose from.
        Assert.Equal("AiNoModels", Assert.Throws<InvalidOperationException>(() => AiModels.Best(["dall-e-3", "gpt-4o-latest"])).Message);

        // The trailing chat/completions segment is replaced by models, and the trailing slash and
        // query are dropped.
        Assert.Equal("https://api.example/v1/models", AiModels.ModelsEndpoint("https://api.example/v1/chat/completions/?x=1").AbsoluteUri);
        Assert.Equal("AiModelsEndpoint", Assert.Throws<InvalidOperationException>(() => AiModels.ModelsEndpoint("https://api.example/v1/responses")).Message);
        // A plain http endpoint is refused before any path check can pass.
        Assert.Equal("InvalidEndpoint", Assert.Throws<InvalidOperationException>(() => AiModels.ModelsEndpoint("http://api.example/v1/chat/completions")).Message);
    }

    [Fact]
    public void AnalysisUsesTheChosenProfilesOptionsOnACopy()
    {
        var settings = new AppSettings { AiModel = "auto", AiFolderMaxDepth = 3 };
        var options = new AiOptions { AiModel = "gpt-4.1", AiAutoFile = true, AiFolderRootId = "r", AiFolderMaxDepth = 2 };
        // Apply returns a new settings object with the profile's options laid over it.
        var applied = AiProfileStore.Apply(settings, options);
        Assert.Equal(("gpt-4.1", true, "r", 2), (applied.AiModel, applied.AiAutoFile, applied.AiFolderRootId, applied.AiFolderMaxDepth));
        // The input still holds auto and 3, so Apply left it untouched.
        Assert.Equal(("auto", 3), (settings.AiModel, settings.AiFolderMaxDepth));
    }

    /// <summary>
    /// Migrate runs on settings whose lists are all empty, so the profile tests start from what
    /// Migrate alone produces.
    /// </summary>
    static AppSettings ProfileSettings()
    {
        var s = new AppSettings { Language = "en", AfterCapture = [], PopupActions = [], Shortcuts = [], CaptureMethods = [], AiProfiles = [] };
        AiProfileStore.Migrate(s);
        return s;
    }

    [Fact]
    public void ProfilesAreValidatedAndReferencesFollowRemoval()
    {
        var s = ProfileSettings();
        var first = AiProfileStore.Add(s, "Invoices");
        // Names compare case-insensitively, so a second 'invoices' is given a ' 2' suffix rather
        // than being refused.
        var second = AiProfileStore.Add(s, "invoices");
        Assert.Equal("invoices 2", second.Name);
        s.DefaultAiProfileId = first.Id;
        s.AfterCapture.Add(new CaptureAction("Analyze") { AiProfileId = second.Id });
        Assert.Null(AiProfileStore.Validate(s));
        // A requested id that exists is returned as is.
        Assert.Equal(second.Id, AiProfileStore.SelectedId(s, "screen", second.Id));
        // An unknown id falls back to the default profile.
        Assert.Equal(first.Id, AiProfileStore.SelectedId(s, "screen", "unknown"));

        // A name differing only by case is refused. Each field broken below is restored before the
        // next step, so only one rule fails at a time.
        second.Name = "INVOICES"; Assert.Equal("InvalidAiProfileName", AiProfileStore.Validate(s)); second.Name = "Other";
        second.Options.AiEndpoint = "http://api.example/v1/chat/completions"; Assert.Equal("InvalidEndpoint", AiProfileStore.Validate(s));
        second.Options.AiEndpoint = "https://api.example/v1/chat/completions";
        // A maximum depth of 9 is outside the accepted range.
        second.Options.AiFolderMaxDepth = 9; Assert.Equal("AiInvalidFilingSettings", AiProfileStore.Validate(s)); second.Options.AiFolderMaxDepth = 3;
        // FollowDefault is reserved and cannot serve as a profile id.
        second.Id = AiProfileStore.FollowDefault; Assert.Equal("InvalidAiProfile", AiProfileStore.Validate(s));
        // Two profiles may not share an id.
        second.Id = first.Id; Assert.Equal("InvalidAiProfile", AiProfileStore.Validate(s));
        second.Id = "second";
        // The after-capture action still points at second's old id, so Validate reports that
        // reference as missing.
        Assert.Equal("AiProfileMissing", AiProfileStore.Validate(s));

        Assert.True(AiProfileStore.Remove(s, first.Id));
        // The built-in profile cannot be removed.
        Assert.False(AiProfileStore.Remove(s, AiProfileStore.BuiltInId));
        // Removing the default profile moves the default to the built-in one.
        Assert.Equal(AiProfileStore.BuiltInId, s.DefaultAiProfileId);
        s.AfterCapture[0].AiProfileId = "second";
        // Repointing the action at an existing id makes the settings valid again.
        Assert.Null(AiProfileStore.Validate(s));
    }
}
