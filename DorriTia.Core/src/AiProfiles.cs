/*
 * Keeps named AI option sets next to the settings' own AI fields, which serve as the built-in
 * profile. It also decides which set a capture, shortcut or action uses. All puts the built-in
 * entry first, and that entry's Options is the settings object itself, not a copy. SelectedId
 * resolves an id, then ForAnalysis applies that profile's options to a deep copy of the settings.
 * Remove clears every reference to a removed profile, so the reference checks in Validate still
 * pass afterwards.
 */
using System.Text.Json;

namespace DorriTia.Core;

public class AiOptions
{
    public bool AutoCategorize { get; set; }
    public bool AiAutoFile { get; set; }
    public string AiEndpoint { get; set; } = "https://api.openai.com/v1/chat/completions";
    public string AiModel { get; set; } = "auto";
    public string ProtectedApiKey { get; set; } = "";
    public string AiFolderRootId { get; set; } = "";
    public string AiFolderContext { get; set; } = "";
    public bool AiCreateFolders { get; set; } = true;
    public bool AiFolderOnlyUnfiled { get; set; } = true;
    /// <summary>
    /// Validate accepts only 1 to 5.
    /// </summary>
    public int AiFolderMaxDepth { get; set; } = 3;
}
/// <summary>
/// Each new profile gets a fresh GUID in 32 hex digits with no dashes.
/// </summary>
public sealed class AiProfile { public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Name { get; set; } = ""; public AiOptions Options { get; set; } = new(); }

public static class AiProfileStore
{
    public const string BuiltInId = "default";
    /// <summary>
    /// A marker meaning "use the default profile". Validate rejects it as a real profile id.
    /// </summary>
    public const string FollowDefault = "$default";
    public const int MaximumProfiles = 32;
    /// <summary>
    /// Deep copy by a JSON round trip, so only serialized properties carry over.
    /// </summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
    public static bool IsCapture(string target) => Workflow.Targets.Contains(target) && target is not ("library" or "recordStop" or "recordPause");

