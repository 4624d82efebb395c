/*
 * Drives the main window and its helper windows through theme changes and checks the results: the
 * saved setting, dark backgrounds, text contrast, live switching, and that image pixels and files
 * stay untouched. VerifyThemeSavedAsync picks a theme on the Settings page and waits for it to be
 * stored. TestProtocol holds one screenshot record, its PNG path and original bytes, and its steps
 * sweep the pages, the image editor, system theme changes and popups. The steps share the owner's
 * page, selection, root and search state through BuildShell, Ui.SetTheme and owner.Visual.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Drawing;
using System.Runtime.InteropServices;
using WinRT.Interop;
using Forms = System.Windows.Forms;
using DorriTia.Core;
using Windows.UI;
using Windows.UI.Core;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Management.Deployment;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace DorriTia.App;

public sealed partial class MainWindow : Window {
    private async Task VerifyThemeSavedAsync(string mode) {
        // A cloned draft and a rebuilt shell show the settings form from current settings; the
        // delay lets layout finish before the tree is searched.
        page = "Settings"; settingsTab = "General"; settingsDraft = Clone(settings); BuildShell(); await Task.Delay(150);
        ComboBox themeBox = Descendants(root).OfType<ComboBox>().Single(c => AutomationProperties.GetName(c) == l["Theme"]);
        // The selected index is the mode's position in this array, so "Dark" gives 2; an unlisted
        // mode gives -1, which selects nothing.
        Assert(themeBox.Items.Count == 3, "Theme choices missing"); themeBox.SelectedIndex = Array.IndexOf(new[] { "Auto", "Light", "Dark" }, mode);
        // Polls every 50 ms until the theme matches and no operation is running, giving up after
        // 5000 ms so the assert below reports the failure instead of the loop hanging.
        Click(Descendants(root).OfType<Button>().Single(b => AutomationProperties.GetName(b) == l["Save"])); long timeout = Environment.TickCount64 + 5000; while (settings.Theme != mode || runningOperations > 0) { if (Environment.TickCount64 >= timeout) break; await Task.Delay(50); }
        // A fresh SettingsStore on the same root proves the value reached storage, not only
        // memory.
        Assert(settings.Theme == mode && new SettingsStore(settingsStore.Root).Load().Theme == mode, "Theme did not save"); await Task.Delay(200);
    }
    private sealed class TestProtocol(LocalAccount account, ScreenshotRecord record, string? source, string png, byte[] original, MainWindow owner) {
        public string output;
        internal async Task UiSweep() {
            // The record is selected only on Library. Each page must be dark with a red channel
            // below 60, and Library's detail labels and tags must reach a contrast ratio of 4.5
            // against their panel colours before a capture named like "library-dark".
            foreach (string page in new[] { "Library", "Folders", "Accounts" }) { owner.page = page; owner.selected = page == "Library" ? record : null; owner.currentFolderId = null; owner.BuildShell(); await Task.Delay(200); Assert(owner.root.ActualTheme == ElementTheme.Dark && ((SolidColorBrush)owner.root.Background).Color.R < 60, "Light workspace in dark mode"); if (page == "Library") { foreach (string label in new[] { owner.l["WindowTitle"], owner.l["SourceUrl"], owner.l["Folder"], owner.l["TagsLabel"] }) Assert(Contrast(((SolidColorBrush)Descendants(owner.detailsHost).OfType<TextBlock>().Single(t => t.Text == label).Foreground).Color, Ui.Brush("F7FAFE").Color) >= 4.5, "Details label unreadable: " + label); foreach (TextBlock t in Descendants(owner.detailsHost).OfType<TextBlock>().Where(t => t.Text is "dashboard" or "design")) Assert(Contrast(((SolidColorBrush)t.Foreground).Color, Ui.Brush("EAF0F6").Color) >= 4.5, "Tag unreadable"); } await owner.Visual(owner.hwnd, page.ToLowerInvariant() + "-dark"); }
        }
        internal async Task Theme() {
            // After the dark checks, switching to Light must turn the input white while the swatch
            // colour, the diagnostic pixel at (300, 220) and the PNG bytes stay as they were;
            // finally disposes the editor even when an assert throws.
            Ui.SetTheme("Dark"); ImageEditor editor = new(png, output, owner.l, _ => Task.CompletedTask); try { editor.Show(); await Task.Delay(400); List<Forms.Control> controls = WinFormsControls(editor).ToList(); Forms.TextBox input = controls.OfType<Forms.TextBox>().First(); Forms.Control swatch = controls.Single(c => Equals(c.Tag, "ThemeColorSwatch")); System.Drawing.Color color = swatch.BackColor; Assert(input.BackColor.R < 60 && input.ForeColor.R > 220, "Image editor fields not dark"); Assert(controls.OfType<Forms.ComboBox>().All(c => c.BackColor.R < 60 && c.DrawMode == Forms.DrawMode.OwnerDrawFixed), "Image editor dropdowns still use light native painting"); await owner.Visual(editor.Handle, "image-editor-dark"); Ui.SetTheme("Light"); Assert(input.BackColor.R == 255 && swatch.BackColor == color, "Theme changed swatch or failed to update editor"); using (Bitmap sample = editor.DiagnosticImage()) { Assert(sample.GetPixel(300, 220).ToArgb() == System.Drawing.Color.White.ToArgb(), "Theme recolored image"); } Assert(File.ReadAllBytes(png).SequenceEqual(original), "Theme changed source file"); editor.Close(); } finally { editor.Dispose(); }
        }
        internal async Task Dynamic() {
            // The brushes are fetched before switching, so the asserts prove existing brush
            // objects are recoloured in place, while the same root and the unsaved search text
            // survive; explicit Light or Dark must then ignore the system flag.
            owner.page = "Library"; owner.selected = record; owner.BuildShell(); Grid oldRoot = owner.root; owner.search.Text = "niet opgeslagen"; var oldPanel = Ui.Brush("FFFFFF"); var oldText = Ui.Foreground("172033"); Ui.SetTheme("Auto"); Ui.RefreshSystemTheme(true); await Task.Delay(150); Assert(Ui.Dark && owner.root.ActualTheme == ElementTheme.Dark && oldPanel.Color.R < 60 && oldText.Color.R > 220, "Live dark did not update existing UI"); Ui.RefreshSystemTheme(false); await Task.Delay(150); Assert(!Ui.Dark && owner.root.ActualTheme == ElementTheme.Light && oldPanel.Color.R == 255 && ReferenceEquals(owner.root, oldRoot) && owner.search.Text == "niet opgeslagen", "Live light rebuilt or lost draft"); Ui.SetTheme("Light"); Ui.RefreshSystemTheme(true); Assert(!Ui.Dark, "Explicit light followed Windows"); Ui.SetTheme("Dark"); Ui.RefreshSystemTheme(false); Assert(Ui.Dark, "Explicit dark followed Windows"); owner.search.Text = "";
        }
        internal async Task Popups() {
            Ui.SetTheme("Dark"); CapturePopup popup = new(record, [new CaptureAction("Copy"), new CaptureAction("Save")], true, owner.l, owner.hwnd, (_, _) => Task.FromResult("")); popup.Activate();
            // The popup must open dark and follow a live switch to Light; finally closes it even
            // if an assert fails.
            try { await Task.Delay(400); Assert(((FrameworkElement)popup.Content).ActualTheme == ElementTheme.Dark, "Popup is light"); await owner.Visual(popup.Handle, "popup-dark"); Ui.SetTheme("Light"); await Task.Delay(100); Assert(((FrameworkElement)popup.Content).ActualTheme == ElementTheme.Light, "Popup didn't follow live switch"); } finally { popup.Close(); }
            Ui.SetTheme("Dark"); ThemedContentDialog dialog = new() { XamlRoot = owner.root.XamlRoot, Title = "Thema", CloseButtonText = "Sluiten", Content = Ui.Field("Naam", "Voorbeeld", false) }; var shown = dialog.ShowAsync(); Exception? error = null;
            // Failures are stored instead of thrown so the dialog is hidden and its ShowAsync
            // awaited first.
            try { await Task.Delay(300); Assert(dialog.ActualTheme == ElementTheme.Dark, "Dialog is light"); await owner.Visual(owner.hwnd, "dialog-dark"); Ui.SetTheme("Light"); Assert(dialog.RequestedTheme == ElementTheme.Light, "Dialog didn't follow live switch"); } catch (Exception ex) { error = ex; }
            // ExceptionDispatchInfo rethrows the stored failure with its original stack trace.
            dialog.Hide(); await shown; if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
