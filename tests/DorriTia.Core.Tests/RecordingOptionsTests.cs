/*
 * Tests cover RecordingProfileStore, which picks the profile a capture method or shortcut records
 * with, validates the profile settings, removes and adds profiles under a cap, and migrates inline
 * method settings into profiles. They also cover RecordingSettings.AudioMode and
 * RecordingActivityTimeline, which merges observations of the active window into timed entries and
 * clips them with Finish.
 */
namespace DorriTia.Core.Tests;

public class RecordingOptionsTests
{
    /// <summary>
    /// The built-in id is made the default while the profile list holds only the given profiles;
    /// ValidSettingsPassValidation shows that this passes validation.
    /// </summary>
    static AppSettings Settings(params RecordingProfile[] profiles) => new()
    {
        Language = "en",
        Recording = new(),
        RecordingProfiles = [.. profiles],
        DefaultRecordingProfileId = RecordingProfileStore.BuiltInId,
        CaptureMethods = [],
        Shortcuts = [],
    };

    static RecordingProfile Profile(string id, string name) => new() { Id = id, Name = name };

    [Fact]
    public void RecordingMethodUsesACopyOfItsProfile()
    {
        var clip = new RecordingProfile { Id = "clip", Name = "Clip", Options = new() { FramesPerSecond = 60 } };
        var s = Settings(clip);
        s.CaptureMethods["recordWindow"] = new() { RecordingProfileId = "clip" };

        // Resolve returns options with the profile's values but a different object, so changing
        // them leaves the stored profile untouched.
        var options = RecordingProfileStore.Resolve(s, "recordWindow");

        Assert.Equal(60, options.FramesPerSecond);
        Assert.NotSame(clip.Options, options);
    }

    [Fact]
    public void ShortcutProfileWinsOverTheMethodsProfile()
    {
        var s = Settings(Profile("a", "A"), Profile("b", "B"));
        s.CaptureMethods["recordScreen"] = new() { RecordingProfileId = "a" };

        // An id passed for the shortcut beats the method's profile; without one, the method's "a"
        // is used.
        Assert.Equal("b", RecordingProfileStore.SelectedId(s, "recordScreen", "b"));
        Assert.Equal("a", RecordingProfileStore.SelectedId(s, "recordScreen"));
    }

    [Fact]
    public void UnknownProfileFallsBackToTheDefault()
    {
        var s = Settings(Profile("a", "A"));
        s.DefaultRecordingProfileId = "a";

        // The unknown id "gone" falls back to the default "a", not to the built-in profile.
        Assert.Equal("a", RecordingProfileStore.SelectedId(s, "recordScreen", "gone"));
    }

    [Fact]
    public void ValidSettingsPassValidation() => Assert.Null(RecordingProfileStore.Validate(Settings(Profile("a", "A"))));

    [Fact]
    public void FrameRateOutsideFiveToSixtyIsRejected()
    {
        var s = Settings();
        // 61 is one above the allowed upper bound of 60.
        s.Recording.FramesPerSecond = 61;

        Assert.Equal("InvalidVideoSettings", RecordingProfileStore.Validate(s));
    }

    /// <summary>
    /// " clip" collides with "Clip", so names are compared ignoring both case and surrounding
    /// spaces.
    /// </summary>
    [Fact]
    public void ProfileNamesDifferingOnlyInCaseAreRejected() =>
        Assert.Equal("InvalidRecordingProfileName", RecordingProfileStore.Validate(Settings(Profile("a", "Clip"), Profile("b", " clip"))));

    [Fact]
    public void FollowDefaultIsReservedAsAProfileId() =>
        Assert.Equal("InvalidRecordingProfile", RecordingProfileStore.Validate(Settings(Profile(RecordingProfileStore.FollowDefault, "A"))));

    [Fact]
    public void OnlyShortcutsMayFollowTheDefault()
    {
        var s = Settings();
        // A shortcut may use FollowDefault and validation passes.
        s.Shortcuts.Add(new() { Target = "recordScreen", RecordingProfileId = RecordingProfileStore.FollowDefault });
        Assert.Null(RecordingProfileStore.Validate(s));

        // The same value on a capture method is treated as a missing profile.
        s.CaptureMethods["recordScreen"] = new() { RecordingProfileId = RecordingProfileStore.FollowDefault };
        Assert.Equal("RecordingProfileMissing", RecordingProfileStore.Validate(s));
    }

