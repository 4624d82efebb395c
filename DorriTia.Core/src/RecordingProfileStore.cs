/*
 * Keeps named recording presets in AppSettings: a built-in "default" profile is built from
 * s.Recording on each call, and user profiles live in s.RecordingProfiles. Capture methods and
 * shortcuts refer to profiles by id, and an empty id or "$default" means the current default.
 * Migrate turns older inline per-method settings into profiles, Resolve picks the settings for a
 * recording, and Validate checks the whole set.
 */
using System.Text.Json;

namespace DorriTia.Core;

public static class RecordingProfileStore
{
    public const string BuiltInId = "default";
    public const string FollowDefault = "$default";
    public const int MaximumProfiles = 32;

    public static bool IsRecording(string mode) => mode is "recordScreen" or "recordWindow" or "recordRegion";

    /// <summary>
    /// A JSON round trip gives a deep copy, so editing a profile does not change the settings it
    /// was copied from.
    /// </summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    /// <summary>
    /// The built-in profile comes first and is not stored in RecordingProfiles.
    /// </summary>
    public static List<RecordingProfile> All(AppSettings s) =>
    [
        new() { Id = BuiltInId, Name = new Localizer(s.Language)["BaseRecordingProfile"], Options = s.Recording },
        .. s.RecordingProfiles
    ];

    public static string UniqueName(AppSettings s, string name)
    {
        name = name.Trim();
        // Cutting to 70 characters leaves room for a numeric suffix under the 80-character limit
        // that Validate enforces.
        if (name.Length > 70) name = name[..70];
        var candidate = name; int suffix = 2;
        // Names compare case-insensitively, so if "Clip" and "clip 2" exist, the name "Clip"
        // becomes "Clip 3".
        HashSet<string> names = new(All(s).Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
        while (names.Contains(candidate)) candidate = name + " " + suffix++;
        return candidate;
    }

    public static void Migrate(AppSettings s)
    {
        s.RecordingProfiles ??= [];
        // Only recording methods with inline settings and no profile id are converted, and setting
        // the id afterwards stops Resolve from using the inline copy.
        foreach (var (mode, method) in s.CaptureMethods.Where(m => IsRecording(m.Key) && m.Value is not null && m.Value.RecordingProfileId is null))
        {
            var profile = new RecordingProfile { Name = UniqueName(s, new Localizer(s.Language)["Target" + mode]), Options = Copy(method.Recording ?? s.Recording) };
            s.RecordingProfiles.Add(profile); method.RecordingProfileId = profile.Id;
        }
        // A default id that names a missing profile falls back to the built-in one.
        if (!All(s).Any(p => p.Id == s.DefaultRecordingProfileId)) s.DefaultRecordingProfileId = BuiltInId;
    }

    public static RecordingProfile Add(AppSettings s, string name, RecordingSettings? source = null)
    {
        if (s.RecordingProfiles.Count >= MaximumProfiles) throw new InvalidOperationException("TooManyRecordingProfiles");
        RecordingProfile profile = new() { Name = UniqueName(s, name), Options = source is null ? new() : Copy(source) };
        s.RecordingProfiles.Add(profile); return profile;
    }

    public static bool Remove(AppSettings s, string id)
    {
        if (id == BuiltInId || s.RecordingProfiles.RemoveAll(p => p.Id == id) == 0) return false;
        if (s.DefaultRecordingProfileId == id) s.DefaultRecordingProfileId = BuiltInId;
        // References to the removed id are set to empty rather than null, so they follow the
        // default instead of counting as inline settings.
        foreach (var method in s.CaptureMethods.Values) if (method.RecordingProfileId == id) method.RecordingProfileId = "";
        foreach (var shortcut in s.Shortcuts ?? []) if (shortcut.RecordingProfileId == id) shortcut.RecordingProfileId = "";
        return true;
    }

    /// <summary>
    /// Precedence is the shortcut's profile, then the mode's method profile, then the default. An
    /// id that no longer exists falls back to the default, and then to the built-in profile.
    /// </summary>
    public static string SelectedId(AppSettings s, string mode, string? shortcutProfile = null)
    {
        var selected = shortcutProfile ?? "";
        if (selected.Length == 0 && s.CaptureMethods.TryGetValue(mode, out var method)) selected = method.RecordingProfileId ?? "";
        if (selected.Length == 0 || selected == FollowDefault) selected = s.DefaultRecordingProfileId;
        return All(s).Any(p => p.Id == selected) ? selected : All(s).Any(p => p.Id == s.DefaultRecordingProfileId) ? s.DefaultRecordingProfileId : BuiltInId;
    }

    public static RecordingSettings Resolve(AppSettings s, string mode, string? shortcutProfile = null)
    {
        // A method whose profile id is null has not been moved to profiles, so its own inline
        // settings are used.
        if (string.IsNullOrEmpty(shortcutProfile) && s.CaptureMethods.TryGetValue(mode, out var method) && method.RecordingProfileId is null) return Copy(method.Recording);
        return Copy(All(s).Single(p => p.Id == SelectedId(s, mode, shortcutProfile)).Options);
    }

    public static string? Validate(AppSettings s)
    {
        if (s.RecordingProfiles.Count > MaximumProfiles) return "TooManyRecordingProfiles";
        var all = All(s);
        if (all.Any(p => string.IsNullOrWhiteSpace(p.Id) || p.Id == FollowDefault) || all.Select(p => p.Id).Distinct().Count() != all.Count) return "InvalidRecordingProfile";
        if (all.Any(p => string.IsNullOrWhiteSpace(p.Name) || p.Name.Trim().Length > 80) || all.Select(p => p.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != all.Count) return "InvalidRecordingProfileName";
        if (all.Any(p => p.Options is not { } v || v.FramesPerSecond < 5 || v.FramesPerSecond > 60 || v.BitrateMbps < 1 || v.BitrateMbps > 50 || v.MaxWidth is < 320 or > 3840 || v.CountdownSeconds is < 0 or > 10 || v.MaxMinutes is < 1 or > 240)) return "InvalidVideoSettings";
        // Empty ids are allowed everywhere, but "$default" is allowed only on shortcuts.
        bool Exists(string? id, bool shortcut) => string.IsNullOrEmpty(id) || shortcut && id == FollowDefault || all.Any(p => p.Id == id);
        if (s.CaptureMethods.Any(m => IsRecording(m.Key) && !Exists(m.Value?.RecordingProfileId, false)) || (s.Shortcuts ?? []).Any(b => IsRecording(b.Target) && !Exists(b.RecordingProfileId, true))) return "RecordingProfileMissing";
        return null;
    }
}
