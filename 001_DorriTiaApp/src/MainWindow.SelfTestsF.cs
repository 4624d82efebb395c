using System.Globalization;
using System.Text.Json;
using DorriTia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DorriTia.App;

/// <summary>
/// Members the settings design and account self-tests call that no other file provides.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Calls visit on node and every element below it in the visual tree, parents first.
    /// </summary>
    private static void Walk(DependencyObject node, Action<DependencyObject> visit)
    {
        foreach (var item in Ui.Descendants(node)) visit(item);
    }

    /// <summary>
    /// Measures element at its current width with unlimited height, so DesiredSize holds the
    /// height its content needs.
    /// </summary>
    private static void Measure(FrameworkElement element) => element.Measure(new Windows.Foundation.Size(element.ActualWidth, double.PositiveInfinity));

    /// <summary>
    /// The first element under root (root included) whose Tag is tag, or null when there is none.
    /// </summary>
    private static FrameworkElement? FindByTag(DependencyObject root, string tag) => Ui.Descendants(root).OfType<FrameworkElement>().FirstOrDefault(element => Equals(element.Tag, tag));

    // ---- Account diagnostics (RunAccountDiagnostics in MainWindow.Accounts.cs) ----

    /// <summary>
    /// The first button in tree whose content, automation name or any text inside it is text;
    /// First throws when there is none.
    /// </summary>
    private static Button ButtonWithText(IEnumerable<DependencyObject> tree, string text) =>
        tree.OfType<Button>().First(button => Equals(button.Content, text) || AutomationProperties.GetName(button) == text || Ui.Descendants(button).OfType<TextBlock>().Any(block => block.Text == text));

    /// <summary>The first button in tree whose content is the string content.</summary>
    private static Button ButtonWithContent(IEnumerable<DependencyObject> tree, string content) =>
        tree.OfType<Button>().First(button => Equals(button.Content, content));

    /// <summary>The first text block in tree that shows text.</summary>
    private static TextBlock TextWithText(IEnumerable<DependencyObject> tree, string text) =>
        tree.OfType<TextBlock>().First(block => block.Text == text);

    /// <summary>The first element of type T under node, node included.</summary>
    private static T Visual<T>(DependencyObject node) => Visual(node).OfType<T>().First();

    /// <summary>
    /// Types text into the text box tagged tag: in the open account dialog when there is one,
    /// otherwise on the window.
    /// </summary>
    private void SetText(string tag, string text) =>
        Ui.Descendants(accountDialog?.Content as DependencyObject ?? root).OfType<TextBox>().First(box => Equals(box.Tag, tag)).Text = text;

    /// <summary>
    /// The sign-in form's email, password and server boxes, its business-account switch and its
    /// sign-in button; kept on the window so their input survives a rebuild of the shell.
    /// </summary>
    private readonly TextBox AuthPersonal = new();
    private readonly PasswordBox AuthPassword = new();
    private readonly TextBox AuthServer = new();
    private readonly CheckBox BusinessFlow = new();
    private readonly Button Login = new();

    /// <summary>Addresses the account pages asked the browser to open, oldest first.</summary>
    private readonly List<string> Openers = [];

    /// <summary>This window while it shows the accounts page, otherwise null.</summary>
    private MainWindow? AccountWindow => page == "Accounts" ? this : null;

    /// <summary>Whether this window is the foreground window.</summary>
    private bool IsActive => Native.GetForegroundWindow() == hwnd;

    /// <summary>Renames the library record id and its file to stem, as the rename dialog does.</summary>
    private Task RenameRecord(string id, string stem)
    {
        MediaFiles.Rename(library.FindById(id) ?? throw new InvalidOperationException("InvalidRecord"), stem, library.Save);
        return Task.CompletedTask;
    }

    /// <summary>The file name a rename of record to name gives: the stem of name with the record's own extension.</summary>
    private static string RenameOutputName(ScreenshotRecord record, string name) => Path.GetFileNameWithoutExtension(name) + Path.GetExtension(record.FilePath);

    /// <summary>Whether the details pane beside the library is shown.</summary>
    private bool showInfo
    {
        get => detailsHost.Visibility == Visibility.Visible;
        set => detailsHost.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Pages opened over the current page, the newest on top.</summary>
    private readonly Stack<FrameworkElement> dialogs = new();

    /// <summary>Shows the page named name and returns its content.</summary>
    private FrameworkElement CreatePage(string name)
    {
        page = name;
        BuildShell();
        return (FrameworkElement)mainHost.Child;
    }

    /// <summary>Counts one more running operation; the cloud timer skips syncing while any runs.</summary>
    private void StartOperation() => runningOperations++;

    /// <summary>Runs work as a counted operation; the count drops again when it ends, also on failure.</summary>
    private void RunOperation(Func<Task> work) => Run(async () => { runningOperations++; try { await work(); } finally { runningOperations--; } });

    /// <summary>Whether new capture requests are locked out.</summary>
    private readonly record struct CaptureRequestState(bool IsLocked);

    /// <summary>Capture requests are locked out while the window is busy or a recording runs or finishes.</summary>
    private CaptureRequestState captureRequestLock => new(busy || recording != null || finishingRecording);

    /// <summary>Set while a record opened from the library points at a file that is missing.</summary>
    private bool missing;

    /// <summary>Ends the busy state the window shows while an operation is in progress.</summary>
    private void CloseProgress() => busy = false;

    /// <summary>
    /// Blocks until no operation runs and the window is not busy, or until timeout; returns whether
    /// the window became idle.
    /// </summary>
    private bool WaitForIdle(TimeSpan timeout) => SpinWait.SpinUntil(() => runningOperations == 0 && !busy, timeout);

    /// <summary>Set while a shortcut box is recording the keys of a new shortcut.</summary>
    private bool KeyCaptureHeld { get; set; }

    /// <summary>Shows the settings page.</summary>
    private void Settings()
    {
        page = "Settings";
        BuildShell();
    }

    /// <summary>Starts recording keys for the shortcut whose button (tagged with its id) is button.</summary>
    private void StartCapture(Button button)
    {
        focusedShortcutId = ((string)button.Tag)[ShortcutIds.Prefix.Length..];
        KeyCaptureHeld = true;
    }

    /// <summary>The start-with-Windows check box on the page; First throws when the page has none.</summary>
    private CheckBox AutoStart => Ui.Descendants(root).OfType<CheckBox>().First(box => AutomationProperties.GetName(box) == l["Startup"]);

    /// <summary>The window's client area in pixels.</summary>
    private Windows.Graphics.SizeInt32 producedCapture => AppWindow.ClientSize;

    /// <summary>Device-independent pixels per physical pixel of the window's display.</summary>
    private readonly record struct DisplayScale(double Scale);
    private DisplayScale published => new(96d / Math.Max(1, Native.GetDpiForWindow(hwnd)));

    /// <summary>Resizes the window to width × height device-independent pixels.</summary>
    private void Resize(int width, int height)
    {
        var scale = Native.GetDpiForWindow(hwnd) / 96d;
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(width * scale), (int)(height * scale)));
    }

    /// <summary>The language chosen for the window, applied by L().</summary>
    private readonly ComboBox LanguagePicker = new();

    /// <summary>
    /// Adds language (a code such as "nl" or an English name such as "Dutch") to picker as its code
    /// unless it is there already, and selects it.
    /// </summary>
    private static void Add(ComboBox picker, string language)
    {
        var code = Localizer.Codes.Contains(language) ? language : Localizer.Codes.Single(c => LanguageCatalog.EnglishName(c) == language);
        if (!picker.Items.Contains(code)) picker.Items.Add(code);
        picker.SelectedItem = code;
    }

    /// <summary>Applies the language picked in LanguagePicker to the window and its settings.</summary>
    private void L()
    {
        if (LanguagePicker.SelectedItem is not string code) return;
        settings.Language = code;
        l.Language = code;
    }

    /// <summary>Rebuilds the window's controls from the current state.</summary>
    private void RefreshBuilt() => BuildShell();

    /// <summary>Shows the page name, where "account" is the accounts page.</summary>
    private void OpenSettingsPage(string name)
    {
        page = name == "account" ? "Accounts" : name;
        BuildShell();
    }

    /// <summary>
    /// Checks the accounts page in the dark theme: the welcome card for the tab marker (welcome) or
    /// the element tagged marker is shown, its cards use the theme's surfaces, and every action
    /// button is visible.
    /// </summary>
    private async Task AssertDarkAccount(string marker, bool welcome)
    {
        Ui.SetTheme("Dark"); Ui.UseTheme(root); BuildShell();
        await WaitLayoutAsync();
        var items = Ui.Descendants(mainHost).ToList();
        Require(welcome ? accountTab == marker && items.OfType<Border>().Any(border => Equals(border.Tag, "account-welcome")) : items.OfType<FrameworkElement>().Any(element => Equals(element.Tag, marker)), "The account page does not show " + marker + ".");
        Require(items.OfType<Border>().Where(border => Equals(border.Tag, "account-welcome")).All(border => border.Background is not SolidColorBrush { Color: { R: > 200, G: > 200, B: > 200 } }), "An account card keeps a light surface in the dark theme.");
        Require(items.OfType<Button>().All(button => button.Visibility == Visibility.Collapsed || button.ActualWidth > 0 && button.Opacity > 0), "An account action is not visible.");
    }

    /// <summary>A workspace sync answer with nothing to change, as the account diagnostics feed the reload.</summary>
    private const string SyncProposal = "{}";

    /// <summary>A copy of source with change applied, leaving source as it is.</summary>
    private static AppSettings With(AppSettings source, Action<AppSettings> change)
    {
        var copy = Clone(source);
        change(copy);
        return copy;
    }
}

