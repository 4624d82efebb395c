/*
 * Holds the known shortcut targets and action names, fills missing settings with defaults, and
 * validates a whole AppSettings object. Validate first runs Migrate, then checks file naming,
 * recording and AI profiles, numeric ranges, capture methods, shortcuts and action lists, and
 * returns the first error key or null. Ordered sorts enabled actions for running, and Move shifts
 * a pixel area while keeping it inside bounds.
 */
namespace DorriTia.Core;

public enum RecordingAudioMode { None, System, Microphone, Both }

public static class Workflow
{
    public static readonly string[] Targets = ["screen", "window", "region", "library", "fixedWindow", "fixedRegion", "scroll", "scrollRegion", "recordScreen", "recordWindow", "recordRegion", "recordStop", "recordPause"];
    public static readonly string[] Actions = ["Copy", "Save", "SaveAs", "SaveTo", "Ocr", "CopyText", "Barcode", "Analyze", "Upload", "CopyUploadUrl", "OpenFile", "OpenLibrary", "EditMedia", "Share", "Favorite", "Popup"];

    public static void Migrate(AppSettings s)
    {
        s.FileNaming ??= new();
        // Without a Shortcuts list, defaults are built from the older single hotkey fields, and
        // the first three use the default actions.
        s.Shortcuts ??=
        [
            new ShortcutBinding { Target = "screen", Keys = s.ScreenHotkey, UseDefaultActions = true },
            new ShortcutBinding { Target = "window", Keys = s.WindowHotkey, UseDefaultActions = true },
            new ShortcutBinding { Target = "region", Keys = s.RegionHotkey, UseDefaultActions = true },
            new ShortcutBinding { Target = "library", Keys = s.LibraryHotkey }
        ];
        // Each shortcut gets an id once, so a capture card's gear and the focused editor find it.
        foreach (var shortcut in s.Shortcuts) shortcut.Id ??= Guid.NewGuid().ToString("N");
        s.AfterCapture ??= [new("Save"), new("Popup")];
        s.PopupActions ??= [new("Copy"), new("Save"), new("SaveAs")];
        s.Upload ??= new();
        // No export folder means exports ask where to save; the settings page reads its length.
        s.ExportFolder ??= "";
        s.Recording ??= new();
        s.Scrolling ??= new();
        s.CaptureMethods ??= new();
        // RecordingProfileStore.Migrate reads CaptureMethods and Recording, so it runs after those
        // defaults are filled.
        RecordingProfileStore.Migrate(s);
        AiProfileStore.Migrate(s);
    }

    public static string? ValidateActions(IEnumerable<CaptureAction> actions, bool popup = false)
    {
        var enabled = actions.Where(a => a.Enabled).ToList();
        // Disabled actions are not checked at all, and in the popup list a Popup action is
        // rejected.
        if (enabled.Any(a => !Actions.Contains(a.Kind) || popup && a.Kind == "Popup")) return "InvalidAction";
        if (enabled.Any(a => a.Kind == "SaveTo" && !Path.IsPathFullyQualified(a.Folder))) return "ChooseFolder";
        // Copying an upload link needs an enabled Upload action in the same list.
        if (enabled.Any(a => a.Kind == "CopyUploadUrl") && enabled.All(a => a.Kind != "Upload")) return "UploadRequired";
        return null;
    }

    public static string? Validate(AppSettings s)
    {
        // Migrating first fills null collections, so the checks below can read them directly. It
        // also changes the settings object that was passed in.
        Migrate(s); var naming = FileNaming.Validate(s.FileNaming); if (naming != null) return naming;
        var profileError = RecordingProfileStore.Validate(s); if (profileError != null) return profileError;
        var aiError = AiProfileStore.Validate(s); if (aiError != null) return aiError;
        if (s.AiFolderMaxDepth is < 1 or > 5 || s.AiFolderContext.Length > 8000) return "AiInvalidFilingSettings";
        if (s.PopupAutoCloseSeconds is < 1 or > 300) return "InvalidPopupTimeout";
        var video = s.Recording; var scroll = s.Scrolling;
        if (video.FramesPerSecond is < 5 or > 60 || video.BitrateMbps is < 1 or > 50 || video.MaxWidth is < 320 or > 3840 || video.CountdownSeconds is < 0 or > 10 || video.MaxMinutes is < 1 or > 240) return "InvalidVideoSettings";
        if (scroll.MaxFrames is < 2 or > 100 || scroll.DelayMilliseconds is < 150 or > 3000 || scroll.MaxHeight is < 1000 or > 60000) return "InvalidScrollSettings";
        foreach (var (method, options) in s.CaptureMethods)
        {
            if (options == null) return "InvalidMethodSettings";
            var error = CaptureMethods.Validate(method, options); if (error != null) return error;
        }
        // The 64-shortcut limit counts disabled shortcuts too, while the checks below look only at
        // enabled ones.
        if (s.Shortcuts.Count > 64) return "TooManyShortcuts";
        foreach (var x in s.Shortcuts.Where(x => x.Enabled))
        {
            if (!Targets.Contains(x.Target)) return "InvalidTarget";
            if (x.Target == "fixedWindow" && (string.IsNullOrEmpty(x.WindowTitle) || string.IsNullOrEmpty(x.WindowProcess))) return "ChooseWindow";
            if (x.Target == "fixedRegion" && x.Area is not { IsValid: true }) return "ChooseArea";
            // A shortcut that uses the default actions skips its own list, which is checked only
            // when it replaces the defaults.
            if (!x.UseDefaultActions) { var error = ValidateActions(x.Actions ?? []); if (error != null) return error; }
        }
        return ValidateActions(s.AfterCapture) ?? ValidateActions(s.PopupActions, true);
    }

    public static IEnumerable<CaptureAction> Ordered(IEnumerable<CaptureAction> actions)
    {
        // Order is kept within three groups: ordinary actions first, then CopyUploadUrl after them
        // (including Upload), then Popup last.
        var enabled = actions.Where(a => a.Enabled).ToList();
        return enabled.Where(a => a.Kind is not ("CopyUploadUrl" or "Popup")).Concat(enabled.Where(a => a.Kind == "CopyUploadUrl")).Concat(enabled.Where(a => a.Kind == "Popup"));
    }

    /// <summary>
    /// Coordinates are clamped as long values, so adding dx cannot overflow. With bounds at X 0 and
    /// width 1920, an area 400 wide at X 1700 moved by dx 100 ends at 1520. An area larger than the
    /// bounds is pinned to the bounds' left or top edge.
    /// </summary>
    public static PixelArea Move(PixelArea area, int dx, int dy, PixelArea bounds) => new()
    {
        X = (int)Math.Clamp((long)area.X + dx, bounds.X, (long)bounds.X + Math.Max(0, bounds.Width - area.Width)),
        Y = (int)Math.Clamp((long)area.Y + dy, bounds.Y, (long)bounds.Y + Math.Max(0, bounds.Height - area.Height)),
        Width = area.Width,
        Height = area.Height
    };
}