    /// <summary>
    /// The built-in name is localized on each call, so it follows the current language.
    /// </summary>
    public static List<AiProfile> All(AppSettings s) => [new AiProfile { Id = BuiltInId, Name = new Localizer(s.Language)["BaseAiProfile"], Options = s }, .. s.AiProfiles];
    public static void Migrate(AppSettings s)
    {
        s.AiProfiles ??= [];
        // If the default id names no profile, the default falls back to the built-in profile.
        if (!All(s).Any(p => p is not null && p.Id == s.DefaultAiProfileId)) s.DefaultAiProfileId = BuiltInId;
    }
    public static AiProfile Add(AppSettings s, string name, AiOptions? source = null)
    {
        if (s.AiProfiles.Count >= MaximumProfiles) throw new InvalidOperationException("TooManyAiProfiles");
        // The name is trimmed, cut to 70 characters, then given " 2", " 3" and so on until no name
        // matches it case-insensitively. For example, with "Work" and "work 2" taken, "Work"
        // becomes "Work 3".
        name = name.Trim(); if (name.Length > 70) name = name[..70];
        var unique = name; var number = 2; var names = All(s).Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        while (names.Contains(unique)) unique = $"{name} {number++}";
        // The source options are copied, so the new profile does not share an object with the
        // caller.
        var profile = new AiProfile { Name = unique, Options = source is null ? new() : Copy(source) };
        s.AiProfiles.Add(profile); return profile;
    }
    public static bool Remove(AppSettings s, string id)
    {
        // The built-in profile cannot be removed, and an unknown id returns false.
        if (id == BuiltInId || s.AiProfiles.RemoveAll(p => p.Id == id) == 0) return false;
        if (s.DefaultAiProfileId == id) s.DefaultAiProfileId = BuiltInId;
        // Clearing a reference to "" makes SelectedId fall back to inheriting.
        foreach (var m in s.CaptureMethods.Values) if (m.AiProfileId == id) m.AiProfileId = "";
        foreach (var b in s.Shortcuts ?? []) if (b.AiProfileId == id) b.AiProfileId = "";
        foreach (var a in AllActions(s)) if (a.AiProfileId == id) a.AiProfileId = "";
        return true;
    }
    public static IEnumerable<CaptureAction> AllActions(AppSettings s) => s.AfterCapture.Concat(s.PopupActions).Concat((s.Shortcuts ?? []).SelectMany(b => b.Actions ?? []));
    /// Exact profiles needed by capture/popup actions.
    public static HashSet<string> RequestProfiles(AppSettings s)
    {
        // Starts with every profile that auto-categorizes or auto-files. Profiles used by enabled
        // Analyze actions are then added. An action with no profile takes the profile of its
        // capture context.
        var ids = All(s).Where(p => p.Options.AutoCategorize || p.Options.AiAutoFile).Select(p => p.Id).ToHashSet();
        void Include(IEnumerable<CaptureAction> actions, string inherited)
        {
            foreach (var action in actions.Where(o => o.Enabled && o.Kind == "Analyze")) ids.Add(string.IsNullOrEmpty(action.AiProfileId) ? inherited : SelectedId(s, null, action.AiProfileId));
        }
        // Popup actions are counted under every capture context, since each one passes its own
        // inherited id.
        void Capture(string id, IEnumerable<CaptureAction> actions) { Include(actions, id); Include(s.PopupActions, id); }
        Capture(SelectedId(s), s.AfterCapture);
        foreach (var mode in CaptureMethods.Modes) Capture(SelectedId(s, mode), s.AfterCapture);
        // Uses the shortcut's own actions unless it is set to use the default after-capture list.
        foreach (var binding in (s.Shortcuts ?? []).Where(b => b.Enabled && IsCapture(b.Target))) Capture(SelectedId(s, binding.Target, binding.AiProfileId), binding.UseDefaultActions ? s.AfterCapture : binding.Actions);
        return ids;
    }
    public static string SelectedId(AppSettings s, string? mode = null, string? shortcutProfile = null)
    {
        // Order of precedence: the explicit shortcut profile, then the capture method's profile,
        // then the default when the id is still empty or "$default". For example, mode
        // "fixedRegion" looks up "region". If that entry holds "$default", the result is
        // DefaultAiProfileId when that profile exists, and "default" otherwise.
        var id = shortcutProfile ?? "";
        if (id.Length == 0 && mode is not null && s.CaptureMethods.TryGetValue(CaptureMethods.Normalize(mode), out var method)) id = method.AiProfileId;
        if (string.IsNullOrEmpty(id) || id == FollowDefault) id = s.DefaultAiProfileId;
        var profiles = All(s);
        return profiles.Any(p => p.Id == id) ? id : profiles.Any(p => p.Id == s.DefaultAiProfileId) ? s.DefaultAiProfileId : BuiltInId;
    }
    /// <summary>
    /// Single relies on SelectedId returning an existing id and on ids being unique, which Validate
    /// enforces.
    /// </summary>
    public static AppSettings ForAnalysis(AppSettings s, string? profileId = null) => Apply(s, All(s).Single(p => p.Id == SelectedId(s, null, profileId)).Options);
    public static AppSettings Apply(AppSettings s, AiOptions options)
    {
        // Works on a copy, so s is left unchanged.
        var result = Copy(s);
        result.AiEndpoint = options.AiEndpoint; result.AiModel = options.AiModel; result.ProtectedApiKey = options.ProtectedApiKey;
        result.AutoCategorize = options.AutoCategorize; result.AiAutoFile = options.AiAutoFile; result.AiFolderRootId = options.AiFolderRootId;
        result.AiFolderContext = options.AiFolderContext; result.AiCreateFolders = options.AiCreateFolders; result.AiFolderOnlyUnfiled = options.AiFolderOnlyUnfiled; result.AiFolderMaxDepth = options.AiFolderMaxDepth;
        return result;
    }
    /// <summary>
    /// Returns the key of the first failing check, or null when all checks pass.
    /// </summary>
    public static string? Validate(AppSettings s)
    {
        if (s.AiProfiles.Count > MaximumProfiles) return "TooManyAiProfiles";
        var all = All(s);
        if (all.Any(p => p is null || string.IsNullOrWhiteSpace(p.Id) || p.Id == FollowDefault || p.Options is null) || all.Select(p => p.Id).Distinct().Count() != all.Count)
            return "InvalidAiProfile";
        if (all.Any(p => string.IsNullOrWhiteSpace(p.Name) || p.Name.Trim().Length > 80) || all.Select(p => p.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != all.Count)
            return "InvalidAiProfileName";
        // The depth range matches the one ValidatePath accepts.
        if (all.Any(p => p.Options.AiFolderMaxDepth is < 1 or > 5 || p.Options.AiFolderContext is null || p.Options.AiFolderContext.Length > 8000)) return "AiInvalidFilingSettings";
        if (all.Any(p => !AiModels.ValidEndpoint(p.Options.AiEndpoint))) return "InvalidEndpoint";
        bool Known(string? id) => string.IsNullOrEmpty(id) || id == FollowDefault || all.Any(p => p.Id == id);
        if (s.CaptureMethods.Values.Any(m => m is not null && !Known(m.AiProfileId))) return "AiProfileMissing";
        if ((s.Shortcuts ?? []).Any(b => !Known(b.AiProfileId))) return "AiProfileMissing";
        if (AllActions(s).Any(a => !Known(a.AiProfileId))) return "AiProfileMissing";
        return null;
    }
}
