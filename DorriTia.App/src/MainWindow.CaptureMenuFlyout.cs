/*
 * Builds a flyout of capture choices and shows it at the given host element. Each capture entry
 * carries a CaptureMenuRequest with a mode and, optionally, a display device name or an
 * all-displays flag. A click passes that request to DispatchCaptureMenuAsync through Run. Screen,
 * window and region each get a submenu listing the current displays, while the other entries sit
 * directly in the menu.
 */
using System.Drawing;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Screen = System.Windows.Forms.Screen;

namespace DorriTia.App;

#nullable disable

public sealed partial class MainWindow : Window
{
    private void OpenCaptureMenu(FrameworkElement host)
    {
        var menu = new MenuFlyout();
        menu.Items.Add(CaptureItem(l["CaptureConfigured"], new CaptureMenuRequest("configured"), "\uE722"));
        AddCaptureMenu("CaptureScreen", "screen");
        AddCaptureMenu("CaptureWindow", "window");
        AddCaptureMenu("CaptureRegion", "region");
        menu.Items.Add(CaptureItem(l["CaptureFullscreen"], new CaptureMenuRequest("fullscreen"), "\uE7F4"));
        menu.Items.Add(CaptureItem(l["CaptureFixedArea"], new CaptureMenuRequest("fixedRegion"), "\uE8A9"));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item(l["StopRecording"], "\uE71A", (_, __) => StopRecording()));
        menu.Items.Add(Item(l["Import"], "\uE8B5", (_, __) => Run(ImportFromPickerAsync)));

        // Each entry captures its own request in the closure, so later entries never share a
        // request object.
        MenuFlyoutItemBase CaptureItem(string text, CaptureMenuRequest choice, string glyph)
            => Item(text, glyph, (_, __) => Run(() => DispatchCaptureMenuAsync(choice)));

        void AddCaptureMenu(string key, string mode)
        {
            var sub = new MenuFlyoutSubItem { Text = l[key], Tag = mode, Icon = new FontIcon { Glyph = "\uE7F4" } };
            // The default entry names no display, unlike the per-screen entries below it.
            sub.Items.Add(CaptureItem(l["CaptureScreenDefault"], new CaptureMenuRequest(mode), "\uE7F4"));
            sub.Items.Add(new MenuFlyoutSeparator());
            // The index is pre-incremented, so labels start at 1. For example, a primary second
            // screen of 2560 by 1440 reads as display 2 · 2560 × 1440 followed by the primary
            // marker.
            int index = 0;
            foreach (Screen screen in Screen.AllScreens)
            {
                Rectangle bounds = screen.Bounds;
                string display = l["CaptureDisplay"] + " " + (++index) + " · " + bounds.Width + " × " + bounds.Height
                    + (screen.Primary ? " · " + l["CapturePrimary"] : "");
                sub.Items.Add(CaptureItem(display, new CaptureMenuRequest(mode, Display: screen.DeviceName), "\uE7F4"));
            }
            // Only the screen mode offers an all-monitors entry.
            if (mode == "screen")
            {
                sub.Items.Add(new MenuFlyoutSeparator());
                sub.Items.Add(CaptureItem(l["AllMonitors"], new CaptureMenuRequest(mode, AllDisplays: true), "\uE7F4"));
            }
            menu.Items.Add(sub);
        }

        // The flyout is shown only after all items and submenus are added.
        menu.ShowAt(host);
    }
}
