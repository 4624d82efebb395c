namespace DorriTia.Core;

/// <summary>
/// Resolves the independent taskbar/tray settings without treating "not minimized" as an
/// on/off switch. In particular, minimizing a taskbar-only window must keep it on the taskbar.
/// </summary>
public static class WindowPresence
{
    /// <summary>
    /// With no taskbar icon the tray icon is forced on, so the window can always be reached.
    /// </summary>
    public static bool ShowTray(AppSettings settings) =>
        settings.ShowTrayIcon || !settings.ShowTaskbarIcon;

    /// <summary>
    /// With the taskbar icon shown and no tray, the taskbar icon must stay even when the window is
    /// minimized.
    /// </summary>
    public static bool KeepTaskbarInBackground(AppSettings settings) =>
        settings.ShowTaskbarIcon && (settings.KeepTaskbarIconInBackground || !ShowTray(settings));

    /// <summary>
    /// Hides on minimize only when a tray icon is left to restore from and the taskbar icon is not
    /// being kept.
    /// </summary>
    public static bool HideWhenMinimized(AppSettings settings) =>
        ShowTray(settings) && !KeepTaskbarInBackground(settings) &&
        (settings.MinimizeWindowToTray || !settings.ShowTaskbarIcon);
}
