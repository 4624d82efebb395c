using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using DorriTia.Core;

namespace DorriTia.App;

/// <summary>
/// The window's own state, shared by every page and self-test. The constructor (MainWindow.Shell.cs)
/// fills the fields without a first value; the page builders replace the controls on every build.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Cards per gallery page; paging, the page label and the library query use it.</summary>
    private const int GalleryPageSize = 60;

    // Profile data: the settings in force, the edit in progress on the Settings page (null when no
    // edit is open), where they are stored, the captures library and the UI language.
    private SettingsStore settingsStore;
    private AppSettings settings;
    private AppSettings? settingsDraft;
    private LibraryStore library;
    private Localizer l;

    // The window and its native services.
    private nint hwnd;
    private HotkeyService hotkeys;
    private System.Windows.Forms.NotifyIcon tray = null!;
    private Native.SubclassProc? presenceCallback;
    /// <summary>Set once a real exit starts, so closing and minimizing no longer move to the background.</summary>
    private bool quitting;

    // The shell, rebuilt by BuildShell: title/body/notice/status rows, the navigation column, the
    // page host and the details pane.
    private Grid root = null!;
    private Grid body = null!;
    private Grid? navigation;
    private Border mainHost = null!;
    private Border detailsHost = null!;
    private InfoBar notice = null!;
    private TextBlock count = null!;
    private TextBlock footer = null!;

    // Navigation state: the page shown ("Library", "Videos", "Favorites", "Folders", "Trash",
    // "Settings", "Accounts", "CloudSupport"), the open folder (null at the folder list) and the
    // selected capture.
    private string? page = "Library";
    private string? currentFolderId;
    private ScreenshotRecord? selected;

    // Library page.
    private GridView gallery = null!;
    private readonly List<(GridViewItem Item, Grid Content, Border Card)> galleryCards = [];
    private int galleryPage;
    private int galleryLoadGeneration;
    private int gallerySelectionVersion;
    private bool loading;
    private bool listMode;
    /// <summary>0 any date, 1 today, 2 this week.</summary>
    private int dateSelection;
    private TextBox search = null!;
    private ComboBox appFilter = null!, categoryFilter = null!, sortFilter = null!;
    private ToggleButton todayButton = null!, weekButton = null!;
    private Button gridModeButton = null!, listModeButton = null!;
    private StackPanel galleryPagination = null!;
    private Button galleryPrevious = null!, galleryNext = null!;
    private TextBlock galleryPageLabel = null!;
    /// <summary>Restarts on each search keystroke, so the gallery refreshes once typing pauses.</summary>
    private DispatcherQueueTimer searchTimer;

    // Folders page.
    private StackPanel folderRows = null!;
    private StackPanel folderBreadcrumbs = null!;
    private Expander subfolderSection = null!;

    // Settings page.
    private string settingsTab = "General";
    private Action? collectSettingsDraft;
    private Action refreshNamingPreview = () => { };
    private Grid settingsCards = null!;
    private readonly List<Border> settingSections = [];
    private ScrollViewer? settingsScroll;
    private readonly Dictionary<string, double> settingsScrollPositions = [];
    private readonly List<SolidColorBrush> settingsBrushes = [];
    private readonly List<Button> captureButtons = [];
    private readonly Dictionary<string, Button> captureSettingsButtons = [];
    private string? focusedShortcutId;
    private string? editingAiProfileId;
    private ComboBox aiModelPicker = null!;
    private CancellationTokenSource? aiModelsCancellation;
    private int aiModelsVersion;
    private CancellationTokenSource? modelLoadCts;
    private int modelLoadAttempt;
    /// <summary>Lists the models the AI endpoint offers; self-tests swap in fixed lists.</summary>
    private Func<AppSettings, CancellationToken, Task<List<string>>> loadAiModels = (options, cancellation) => OpenAiAnalyzer.ModelsAsync(options, cancellation);
    /// <summary>Names and files a capture with AI; returns whether the labels are complete. Self-tests swap in recorders.</summary>
    private Func<ScreenshotRecord, AppSettings, LibraryStore, bool, Task<bool>> analyzeWithAi = (record, options, library, categorize) => OpenAiAnalyzer.AnalyzeAsync(record, options, null, library, categorize);

    // Accounts and cloud support.
    private string accountTab = "personal";
    private bool accountTransition;
    private bool cloudBusy;
    private DispatcherQueueTimer? cloudTimer;
    private string? supportTicket;
    private StackPanel? supportMessages;

    // Work in progress that blocks switching profiles or starting another capture.
    private bool busy;
    private int runningOperations;
    private VideoRecorder? recording;
    private bool finishingRecording;
    private RecordingControl? recordingControl;
    private RecordingActivityTracker? recordingActivity;
    private RecordingTestDialog? recordingTestDialog;
    private bool closingRecordingTest;
    private readonly List<CapturePopup> capturePopups = [];
    /// <summary>Ids of captures whose popup is open, so the same capture never gets a second one.</summary>
    private readonly HashSet<string> popupRecords = [];
    private readonly List<VideoEditor> mediaWindows = [];
    private readonly List<ImageEditor> imageEditors = [];
    /// <summary>Opens captured files with their program; self-tests record the requests instead.</summary>
    private Action<System.Diagnostics.ProcessStartInfo> launchMedia = info => System.Diagnostics.Process.Start(info)?.Dispose();
    /// <summary>When set by a self-test, receives capture-menu choices instead of capturing.</summary>
    private Func<CaptureMenuRequest, Task>? captureMenuDiagnosticDispatch;

    // Open dialogs: each is set while shown, so a second one is refused and self-tests can reach it.
    private ContentDialog? accountDialog;
    private ContentDialog? captureMethodDialog;
    private ContentDialog? folderEditDialog;
    private ContentDialog? namingHelpDialog;
    private ContentDialog? renameMediaDialog;
    private ContentDialog? aiConsentDialog;
    private ContentDialog? aiProfileDeleteDialog;
    private ContentDialog? recordingActivityDialog;
}
