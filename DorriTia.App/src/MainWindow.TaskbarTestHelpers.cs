using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.Win32;

namespace DorriTia.App;

/// <summary>
/// Helpers the taskbar and theme diagnostic runs (--taskbar-test, --theme-test) call on the window
/// itself: presence options, waits, controls found by their automation names, the tray menu and
/// the Windows app mode.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Waits until the shell is laid out in the window and Windows has measured the caption
    /// buttons over the extended title bar.
    /// </summary>
    private Task WaitForCalculatedCaptionLayoutAsync() => WaitForUiAsync(() => root?.XamlRoot is not null && root.ActualWidth > 0 && AppWindow.TitleBar.RightInset > 0);

    /// <summary>
    /// Applies presence options to the live settings, then rebuilds the tray icon and the switcher
    /// entry from them, as a saved settings change does.
    /// </summary>
    private void Times(params Action<AppSettings>[] changes)
    {
        foreach (var change in changes) change(settings);
        SetupTray();
    }

    /// <summary>Waits until condition holds for this window; fails the check after ten seconds.</summary>
    private Task Delay(Func<MainWindow, bool> condition) => WaitForUiAsync(() => condition(this));

    // WM_GETICON with ICON_SMALL (0) or ICON_BIG (1): the icons Windows shows in the title bar and
    // in the taskbar and switchers.
    private nint SmallIconHandle() => Native.SendMessage(hwnd, 0x007F, 0, 0);
    private nint TaskbarLargeIcon() => Native.SendMessage(hwnd, 0x007F, 1, 0);

    /// <summary>Puts the window where a start with Windows (--minimized) puts it.</summary>
    private void ApplyStartupPresence() => HandleArguments(["--minimized"]);

    /// <summary>Sends a window message through the window's presence hook, as another process does.</summary>
    private void RunEvent(uint message, nint wParam, nint lParam) => Native.SendMessage(hwnd, message, wParam, lParam);

    /// <summary>The first element under parent whose automation name is name, or null.</summary>
    private static DependencyObject? FindByName(DependencyObject parent, string name) => Descendants(parent).FirstOrDefault(e => AutomationProperties.GetName(e) == name);

    /// <summary>The first element of type T under parent that matches, or null.</summary>
    private static T? Find<T>(DependencyObject parent, Func<T, bool> match) where T : DependencyObject => Descendants(parent).OfType<T>().FirstOrDefault(match);

    /// <summary>Whether a text block under parent shows exactly text.</summary>
    private static bool Found(DependencyObject parent, string text) => Descendants(parent).OfType<TextBlock>().Any(t => t.Text == text);

    /// <summary>The texts of every text block under parent, in tree order.</summary>
    private static IEnumerable<string> FlattenTexts(DependencyObject parent) => Descendants(parent).OfType<TextBlock>().Select(t => t.Text);

    /// <summary>Flips each switch through its automation peer, in order, as clicks on them do.</summary>
    private static void Click(params ToggleSwitch[] switches)
    {
        foreach (var toggle in switches) ((IToggleProvider)new ToggleSwitchAutomationPeer(toggle).GetPattern(PatternInterface.Toggle)).Toggle();
    }

    /// <summary>
    /// Presses the Save button of the settings page and waits until the save and the work it
    /// started are done. True when the draft became the saved settings (a rejected save leaves
    /// them apart).
    /// </summary>
    private async Task<bool> Save()
    {
        var before = settings;
        Click(FindButton(root, "Save"));
        await WaitLayoutAsync();
        await WaitForUiAsync(() => runningOperations == 0);
        return !ReferenceEquals(settings, before);
    }

    /// <summary>Saves a picture of the laid-out window at path.</summary>
    private async Task Render(string path)
    {
        await WaitLayoutAsync();
        await CaptureSelfTestWindowAsync(Path.GetDirectoryName(path)!, hwnd, Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>
    /// Chooses value in the settings choice labelled key; the choices show their translated names
    /// (the theme box offers Auto, Light and Dark).
    /// </summary>
    private void PickSegment(string key, string value)
    {
        var choice = Descendants(root).OfType<Selector>().FirstOrDefault(s => AutomationProperties.GetName(s) == l[key]) ?? throw new Exception(key + " choice missing");
        choice.SelectedItem = l[value];
    }

    /// <summary>
    /// Whether the first text block containing text reaches the 4.5:1 WCAG ratio against the
    /// nearest opaque background behind it; false when no such text is shown.
    /// </summary>
    private bool TextColorContrastSufficient(string text)
    {
        var block = Descendants(root).OfType<TextBlock>().FirstOrDefault(t => t.Text.Contains(text, StringComparison.Ordinal));
        if (block?.Foreground is not SolidColorBrush foreground) return false;
        for (DependencyObject? node = block; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            var background = node switch { Panel p => p.Background, Border b => b.Background, Control c => c.Background, _ => null };
            if (background is SolidColorBrush { Color.A: 255 } solid) return Contrast(foreground.Color, solid.Color) >= 4.5;
        }
        return false;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint hwnd, uint message, nint wParam, string lParam, uint flags, uint timeout, out nint result);

    /// <summary>
    /// Switches the Windows app mode of the current user, as the Colours page of Windows does:
    /// the AppsUseLightTheme value, then the ImmersiveColorSet broadcast that makes apps (and this
    /// window's colour-change handler) read it again.
    /// </summary>
    private static void SetSystemDark(bool dark)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
            key.SetValue("AppsUseLightTheme", dark ? 0 : 1, RegistryValueKind.DWord);
        // HWND_BROADCAST, WM_SETTINGCHANGE, SMTO_ABORTIFHUNG, at most 2 s per window.
        SendMessageTimeout(0xFFFF, 0x001A, 0, "ImmersiveColorSet", 0x0002, 2000, out _);
    }

    /// <summary>
    /// Switches to the profile "Theme light account", made or reused with the light theme saved in
    /// its settings; an open settings draft is dropped first so no save prompt stops the switch.
    /// </summary>
    private void LightAccount()
    {
        var account = accountIndex.Accounts.FirstOrDefault(a => a.Name == "Theme light account")
            ?? accountStore.Create(accountIndex, "Theme light account", "personal", new AppSettings { Theme = "Light", Language = settings.Language, Shortcuts = [] }, false, settings.Language);
        var store = new SettingsStore(accountStore.AccountRoot(account.Id));
        var light = store.Load(); light.Theme = "Light"; store.Save(light);
        settingsDraft = null; collectSettingsDraft = null;
        SwitchAccount(account.Id);
    }

    /// <summary>
    /// Switches to profile id. Choosing the active profile again only applies its theme anew, so an
    /// automatic theme follows the current Windows app mode.
    /// </summary>
    private void SwitchAccount(string id)
    {
        if (id == accountIndex.ActiveId) { Ui.SetTheme(settings.Theme); return; }
        Run(() => SwitchAccountAsync(id));
    }

    /// <summary>
    /// Opens the tray menu as a right click on the icon does and checks what it shows at the
    /// window's DPI: no legacy image or check gutter, a glyph entry on every action and every
    /// action inside the menu, the capture shortcut, and with openVideoMenu the recording submenu
    /// with its three targets. The menu stays open until TrayMenuClosesContext closes it.
    /// </summary>
    private void ExerciseTrayMenu(bool openVideoMenu)
    {
        tray.ShowContextMenuForTest(hwnd);
        var menu = (TrayMenu)tray.ContextMenuStrip!;
        Assert(!menu.ShowImageMargin && !menu.ShowCheckMargin, "Legacy gutter remains");
        foreach (WForms.ToolStripItem item in menu.Items)
            if (item.Available && item is WForms.ToolStripMenuItem) Assert(item.Tag is TrayMenu.Entry && menu.ClientRectangle.Contains(item.Bounds), "Menu action clipped or icon missing");
        Assert(menu.Items["FullScreen"]!.Tag is TrayMenu.Entry { Shortcut.Length: > 0 }, "Capture shortcut is missing");
        if (!openVideoMenu) return;
        var recordings = (WForms.ToolStripMenuItem)menu.Items["NewRecording"]!;
        recordings.ShowDropDown();
        Assert(recordings.DropDownItems.Count == 3 && recordings.DropDown is TrayMenu, "Missing recording targets");
    }

    /// <summary>
    /// Closes the tray menu and any open submenu, as a click elsewhere does, and gives the
    /// foreground back to owner; true when no tray menu is left open.
    /// </summary>
    private bool TrayMenuClosesContext(nint owner)
    {
        if (tray?.ContextMenuStrip is not WForms.ContextMenuStrip menu) return true;
        menu.Close(WForms.ToolStripDropDownCloseReason.AppClicked);
        Native.SetForegroundWindow(owner);
        return !menu.Visible && menu.Items.OfType<WForms.ToolStripMenuItem>().All(i => !i.DropDown.Visible);
    }
}

/// <summary>The capture modes the diagnostics open settings for, by their mode names.</summary>
internal static class CaptureModes
{
    internal const string Fullscreen = "screen";
}

/// <summary>What a right click on the tray icon and a click on one of its menu rows do.</summary>
internal static class TrayTestExtensions
{
    /// <summary>
    /// Shows the tray menu at the pointer with owner in front, as the icon does on a right click
    /// (a tray menu only closes on a click elsewhere while its owner is the foreground window).
    /// </summary>
    internal static void ShowContextMenuForTest(this WForms.NotifyIcon icon, nint owner)
    {
        var menu = icon.ContextMenuStrip ?? throw new InvalidOperationException("Tray menu missing");
        Native.SetForegroundWindow(owner);
        menu.Show(WForms.Cursor.Position);
    }

    /// <summary>Clicks the tray menu row named name, in the menu or one of its submenus.</summary>
    internal static void TriggerMenuItemForTest(this WForms.NotifyIcon icon, string name)
    {
        var item = icon.ContextMenuStrip?.Items.Find(name, true).FirstOrDefault() ?? throw new InvalidOperationException("Tray menu row missing: " + name);
        item.PerformClick();
    }
}