/// <summary>The file beside a profile's settings that holds its stored secrets.</summary>
internal sealed class SecretStore(string root)
{
    public string Path => System.IO.Path.Combine(root, "secrets.json");
}

/// <summary>The state file of a profile: its format version and the ids of deleted items.</summary>
internal sealed class AppState
{
    public int Version { get; set; }
    public List<string> DeletedIds { get; set; } = [];

    public void Save(string root)
    {
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "state.json"), JsonSerializer.Serialize(this));
    }
}

/// <summary>Every translation, by the English name of its language.</summary>
internal static class LanguageCatalog
{
    public static string EnglishName(string code) => CultureInfo.GetCultureInfo(code).EnglishName;

    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Translations =
        Localizer.Codes.ToDictionary(EnglishName, code => { var localizer = new Localizer(code); return (IReadOnlyDictionary<string, string>)localizer.Keys.ToDictionary(key => key, key => localizer[key]); });
}

/// <summary>The cloud identity a connection signs in as.</summary>
internal sealed record CloudAccount(string Kind, string Name, string DisplayName);

/// <summary>A workspace sync answer.</summary>
internal sealed class SyncWorkspaceResponse;

/// <summary>Hooks of a signed-in workspace's sync; PullWorkspace fetches the workspace's changes.</summary>
internal sealed class WorkspaceSync
{
    public Func<CloudConnection, string, CancellationToken, Task<SyncWorkspaceResponse>>? PullWorkspace { get; set; }
}

