/*
 * Headless checks of the window's tray and taskbar behaviour. Each check drives the real UI, the
 * tray menu or native window messages, waits a fixed delay for the UI to settle, then asserts on
 * window state, persisted settings or menu layout, and some save screenshots into the output
 * folder. All checks share the window's mutable fields (settings, page, tray, hwnd), so those that
 * need the taskbar-visible baseline first await RequireTaskbarfulSettings.
 */
using System.Drawing;
using System.Media;
using System.Reflection;
using System.Net.Http;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using DorriTia.Core;
using WF = System.Windows.Forms;
#pragma warning disable CS0618
namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    private async Task HeadlessTaskbarOptions((string output, string contract) args)
    {
        await RequireTaskbarfulSettings();
        // The Settings page edits a clone, not live settings, so only Save should change them; the
        // 250 ms wait lets BuildShell's controls appear before Find looks them up.
        settingsDraft = Clone(settings); page = "Settings"; settingsTab = "TaskbarSettings"; BuildShell(); await Task.Delay(250);
        ((ToggleButton)Find("ShowTaskbarIcon")).IsChecked = false; ((ToggleButton)Find("ShowTrayIcon")).IsChecked = false;
        // Switching both icons off must leave the taskbar toggle checked again, so the UI always
        // keeps at least one icon.
        Assert(((ToggleButton)Find("ShowTaskbarIcon")).IsChecked == true , "UI allowed both icons to be disabled");
        ((ToggleButton)Find("ShowTrayIcon")).IsChecked = true; ((ToggleButton)Find("KeepTaskbarIcon")).IsChecked = true;
        // With the tray shown and the taskbar icon kept in the background, minimize-to-tray
        // conflicts and must be disabled.
        Assert(!((Microsoft.UI.Xaml.Controls.Control)Find("MinimizeWindowToTray")).IsEnabled, "Conflicting minimize toggle remained enabled");
        ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(Descendants(mainHost).OfType<Microsoft.UI.Xaml.Controls.Button>().Single(b => Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(b) == l["Save"])).GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();
        // Save was found by its localized automation name and invoked through its automation peer,
        // like a real click; the delay gives the save time to finish.
        await Task.Delay(400);
        // A fresh SettingsStore on the same Root reads the persisted file rather than the
        // in-memory object.
        Assert(new SettingsStore(settingsStore.Root).Load() is var saved && saved.ShowTaskbarIcon && saved.ShowTrayIcon && saved.KeepTaskbarIconInBackground, "Saved settings not persisted");
        var settingsPath = Path.Combine(args.output, "taskbar-settings.png");
        // The empty file is created first, then SaveAsync writes the capture to that path.
        File.WriteAllBytes(settingsPath, []);
        await WindowCapture.SaveAsync(hwnd, settingsPath, false);
    }
    private async Task HeadlessTrayMenu((string output, string contract) args)
    {
        foreach (var nl in new[] { "nl", "de" })
        {
            // The tray is rebuilt for each language so the labels and layout are checked per
            // locale.
            l.Language = nl; SetupTray(); var m = (TrayMenu)tray!.ContextMenuStrip!;
            // The menu opens at a fixed offset from the bottom-right of the working area, e.g.
            // right 1920, bottom 1040 gives (1280, 190).
            var bounds = Screen.FromHandle(hwnd).WorkingArea; m.Show(new System.Drawing.Point(bounds.Right - 640, bounds.Bottom - 850)); await Task.Delay(250);
            Assert(!m.ShowImageMargin && !m.ShowCheckMargin, "Legacy gutter remains");
            // With no recording running, the pause and stop items must be hidden.
            Assert(!m.Items["Pause"]!.Available && !m.Items["StopRecording"]!.Available, "Idle menu exposes recording controls");
            Assert(m.Items["FullScreen"]!.Tag is TrayMenu.Entry { Shortcut.Length: > 0 }, "Capture shortcut is missing");
            // Every visible menu item must carry an Entry tag and lie wholly inside the menu's
            // client area.
            foreach (ToolStripItem item in m.Items) if (item.Available && item is ToolStripMenuItem) Assert(item.Tag is TrayMenu.Entry && m.ClientRectangle.Contains(item.Bounds), "Menu action clipped or icon missing");
            var menu = Path.Combine(args.output, $"tray-menu-{nl}.png"); File.WriteAllBytes(menu, []); await WindowCapture.SaveAsync(m.Handle, menu, false);
            var recordings = (ToolStripMenuItem)m.Items["NewRecording"]!; recordings.ShowDropDown(); await Task.Delay(200);
            // The recording submenu must hold exactly three targets and use the same TrayMenu
            // styling.
            Assert(recordings.DropDownItems.Count == 3 && recordings.DropDown is TrayMenu, "Missing recording targets");
            var video = Path.Combine(args.output, $"tray-video-{nl}.png"); File.WriteAllBytes(video, []); await WindowCapture.SaveAsync(recordings.DropDown.Handle, video, false);
            recordings.HideDropDown(); m.Close();
        }
        // Restores "nl" and rebuilds the tray so later checks start from that menu.
        l.Language = "nl"; SetupTray();
    }
    private async Task HeadlessTrayAction((string output, string contract) args)
    {
        // Starting on Library with the window backgrounded makes the Settings item both navigate
        // and bring the window back.
        page = "Library"; BuildShell(); SendMainToBackground();
        ((ToolStrip)tray!.ContextMenuStrip!).Items["Settings"]!.PerformClick(); await Task.Delay(300);
        Assert(page == "Settings" && Native.IsWindowVisible(hwnd) && !busy && recording == null, "Settings menu action failed");
    }
    private async Task HeadlessHideTaskbarIcon((string output, string contract) args)
    {
        settings.ShowTaskbarIcon = false;
        SetupTray();
        // Opting out of the taskbar removes the window from switchers, and the tray icon must then
        // be visible.
        Assert(!AppWindow.IsShownInSwitchers && tray?.Visible == true, "Taskbar opt-out ignored");
        SendMainToBackground();
        await Task.Delay(150);
        Assert(!Native.IsWindowVisible(hwnd), "Background window remained visible");
        ((ToolStrip)tray!.ContextMenuStrip!).Items["OpenLibrary"]!.PerformClick();
        await Task.Delay(250);
        // Restoring from the tray must show the window unminimized while it stays out of
        // switchers.
        Assert(Native.IsWindowVisible(hwnd) && !Native.IsIconic(hwnd) && !AppWindow.IsShownInSwitchers, "Tray action did not restore a tray-only app");
    }
    private async Task HeadlessMinimizeToTaskbar((string output, string contract) args)
    {
        await RequireTaskbarfulSettings();
        settings.KeepTaskbarIconInBackground = true;
        // With KeepTaskbarIconInBackground set, WM_CLOSE must minimize to the taskbar instead of
        // quitting.
        Native.SendMessage(hwnd, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        await Task.Delay(250);
        Assert(!quitting && Native.IsIconic(hwnd) && Native.IsWindowVisible(hwnd) && AppWindow.IsShownInSwitchers, "Close did not retain minimized taskbar window");
        ShowMain();
        await Task.Delay(150);
        Assert(!Native.IsIconic(hwnd), "Taskbar restore failed");
    }
    private async Task HeadlessMinimizeToTray((string output, string contract) args)
    {
        await RequireTaskbarfulSettings();
        settings.MinimizeWindowToTray = true;
        Native.ShowWindow(hwnd, Native.SW_MINIMIZE);
        await Task.Delay(300);
        // A minimize with MinimizeWindowToTray set must hide the window, leaving only the tray
        // icon.
        Assert(!Native.IsWindowVisible(hwnd) && tray?.Visible == true, "Minimize-to-tray did not hide");
        ShowMain();
        await Task.Delay(200);
        Assert(Native.IsWindowVisible(hwnd) && !Native.IsIconic(hwnd), "Minimized app did not restore");
    }
    private async Task HeadlessPermanentIcon((string output, string contract) args)
    {
        await RequireTaskbarfulSettings();
        settings.MinimizeWindowToTray = true;
        settings.KeepTaskbarIconInBackground = true;
        Native.ShowWindow(hwnd, Native.SW_MINIMIZE);
        await Task.Delay(300);
        // With both preferences on, keeping the taskbar icon wins: the window stays visible and
        // minimized in the taskbar.
        Assert(Native.IsWindowVisible(hwnd) && Native.IsIconic(hwnd) && AppWindow.IsShownInSwitchers, "Permanent icon preference lost after minimize");
    }
}
#pragma warning restore CS0618
