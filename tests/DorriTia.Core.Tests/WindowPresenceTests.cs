/*
 * Tests check how WindowPresence derives, from four AppSettings flags, whether the tray icon
 * shows, whether the taskbar icon stays while the window is in the background, and whether
 * minimizing hides the window.
 */
namespace DorriTia.Core.Tests;

/// <summary>
/// The rules the taskbar self-tests drive through the real window: where the window stays
/// reachable when it goes to the background.
/// </summary>
public class WindowPresenceTests
{
    [Fact]
    public void WithoutATaskbarIconTheTrayIsForcedOnAndMinimizingHides()
    {
        // With both icons off, the tray is forced on so the window stays reachable, and minimizing
        // hides it.
        var settings = new AppSettings { ShowTaskbarIcon = false, ShowTrayIcon = false };

        Assert.True(WindowPresence.ShowTray(settings));
        Assert.False(WindowPresence.KeepTaskbarInBackground(settings));
        Assert.True(WindowPresence.HideWhenMinimized(settings));
    }

    [Fact]
    public void KeepingTheTaskbarIconWinsOverMinimizeToTray()
    {
        // Keeping the taskbar icon in the background overrides minimizing to the tray.
        var settings = new AppSettings { ShowTaskbarIcon = true, ShowTrayIcon = true, KeepTaskbarIconInBackground = true, MinimizeWindowToTray = true };

        Assert.True(WindowPresence.KeepTaskbarInBackground(settings));
        Assert.False(WindowPresence.HideWhenMinimized(settings));
    }

    [Fact]
    public void WithTheTrayOffTheTaskbarIconStaysEvenWhenMinimizeToTrayIsOn()
    {
        // With the tray off, minimizing does not hide the window even though MinimizeWindowToTray
        // is on.
        var settings = new AppSettings { ShowTaskbarIcon = true, ShowTrayIcon = false, KeepTaskbarIconInBackground = false, MinimizeWindowToTray = true };

        Assert.False(WindowPresence.ShowTray(settings));
        Assert.True(WindowPresence.KeepTaskbarInBackground(settings));
        Assert.False(WindowPresence.HideWhenMinimized(settings));
    }
}
