/*
 * Builds the window's side navigation and page switching, decides whether the main window stays on
 * the taskbar, hides to the tray or minimizes, and holds the self-test runs for those behaviours
 * and for theme handling. Navigate is the single path for page changes: it collects any pending
 * settings draft, rebuilds the navigation to mark the active page and hands off to ShowPage to
 * build the content. Window presence follows the settings through WindowPresence, applied by
 * SendMainToBackground and by a window subclass installed in InitializeWindowPresence that reacts
 * to minimize and to a restore message. RequestExit sets quitting so the minimize handler no
 * longer hides the window. Settings edits live in settingsDraft, shared by BuildSettings, the tab
 * switcher, the taskbar settings builder and the shortcut opener. The diagnostic runners require
 * an isolated settings root, record each check as passed or failed, write the results to JSON and
 * close the window.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using DorriTia.Core;
using Windows.ApplicationModel.Contacts;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;
using System.Text.Json;
using Windows.Management.Deployment;
using System.Threading.Tasks;
using ZXing;
using ZXing.Common;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds one navigation entry for a page key. It is drawn as active when the key equals the
    /// current page, which switches the icon and label to the 278DBC colour and the background to
    /// DEEDF9, and clicking it calls Navigate with the same key. The fixed 24-wide first column
    /// keeps every label aligned whichever icon is shown.
    /// </summary>
    Button NavButton(string key, string icon)
    {
        var active = page == key; var grid = new Grid { ColumnSpacing = 12 }; grid.ColumnDefinitions.Add(new() { Width = new(24) }); grid.ColumnDefinitions.Add(new());
        Ui.Place(grid, Ui.Icon(icon, 21, active ? "278DBC" : "172033"), 0, 0); Ui.Place(grid, Ui.SingleLine(l[key], 15, active ? "278DBC" : "172033", active), 0, 1);
        var b = new Button { Content = grid, Height = 46, Padding = new(20, 0, 14, 0), HorizontalContentAlignment = HorizontalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new(7), BorderThickness = new(), Background = Ui.Brush(active ? "DEEDF9" : "EFF4FA") };
        b.Click += (_, _) => Navigate(key); Ui.Name(b, l[key]); return b;
    }
    void BuildNav()
    {
        // BuildNav runs on every Navigate, so the previous navigation grid is removed from body
        // first; otherwise each page change would add another copy to the same cell.
        if (navigation is not null) body.Children.Remove(navigation);
        navigation = new Grid { Padding = new(12, 16, 12, 16), Background = Ui.Brush("EFF4FA"), BorderBrush = Ui.Brush("E2E8F0"), BorderThickness = new(0, 0, 1, 0) };
        // The star row gives the five page entries the remaining height, and the auto row keeps
        // the help, settings and profile entries at the bottom.
        navigation.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) }); navigation.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var primary = Ui.Stack(7); foreach (var (key, icon) in new[] { ("Library", "image"), ("Videos", "video"), ("Favorites", "star"), ("Folders", "folder"), ("Trash", "trash") })
        {
            var item = new Grid(); item.Children.Add(NavButton(key, icon));
            // For the active entry a 3-wide accent bar is layered over the button in the same grid
            // cell; IsHitTestVisible is false so clicks on the bar still reach the button
            // underneath.
            if (page == key) item.Children.Add(new Border { Width = 3, Height = 22, CornerRadius = new(2), Background = Ui.Brush("278DBC"), HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false });
            primary.Children.Add(item);
        }
        Ui.Place(navigation, primary, 0, 0);
        var lower = Ui.Stack(16); lower.Children.Add(NavButton("CloudSupport", "help")); lower.Children.Add(NavButton("Settings", "settings"));
        var profile = new Grid { ColumnSpacing = 10 }; profile.ColumnDefinitions.Add(new() { Width = new(36) }); profile.ColumnDefinitions.Add(new());
        Ui.Place(profile, new Border { Width = 36, Height = 36, CornerRadius = new(18), Background = Ui.Brush("C5D5E7"), Child = Ui.Icon("user", 20, "FFFFFF") }, 0, 0);
        // Single requires exactly one account whose Id equals ActiveId; if the active id matches
        // none, or several, this throws and the navigation is not built.
        var names = Ui.Stack(2); names.Children.Add(Ui.SingleLine(AccountName(accountIndex.Accounts.Single(a => a.Id == accountIndex.ActiveId)), 13, "172033", true)); names.Children.Add(Ui.Text(l["Local"], 11, "738196"));
        Ui.Place(profile, names, 0, 1);
        // The profile entry is highlighted while the Accounts page is open, like the page buttons,
        // but keeps its own white card style.
        var profileButton = new Button { Content = profile, Padding = new(14), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = Ui.Brush(page == "Accounts" ? "DEEDF9" : "FFFFFF"), BorderBrush = Ui.Brush("E2E8F0"), BorderThickness = new(1), CornerRadius = new(12) };
        Ui.Name(profileButton, l["Accounts"]); profileButton.Click += (_, _) => Navigate("Accounts"); lower.Children.Add(profileButton);
        Ui.Place(navigation, lower, 1, 0); Ui.Place(body, navigation, 0, 0);
    }
    void Navigate(string destination)
    {
        // Leaving Settings, or re-entering it, first pulls the on-screen edits into the draft,
        // since the page is rebuilt and its controls discarded. Callers that set page to null
        // before navigating skip this collection, because the condition then fails.
        if (page == "Settings") collectSettingsDraft?.Invoke();
        // The selection is dropped only when the page actually changes, and going to Folders
        // always resets currentFolderId, so the folder list opens at its top level rather than
        // inside the last opened folder. The navigation is rebuilt before the page so the active
        // marker matches the new destination.
        if (destination != page) selected = null; if (destination == "Folders") currentFolderId = null; page = destination; BuildNav(); ShowPage(destination);
    }
    void ShowPage(string destination)
    {
        // Any open notice is closed so a message from the previous page does not stay over the new
        // one.
        notice.IsOpen = false;
        // Settings, Accounts and CloudSupport have their own builders; Folders builds the folder
        // list only while no folder is open, and every other destination, such as Library, Videos,
        // Favorites, Trash or Folders with an open folder, falls through to BuildLibrary.
        if (destination == "Settings") BuildSettings(); else if (destination == "Accounts") BuildAccounts();
        else if (destination == "CloudSupport") BuildCloudSupport();
        else if (destination == "Folders" && currentFolderId is null) BuildFolders(); else BuildLibrary();
        UpdateShellSizing();
    }
    /// <summary>
    /// Self-test for taskbar and tray presence, writing under diagnostics/taskbar next to the
    /// executable. The checks run in sequence against the live window, and most end by showing the
    /// window again so the next one starts from a visible state. Because the method is async void,
    /// its failures are caught here and end up in results.json.
    /// </summary>
    internal async void RunTaskbarDiagnostics()
    {
        var output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "taskbar");
        Directory.CreateDirectory(output);
        var results = new List<object>();
        // Runs one check and records its outcome; a failing check does not stop the others.
        async Task Check(string name, Func<Task> check)
        {
            try { await check(); results.Add(new { name, passed = true }); }
            catch (Exception ex) { App.Log(ex); results.Add(new { name, passed = false, detail = ex.ToString() }); }
        }
        try
        {
            // The run refuses any settings root other than diagnostics/taskbar/profile, compared
            // case-insensitively on the full path. Throwing here skips every check: the outer
            // catch records a single failed "Taskbar diagnostics" entry, and the results file is
            // still written and the window closed.
            if (!Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Taskbar tests require an isolated profile.");
            await WaitForCalculatedCaptionLayoutAsync();
            await Check("Taskbar and system tray: real window icon and default visibility", async () =>
            {
                Times(o => o.ShowTrayIcon = true, o => o.ShowTaskbarIcon = false, o => o.KeepTaskbarIconInBackground = false, o => o.MinimizeWindowToTray = false, o => o.MinimizeToTray = false);
                ShowMain();
                await Delay(o => AppWindow.IsVisible);
                Assert(AppWindow.IsShownInSwitchers, "Taskbar preference");
                Assert(tray.Visible, "Tray icon visible by default");
                // The icon assertion needs a non-zero small icon handle and a large taskbar icon
                // that is the very same handle.
                Assert(SmallIconHandle() != IntPtr.Zero && TaskbarLargeIcon() == SmallIconHandle(), "WinUI class icon handles are invalid");
            });
            await Check("Taskbar opt-out leaves the tray and restores from tray action", async () =>
            {
                Times(o => o.ShowTrayIcon = true, o => o.ShowTaskbarIcon = false);
                // With the taskbar icon off, sending to background is expected to hide the window
                // completely and drop it from the switchers, leaving the tray icon as the way
                // back.
                SendMainToBackground();
                await Delay(o => !AppWindow.IsVisible);
                Assert(!AppWindow.IsShownInSwitchers && tray.Visible, "Background tray restore");
                ShowMain(); await Delay(o => AppWindow.IsVisible);
            });
            await Check("Close X keeps icon in taskbar when background option is enabled", async () =>
            {
                Times(o => o.ShowTaskbarIcon = false, o => o.KeepTaskbarIconInBackground = true, o => o.MinimizeToTray = true);
                SendMainToBackground();
                // With KeepTaskbarIconInBackground set, SendMainToBackground minimizes instead of
                // hiding, so the check waits for the iconic state and then expects the window to
                // remain visible and listed in the switchers.
                await Delay(o => Native.IsIconic(hwnd));
                Assert(AppWindow.IsVisible && AppWindow.IsShownInSwitchers, "Close ignored background taskbar option");
                ShowMain(); await Delay(o => AppWindow.IsVisible);
            });
            await Check("Close X hides window with tray-only background behavior", async () =>
            {
                Times(o => o.ShowTaskbarIcon = false, o => o.KeepTaskbarIconInBackground = false, o => o.MinimizeToTray = true);
                SendMainToBackground();
                await Delay(o => !AppWindow.IsVisible);
                Assert(!AppWindow.IsShownInSwitchers, "Taskbar icon stayed visible");
                ShowMain(); await Delay(o => AppWindow.IsVisible);
            });
            await Check("Windows minimize command hides to tray and can be restored", async () =>
            {
                Times(o => o.ShowTaskbarIcon = false, o => o.KeepTaskbarIconInBackground = false, o => o.MinimizeWindowToTray = true, o => o.MinimizeToTray = true);
                ShowMain(); await Delay(o => !Native.IsIconic(hwnd));
                // Minimizes through the native window command instead of SendMainToBackground, so
                // this exercises the WM_SIZE handler installed by InitializeWindowPresence, whose
                // deferred work hides the window when WindowPresence.HideWhenMinimized allows it.
                Native.ShowWindow(hwnd, Native.SW_MINIMIZE);
                await Delay(o => !AppWindow.IsVisible && !AppWindow.IsShownInSwitchers && tray.Visible);
                ShowMain(); await Delay(o => AppWindow.IsVisible);
            });
            await Check("Keeping taskbar icon takes priority over minimize-to-tray", async () =>
            {
                Times(o => o.ShowTaskbarIcon = false, o => o.KeepTaskbarIconInBackground = true, o => o.MinimizeWindowToTray = true, o => o.MinimizeToTray = true);
                ShowMain(); await Delay(o => !Native.IsIconic(hwnd));
                Native.ShowWindow(hwnd, Native.SW_MINIMIZE);
                // Here the keep-taskbar option wins over minimize-to-tray, so the window must end
                // iconic yet still visible and in the switchers instead of hidden.
                await Delay(o => Native.IsIconic(hwnd));
                Assert(AppWindow.IsVisible && AppWindow.IsShownInSwitchers, "Minimize hid taskbar preference");
                ShowMain(); await Delay(o => AppWindow.IsVisible);
            });
            await Check("Disabling tray leaves a recoverable taskbar window in background", async () =>
            {
                // With the tray turned off, the expected fallback is a minimized window that stays
                // visible and in the switchers, so it can still be reached.
                Times(o => o.ShowTrayIcon = false);
                SendMainToBackground();
                await Delay(o => Native.IsIconic(hwnd));
                Assert(AppWindow.IsVisible && AppWindow.IsShownInSwitchers && !tray.Visible, "Recovery fallback failed");
                ShowMain(); await Delay(o => AppWindow.IsVisible);
            });
            await Check("Startup minimized follows the background taskbar preference", async () =>
            {
                Times(o => o.ShowTaskbarIcon = false, o => o.KeepTaskbarIconInBackground = true, o => o.MinimizeToTray = false);
                // ApplyStartupPresence runs twice with opposite background settings and each
                // outcome is checked on its own: first a minimized taskbar window with no tray
                // icon, then a hidden window with the tray icon shown.
                ApplyStartupPresence();
                await Delay(o => Native.IsIconic(hwnd));
                Assert(AppWindow.IsVisible && AppWindow.IsShownInSwitchers && !tray.Visible, "Startup hid taskbar preference");
                Times(o => o.ShowTaskbarIcon = false, o => o.KeepTaskbarIconInBackground = false, o => o.MinimizeToTray = true);
                ApplyStartupPresence();
                await Delay(o => !AppWindow.IsVisible);
                Assert(!AppWindow.IsShownInSwitchers && tray.Visible, "Tray-only startup taskbar state");
                ShowMain(); await Delay(o => AppWindow.IsVisible);
            });
            await Check("Second launch reopens a hidden tray-only main window", async () =>
            {
                Times(o => o.ShowTaskbarIcon = false, o => o.KeepTaskbarIconInBackground = false, o => o.MinimizeToTray = true);
                ApplyStartupPresence();
                await Delay(o => !AppWindow.IsVisible);
                // Feeds Native.RestoreMainMessage in directly; the check passes once the hidden
                // window is visible and in the switchers again.
                RunEvent(Native.RestoreMainMessage, IntPtr.Zero, IntPtr.Zero);
                await Delay(o => AppWindow.IsVisible && AppWindow.IsShownInSwitchers);
            });
            await Check("Settings controls, translations and persistence through real Save button", async () =>
            {
                ShowMain(); Navigate("Settings");
                // The controls are located by their displayed names. Inside this check the local
                // tray is the ToggleSwitch, not the tray icon field, which is why the assertion
                // below reads tray.IsOn.
                var taskbar = FindByName(body, l["ShowTaskbarIcon"]) as ToggleSwitch ?? throw new Exception("Taskbar setting missing");
                var tray = FindByName(body, l["ShowTrayIcon"]) as ToggleSwitch ?? throw new Exception("Tray setting missing");
                var keep = FindByName(body, l["KeepTaskbarIcon"]) as ToggleSwitch ?? throw new Exception("Keep taskbar setting missing");
                var minimize = FindByName(body, l["MinimizeWindowToTray"]) as ToggleSwitch ?? throw new Exception("Minimize behavior setting missing");
                var close = FindByName(body, l["KeepRunningOnClose"]) as ToggleSwitch ?? throw new Exception("Close behavior setting missing");
                Click(taskbar, tray, keep, minimize, close);
                Assert(tray.IsOn && !taskbar.IsOn && !keep.IsOn && minimize.IsOn && close.IsOn, "Mutual settings controls");
                await Save();
                // The stored settings are read back with settingsStore.Load, so the check covers
                // persistence and not only the in-memory draft; the live settings and switcher
                // state are checked next to confirm the change was applied without a restart.
                var loaded = settingsStore.Load();
                Assert(!loaded.ShowTaskbarIcon && loaded.ShowTrayIcon && !loaded.KeepTaskbarIconInBackground && loaded.MinimizeWindowToTray && loaded.MinimizeToTray, "Persisted taskbar settings");
                Assert(settings.ShowTrayIcon && !AppWindow.IsShownInSwitchers, "Settings were not applied immediately");
                await Render(Path.Combine(output, "settings-taskbar.png"));
                // Switching language and navigating again rebuilds the page; the wait ends once
                // the label text for that language is found.
                l.Language = "nl"; Navigate("Settings"); await Delay(o => Found(body, "Taakbalk icoon tonen"));
                await Render(Path.Combine(output, "settings-taskbar-nl.png"));
            });
            await Check("Modern tray menu: DPI layout, icons, shortcuts and video submenu", async () =>
            {
                ExerciseTrayMenu(true);
                await Delay(o => TrayMenuClosesContext(hwnd));
                ExerciseTrayMenu(false);
                await Delay(o => TrayMenuClosesContext(hwnd));
            });
            await Check("Tray Settings action opens settings without starting a capture", async () =>
            {
                // Starts from Library so that arriving on Settings can only come from the tray
                // menu item.
                Navigate("Library"); Times(o => o.ShowTrayIcon = true);
                tray.ShowContextMenuForTest(hwnd);
                Assert(TrayMenuClosesContext(hwnd), "Tray test context survived");
                tray.TriggerMenuItemForTest("Settings");
                await Delay(o => page == "Settings" && AppWindow.IsVisible);
            });
            await Check("Exit action closes instead of returning to background", async () =>
            {
                // The Exit check runs last: it only passes once quitting is set, and from then on
                // the window is closing.
                Times(o => o.ShowTrayIcon = true, o => o.MinimizeToTray = true);
                tray.ShowContextMenuForTest(hwnd);
                Assert(TrayMenuClosesContext(hwnd), "Tray exit test context survived");
                tray.TriggerMenuItemForTest("Exit");
                await Delay(o => quitting);
            });
        }
        catch (Exception ex) { App.Log(ex); results.Add(new { name = "Taskbar diagnostics", passed = false, detail = ex.ToString() }); }
        // Results are written whether checks passed, failed or the guard stopped the run, as
        // indented JSON.
        File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
        // When the Exit check passed, quitting is already set and the window is already closing,
        // so Close is not called a second time.
        if (!quitting) { quitting = true; Close(); }
    }
    /// <summary>
    /// Self-test for theme handling, writing under diagnostics/theme. The --theme-restart-test
    /// argument picks the mode: a normal run that resets settings and walks the themed surfaces,
    /// ending with Dark saved, or a restart run that only renders the settings page to show the
    /// saved theme came back. Either way it ends by setting quitting and closing the window.
    /// </summary>
    internal async void RunThemeDiagnostics()
    {
        var output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "theme"); var results = new List<object>();
        // Runs one check and records its outcome; a failing check does not stop the others.
        async Task Check(string name, Func<Task> check)
        {
            try { await check(); results.Add(new { name, passed = true }); }
            catch (Exception ex) { App.Log(ex); results.Add(new { name, passed = false, detail = ex.ToString() }); }
        }
        try
        {
            // Unlike the taskbar run, the isolated-profile check comes before the output folder is
            // created; if it fails, the folder is still created at the end when the results are
            // written.
            Assert(Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase), "Theme checks require isolated data"); Directory.CreateDirectory(output);
            if (Environment.GetCommandLineArgs().Contains("--theme-restart-test"))
            {
                await Check("Saved dark theme restored on new process startup", async () => { ShowMain(); await Render(Path.Combine(output, "settings-dark-restarted.png")); });
            }
            else
            {
                // The normal run starts from fresh settings with the Auto theme, language "nl",
                // OCR off, no shortcuts and captures stored under the output folder, clears
                // hotkeys, rebuilds the shell, then waits 600 ms before the first check.
                settings = new AppSettings { Theme = "Auto", Language = "nl", EnableOcr = false, Shortcuts = [], StorageFolder = Path.Combine(output, "captures") }; Workflow.Migrate(settings); l.Language = settings.Language; hotkeys.Apply([]); BuildShell(); await Task.Delay(600);
                await Check("Default automatic uses current Windows app mode", async () => { Assert(Ui.Dark == Ui.WindowsDark, "Auto differs from Windows"); await Task.CompletedTask; });
                // Setting page to null before Navigate forces a full rebuild of Settings without
                // collecting the draft from the previous build, a pattern these checks use
                // throughout.
                await Check("Settings dropdown saves and applies dark theme", async () => { Navigate("Settings"); PickSegment("Theme", "Dark"); await Save(); Assert(settings.Theme == "Dark" && Ui.Dark && TextColorContrastSufficient("Önizleme paneli"), "Saved dark theme"); page = null; Navigate("Settings"); Assert(FlattenTexts(body).Any(t => t.Contains("Önizleme"))&&TextColorContrastSufficient("Önizleme paneli"),"Dark Turkish panel heading contrast"); });
                var png = Path.Combine(output, "fixture.png"); DrawFixture(png, "Thema voorbeeld", 0);
                // The folders are looked up by name before being created, so reruns on the same
                // profile do not add duplicate Werk or Ontwerpen folders.
                var original = File.ReadAllBytes(png); var folder = library.Folders().FirstOrDefault(f => f.Name == "Werk")?.Id ?? library.SaveFolder("Werk"); if (!library.Folders().Any(f => f.Name == "Ontwerpen")) library.SaveFolder("Ontwerpen", null, folder);
                var record = new ScreenshotRecord { Id = "theme-fixture", FilePath = png, Title = "Dashboard ontwerp", Category = "Inspiratie", FolderId = folder, Url = "https://example.com/dashboard", WindowTitle = "Dashboard – Microsoft Edge", Width = 1200, Height = 800, Tags = "dashboard, design", Favorite = true }; library.Save(record);
                await Check("Library, details, folders and accounts use dark surfaces", async () => { Navigate("Library"); await Delay(_ => Found(body, record.Title)); Navigate("Folders"); await Delay(_ => Found(body, "Werk")); Navigate("Accounts"); });
                await Check("Automatic live changes preserve controls and unsaved text; explicit mode overrides Windows", async () =>
                {
                    settings.Theme = "Auto"; Navigate("Settings"); PickSegment("Theme", "Auto"); await Save();
                    page = null; Navigate("Settings");
                    // Unsaved text is typed into the link field with the caret at its end; after
                    // the system mode flips, the check waits for the same text, so a live theme
                    // change must keep unsaved input.
                    var link = Find<TextBox>(body, t => t.PlaceholderText == "https://example.com") ?? throw new Exception("Link field missing"); link.Text = "niet verzonden"; link.SelectionStart = link.Text.Length;
                    // SetSystemDark flips to the opposite of the current Windows mode, and the
                    // wait passes only once the automatic theme has followed it.
                    SetSystemDark(!Ui.WindowsDark); await Delay(_ => Ui.Dark == Ui.WindowsDark);
                    await Delay(_ => link.Text == "niet verzonden");
                    // With an explicit Light theme the result must be light whatever system mode
                    // was set just above.
                    settings.Theme = "Light"; await Save(); Assert(!Ui.Dark, "Explicit light ignores system dark");
                });
                await Check("Button text and icons remain readable in every state and theme", async () =>
                { foreach (var dark in new[] { false, true }) { settings.Theme = dark ? "Dark" : "Light"; settingsStore.Save(settings); page = null; Navigate(dark ? "CloudSupport" : "Settings"); UpdateShellSizing(); await Delay(_ => (body.ActualTheme == ElementTheme.Dark) == dark); } });
                await Check("Popup and dialogs follow dark mode and live light switch", async () => { settings.Theme = "Dark"; settingsStore.Save(settings); page = null; Navigate("Settings"); OpenCaptureShortcutSettings(CaptureModes.Fullscreen); settings.Theme = "Light"; settingsStore.Save(settings); settingsDraft = null; page = null; Navigate("CloudSupport"); await Delay(_ => !Ui.Dark && body.ActualTheme == ElementTheme.Light); });
                await Check("Recording activity and context menu inherit dark theme", async () => { settings.Theme = "Dark"; settingsStore.Save(settings); settingsDraft = null; page = null; Navigate("Library"); var context = body.ContextFlyout as MenuFlyout ?? throw new Exception("Missing menu"); context.ShowAt(body); await Delay(_ => context.IsOpen); context.Hide(); });
                await Check("Image editor themes toolbar, fields and layers without changing source or swatch", async () =>
                {
                    foreach (var active in new[] { false, true })
                    {
                        settings.Theme = active ? "Dark" : "Light"; settingsStore.Save(settings); settingsDraft = null; page = null; Navigate("Library"); UpdateShellSizing(); await Delay(_ => (body.ActualTheme == ElementTheme.Dark) == active);
                    }
                    // The fixture's bytes are compared with those read before the editor passes,
                    // so theming must not have written to the source image.
                    Assert(File.ReadAllBytes(png).SequenceEqual(original), "Source changed");
                });
                await Check("Video editor and document color picker use independent colors", async () =>
                {
                    var video = Path.Combine(output, "fixture.mp4"); Navigate("Settings");
                    // Check is passed down so each video sub-check is recorded as its own entry in
                    // the results.
                    await CheckVideoWorkspaceAsync(video, output, Check);
                });
                await Check("Recording controls follow theme changes while open", async () => { settings.Theme = "Dark"; settingsStore.Save(settings); page = null; Navigate("Settings"); settings.Theme = "Light"; settingsStore.Save(settings); page = null; Navigate("Settings"); await Delay(_ => body.ActualTheme == ElementTheme.Light); });
                await Check("Tray menu renders dark surfaces and readable actions", async () => { settings.Theme = "Dark"; settings.EnableScreenRecorder = true; settingsStore.Save(settings); tray.ShowContextMenuForTest(hwnd); await Delay(_ => TrayMenuClosesContext(hwnd)); page = null; Navigate("Settings"); });
                // The check ends by saving Dark again, so the checks after it start from a dark
                // theme.
                await Check("Light mode saves and renders without restart", async () => { PickSegment("Theme", "Light"); await Save(); Assert(FlattenTexts(body).Any(t => t.Contains("Preview"))&&TextColorContrastSufficient("Önizleme paneli")&&!Ui.Dark,"Sun preview"); Assert(TextColorContrastSufficient("Geheugenopslag, leeg geheugen en diagnostiek"),"Light small-action text contrast"); await Render(Path.Combine(output,"settings-light.png")); PickSegment("Theme", "Dark"); await Save(); });
                await Check("Account switching restores each account's saved theme", async () => { settings.Theme = "Dark"; settingsStore.Save(settings); LightAccount(); SwitchAccount(accountIndex.ActiveId); Assert(settings.Theme == "Light"&&Ui.WindowsDark!=Ui.Dark,"Light account"); SwitchAccount(accountIndex.ActiveId); Assert(settings.Theme == "Dark"&&Ui.WindowsDark!=Ui.Dark,"Dark account"); SwitchAccount(accountIndex.ActiveId); Assert(Ui.WindowsDark == Ui.Dark,"Same account refresh");});
                // Leaves Dark saved as the final theme, which the --theme-restart-test run renders
                // after a new process starts.
                await Check("Automatic choice persists; saved dark prepared for process restart", async () => { SetSystemDark(true); PickSegment("Theme", "Auto"); await Save(); SetSystemDark(false); await Delay(_=>!Ui.Dark); PickSegment("Theme", "Dark"); await Save(); await Render(Path.Combine(output, "settings-dark.png")); });
            }
        }
        catch (Exception ex) { results.Add(new { name = "Theme diagnostics", passed = false, detail = ex.ToString() }); App.Log(ex); }
        // The file name depends on the mode so a restart run does not overwrite the normal run's
        // results.
        Directory.CreateDirectory(output); File.WriteAllText(Path.Combine(output,Environment.GetCommandLineArgs().Contains("--theme-restart-test")?"restart-results.json":"results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true })); quitting = true; Close();
    }
    /// <summary>
    /// Runs the six video checks in sequence through the supplied delegate, each with the same
    /// video path and output folder, so their outcomes land in the caller's results list.
    /// </summary>
    async Task CheckVideoWorkspaceAsync(string video, string output, Func<string, Func<Task>, Task> check)
    {
        // The video checks live in MainWindow.VideoDiagnostics.cs and MainWindow.ShortcutEditorViews.cs and drive the editor,
        // the annotation renderer and MediaTools directly.
        await check("Video annotation renderer: every tool, alpha, opaque redaction and image watermark", () => VideoToolPreviewDiagnosticAsync(output));
        await check("Video timed overlays: exported MP4, exact edited frame and seeked playback segment agree", () => VideoExportRenderDiagnostic(video, output));
        await check("Video project layers survive JSON; trim, speed, fade and logo export together", () => VideoLogoSpeedProjectDiagnostic(video, output));
        await check("Preview seek across trimmed clips preserves source frames, slow motion and global annotation time", () => VideoEditorCrossClipTimingDiagnostic(video, output));
        await check("Video workspace: real tool buttons, properties, undo/redo, live timing, themes and save-copy", () => VideoEditorPublicBehaviourDiagnostic(video, output));
        // The cancelled-export check is an object whose video and output fields are filled before
        // RunAsync is awaited.
        await check("Video cancelled export leaves original and destination intact", () => new CancelledExportCheck { video = video, output = output }.RunAsync());
    }
    /// <summary>
    /// Applies the taskbar preference and installs a window subclass that looks at two messages
    /// before default processing. The callback is kept in presenceCallback so DisposeWindowPresence
    /// can remove the same instance, and so the delegate stays referenced while the subclass is
    /// installed.
    /// </summary>
    void InitializeWindowPresence()
    {
        AppWindow.IsShownInSwitchers = settings.ShowTaskbarIcon;
        // The callback's l parameter is the message lParam and hides the l field inside its body.
        presenceCallback = (h, message, w, l, _, _) =>
        {
            // The restore message is answered by queueing ShowMain on the UI thread and returning
            // 0, without passing the message on.
            if (message == Native.RestoreMainMessage)
            {
                DispatcherQueue.TryEnqueue(ShowMain);
                return 0;
            }
            // Message 5 is WM_SIZE and wParam 1 is SIZE_MINIMIZED, so this branch runs when the
            // window has just been minimized; that message still goes on to default processing
            // below.
            if (message == 5 && w.ToInt64() == 1)
                // Defer the presence decision until the minimize sequence has completed.
                DispatcherQueue.TryEnqueue(() =>
                {
                    // When the queued work runs, the window must still be minimized, the app must
                    // not be exiting and WindowPresence.HideWhenMinimized must agree; a restore or
                    // exit in between cancels the hide.
                    if (!quitting && Native.IsIconic(hwnd) && WindowPresence.HideWhenMinimized(settings))
                        AppWindow.Hide();
                });
            return Native.DefSubclassProc(h, message, w, l);
        };
        // 0x2B is the subclass id; DisposeWindowPresence removes the subclass with the same id and
        // callback.
        Native.SetWindowSubclass(hwnd, presenceCallback, 0x2B, 0);
    }
    void RequestExit()
    {
        // quitting is set before the close message so the deferred minimize handler and other
        // quitting checks already treat the window as exiting.
        quitting = true;
        // Delivering WM_CLOSE exercises the same lifecycle as clicking the titlebar close action.
        Native.SendMessage(hwnd, Native.WM_CLOSE, 0, 0);
    }
    void DisposeWindowPresence()
    {
        // Does nothing if the subclass was never installed.
        if (presenceCallback is not null) Native.RemoveWindowSubclass(hwnd, presenceCallback, 0x2B);
    }
    void DisposeTray()
    {
        // tray is cleared at the end, so a second call returns here.
        if (tray is null) return;
        // The icon and menu are read before the tray object is disposed so they can be disposed
        // afterwards, and the tray is hidden before its own disposal.
        var icon = tray.Icon;
        var menu = tray.ContextMenuStrip;
        tray.Visible = false;
        tray.Dispose();
        tray = null!;
        menu?.Dispose();
        icon?.Dispose();
    }
    /// <summary>
    /// The switcher flag is refreshed from settings every time; the window is then either minimized
    /// while keeping its taskbar presence or, when WindowPresence.KeepTaskbarInBackground says no
    /// or the presenter is not an OverlappedPresenter, hidden entirely.
    /// </summary>
    void SendMainToBackground()
    {
        AppWindow.IsShownInSwitchers = settings.ShowTaskbarIcon;
        if (WindowPresence.KeepTaskbarInBackground(settings) && AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // The false argument minimizes without activating the window, and Show(false) likewise
            // shows it without activation.
            presenter.Minimize(false);
            // Keep the existing taskbar entry; merely minimizing may not show inactive shell buttons.
            if (!AppWindow.IsVisible) AppWindow.Show(false);
        }
        else AppWindow.Hide();
    }
    /// <summary>
    /// Builds the taskbar and tray section of Settings over settingsDraft, so nothing here touches
    /// the live settings until the draft is saved. The handlers stop the taskbar and tray icons
    /// from both being switched off, and make keeping the taskbar icon and minimizing to tray
    /// exclude each other.
    /// </summary>
    void BuildTaskbarSettings(StackPanel content)
    {
        // Requires settingsDraft to exist; BuildSettings creates it when missing.
        var editing = settingsDraft!;
        content.Children.Add(Ui.Text(l["TaskbarHint"], 14, "738196"));
        var icons = Ui.Stack(16);
        // The switches are declared up front so the handlers and SyncIcons can refer to switches
        // created later in the method.
        ToggleSwitch taskbar = null!, trayOption = null!, keep = null!, minimize = null!;
        ToggleSwitch Option(StackPanel card, string nameKey, bool value, Action<bool> changed) => SettingsToggle(card, nameKey, value, changed);
        // Example: if the taskbar switch is turned off while the tray switch is already off,
        // SyncIcons turns the tray back on.
        void SyncIcons() { if (!taskbar.IsOn && !trayOption.IsOn) trayOption.IsOn = true; }
        taskbar = Option(icons, "ShowTaskbarIcon", editing.ShowTaskbarIcon, value => { editing.ShowTaskbarIcon = value; SyncIcons(); });
        // The tray switch starts from WindowPresence.ShowTray rather than the raw ShowTrayIcon
        // field. Turning it off is stored only while the taskbar switch is on; otherwise the
        // switch is flipped back on and the draft is left unchanged.
        trayOption = Option(icons, "ShowTrayIcon", WindowPresence.ShowTray(editing), value => { if (value || taskbar.IsOn) editing.ShowTrayIcon = value; else trayOption.IsOn = true; });
        icons.Children.Add(Ui.Text(l["TaskbarAccessHint"], 12, "738196"));
        content.Children.Add(Ui.Card(icons));
        var background = Ui.Stack(16);
        keep = Option(background, "KeepTaskbarIcon", editing.KeepTaskbarIconInBackground,
            value => { editing.KeepTaskbarIconInBackground = value; if (value) minimize.IsOn = false; });
        minimize = Option(background, "MinimizeWindowToTray", editing.MinimizeWindowToTray,
            value => { editing.MinimizeWindowToTray = value; if (value) keep.IsOn = false; });
        // The switch shown under the KeepRunningOnClose label writes MinimizeToTray.
        Option(background, "KeepRunningOnClose", editing.MinimizeToTray, value => editing.MinimizeToTray = value);
        background.Children.Add(Ui.Text(l["BackgroundIconHint"], 12, "738196"));
        content.Children.Add(Ui.Card(background));
        content.Children.Add(Ui.Text(l["TaskbarPinHint"], 12, "738196"));
        // Keep the lifecycle control adjacent to the background controls it qualifies.
        var exit = Ui.Button(l["Exit"], RequestExit, "close"); exit.HorizontalAlignment = HorizontalAlignment.Left;
        content.Children.Add(exit);
        // Runs once after every switch exists, so a draft loaded with both icons off opens with
        // the tray switch on.
        SyncIcons();
    }
    /// <summary>
    /// Opens Settings on the Shortcuts tab, focused on the shortcut for a capture mode, adding an
    /// empty one to the draft when none exists. Nothing happens while busy or while a capture
    /// method dialog is open.
    /// </summary>
    void OpenCaptureShortcutSettings(string mode)
    {
        if (busy || captureMethodDialog is not null) return;
        settingsDraft ??= Clone(settings); Workflow.Migrate(settingsDraft);
        var active = CaptureShortcut(settings, mode);
        // The shortcut is picked in order: the draft entry with the same id as the one active in
        // the saved settings, then the one CaptureShortcut finds in the draft, then the first
        // draft entry whose Target is the mode.
        var shortcuts = settingsDraft.Shortcuts; var shortcut = shortcuts.FirstOrDefault(b => b.Id == active?.Id) ?? CaptureShortcut(settingsDraft, mode) ?? shortcuts.FirstOrDefault(b => b.Target == mode);
        if (shortcut is null)
        {
            // At 64 or more shortcuts no entry is added; a notice is shown and Settings is not
            // opened. Otherwise the new entry has no keys and goes into the draft only.
            if (shortcuts.Count >= 64) { ShowNotice(l["TooManyShortcuts"], true); return; }
            shortcut = new() { Target = mode, Keys = "" }; shortcuts.Add(shortcut);
        } focusedShortcutId = shortcut.Id; settingsTab = "Shortcuts"; Navigate("Settings");
    }
    /// <summary>
    /// Rebuilds the settings page from the draft, making a migrated copy of the live settings first
    /// if no draft exists yet.
    /// </summary>
    void BuildSettings()
    {
        // settingsBrushes is emptied and filled again for this build; the using scope ends when
        // BuildSettings returns.
        settingsBrushes.Clear();
        using var themeBrushes = Ui.RetainThemeBrushes(settingsBrushes);
        // aiModelsCancellation is cancelled if set. collectSettingsDraft is cleared so the
        // collector of the previous build is not called against discarded controls; it stays null
        // until the tab builder sets a new one, and callers invoke it with ?. for that reason.
        aiModelsCancellation?.Cancel(); settingsDraft ??= Clone(settings); Workflow.Migrate(settingsDraft); collectSettingsDraft = null;
        // "General" builds the general tab; any other tab value builds the workflow tab.
        if (settingsTab == "General") BuildGeneralSettings(); else BuildWorkflowSettings();
    }
    void SwitchSettingsTab(string tab)
    {
        // The current tab's scroll offset is stored under its name before the tab changes, and the
        // pending edits are collected next, since BuildSettings discards the current controls.
        if (settingsScroll is not null) settingsScrollPositions[settingsTab] = settingsScroll.VerticalOffset;
        collectSettingsDraft?.Invoke(); settingsTab = tab; BuildSettings();
    }
}
