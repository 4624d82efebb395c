using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace DorriTia.App;

/// <summary>
/// Helpers the recording, profile and menu self-tests call on the window itself.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// The button under parent whose automation name is the translation of key; Single throws when
    /// it is missing or appears twice.
    /// </summary>
    private Button FindButton(DependencyObject parent, string key) => Descendants(parent).OfType<Button>().Single(b => AutomationProperties.GetName(b) == l[key]);

    /// <summary>
    /// Opens the optional video controls of the test dialog and picks the test length in seconds.
    /// </summary>
    private async Task SettleDialogAsync(RecordingTestDialog dialog, int seconds)
    {
        dialog.RecordingOptions.IsExpanded = true;
        await Task.Delay(200);
        Descendants(dialog).OfType<ComboBox>().Single(c => AutomationProperties.GetName(c) == l["TestDuration"]).SelectedItem = seconds;
    }

    /// <summary>
    /// Saves a screenshot of the main window as name.png in the run's output folder.
    /// </summary>
    private Task Shot(string name) => Visual(hwnd, name);

    /// <summary>
    /// Closes the recording test dialog and waits until TestRecordingAsync has released it.
    /// </summary>
    private async Task RecordingTestDialogCloseAsync()
    {
        recordingTestDialog?.Hide();
        await WaitForAsync(() => recordingTestDialog is null, 15000);
        await Task.Delay(200);
    }

    /// <summary>
    /// The first control on the page whose automation name is the translation of key.
    /// </summary>
    private DependencyObject Find(string key) => Descendants(mainHost).First(e => e is Control c && AutomationProperties.GetName(c) == l[key]);

    /// <summary>
    /// Puts the window back in the state every taskbar check starts from: taskbar and tray icon
    /// shown, neither background option on, and the window restored.
    /// </summary>
    private async Task RequireTaskbarfulSettings()
    {
        settings.ShowTaskbarIcon = true;
        settings.ShowTrayIcon = true;
        settings.KeepTaskbarIconInBackground = false;
        settings.MinimizeWindowToTray = false;
        SetupTray();
        ShowMain();
        await Task.Delay(150);
        Require(AppWindow.IsShownInSwitchers && Native.IsWindowVisible(hwnd) && !Native.IsIconic(hwnd), "Taskbar window not restored");
    }

    /// <summary>
    /// Picks theme in the theme box of the general settings, on a fresh draft, without saving.
    /// </summary>
    private async Task ApplyAsync(string theme)
    {
        page = "Settings"; settingsTab = "General"; settingsDraft = Clone(settings); BuildShell(); await Task.Delay(150);
        Descendants(root).OfType<ComboBox>().Single(c => AutomationProperties.GetName(c) == l["Theme"]).SelectedIndex = Array.IndexOf(new[] { "Auto", "Light", "Dark" }, theme);
        await Task.Delay(150);
    }

    /// <summary>
    /// Saves a screenshot of the window handle as name.png in the run's output folder. The
    /// self-tests only run with the settings store in the "profile" folder under that folder.
    /// </summary>
    private async Task Visual(nint handle, string name)
    {
        await Task.Delay(300);
        await CaptureSelfTestWindowAsync(Path.GetDirectoryName(Path.GetFullPath(settingsStore.Root))!, handle, name);
    }

    /// <summary>
    /// The submenu of the capture menu that offers the sources of mode (its Tag); Single throws
    /// when the menu has none or several.
    /// </summary>
    private static MenuFlyoutSubItem FindSubMenu(MenuFlyout menu, string mode) => MenuModeItem(menu, mode);
}
