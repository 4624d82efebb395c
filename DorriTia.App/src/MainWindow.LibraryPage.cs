/*
 * Builds the screenshot library page for the current page and fills its gallery one page at a
 * time, with the loading done off the UI thread. BuildLibrary resets the per-page state and lays
 * out a grid whose row count depends on whether the Folders page adds a subfolder strip. It wires
 * the date toggles, filter boxes, view-mode buttons and pagination buttons to RefreshGallery, then
 * runs one refresh and BuildDetails. RefreshGallery turns those controls into a LibraryFilter and
 * counts and queries on a background task. It drops the result if a newer load started, or if the
 * page, gallery or library instance changed meanwhile.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using DorriTia.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    private void BuildLibrary()
    {
        // The loading flag stays set until layout is finished, so the filter boxes'
        // SelectionChanged handlers skip refreshing and only the final RefreshGallery call runs.
        loading = true;
        captureButtons.Clear();
        galleryCards.Clear();
        dateSelection = 0;
        // These are rebuilt only on the Folders page; other pages leave them null.
        folderRows = null!;
        subfolderSection = null!;
        var grid = new Grid { Padding = new(20, 16, 20, 12), RowSpacing = 12 };
        // Folders gets four auto rows (header, title, subfolder strip, actions) and other pages
        // three. A star row for the gallery and an auto row for pagination follow, so the gallery
        // sits at row 4 or 3 and pagination at 5 or 4.
        for (var i = 0; i < (page == "Folders" ? 4 : 3); i++) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Ui.Place(grid, BuildCaptureHeader(), 0);
        // An empty folder id means the unfiled view, and an id with no matching folder falls back
        // to the Folders label. The Library page uses the AllScreenshots key and every other page
        // uses its own name as the key.
        var title = page == "Folders"
            ? (currentFolderId == ""
                ? l["Unfiled"]
                : library.Folders().FirstOrDefault(f => f.Id == currentFolderId)?.Name ?? l["Folders"])
            : l[page == "Library" ? "AllScreenshots" : page];
        // The two date toggles act as a radio pair that can be cleared. Checking one sets its
        // value, and unchecking it returns to 0, meaning no date limit. For example, with Today on
        // (1), clicking ThisWeek gives 2 and unchecks Today.
        ToggleButton DateButton(string key, int value)
        {
            var button = new ToggleButton { Content = l[key], Height = 36, Padding = new(16, 0, 16, 0),
                CornerRadius = new(18), Background = Ui.Brush("F5F7FA"), BorderBrush = Ui.Brush("E2E8F0"),
                BorderThickness = new(1), FontSize = 13 };
            button.Click += (_, _) => { dateSelection = button.IsChecked == true ? value : 0;
                todayButton.IsChecked = dateSelection == 1;
                weekButton.IsChecked = dateSelection == 2;
                RefreshGallery(); };
            return button;
        }
        // The first item is the placeholder label, and RefreshGallery only filters when
        // SelectedIndex is above 0.
        ComboBox FilterBox(IEnumerable<string> items, int width, string name)
        {
            ComboBox box = new() { ItemsSource = items.ToList(), SelectedIndex = 0, Height = 36,
                Width = width, FontSize = 13, CornerRadius = new(18), Background = Ui.Brush("F5F7FA"),
                BorderBrush = Ui.Brush("E2E8F0"), BorderThickness = new(1) };
            Ui.Name(box, name);
            return box;
        }
        var top = Ui.Stack(10);
        top.Margin = new(0, 8, 0, 0);
        top.Children.Add(Ui.Text(title, 29, "172033", true));
        Ui.Place(grid, page == "Folders" ? BuildFolderHeading(title) : top, 1);
        // A UI element can have only one parent, so the title stack is removed from the grid
        // before it is wrapped with the test-recording button.
        if (page == "Videos")
        {
            grid.Children.Remove(top);
            var titleRow = new WrapPanel { Gap = 12 };
            titleRow.Children.Add(top);
            var testButton = Ui.Button(l["TestRecording"], () => Run(() => TestRecordingAsync(null)), "video");
            testButton.VerticalAlignment = VerticalAlignment.Center;
            titleRow.Children.Add(testButton);
            Ui.Place(grid, titleRow, 1);
        }
        if (page == "Folders")
        {
            folderRows = Ui.Stack(8);
            // The subfolder strip scrolls horizontally only and is capped at 104 pixels high,
            // which keeps the gallery row large.
            subfolderSection = new Expander { HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch, IsExpanded = true,
                Content = new ScrollViewer { Content = folderRows, MaxHeight = 104,
                    HorizontalScrollMode = ScrollMode.Enabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled } };
            ToolTipService.SetToolTip(subfolderSection, l["FolderCountsHint"]);
            Ui.Place(grid, subfolderSection, 2);
        }
        var actions = new WrapPanel { Gap = 8, JustifyAfter = 3 };
        todayButton = DateButton("Today", 1);
        weekButton = DateButton("ThisWeek", 2);
        actions.Children.Add(todayButton);
        actions.Children.Add(weekButton);
        // The app list is scoped by the same media-kind string that RefreshGallery puts into the
        // LibraryFilter.
        appFilter = FilterBox(new[] { l["App"] }.Concat(library.Apps(page == "Library" ? "image" : page == "Videos" ? "video" : "")), 100, l["App"]);
        categoryFilter = FilterBox(new[] { l["Category"] }.Concat(library.Categories()), 132, l["Category"]);
        // The selected index goes straight into LibraryFilter as the sort, so the order of these
        // three items is the sort code.
        sortFilter = FilterBox([l["NewestFirst"], l["OldestFirst"], l["Title"]], 140, l["Sort"]);
        sortFilter.CornerRadius = new(5);
        foreach (var box in new[] { appFilter, categoryFilter, sortFilter })
            box.SelectionChanged += (_, _) => { if (!loading) RefreshGallery(); };
        actions.Children.Add(appFilter);
        actions.Children.Add(categoryFilter);
        var modeGroup = Ui.Stack(1);
        gridModeButton = Ui.IconButton("grid", l["GridView"], () => { listMode = false; RefreshGallery(); }, 36);
        listModeButton = Ui.IconButton("list", l["ListView"], () => { listMode = true; RefreshGallery(); }, 36);
        modeGroup.Children.Add(gridModeButton);
        modeGroup.Children.Add(listModeButton);
        actions.Children.Add(modeGroup);
        actions.Children.Add(sortFilter);
        actions.Children.Add(Ui.Button(l["Import"], () => Run(ImportFromPickerAsync), "download"));
        Ui.Place(grid, actions, page == "Folders" ? 3 : 2);
        // Card sizing is recalculated whenever the gallery loads or resizes, because the wrap
        // grid's item width depends on the available width.
        gallery = new GridView { SelectionMode = ListViewSelectionMode.Single, IsItemClickEnabled = false,
            Padding = new(0), Margin = new(0, 2, -16, 0), HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemContainerTransitions = new() };
        gallery.ItemsPanel = (ItemsPanelTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            "<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
            "<ItemsWrapGrid Orientation='Horizontal'/></ItemsPanelTemplate>");
        gallery.SelectionChanged += GallerySelectionChanged;
        EnableDropImport(gallery);
        gallery.Loaded += (_, _) => UpdateGallerySizing();
        gallery.SizeChanged += (_, _) => UpdateGallerySizing();
        galleryPagination = Ui.Stack(12, Orientation.Horizontal);
        galleryPagination.HorizontalAlignment = HorizontalAlignment.Center;
        // The page number is kept rather than reset here, and RefreshGallery clamps it to the
        // pages that actually exist.
        galleryPrevious = Ui.Button(l["GalleryPrevious"], () => { galleryPage--; RefreshGallery(false); });
        galleryNext = Ui.Button(l["GalleryNext"], () => { galleryPage++; RefreshGallery(false); });
        galleryPageLabel = Ui.Text("", 12, "738196");
        galleryPageLabel.VerticalAlignment = VerticalAlignment.Center;
        galleryPagination.Children.Add(galleryPrevious);
        galleryPagination.Children.Add(galleryPageLabel);
        galleryPagination.Children.Add(galleryNext);
        Ui.Place(grid, galleryPagination, page == "Folders" ? 5 : 4);
        Ui.Place(grid, gallery, page == "Folders" ? 4 : 3);
        mainHost.Child = grid;
        loading = false;
        RefreshGallery();
        BuildDetails();
    }

    /// <summary>
    /// Each call is a separate load, and only the most recent one is allowed to touch the UI.
    /// </summary>
    private async void RefreshGallery(bool resetPage = true)
    {
        if (quitting || page is "Settings" or "Accounts") return;
        // Folders with no folder chosen shows only the folder list. Inside a folder, including
        // unfiled, both the folder strip and the gallery are rendered.
        if (page == "Folders" && currentFolderId is null)
        {
            RenderFolders();
            return;
        }
        if (gallery is null) return;
        if (page == "Folders") RenderFolders();
        // Today starts at local midnight, while This week is a rolling seven days back from now
        // rather than a calendar week.
        DateTimeOffset? since = dateSelection switch
        {
            1 => new DateTimeOffset(DateTime.Today),
            2 => DateTimeOffset.Now.AddDays(-7),
            _ => null
        };
        if (resetPage) galleryPage = 0;
        // The offset starts at 0 and is replaced inside the background task once the requested
        // page has been clamped.
        var filter = new LibraryFilter(search.Text, page == "Favorites", page == "Trash",
            categoryFilter.SelectedIndex > 0 ? categoryFilter.SelectedItem?.ToString() ?? "" : "", since,
            page == "Folders" ? currentFolderId : null, page == "Library" ? "image" : page == "Videos" ? "video" : "",
            appFilter.SelectedIndex > 0 ? appFilter.SelectedItem?.ToString() ?? "" : "", sortFilter.SelectedIndex,
            GalleryPageSize, 0);
        // The generation number and these snapshots let the completion step detect that the user
        // moved on while the query ran.
        var generation = ++galleryLoadGeneration;
        var targetGallery = gallery;
        var targetPage = page;
        var source = library;
        var requestedPage = galleryPage;
        // Paging is disabled during a load, so repeated clicks cannot stack page changes.
        galleryPrevious.IsEnabled = false;
        galleryNext.IsEnabled = false;
        (LibraryCounts Counts, List<ScreenshotRecord> Rows, int Pages, int Page) work;
        try
        {
            work = await Task.Run(() =>
            {
                var counted = source.Counts(filter);
                // This is ceiling division with a minimum of one page. With a page size of 50, 101
                // items give (101+49)/50 = 3 pages, and 0 items still give 1.
                var pages = Math.Max(1, (counted.Total + GalleryPageSize - 1) / GalleryPageSize);
                // If deletions shrink the results to 2 pages, a request for page index 2 becomes
                // 1, and the offset is computed from that clamped value.
                var actual = Math.Clamp(requestedPage, 0, pages - 1);
                return (Counts: counted, Rows: source.Query(filter with { Offset = actual * GalleryPageSize }),
                    Pages: pages, Page: actual);
            });
        }
        catch (Exception ex)
        {
            // Errors from stale loads are not shown, so a superseded request cannot put a notice
            // over the current page.
            if (!quitting && generation == galleryLoadGeneration && page == targetPage) ShowNotice(ex.Message, true);
            return;
        }
        var (counts, rows, pages, clampedPage) = work;
        // Any change since the request started means these rows belong to a view that is no longer
        // shown.
        if (quitting || generation != galleryLoadGeneration || gallery != targetGallery || page != targetPage
            || !ReferenceEquals(library, source)) return;
        galleryPage = clampedPage;
        // The loading flag is set while items are replaced and cleared again after the new cards
        // are in place.
        loading = true;
        gallery.Items.Clear();
        galleryCards.Clear();
        count.Text = MediaCountLabel(counts.Images, counts.Videos, page == "Videos");
        galleryPrevious.IsEnabled = galleryPage > 0;
        galleryNext.IsEnabled = galleryPage + 1 < pages;
        // The format receives the 1-based page number, the total page count and the page size.
        galleryPageLabel.Text = string.Format(l["GalleryPage"], galleryPage + 1, pages, GalleryPageSize);
        galleryPagination.Visibility = pages > 1 ? Visibility.Visible : Visibility.Collapsed;
        gridModeButton.Background = Ui.Brush(listMode ? "FFFFFF" : "E1F0FF");
        listModeButton.Background = Ui.Brush(listMode ? "E1F0FF" : "FFFFFF");
        foreach (var row in rows)
        {
            var card = CreateScreenshotCard(row);
            gallery.Items.Add(card);
            // The selection survives a refresh when its record is on this page. It is swapped for
            // the freshly queried record so the details use current data.
            if (selected?.Id == row.Id)
            {
                selected = row;
                gallery.SelectedItem = card;
            }
        }
        // The empty state is a disabled item inside the gallery. Videos shows NoVideos, and a
        // search or any page other than Library shows NoResults; otherwise the first-run title is
        // shown.
        if (rows.Count == 0)
        {
            var empty = Ui.Stack(16, Orientation.Vertical);
            empty.Padding = new(28, 50, 28, 20);
            empty.Children.Add(Ui.Icon(page == "Videos" ? "video" : "image", 44, "278DBC"));
            empty.Children.Add(Ui.Text(page == "Videos" ? l["NoVideos"]
                : search.Text.Length > 0 || page != "Library" ? l["NoResults"] : l["EmptyTitle"], 22, "172033", true));
            empty.Children.Add(Ui.Text(l[page == "Videos" ? "EmptyVideos" : page == "Library" ? "EmptyBody" : "EmptyMixedBody"], 14, "738196"));
            gallery.Items.Add(new GridViewItem { Content = empty, IsEnabled = false,
                HorizontalContentAlignment = HorizontalAlignment.Stretch });
        }
        // A selection not on the current page is cleared even if it exists on another page, and
        // the details pane is rebuilt empty.
        if (selected is not null && !rows.Any(x => x.Id == selected.Id)) { selected = null; BuildDetails(); }
        loading = false;
        // Sizing and selection borders are reapplied because every card was just recreated.
        UpdateGallerySizing();
        UpdateSelectionBorders();
    }
}
