/*
 * Holds the user's application preferences as one mutable object, adding capture, hotkey, tray,
 * popup, recording, scrolling and AI profile settings to the members it inherits from AiOptions.
 * Every member is a plain auto-property, and PopupAutoCloseSeconds is the only one with an
 * initializer. The strings, lists, dictionary and nested settings objects therefore start null
 * until a caller or a deserializer assigns them.
 */
namespace DorriTia.Core;
public sealed class AppSettings : AiOptions
{
    public string Language {get;set;} public string Theme{get;set;} public string StorageFolder{get;set;}
    public string ScreenHotkey{get;set;} public string WindowHotkey{get;set;} public string RegionHotkey{get;set;} public string LibraryHotkey{get;set;}
    public bool SaveWindowTitle{get;set;} public bool SaveBrowserUrl{get;set;} public bool IncludeCursor{get;set;} public bool EnableOcr{get;set;}
    /// <summary>
    /// PopupAutoCloseSeconds starts at 5, but nothing here clamps it or ties it to PopupAutoClose.
    /// DefaultAiProfileId is a plain string, and nothing here checks that it names an entry of
    /// AiProfiles.
    /// </summary>
    public bool MinimizeToTray{get;set;} public bool ShowTaskbarIcon{get;set;} public bool ShowTrayIcon{get;set;} public bool KeepTaskbarIconInBackground{get;set;} public bool MinimizeWindowToTray{get;set;} public bool StartWithWindows{get;set;} public List<AiProfile> AiProfiles{get;set;} public string DefaultAiProfileId {get;set;} public int CaptureDelaySeconds{get;set;} public bool AllMonitors{get;set;} public string ExportFolder{get;set;} public FileNamingOptions FileNaming{get;set;} public List<ShortcutBinding> Shortcuts{get;set;} public List<CaptureAction> AfterCapture{get;set;} public List<CaptureAction> PopupActions{get;set;} public UploadSettings Upload{get;set;} public bool PopupPreview{get;set;} public bool ShowEditorInContextMenu{get;set;} public bool PopupAutoClose{get;set;} public int PopupAutoCloseSeconds{get;set;} = 5; public bool PopupPauseOnHover{get;set;}
    /// <summary>
    /// The CaptureMethods dictionary starts null, so whoever creates it chooses its key comparer.
    /// DefaultRecordingProfileId is not checked against RecordingProfiles here.
    /// </summary>
    public Dictionary<string,CaptureMethodOptions> CaptureMethods{get;set;} public RecordingSettings Recording{get;set;} public List<RecordingProfile> RecordingProfiles{get;set;} public string DefaultRecordingProfileId{get;set;} public ScrollingSettings Scrolling{get;set;}
    /// <summary>
    /// Whether the screen recorder is switched on; the theme self-test turns it on before opening the tray menu.
    /// </summary>
    public bool EnableScreenRecorder{get;set;}
    /// <summary>
    /// JPEG quality, saved with the other settings.
    /// </summary>
    public int Jpeg{get;set;}
}
