/*
 * Builds the media cards shown in the gallery, sizes them to the gallery width, marks the selected
 * card, and builds the capture header with its search box and three capture cards.
 * CreateScreenshotCard records each card in galleryCards. UpdateGallerySizing and
 * UpdateSelectionBorders later walk that list to resize image boxes and recolor borders, so they
 * only reach cards that were created first. Preview bitmaps load when a card is loaded and are
 * dropped when it is unloaded, so only realized cards hold images. RunScaleDiagnostics drives the
 * real UI against a seeded 100,000-record isolated profile, writes the result of each check with
 * the process working set to a JSON file, and then closes the window.
 */
using Image = Microsoft.UI.Xaml.Controls.Image;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Windows.System;
using DorriTia.Core;
using Windows.Graphics;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Layout depends on listMode. List mode uses two columns, with a 126-wide thumbnail to the
    /// left of the metadata. Grid mode uses two auto-height rows, with the image above the
    /// metadata. The record is stored in the item's Tag, where selection borders and the
    /// diagnostics read it back.
    /// </summary>
    private GridViewItem CreateScreenshotCard(ScreenshotRecord r)
    {
        var content = new Grid { Margin = new Thickness(0, 0, 16, 14), RowSpacing = 6, ColumnSpacing = listMode ? 16 : 0 };
        if (listMode) { content.ColumnDefinitions.Add(new() { Width = new(126) }); content.ColumnDefinitions.Add(new()); }
        else { content.RowDefinitions.Add(new() { Height = GridLength.Auto }); content.RowDefinitions.Add(new() { Height = GridLength.Auto }); }
        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
        image.Loaded += (_, __) =>
        {
            // The null check stops repeated Loaded events from decoding again while a source is
            // still set. The decode width is 252 pixels in list mode (twice the 126 column) or 480
            // in grid mode, which bounds the bitmap size.
            if (image.Source is null && File.Exists(r.PreviewPath))
                image.Source = new BitmapImage(new Uri(r.PreviewPath)) { DecodePixelWidth = listMode ? 252 : 480 };
        };
        // Clearing the source on unload releases thumbnails when cards leave the tree; the paging
        // diagnostic checks that live image counts do not accumulate.
        image.Unloaded += (_, __) => image.Source = null;
        // This height is only initial: UpdateGallerySizing overwrites it on every card in
        // galleryCards.
        var imageBox = new Border { Child = image, Height = listMode ? 84 : 210, CornerRadius = new(7), Background = Ui.Brush("EAF0F7"), BorderBrush = Ui.Brush("E2E8F0"), BorderThickness = new(1) };
        Ui.Place(content, imageBox, 0, 0);

        var metadata = Ui.Stack(3);
        metadata.VerticalAlignment = VerticalAlignment.Center;
        var titleRow = new Grid { ColumnSpacing = 2 };
        titleRow.ColumnDefinitions.Add(new());
        titleRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // Video titles get a play glyph. The tooltip carries the plain full title because the
        // single-line text can be cut off.
        var title = Ui.SingleLine((r.IsVideo ? "▶ " : "") + r.Title, 13, "172033", true);
        ToolTipService.SetToolTip(title, r.Title);
        Ui.Place(titleRow, title, 0, 0);
        var favorite = Ui.IconButton("star", l[r.Favorite ? "RemoveFavorite" : "AddFavorite"], () =>
        {
            // The toggle is saved at once. RefreshGallery(true) then rebuilds the gallery and
            // BuildDetails rebuilds the details pane, so the star's color changes through a
            // rebuild, not by editing this card.
            r.Favorite = !r.Favorite; library.Save(r); RefreshGallery(true); BuildDetails();
        }, 25);
        favorite.Content = Ui.Icon("star", 16, r.Favorite ? "D59412" : "738196");
        favorite.Background = Ui.Brush("FAFBFD"); Ui.Place(titleRow, favorite, 0, 1);
        // The click action is empty. The button works through its ScreenshotMenu flyout.
        var more = Ui.IconButton("more", l["Details"], () => { }, 25); more.Background = Ui.Brush("FAFBFD"); more.Flyout = ScreenshotMenu(r); Ui.Place(titleRow, more, 0, 2);
        metadata.Children.Add(titleRow);
        // For videos the duration comes first, formatted as hours, minutes and seconds. For
        // example, 75 seconds gives "00:01:15  /  " followed by the date and pixel size.
        metadata.Children.Add(Ui.SingleLine((r.IsVideo ? $"{TimeSpan.FromSeconds(r.DurationSeconds):hh\\:mm\\:ss}  /  " : "") + FormatDate(r.CreatedAt) + "  ·  " + r.Width + " × " + r.Height, 11, "738196", false));
        var badge = CategoryBadge(r.Category);
        badge.Margin = new Thickness(0, 2, 0, 0);
        metadata.Children.Add(badge);
        // Metadata goes to row 1, column 0 in grid mode, and to row 0, column 1 in list mode.
        Ui.Place(content, metadata, listMode ? 0 : 1, listMode ? 1 : 0);

        var item = new GridViewItem
        {
            Content = content, Tag = r,
            Padding = new(0), Margin = new(0), HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top, MinWidth = 0, MinHeight = 0
        };
        // The custom template is a bare ContentPresenter, which removes the default item chrome.
        // Selection is shown instead by UpdateSelectionBorders on the image border.
        item.Template = (ControlTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='GridViewItem'><ContentPresenter Content='{TemplateBinding Content}' HorizontalContentAlignment='Stretch' VerticalContentAlignment='{TemplateBinding VerticalContentAlignment}'/></ControlTemplate>");
        // Each realized card triggers a sizing pass, so cards added after the last resize still
        // get the current heights.
        item.Loaded += (_, __) => UpdateGallerySizing();
        item.DoubleTapped += (_, e) =>
        {
            // The event is marked handled only when ActivateMediaCard reports that it acted.
            if (ActivateMediaCard(item, e.OriginalSource as DependencyObject)) e.Handled = true;
        };
        // This context menu is a separate ScreenshotMenu instance from the More button's flyout.
        // Both opening handlers select this card first, so menu actions apply to it.
        var cardMenu = ScreenshotMenu(r);
        cardMenu.Opening += delegate { gallery.SelectedItem = item; };
        item.ContextFlyout = cardMenu;
        more.Flyout.Opening += delegate { gallery.SelectedItem = item; };
        Ui.Name(item, r.Title);
        // Registering the item, its content grid and its image border lets the sizing and border
        // passes reach the image box.
        galleryCards.Add((item, content, imageBox));
        return item;
    }

    /// <summary>
    /// The width thresholds give 4, 3, 2 or 1 columns, and always 1 in list mode. For example, a
    /// width of 900 gives 3 columns and an item width of 300. The image height is max(148, 284 ×
    /// .69) = 195.96, and the item height is 195.96 + 94 = 289.96.
    /// </summary>
    private void UpdateGallerySizing()
    {
        // The method returns early for pages without a media gallery, for the folder list (no
        // folder open), and before layout when the width is still zero or the panel is not an
        // ItemsWrapGrid.
        if (page is "Settings" or "Accounts" ||
            (page == "Folders" && currentFolderId is null) ||
            gallery is null || gallery.ActualWidth < 1 ||
            gallery.ItemsPanelRoot is not ItemsWrapGrid grid) return;
        var width = gallery.ActualWidth;
        var columns = listMode ? 1 : width >= 1080 ? 4 : width >= 720 ? 3 : width >= 430 ? 2 : 1;
        var itemWidth = width / columns;
        grid.ItemWidth = itemWidth;
        // The extra 94 units of height hold the metadata rows below the image. The 148 minimum
        // keeps images from collapsing in narrow columns.
        grid.ItemHeight = listMode ? 104 : Math.Max(148, (itemWidth - 16) * .69) + 94;
        foreach (var card in galleryCards)
            card.Card.Height = listMode ? 84 : Math.Max(148, (itemWidth - 16) * .69);
        // With no cards, one item fills the whole width and is 300 tall.
        if (galleryCards.Count == 0) { grid.ItemWidth = width; grid.ItemHeight = 300; }
    }

    /// <summary>
    /// Cards are matched to selected by record Id. The selected card gets a 2-wide blue border and
    /// all others return to the 1-wide neutral border.
    /// </summary>
    private void UpdateSelectionBorders()
    {
        foreach (var card in galleryCards)
        {
            var r = card.Item.Tag as ScreenshotRecord;
            var target = r?.Id == selected?.Id;
            card.Card.BorderBrush = Ui.Brush(target ? "278DBC" : "E2E8F0");
            card.Card.BorderThickness = new(target ? 2 : 1);
        }
    }
    /// <summary>
    /// Dates from today show the localized word for today plus 24-hour time. Other dates use the
    /// current culture's short date pattern.
    /// </summary>
    private string FormatDate(DateTimeOffset value)
    {
        var local = value.LocalDateTime;
        if (local.Date == DateTime.Today)
            return l["Today"] + " " + value.ToLocalTime().ToString("HH:mm");
        return value.ToLocalTime().ToString("d");
    }

    /// <summary>
    /// A blank category returns an empty border 25 high, so cards with and without badges keep the
    /// same metadata height.
    /// </summary>
    private Border CategoryBadge(string category)
    {
        if (string.IsNullOrWhiteSpace(category)) return new() { Height = 25 };
        (string Foreground, string Background)[] palette =
        [
            ("7357C8", "EEE8FC"), ("188253", "E0F4E9"), ("087EBA", "E1F2FC"),
            ("BF6B22", "FFF0DE"), ("BB4F91", "FBE8F4")
        ];
        // The hash is a rolling ×31 sum over the characters, and unsigned wraparound keeps long
        // names in range. For example, "ab" gives 97 × 31 + 98 = 3105, and 3105 % 5 = 0, which
        // picks the first palette pair. The same category always gets the same colors.
        uint hash = 0; foreach (char c in category) hash = (hash * 31) + c;
        var (fg, bg) = palette[hash % (uint)palette.Length];
        var inner = Ui.Stack(6, Orientation.Horizontal);
        inner.Children.Add(Ui.Icon("tag", 12, fg));
        var label = Ui.SingleLine(category, 11, fg, false); label.MaxWidth = 190; inner.Children.Add(label);
        return new Border
        {
            Child = inner, Background = Ui.Brush(bg), Padding = new(8, 4, 8, 4),
            CornerRadius = new(8), HorizontalAlignment = HorizontalAlignment.Left
        };
    }


    /// <summary>
    /// Both registries are cleared first because the header is rebuilt as a whole. Otherwise
    /// repeated builds would pile up stale buttons or repeat a mode key.
    /// </summary>
    private Border BuildCaptureHeader()
    {
        captureButtons.Clear(); captureSettingsButtons.Clear();
        var root = new Grid { RowSpacing = 12 };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var top = new Grid { ColumnSpacing = 16 };
        top.ColumnDefinitions.Add(new()); top.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var searchGrid = new Grid();
        search = Ui.Field("", ""); search.PlaceholderText = l["Search"];
        search.Height = 40; search.Padding = new Thickness(40, 8, 12, 8); Ui.Name(search, l["Search"]);
        // Changes made while loading are ignored. Otherwise the timer is restarted on each
        // keystroke, so the search runs only once typing pauses.
        search.TextChanged += (_, __) =>
        {
            if (loading) return;
            searchTimer.Stop(); searchTimer.Start();
        };
        searchGrid.Children.Add(search);
        var searchIcon = Ui.Icon("search", 17, "738196"); searchIcon.HorizontalAlignment = HorizontalAlignment.Left;
        searchIcon.Margin = new Thickness(14, 0, 0, 0); searchGrid.Children.Add(searchIcon);
        Ui.Place(top, searchGrid, 0, 0);
        var newShot = l[page == "Videos" ? "NewRecording" : "NewScreenshot"];
        // The click action is empty: the capture menu opens through the flyout.
        var capture = Ui.Button(newShot, () => { }, page == "Videos" ? "video" : "camera");
        var captureMenu = BuildCaptureMenu(); capture.Flyout = captureMenu;
        Ui.Place(top, capture, 0, 1);
        Ui.Place(root, top, 0, 0);

        var cards = new Grid { ColumnSpacing = 10 };
        for (var i = 0; i < 3; i++) cards.ColumnDefinitions.Add(new());
        var col = 0;
        (string Title, string Mode, string Icon, string Keys)[] captureCards = page == "Videos"
            ? [
                ("RecordScreen", "recordScreen", "monitor", ShortcutFor(settings, "recordScreen")),
                ("RecordWindow", "recordWindow", "window", ShortcutFor(settings, "recordWindow")),
                ("RecordRegion", "recordRegion", "region", ShortcutFor(settings, "recordRegion"))
            ]
            : [
                ("FullScreen", "screen", "monitor", ShortcutFor(settings, "screen")),
                ("Window", "window", "window", ShortcutFor(settings, "window")),
                ("Region", "region", "region", ShortcutFor(settings, "region"))
            ];
        // Each card passes its mode to RunCaptureCardAsync and uses it as the key in
        // captureSettingsButtons. The displayed shortcut gets spaces around plus signs, so
        // "Ctrl+Shift+S" becomes "Ctrl + Shift + S".
        foreach (var card in captureCards)
        {
            var g = new Grid { ColumnSpacing = 12 };
            g.ColumnDefinitions.Add(new() { Width = new(32) }); g.ColumnDefinitions.Add(new());
            Ui.Place(g, Ui.Icon(card.Icon, 30, "278DBC"), 0, 0);
            var text = Ui.Stack(7);
            text.Children.Add(Ui.SingleLine(l[card.Title], 13, "172033", true));
            text.Children.Add(new Border
            {
                Child = Ui.SingleLine(card.Keys.Replace("+", " + "), 11, "738196", false),
                Background = Ui.Brush("F5F8FC"), BorderBrush = Ui.Brush("E2E8F0"),
                BorderThickness = new(1), CornerRadius = new(4), Padding = new(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Left
            });
            Ui.Place(g, text, 0, 1);
            // The 52-unit right padding leaves room for the 32-wide gear button, which is laid
            // over the right edge of the same cell.
            var button = new Button
            {
                Content = g, Height = 80, Padding = new(16, 0, 52, 0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = Ui.Brush("F7FAFE"), BorderBrush = Ui.Brush("E2E8F0"),
                BorderThickness = new(1), CornerRadius = new(8)
            };
            var mode = card.Mode;
            button.Click += (_, __) => Run(() => RunCaptureCardAsync(mode));
            Ui.Name(button, l[card.Title]);
            ToolTipService.SetToolTip(button, l[card.Title] + " · " + card.Keys);
            // The gear is a sibling of the button in this grid, not its child, so clicking it
            // opens shortcut settings without starting a capture.
            var cardRoot = new Grid();
            cardRoot.Children.Add(button);
            var gear = Ui.IconButton("settings", l["Shortcuts"] + " · " + l[card.Title], () => OpenCaptureShortcutSettings(mode), 32);
            gear.HorizontalAlignment = HorizontalAlignment.Right; gear.VerticalAlignment = VerticalAlignment.Center;
            gear.Margin = new Thickness(0, 0, 10, 0); gear.Background = Ui.Brush("F7FAFE");
            gear.BorderThickness = new Thickness(0);
            cardRoot.Children.Add(gear);
            captureSettingsButtons.Add(mode, gear);
            captureButtons.Add(button);
            Ui.Place(cards, cardRoot, 0, col++);
        }
        Ui.Place(root, cards, 1, 0);
        return Ui.Card(root, new Thickness(16));
    }

    /// <summary>
    /// The tests run only on the isolated profile under diagnostics/scale/profile in the app
    /// folder, seeded with exactly 100,000 records. A failed setup check throws and is recorded as
    /// "Scale setup".
    /// </summary>
    internal async void RunScaleDiagnostics()
    {
        var output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "scale");
        var results = new List<object>();
        try
        {
            Ensure(Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase), "Scale tests require an isolated profile");
            Ensure(library.Counts(new("", false, false)).Total == 100000, "Seed 100,000 test records first");
            // OCR, configured shortcuts and registered hotkeys are all turned off for the run.
            settings.EnableOcr = false;
            settings.Shortcuts = [];
            hotkeys.Apply(Array.Empty<string>());
            // A 960×600 PNG fixture is drawn and saved in the profile root.
            using (var image = new System.Drawing.Bitmap(960, 600))
            using (var graphics = System.Drawing.Graphics.FromImage(image))
            {
                graphics.Clear(System.Drawing.Color.AliceBlue);
                using var font = new System.Drawing.Font("Segoe UI", 32);
                graphics.DrawString("DorriTia\n100,000 item test library", font, System.Drawing.Brushes.RoyalBlue, 40, 60);
                image.Save(Path.Combine(settingsStore.Root, "fixture.png"), System.Drawing.Imaging.ImageFormat.Png);
            }

            // Each check catches its own failure and adds one result, so later checks still run.
            async Task Check(string name, Func<Task> assert)
            {
                try { await assert(); results.Add(new { name, passed = true }); }
                catch (Exception ex) { results.Add(new { name, passed = false, detail = ex.ToString() }); }
            }

            // The first page must hold 60 cards, each with a loaded preview, and the count label
            // must show the full library size.
            await Check("100k library renders only 60 screenshot cards and loads real previews", async () =>
            {
                currentFolderId = null; page = "Screenshots"; listMode = false; BuildShell();
                await WaitForCount(60);
                var loaded = FindDescendants<Image>(gallery).Count(i => i.Source is not null);
                Ensure(loaded == 60, $"Loaded {loaded} preview images");
                Ensure(count.Text == "100,000 items", count.Text);
            });
            // The next page must show 40 distinct cards, none from the first page. It must also
            // hold exactly 40 live images, which shows that unloaded cards dropped their sources.
            await Check("Next page replaces cards without duplicates or accumulating thumbnails", async () =>
            {
                var first = ((ScreenshotRecord)((GridViewItem)gallery.Items[0]).Tag).Id;
                ClickButton(galleryNext);
                await WaitForCount(40);
                var ids = gallery.Items.Cast<GridViewItem>().Select(i => ((ScreenshotRecord)i.Tag).Id).ToArray();
                Ensure(ids.Distinct().Count() == ids.Length, "Duplicate screenshot cards");
                Ensure(!ids.Contains(first), "Previous page cards were not released");
                Ensure(FindDescendants<Image>(gallery).Count(i => i.Source is not null) == 40, "Image count accumulated");
                ClickButton(galleryPrevious);
                await WaitForCount(60);
            });
            // A single long query must narrow the gallery to one item and update the count label.
            // Clearing it restores 60 cards.
            await Check("Search input finds full URL and updates page count in the real UI", async () =>
            {
                search.Text = "oversized://bpost.bpost.be/itd/oversized/V24-LB8977A86-ABCA-4E07-873B-505D7B06C162";
                await WaitForCount(1);
                Ensure(count.Text == "1 item", count.Text);
                search.Text = "";
                await WaitForCount(60);
            });
            // The Videos, Favorites and first-folder views must each hold 60 cards, and their
            // counts must match the expected totals.
            await Check("Videos, favorites and folder views remain bounded and counts include both media types", async () =>
            {
                page = "Videos"; ShowPage(page); await WaitForCount(60);
                Ensure(FindDescendants<Image>(gallery).Count(i => i.Source is not null) == 60, "Video thumbnails accumulated");
                Ensure(count.Text == "50,000 items", count.Text);
                page = "Favorites"; ShowPage(page); await WaitForCount(60);
                Ensure(count.Text == "50,000 items", count.Text);
                page = "Folders"; currentFolderId = null; ShowPage(page); await WaitForCount(10);
                OpenFolder(library.Folders()[0].Id); await WaitForCount(60);
                Ensure(count.Text == "50,000 items", count.Text);
                page = "Screenshots"; ShowPage(page);
            });
            await Check("Slow short search stays asynchronous and cannot replace a newer search", async () =>
            {
                _ = library.Query(new LibraryFilter("oversized", Limit: 1));
                var watch = Stopwatch.StartNew();
                // Restarting the debounce and then starting a refresh must return within 100 ms,
                // showing the search is not run on the UI thread.
                searchTimer.Stop(); searchTimer.Start(); RefreshGallery();
                watch.Stop();
                Ensure(watch.ElapsedMilliseconds < 100, $"UI thread blocked for {watch.ElapsedMilliseconds} ms");
                // Two searches are set back to back. The result must come from the later one,
                // which the card's Id prefix confirms.
                search.Text = "oversized";
                search.Text = "screen #0 region";
                await WaitForCount(1);
                Ensure(((ScreenshotRecord)((GridViewItem)gallery.Items[0]).Tag).Id.StartsWith("screen0_", StringComparison.Ordinal), "Wrong search completed");
                search.Text = "";
                await WaitForCount(60);
            });
            // Sort index 1 (oldest) and index 2 (title) must give exactly the same first page as a
            // direct library query with the same sort.
            await Check("Oldest and title sorting apply to the whole library", async () =>
            {
                sortFilter.SelectedIndex = 1; await WaitForCount(60);
                var date = ((ScreenshotRecord)((GridViewItem)gallery.Items[0]).Tag).CreatedAt;
                var oldest = library.Query(new LibraryFilter(Sort: 1, Limit: GalleryPageSize)).Select(r => r.Id);
                Ensure(oldest.SequenceEqual(gallery.Items.Cast<GridViewItem>().Select(i => ((ScreenshotRecord)i.Tag).Id)), "Oldest sort mismatch");
                Ensure(date < ((ScreenshotRecord)((GridViewItem)gallery.Items[1]).Tag).CreatedAt, "Oldest did not show an older date first");
                sortFilter.SelectedIndex = 2; await WaitForCount(60);
                var titled = library.Query(new LibraryFilter(Sort: 2, Limit: GalleryPageSize)).Select(r => r.Id);
                Ensure(titled.SequenceEqual(gallery.Items.Cast<GridViewItem>().Select(i => ((ScreenshotRecord)i.Tag).Id)), "Title sort mismatch");
                sortFilter.SelectedIndex = 0; await WaitForCount(60);
            });
        }
        catch (Exception ex) { results.Add(new { name = "Scale setup", passed = false, detail = ex.ToString() }); }
        finally
        {
            // The finally block writes the results even when setup fails, then sets quitting and
            // closes the window.
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(new { memoryBytes = Process.GetCurrentProcess().WorkingSet64, results }, new JsonSerializerOptions { WriteIndented = true }));
            quitting = true; Close();
        }
    }
}
