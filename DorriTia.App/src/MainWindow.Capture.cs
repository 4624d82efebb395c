using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// The enabled shortcut with keys that starts this capture or recording mode; the first one in
    /// the list wins, as it does for the global hotkeys. Null when the mode has none.
    /// </summary>
    private static ShortcutBinding? CaptureShortcut(AppSettings source, string mode) =>
        ActiveShortcuts(source).FirstOrDefault(b => b.Target == mode);

    /// <summary>Keys shown beside a capture card or tray entry, or "—" when the mode has no shortcut.</summary>
    private static string ShortcutFor(AppSettings source, string mode) => CaptureShortcut(source, mode)?.Keys ?? "—";

    /// <summary>
    /// A capture card of the Library or Videos page: "record…" modes start a recording, the others
    /// take a still capture. The target is the main window, which CaptureAsync replaces with the
    /// window in front once the app has gone to the background.
    /// </summary>
    private Task RunCaptureCardAsync(string mode) =>
        mode.StartsWith("record", StringComparison.Ordinal) ? StartRecordingAsync(mode, hwnd) : CaptureAsync(mode, hwnd);

    /// <summary>
    /// One per window: ShareService subscribes its DataRequested handler once and later shares only
    /// swap the file and title that handler reads.
    /// </summary>
    private readonly ShareService shareService = new();

    /// <summary>The Share action: offers the capture's file in the Windows share sheet of the main window.</summary>
    private Task CloudShareAsync(ScreenshotRecord record) => shareService.ShowAsync(hwnd, record);

    /// <summary>Fills the capture flyout with the current windows, displays and methods.</summary>
    private void BuildCaptureMenuInto(MenuFlyout menu) => new CaptureMenuBuilder { menu = menu, owner = this }.Rebuild();

    private static MenuFlyoutItem Item(string text, string glyph, RoutedEventHandler click)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
        item.Click += click;
        return item;
    }

    sealed partial class CaptureMenuBuilder
    {
        /// <summary>
        /// One submenu per screen mode: the default display, then every display in
        /// Screen.AllScreens order; only still screen captures offer all displays at once.
        /// </summary>
        internal void AddDisplayMenu(string key, string mode)
        {
            var sub = new MenuFlyoutSubItem { Text = owner.l[key], Tag = mode, Icon = new FontIcon { Glyph = "\uE7F4" } };
            sub.Items.Add(CreateItem(owner.l["CaptureScreenDefault"], new(mode), "\uE7F4"));
            sub.Items.Add(new MenuFlyoutSeparator());
            var index = 0;
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                var bounds = screen.Bounds;
                var display = owner.l["CaptureDisplay"] + " " + (++index) + " · " + bounds.Width + " × " + bounds.Height
                    + (screen.Primary ? " · " + owner.l["CapturePrimary"] : "");
                sub.Items.Add(CreateItem(display, new(mode, null, screen.DeviceName), "\uE7F4"));
            }
            if (mode == "screen")
            {
                sub.Items.Add(new MenuFlyoutSeparator());
                sub.Items.Add(CreateItem(owner.l["AllMonitors"], new(mode, AllDisplays: true), "\uE7F4"));
            }
            menu.Items.Add(sub);
        }

        internal void OnStopRecording(object sender, RoutedEventArgs e) => owner.StopRecording();

        internal void OnImport(object sender, RoutedEventArgs e) => owner.Run(owner.ImportFromPickerAsync);
    }

    /// <summary>Click of a capture-method entry: opens that mode's own settings.</summary>
    sealed class MethodItemClick
    {
        public CaptureMenuBuilder builder = null!;
        public string method = null!;

        internal void Invoke(object sender, RoutedEventArgs e) => builder.owner.Run(() => builder.owner.ShowCaptureMethodSettingsAsync(method));
    }

    /// <summary>Click of a capture entry: runs its request through the capture menu dispatch.</summary>
    sealed class CaptureItemClick
    {
        public CaptureMenuBuilder builder = null!;
        public CaptureMenuRequest choice = null!;

        internal void Invoke(object sender, RoutedEventArgs e) => builder.owner.Run(() => builder.owner.DispatchCaptureMenuAsync(choice));
    }
}