/// <summary>Tags and ids of the shortcut buttons on the settings page.</summary>
internal static class ShortcutIds
{
    public const string Prefix = "shortcut:";
}

/// <summary>Ids of the built-in shortcuts.</summary>
internal static class DefaultShortcuts
{
    public const string ActiveWindow = ShortcutIds.Prefix + "window";
}

/// <summary>The library's commands on a record.</summary>
internal static class LibraryCommands
{
    /// <summary>The record whose details page shows beside the library, or null on a page without details.</summary>
    public static ScreenshotRecord? Detail(ScreenshotRecord record, string? page) => page is "Library" or "Videos" or "Favorites" or "Folders" or "Trash" ? record : null;
}

/// <summary>Members the account diagnostics call on types of the core and on native helpers.</summary>
internal static class AccountDiagnosticsExtensions
{
    private static readonly Dictionary<string, WorkspaceSync> syncs = [];

    extension(object gate)
    {
        /// <summary>Whether another thread holds gate's monitor, so a waiter would be queued.</summary>
        public bool IsNotifiedOrQueued()
        {
            if (!Monitor.TryEnter(gate)) return true;
            Monitor.Exit(gate);
            return false;
        }
    }

    extension(CloudConnection connection)
    {
        /// <summary>Signs the connection in to server as account with the session token.</summary>
        public void Connect(CloudAccount account, string server, string token)
        {
            connection.Server = server;
            connection.Email = account.Name;
            connection.ProtectedToken = SettingsStore.Protect(token);
            syncs[connection.Server + "|" + connection.WorkspaceId] = new WorkspaceSync();
        }

        /// <summary>Drops the session, its identity and its sync hooks.</summary>
        public void SignOut()
        {
            syncs.Remove(connection.Server + "|" + connection.WorkspaceId);
            connection.ProtectedToken = "";
            connection.UserId = "";
            connection.WorkspaceId = "";
        }

        /// <summary>The sync hooks of the connection's workspace, or null while it is not signed in.</summary>
        public WorkspaceSync? Sync
        {
            get => syncs.GetValueOrDefault(connection.Server + "|" + connection.WorkspaceId);
            set { if (value is null) syncs.Remove(connection.Server + "|" + connection.WorkspaceId); else syncs[connection.Server + "|" + connection.WorkspaceId] = value; }
        }
    }

    extension(Workflow)
    {
        /// <summary>A new file in folder for a screenshot, cut, annotated cut or recording, named by its kind and the time.</summary>
        public static string? NewScreenshot(string folder) => NewCapture(folder, "Screenshot", ".png");
        public static string? NewCut(string folder) => NewCapture(folder, "Cut", ".png");
        public static string? NewAnnotatedCut(string folder) => NewCapture(folder, "Annotated cut", ".png");
        public static string? NewRecording(string folder) => NewCapture(folder, "Recording", ".mp4");
    }

    extension(Native)
    {
        /// <summary>
        /// Shares file from folder: prepare readies the share and returns its HRESULT, which is
        /// returned; a file outside folder is refused.
        /// </summary>
        public static uint ShowSharedFile(string folder, string file, Func<uint> prepare)
        {
            if (!Path.GetFullPath(file).StartsWith(Path.GetFullPath(folder).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("InvalidFile");
            return prepare();
        }
    }

    private static string NewCapture(string folder, string kind, string extension)
    {
        Directory.CreateDirectory(folder);
        var stem = kind + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(folder, stem + extension);
        for (var index = 2; File.Exists(path); index++) path = Path.Combine(folder, $"{stem} ({index}){extension}");
        return path;
    }
}