    [Fact]
    public void RemovingAProfileSendsItsUsersBackToTheDefault()
    {
        var s = Settings(Profile("a", "A"));
        s.DefaultRecordingProfileId = "a";
        s.CaptureMethods["recordRegion"] = new() { RecordingProfileId = "a" };

        // Removing the default profile sets the default back to the built-in id and clears the
        // method's id to "", which still validates.
        Assert.True(RecordingProfileStore.Remove(s, "a"));

        Assert.Equal(RecordingProfileStore.BuiltInId, s.DefaultRecordingProfileId);
        Assert.Equal("", s.CaptureMethods["recordRegion"].RecordingProfileId);
        Assert.Null(RecordingProfileStore.Validate(s));
    }

    [Fact]
    public void BuiltInProfileCannotBeRemoved() => Assert.False(RecordingProfileStore.Remove(Settings(), RecordingProfileStore.BuiltInId));

    [Fact]
    public void AddingBeyondTheCapThrows()
    {
        // The list is filled to exactly MaximumProfiles, so one more Add must throw with the key
        // as its message.
        var s = Settings([.. Enumerable.Range(0, RecordingProfileStore.MaximumProfiles).Select(i => new RecordingProfile { Name = "P" + i })]);

        Assert.Equal("TooManyRecordingProfiles", Assert.Throws<InvalidOperationException>(() => RecordingProfileStore.Add(s, "One more")).Message);
    }

    [Fact]
    public void MigrationTurnsInlineMethodSettingsIntoAProfileOnce()
    {
        var s = Settings();
        s.CaptureMethods["recordWindow"] = new() { RecordingProfileId = null, Recording = new() { BitrateMbps = 20 } };

        // A null profile id together with inline Recording settings triggers migration; the second
        // call must not create a second profile.
        RecordingProfileStore.Migrate(s);
        RecordingProfileStore.Migrate(s);

        var profile = Assert.Single(s.RecordingProfiles);
        Assert.Equal(profile.Id, s.CaptureMethods["recordWindow"].RecordingProfileId);
        Assert.Equal(20, profile.Options.BitrateMbps);
    }

    [Fact]
    public void AudioModeFollowsTheTwoSourceFlags()
    {
        // AudioMode is derived from the two flags; setting it to Microphone turns SystemAudio off
        // and Microphone on.
        var options = new RecordingSettings { SystemAudio = true, Microphone = true };
        Assert.Equal(RecordingAudioMode.Both, options.AudioMode);

        options.AudioMode = RecordingAudioMode.Microphone;
        Assert.False(options.SystemAudio);
        Assert.True(options.Microphone);
    }

    [Fact]
    public void UnchangedWindowStretchesOneActivityEntry()
    {
        var timeline = new RecordingActivityTimeline();
        // The first two observations match, so they form one entry, and it ends at 5, where the
        // Notepad observation starts.
        timeline.Observe(0, "Edge", "Docs", "https://example.com/");
        timeline.Observe(4, "Edge", "Docs", "https://example.com/");
        timeline.Observe(5, "Notepad", "notes.txt", null);

        Assert.Collection(timeline.Entries,
            e => Assert.Equal((0.0, 5.0), (e.StartSeconds, e.EndSeconds)),
            e => Assert.Equal("Notepad", e.AppName));
    }

    [Fact]
    public void ActivityAddressesOtherThanWebAreDropped()
    {
        var timeline = new RecordingActivityTimeline();
        timeline.Observe(0, "Explorer", "C:", "file:///C:/secret.txt");

        Assert.Equal("", Assert.Single(timeline.Entries).Url);
    }

    [Fact]
    public void TimeNeverRunsBackwards()
    {
        var timeline = new RecordingActivityTimeline();
        timeline.Observe(5, "A", "", null);
        // An observation at 3 after one at 5 starts at 5.
        timeline.Observe(3, "B", "", null);

        Assert.Equal(5, timeline.Entries[1].StartSeconds);
    }

    [Fact]
    public void FinishClipsEntriesToTheDuration()
    {
        var timeline = new RecordingActivityTimeline();
        timeline.Observe(8, "A", "", null);
        timeline.Observe(12, "B", "", null);

        // With a duration of 10, entry A (8 to 12) becomes 8 to 10, and B, starting at 12,
        // collapses to 10 to 10.
        var entries = timeline.Finish(10);

        Assert.Equal([(8.0, 10.0), (10.0, 10.0)], entries.Select(e => (e.StartSeconds, e.EndSeconds)));
    }
}
