using System.Globalization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;

namespace DorriTia.App;

/// <summary>
/// Start-up, shutdown and the helpers every page uses: showing the window, notices, running work
/// with its errors reported, and reaching the UI thread.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        // The data folder is DORRITIA_DATA_DIR when set (the self-tests' isolated profiles),
        // otherwise %LOCALAPPDATA%\DorriTia. The active profile's settings and library live in
        // its folder: the data folder itself for the built-in profile, accounts\<id> under it
        // for the others.
        accountIndex = accountStore.Load();
        settingsStore = new SettingsStore(accountStore.AccountRoot(accountIndex.ActiveId));
        settings = settingsStore.Load();
        // A first start has no capture folder yet: captures go to the profile's Captures folder, as
        // for profiles created later (AccountStore.Create).
        settings.StorageFolder ??= Path.Combine(settingsStore.Root, "Captures");
        // A first start has no language yet and takes Windows' display language.
        settings.Language = Localizer.NormalizeLanguage(settings.Language ?? Localizer.DefaultLanguage);
        // The first start registers the start-with-Windows choice and writes the settings file.
        StartupRegistration.InitializeFirstRun(settingsStore, settings, SetStartup);
        l = new Localizer(settings.Language);
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(settings.Language);
        library = new LibraryStore(settingsStore.Root);

        // A second copy finds this window by its exact title (Native.RestoreExistingApp).
        Title = "DorriTia";
        hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));
        Ui.InitializeTheme(DispatcherQueue);

        // Typing in the library search restarts this timer, so the gallery reloads once, 300 ms
        // after the last keystroke, from the first page.
        searchTimer = DispatcherQueue.CreateTimer();
        searchTimer.Interval = TimeSpan.FromMilliseconds(300);
        searchTimer.IsRepeating = false;
        searchTimer.Tick += (_, _) => RefreshGallery();

        hotkeys = new HotkeyService(hwnd, ShortcutPressed);
        InitializeWindowPresence();
        AppWindow.Closing += (_, e) =>
        {
            // The close button moves the app to the background when that option is on; only an
            // explicit exit (RequestExit sets quitting) really closes it.
            if (!quitting && settings.MinimizeToTray) { e.Cancel = true; SendMainToBackground(); return; }
            quitting = true;
        };
        Closed += (_, _) =>
        {
            quitting = true;
            searchTimer.Stop();
            hotkeys.Dispose();
            DisposeWindowPresence();
            DisposeTray();
            // Popups, editors and the recording bar are windows of their own; the app ends with
            // the main window.
            Application.Current.Exit();
        };

        BuildShell();
        SetupTray();
        InitializeCloud();
        if (!hotkeys.Apply(ShortcutValues(settings))) ShowNotice(l["ShortcutError"], true);
    }

    /// <summary>
    /// The shortcuts that get a global hotkey, in registration order: HotkeyService reports a
    /// press by its index in this list.
    /// </summary>
    private static List<ShortcutBinding> ActiveShortcuts(AppSettings options) =>
        options.Shortcuts.Where(s => s.Enabled && !string.IsNullOrWhiteSpace(s.Keys)).ToList();

    private static string[] ShortcutValues(AppSettings options) =>
        ActiveShortcuts(options).Select(s => s.Keys!).ToArray();

    private void ShortcutPressed(int index)
    {
        var shortcuts = ActiveShortcuts(settings);
        if (index >= shortcuts.Count) return;
        var binding = shortcuts[index];
        switch (binding.Target)
        {
            // The targets that capture nothing: open the library, stop or pause the recording.
            case "library": ShowMain(); Navigate("Library"); return;
            case "recordStop": StopRecording(); return;
            case "recordPause": PauseRecording(); return;
        }
        // The window in front when the keys were pressed is the capture target, read before
        // anything of this app can come forward.
        var target = Native.GetForegroundWindow();
        Run(() => RecordingProfileStore.IsRecording(binding.Target!)
            ? StartRecordingAsync(binding.Target!, target, binding)
            : CaptureAsync(binding.Target!, target, binding));
    }

    /// <summary>Brings the main window back from the tray, the taskbar or behind other windows.</summary>
    internal void ShowMain()
    {
        AppWindow.IsShownInSwitchers = true;
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter) presenter.Restore();
        AppWindow.Show();
        Activate();
        Native.SetForegroundWindow(hwnd);
    }

    /// <summary>Shows a message in the bar under the page; errors in red.</summary>
    private void ShowNotice(string message, bool error = false)
    {
        notice.Message = message;
        notice.Severity = error ? InfoBarSeverity.Error : InfoBarSeverity.Success;
        notice.IsOpen = true;
    }

    /// <summary>
    /// Starts work from a click, menu or hotkey. A failure is logged and shown as a notice; the
    /// message of an expected failure is a localization key (e.g. "AccountFinishWork").
    /// </summary>
    private async void Run(Func<Task> work)
    {
        try { await work(); }
        catch (Exception ex)
        {
            App.Log(ex);
            if (!quitting) ShowNotice(l[ex.Message], true);
        }
    }

    // Runs code on the UI thread from any thread and hands back its result.
    private Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return true; });

    private Task InvokeAsync(Func<Task> action) => InvokeAsync(async () => { await action(); return true; });

    private Task<T> InvokeAsync<T>(Func<T> action) => InvokeAsync(() => Task.FromResult(action()));

    private Task<T> InvokeAsync<T>(Func<Task<T>> action)
    {
        if (DispatcherQueue.HasThreadAccess) return action();
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!DispatcherQueue.TryEnqueue(async () =>
            {
                try { completion.SetResult(await action()); }
                catch (Exception ex) { completion.SetException(ex); }
            }))
            completion.SetException(new InvalidOperationException("The window's dispatcher has shut down."));
        return completion.Task;
    }
}
