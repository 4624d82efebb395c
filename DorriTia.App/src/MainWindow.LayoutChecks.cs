/*
 * Runs a scripted diagnostic pass over the main window and checks the layout at each step. It
 * seeds the library with six generated fixture screenshots, then walks through the library,
 * settings, folders, favorites and trash views. After each step it asserts on control state and
 * captures the window through a LayoutShots helper that shares the output directory and the
 * results list. Steps depend on earlier ones, because later checks count records and folders that
 * earlier steps created or moved. The first failed assertion throws, which ends the run with a
 * single failure entry. Results are then written to results.json and the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.Graphics;
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using DorriTia.Core;
using WinControls = System.Windows.Forms;
using Drawing = System.Drawing;
using DrawingImaging = System.Drawing.Imaging;
using WinUiGrid = Microsoft.UI.Xaml.Controls.Grid;
using WinUiImage = Microsoft.UI.Xaml.Controls.Image;
using UiPoint = Windows.Foundation.Point;
using WinUiPlacement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode;
using WinUiColumnDefinition = Microsoft.UI.Xaml.Controls.ColumnDefinition;
using WinUiStackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using WinUiBorder = Microsoft.UI.Xaml.Controls.Border;
using WinUiProgressBar = Microsoft.UI.Xaml.Controls.ProgressBar;
using WinUiProgressRing = Microsoft.UI.Xaml.Controls.ProgressRing;
using WinUiTextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using WinUiListView = Microsoft.UI.Xaml.Controls.ListView;
using WinUiToggleSwitch = Microsoft.UI.Xaml.Controls.ToggleSwitch;
using WinUiFontWeights = Microsoft.UI.Text.FontWeights;
using WinUiScrollViewer = Microsoft.UI.Xaml.Controls.ScrollViewer;
using WinUiTextBox = Microsoft.UI.Xaml.Controls.TextBox;
using WinMedia = Windows.UI.Color;
using WinIcon = Microsoft.UI.Xaml.Controls.SymbolIconSource;
using WinBitmapImage = Microsoft.UI.Xaml.Media.Imaging.BitmapImage;
using WinImageSource = Microsoft.UI.Xaml.Media.ImageSource;
using WinUiButton = Microsoft.UI.Xaml.Controls.Button;
using WinUiCheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using WinUiColumn = Microsoft.UI.Xaml.Controls.Grid;
using WinUiRow = Microsoft.UI.Xaml.Controls.Grid;
using WinUiMenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using WinUiMenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    internal async System.Threading.Tasks.Task RunLayoutChecksAsync()
    {
        // The --dark flag selects both the theme and a separate output directory, so light and
        // dark runs keep their captures apart.
        bool dark = Environment.GetCommandLineArgs().Contains("--dark");
        string output = Path.Combine(AppContext.BaseDirectory, "diagnostics", dark ? "layout-dark" : "layout");
        List<object> results = [];
        LayoutShots shots = new() { owner = this, output = output, results = results };
        try
        {
            // The settings root must equal output\profile, compared case-insensitively, which
            // differs between light and dark runs. Without this guard, the folder deletions and
            // saves below would hit a non-diagnostic profile.
            if (!Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Layout checks require the isolated diagnostics/layout/profile data directory.");
            // The model loader is replaced by one that returns an empty list, so the AI settings
            // pages render with no models listed.
            Directory.CreateDirectory(output); settings.Theme = dark ? "Dark" : "Light"; loadAiModels = delegate { return System.Threading.Tasks.Task.FromResult(new List<string>()); };
            // Only root folders, those with an empty ParentId, are deleted here, so the root
            // folder count later starts from the seeded categories.
            foreach (var f in library.Folders().Where(static f => f.ParentId == "")) library.DeleteFolder(f.Id);
            // Names and categories are parallel arrays. "Werk" appears at indexes 3 and 5, so that
            // folder ends up holding two screenshots, which the folder-content check expects.
            string[] names = ["Dashboard ontwerp", "Factuur oktober", "Pasta recept", "API documentatie", "Weekend Parijs", "Projectplanning"]; string[] categories = ["Inspiratie", "Administratie", "Recepten", "Werk", "Reizen", "Werk"];
            for (int i = 0; i < names.Length; i++)
            {
                string path = Path.Combine(output, $"fixture-{i}.png"); DrawFixture(path, names[i], i);
                // An existing folder is reused by name, so the second "Werk" entry joins the
                // folder created for index 3 instead of creating a duplicate.
                string folder = library.Folders().FirstOrDefault(f => f.Name == categories[i])?.Id ?? library.SaveFolder(categories[i]);
                // CreatedAt steps back 65 minutes per index (0, 65, … 325), so index 0 is the
                // newest record. Index 3 is the only record whose AppName is "Visual Studio Code".
                library.Save(new ScreenshotRecord { Id = "layout-" + i, FilePath = path, Title = names[i], Category = categories[i], FolderId = folder, Tags = "dashboard, design", WindowTitle = names[i] + " – Microsoft Edge", AppName = i == 3 ? "Visual Studio Code" : "Microsoft Edge", Url = "https://example.com/dashboard", Width = 1200, Height = 800, CreatedAt = DateTimeOffset.Now.AddMinutes(-i * 65), AiProcessed = i == 0, Description = "A dashboard with charts and metrics." });
            }
            await shots.CaptureLayoutAsync("library-wide", 1586, 992, "Library", "nl");
            // These casts depend on the details panel's structure: a header grid with the close
            // button at child 1, followed by a scroll viewer at child 1 of the details grid.
            var details = (WinUiGrid)detailsHost.Child; var panelForClose = (WinUiGrid)details.Children[0]; var close = (WinUiButton)panelForClose.Children[1];
            if (close.Content is WinUiTextBlock || close.ActualWidth > 36) throw new Exception("Details close is not a compact icon");
            // The view scrolls to offset 1000 with animation disabled, and the close button's Y
            // position is measured before and after. A move of more than 1 pixel means the button
            // sits inside the scrolled content.
            var closeBefore = close.TransformToVisual(detailsHost).TransformPoint(new UiPoint(0, 0)).Y; ((WinUiScrollViewer)details.Children[1]).ChangeView(null, 1000, null, true); await System.Threading.Tasks.Task.Delay(100);
            var closeAfter = close.TransformToVisual(detailsHost).TransformPoint(new UiPoint(0, 0)).Y;
            if (Math.Abs(closeAfter - closeBefore) > 1) throw new Exception("Details close scrolled out of view");
            // Invoking the automation peer acts like a click. Closing must collapse the details
            // host and shrink body column 2 to zero width.
            new ButtonAutomationPeer(close).Invoke(); await System.Threading.Tasks.Task.Delay(300);
            if (detailsHost.Visibility != Visibility.Collapsed || body.ColumnDefinitions[2].Width.Value != 0) throw new Exception("Unselected library kept its details panel");
            await shots.CaptureAsync("library-unselected");
            // In list mode, each item of the wrap grid must be as wide as the gallery, within 1
            // pixel.
            listMode = true; RefreshGallery(true); await System.Threading.Tasks.Task.Delay(500); root.UpdateLayout(); if (Math.Abs(((ItemsWrapGrid)gallery.ItemsPanelRoot).ItemWidth - gallery.ActualWidth) > 1) throw new Exception("List view did not switch to full-width rows");
            // The capture file is created or truncated before WindowCapture writes to it.
            string listPath = Path.Combine(output, "library-list.png"); File.WriteAllBytes(listPath, []); await WindowCapture.SaveAsync(hwnd, listPath, false);
            results.Add(new { name = "Grid to list switch", ok = true }); listMode = false; RefreshGallery(true);
            // "Parijs" occurs only in the "Weekend Parijs" title, so exactly one card should
            // remain visible.
            await System.Threading.Tasks.Task.Delay(300); search.Text = "Parijs"; await System.Threading.Tasks.Task.Delay(500);
            if (galleryCards.Count != 1) throw new Exception("Search did not update visible cards"); results.Add(new { name = "Search updates gallery", ok = true });
            // Clearing the search first keeps the app filter check independent of the previous
            // search.
            search.Text = ""; await System.Threading.Tasks.Task.Delay(500); appFilter.SelectedIndex = 2; await System.Threading.Tasks.Task.Delay(300);
            if (galleryCards.Count != 1) throw new Exception("App filter did not update visible cards"); results.Add(new { name = "App filter updates gallery", ok = true });
            appFilter.SelectedIndex = 0; sortFilter.SelectedIndex = 2; await System.Threading.Tasks.Task.Delay(300);
            // Sort index 2 must put "API documentatie" first. Alphabetically, A comes before D, F,
            // P and W among the fixture titles.
            if ((galleryCards[0].Item1.Tag as ScreenshotRecord)?.Title != "API documentatie") throw new Exception("Title sort did not update visible order"); results.Add(new { name = "Title sorting updates gallery", ok = true }); sortFilter.SelectedIndex = 0;
            await shots.CaptureLayoutAsync("settings-wide", 1586, 992, "Settings");
            // These captures repeat the settings and library pages at compact size and in German
            // and French, using the layout helper's size and language arguments.
            await shots.CaptureLayoutAsync("library-compact", 1100, 850, "Library"); await shots.CaptureLayoutAsync("settings-compact", 1100, 850, "Settings"); await shots.CaptureLayoutAsync("settings-german", 1460, 960, "Settings", "de"); await shots.CaptureLayoutAsync("settings-french", 1460, 960, "Settings", "fr");
            // Language is reset to Dutch and the draft is re-cloned before each settings tab is
            // rebuilt and captured at the current size.
            l.Language = "nl"; settings.Language = "nl"; settingsDraft = Clone(settings); BuildNav(); foreach (var tab in new[] { "Storage", "AiSettings", "Shortcuts", "AfterCapture", "PopupSettings", "UploadSettings" }) { settingsTab = tab; BuildSettings(); await shots.CaptureAsync("settings-" + tab); }
            // A fixed-region shortcut with empty keys, a negative X and two actions is added to
            // the draft only. This makes the shortcut editor render such an entry without saving
            // it.
            settingsDraft.Shortcuts.Add(new ShortcutBinding { Keys = "", Name = "Vast gebied", Target = "fixedRegion", UseDefaultActions = false, Area = new PixelArea { X = -400, Y = 60, Width = 300, Height = 200 }, Actions = [new CaptureAction("Copy"), new CaptureAction("Save")] });
            settingsTab = "Shortcuts"; BuildSettings(); await shots.CaptureAsync("settings-shortcut-editor");
            // The folders page must hide details, keep exactly three capture buttons and build
            // folderRows. Opening "Werk" should then show the two screenshots seeded into it.
            page = "Folders"; currentFolderId = null; selected = null; BuildNav(); ShowPage(page); if (detailsHost.Visibility != Visibility.Collapsed || captureButtons.Count != 3 || folderRows == null) throw new Exception("Folder page did not retain capture toolbar"); await shots.CaptureAsync("folders"); currentFolderId = library.Folders().First(f => f.Name == "Werk").Id; BuildLibrary(); await shots.CaptureAsync("folder-content");
            if (galleryCards.Count != 2) throw new Exception("Folder view contains the wrong screenshots");
            // The hierarchy built under Werk is Projecten, then a long-named folder below it, plus
            // the sibling folder Documentatie.
            string? parent = currentFolderId; string childId = library.SaveFolder("Projecten", null, parent); string deepId = library.SaveFolder("Ontwerpen en inspiratie voor de nieuwe website", null, childId); library.SaveFolder("Documentatie", null, parent);
            // Moving one Werk screenshot into the deepest folder leaves exactly one screenshot
            // directly in Werk.
            var nested = library.Query(new LibraryFilter { FolderId = parent! }).First(); nested.FolderId = deepId; library.Save(nested);
            OpenFolder(null); await shots.CaptureAsync("folders-hierarchy");
            // The root must show one row more than there are root folders, so any nested folder
            // appearing at root fails this count.
            if (folderRows.Children.Count != library.Folders().Count(f => f.ParentId == "") + 1) throw new Exception("Root includes nested folders");
            search.Text = "Ontwerpen"; await System.Threading.Tasks.Task.Delay(500);
            // The search must return a single row whose inner grid starts with a navigation
            // button. The pattern match binds that button for the next step.
            if (folderRows.Children.Count != 1 || (((Border)folderRows.Children[0]).Child as WinUiGrid)!.Children[0] is not WinUiButton deepButton) throw new Exception("Nested folder search failed");
            new ButtonAutomationPeer(deepButton).Invoke(); await System.Threading.Tasks.Task.Delay(300);
            // Navigating from the search result must open the deep folder with its one screenshot
            // and a breadcrumb bar of exactly seven elements.
            if (currentFolderId != deepId || galleryCards.Count != 1 || folderBreadcrumbs.Children.Count != 7) throw new Exception("Search result did not navigate to nested screenshot");
            await shots.CaptureAsync("folder-deep-path");
            // Breadcrumb element 4 is expected to lead to Projecten, which has one subfolder and
            // no direct screenshots.
            new ButtonAutomationPeer((WinUiButton)folderBreadcrumbs.Children[4]).Invoke(); await System.Threading.Tasks.Task.Delay(300);
            if (currentFolderId != childId || folderRows.Children.Count != 1 || galleryCards.Count != 0) throw new Exception("Parent breadcrumb navigation failed");
            await shots.CaptureAsync("folder-parent-navigation");
            OpenFolder(parent); await shots.CaptureAsync("folder-subfolders-wide");
            // Werk must list its two direct subfolders and only its one direct screenshot, not the
            // screenshot nested two levels down.
            if (folderRows.Children.Count != 2 || galleryCards.Count != 1) throw new Exception("Nested folder section mixed direct and recursive content");
            // AppWindow.Resize takes physical pixels, so the logical 1100×850 size is multiplied
            // by DPI/96. At 144 DPI, the scale is 1.5 and the window becomes 1650×1275.
            double scale = Native.GetDpiForWindow(hwnd) / 96.0; AppWindow.Resize(new SizeInt32((int)(1100 * scale), (int)(850 * scale))); await shots.CaptureAsync("folder-subfolders-compact");
            if (gallery.ActualHeight < 180 || captureButtons.Any(b => b.ActualWidth < 150)) throw new Exception("Subfolders crowded out gallery or toolbar");
            // Single() throws unless Werk holds exactly one direct screenshot, and the catch block
            // records that as a failure.
            selected = library.Query(new LibraryFilter { FolderId = parent! }).Single(); BuildDetails(); await shots.CaptureAsync("folder-subfolders-details");
            if (folderRows.ActualWidth < 250 || detailsHost.Visibility != Visibility.Visible) throw new Exception("Folder cards or details collapsed at compact size");
            // The moved screenshot returns to Werk before the nested-trail check runs on that
            // folder.
            nested.FolderId = parent!; library.Save(nested); await CreateNestedFolderTrail(parent!, shots.CaptureAsync);
            // One record is marked favorite, and the same record is reused for the trash check,
            // then restored, so later steps see the original library.
            var favorite = library.Query(new LibraryFilter()).First(); favorite.Favorite = true; library.Save(favorite); Navigate("Favorites"); await shots.CaptureAsync("favorites");
            if (galleryCards.Count != 1) throw new Exception("Favorites page did not filter"); favorite.Favorite = false; favorite.Deleted = true; library.Save(favorite); Navigate("Trash"); await shots.CaptureAsync("trash");
            if (galleryCards.Count != 1) throw new Exception("Trash page did not filter"); favorite.Deleted = false; library.Save(favorite);
            // Resetting the selection, draft, page and tab before BuildShell makes the compact
            // settings captures start from the General tab.
            selected = null; settingsDraft = Clone(settings); page = "Settings"; settingsTab = "General"; BuildShell();
            double dpi = Native.GetDpiForWindow(hwnd) / 96.0; AppWindow.Resize(new SizeInt32((int)(1100 * dpi), (int)(850 * dpi)));
            foreach (var tab in new[] { "Storage", "AiSettings", "Shortcuts", "AfterCapture", "PopupSettings", "UploadSettings" }) { settingsTab = tab; BuildSettings(); await shots.CaptureAsync("compact-" + tab); }
            await CheckCaptureMethodLayoutsAsync(shots.CaptureAsync);
        }
        catch (Exception ex) { results.Add(new { name = "Layout diagnostics", ok = false, error = ex.ToString() }); App.Log(ex); }
        // The output directory is created again in case the failure happened before the first
        // creation. Setting quitting before Close ends the diagnostic run.
        Directory.CreateDirectory(output); File.WriteAllText(Path.Combine(output, "results.json"), System.Text.Json.JsonSerializer.Serialize(results, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })); quitting = true; Close();
    }
}
