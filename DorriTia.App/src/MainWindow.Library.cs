using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Media.Core;
using Windows.Storage;
using DorriTia.Core;
using Image = Microsoft.UI.Xaml.Controls.Image;

namespace DorriTia.App;

/// <summary>
/// The library page's own helpers: folder paths, breadcrumbs and the folder overview, count labels,
/// the details pane of the selected capture and its right-click menu.
/// </summary>
public sealed partial class MainWindow
{
    [DllImport("user32.dll")] static extern uint GetDoubleClickTime();

    // Closures of DeleteFolderAsync; the state machine that uses them is MainWindow.AccountFolderHandlers.cs's DeleteFolderScope.DeleteFolderStateMachine.
    private sealed class DeleteFolderWindowScope { internal MainWindow window = null!; }
    private sealed partial class DeleteFolderScope
    {
        internal DeleteFolderWindowScope windowScope = null!;
        internal ScreenshotFolder folder = null!;
        internal partial struct DeleteFolderStateMachine
        {
            internal int resumeState;
            internal AsyncTaskMethodBuilder builder;
            internal DeleteFolderScope scope;
            internal TaskAwaiter<ContentDialogResult> dialogAwaiter;
        }
    }

    /// <summary>
    /// Asks before deleting; the store moves the folder's captures to Unfiled and removes its
    /// subfolders with it.
    /// </summary>
    private Task DeleteFolderAsync(ScreenshotFolder folder)
    {
        var machine = new DeleteFolderScope.DeleteFolderStateMachine { resumeState = -1, builder = AsyncTaskMethodBuilder.Create(), scope = new DeleteFolderScope { windowScope = new DeleteFolderWindowScope { window = this }, folder = folder } };
        machine.builder.Start(ref machine);
        return machine.builder.Task;
    }

    /// <summary>
    /// The folder and its ancestors from the top level down. A missing parent ends the chain and the
    /// seen set stops it on a parent cycle.
    /// </summary>
    static List<ScreenshotFolder> FolderChain(ScreenshotFolder folder, IEnumerable<ScreenshotFolder> all)
    {
        var byId = all.ToDictionary(f => f.Id);
        var chain = new List<ScreenshotFolder> { folder };
        var seen = new HashSet<string> { folder.Id };
        for (var id = folder.ParentId; id.Length > 0 && seen.Add(id) && byId.TryGetValue(id, out var parent); id = parent.ParentId)
            chain.Insert(0, parent);
        return chain;
    }

    internal static string FolderPath(ScreenshotFolder folder, IEnumerable<ScreenshotFolder> all)
        => string.Join(" / ", FolderChain(folder, all).Select(f => f.Name));

    /// <summary>
    /// For example "1 Subfolder" or "0 Screenshots": zero takes the plural.
    /// </summary>
    string FolderCountLabel(int count, string singularKey, string pluralKey)
        => count.ToString("N0", CultureInfo.CurrentCulture) + " " + l[count == 1 ? singularKey : pluralKey];

    /// <summary>
    /// Names each kind that is there, screenshots first; an empty view counts its screenshots, and
    /// the Videos page only its videos.
    /// </summary>
    string MediaCountLabel(int images, int videos, bool videosOnly)
        => videosOnly || images == 0 && videos > 0 ? FolderCountLabel(videos, "Video", "Videos")
            : videos == 0 ? FolderCountLabel(images, "Screenshot", "Screenshots")
            : FolderCountLabel(images, "Screenshot", "Screenshots") + " · " + FolderCountLabel(videos, "Video", "Videos");

    /// <summary>
    /// Rebuilds the current page, for example after the open folder changed.
    /// </summary>
    void Refresh() => ShowPage(page);

    /// <summary>
    /// Opens a folder on the Folders page; null opens the folder overview and "" the Unfiled
    /// captures.
    /// </summary>
    void OpenFolder(string? id)
    {
        if (page != "Folders") selected = null;
        page = "Folders";
        currentFolderId = id;
        BuildNav();
        Refresh();
    }

    Task CreateFolderAsync(string parentId) => EditFolderAsync(parentId, null);

    /// <summary>
    /// The Folders page at the top level: capture toolbar, heading with the add button and one row
    /// per top-level folder. RenderFolders fills the rows and follows the search box.
    /// </summary>
    void BuildFolders()
    {
        loading = true;
        galleryCards.Clear();
        var grid = new Grid { Padding = new(20, 16, 20, 12), RowSpacing = 12 };
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        Ui.Place(grid, BuildCaptureHeader(), 0);
        Ui.Place(grid, BuildFolderHeading(l["Folders"]), 1);
        folderRows = Ui.Stack(8);
        subfolderSection = null!;
        Ui.Place(grid, new ScrollViewer { Content = folderRows, Padding = new(0, 0, 12, 0) }, 2);
        mainHost.Child = grid;
        loading = false;
        RenderFolders();
    }

    /// <summary>
    /// Breadcrumbs from the overview down to the open folder, the title and the folder actions.
    /// Unfiled ("") and the overview (null) have no rename or delete.
    /// </summary>
    FrameworkElement BuildFolderHeading(string title)
    {
        var panel = Ui.Stack(8);
        panel.Margin = new(0, 8, 0, 0);
        var all = library.Folders();
        var current = all.FirstOrDefault(f => f.Id == currentFolderId);
        folderBreadcrumbs = Ui.Stack(4, Orientation.Horizontal);
        Button Crumb(string text, string? id)
        {
            var crumb = new Button { Content = text, Padding = new(6, 2, 6, 2), Background = Ui.Brush("FFFFFF"), BorderThickness = new(0), FontSize = 13 };
            crumb.Click += (_, _) => OpenFolder(id);
            Ui.Name(crumb, text);
            return crumb;
        }
        folderBreadcrumbs.Children.Add(Crumb(l["Folders"], null));
        var chain = current is null ? [] : FolderChain(current, all);
        if (currentFolderId == "") chain = [new ScreenshotFolder("", l["Unfiled"], 0)];
        foreach (var folder in chain)
        {
            folderBreadcrumbs.Children.Add(Ui.Text("›", 14, "738196"));
            folderBreadcrumbs.Children.Add(Crumb(folder.Name, folder.Id));
        }
        if (currentFolderId is not null) panel.Children.Add(folderBreadcrumbs);
        var row = new WrapPanel { Gap = 8, JustifyAfter = 0 };
        row.Children.Add(Ui.Text(title, 29, "172033", true));
        var actions = Ui.Stack(8, Orientation.Horizontal);
        if (currentFolderId != "")
            actions.Children.Add(Ui.Button(l[currentFolderId is null ? "AddFolder" : "AddSubfolder"], () => Run(() => CreateFolderAsync(currentFolderId ?? "")), "plus"));
        if (current is not null)
        {
            actions.Children.Add(Ui.IconButton("edit", l["Rename"] + ": " + current.Name, () => Run(async () => { await EditFolderAsync(current.ParentId, current); OpenFolder(current.Id); }), 40));
            actions.Children.Add(Ui.IconButton("trash", l["DeleteFolder"] + ": " + current.Name, () => Run(async () =>
            {
                await DeleteFolderAsync(current);
                // The open folder is gone once deleted, so the view goes up to its parent.
                if (library.Folders().All(f => f.Id != current.Id)) OpenFolder(current.ParentId.Length > 0 ? current.ParentId : null);
            }), 40));
        }
        row.Children.Add(actions);
        panel.Children.Add(row);
        return panel;
    }

    /// <summary>
    /// Moves a folder with its subfolders under another folder or to the top level. The folder
    /// itself and its own subfolders are not offered; the store refuses them as well.
    /// </summary>
    async Task MoveFolderAsync(ScreenshotFolder folder)
    {
        var all = library.Folders();
        // A folder lies inside the moved one when the moved folder is on its chain of ancestors.
        var targets = all.Where(f => FolderChain(f, all).All(a => a.Id != folder.Id)).OrderBy(f => FolderPath(f, all), StringComparer.CurrentCultureIgnoreCase).ToList();
        targets.Insert(0, new ScreenshotFolder("", l["Folders"], 0));
        var box = new ComboBox
        {
            ItemsSource = targets.Select(f => f.Id.Length == 0 ? f.Name : FolderPath(f, all)).ToList(),
            SelectedIndex = Math.Max(0, targets.FindIndex(f => f.Id == folder.ParentId)),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var dialog = new ThemedContentDialog { XamlRoot = root.XamlRoot, Title = l["MoveToFolder"] + ": " + folder.Name, Content = box, PrimaryButtonText = l["Save"], CloseButtonText = l["Cancel"], DefaultButton = ContentDialogButton.Primary };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        library.SaveFolder(folder.Name, folder.Id, targets[box.SelectedIndex].Id);
        RefreshGallery(true);
    }

    /// <summary>
    /// Shares the folder with its subfolders through the cloud account and copies the link.
    /// </summary>
    async Task ShareFolderAsync(ScreenshotFolder folder)
    {
        var cloud = Cloud;
        using var client = new CloudClient(cloud);
        var url = await new CloudSync(client, cloud, settingsStore.Root, library).ShareAsync(null, folder.Id, null, null, true);
        CopyText(url);
        ShowNotice(l["Copied"] + " · " + url);
    }

    /// <summary>
    /// Files dropped on the element are imported like picked files.
    /// </summary>
    void EnableDropImport(UIElement target)
    {
        target.AllowDrop = true;
        target.DragOver += (_, e) =>
        {
            if (e.DataView.Contains(StandardDataFormats.StorageItems)) e.AcceptedOperation = DataPackageOperation.Copy;
        };
        target.Drop += (_, e) => Run(async () =>
        {
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            var files = (await e.DataView.GetStorageItemsAsync()).OfType<StorageFile>().Select(f => f.Path).ToList();
            if (files.Count > 0) await ImportFilesAsync(files);
        });
    }

    /// <summary>
    /// Every element of the window, for the self-tests that look controls up by their label.
    /// </summary>
    IEnumerable<FrameworkElement> JsonControls => Ui.Descendants(root).OfType<FrameworkElement>();

    /// <summary>
    /// The text a user reads on a control: its accessible name, else its text or string content.
    /// </summary>
    static string Label(FrameworkElement element) => AutomationProperties.GetName(element) is { Length: > 0 } name ? name : element switch
    {
        TextBox box => box.Text,
        TextBlock block => block.Text,
        ContentControl { Content: string text } => text,
        _ => ""
    };

    static IEnumerable<T> FindDescendants<T>(DependencyObject root) => Ui.Descendants(root).OfType<T>();

    /// <summary>
    /// Self-test helper: waits up to ten seconds until the page shows the expected number of cards,
    /// gallery cards or, on the folder overview, folder rows.
    /// </summary>
    async Task WaitForCount(int expected)
    {
        int Shown() => page == "Folders" && currentFolderId is null ? folderRows.Children.Count : galleryCards.Count;
        for (var waited = 0; Shown() != expected; waited += 50)
        {
            if (waited >= 10000) throw new TimeoutException($"Expected {expected} cards, found {Shown()}");
            await Task.Delay(50);
        }
    }

    void OpenFile(string path) => launchMedia(new ProcessStartInfo(Path.GetFullPath(path)) { UseShellExecute = true });

    /// <summary>
    /// The right-click menu of a capture. Each item's Tag names its action; commands that need the
    /// file are disabled while it is missing, and Locate then relinks it.
    /// </summary>
    MenuFlyout ScreenshotMenu(ScreenshotRecord r)
    {
        var menu = new MenuFlyout();
        var exists = File.Exists(r.FilePath);
        void Add(string tag, string key, string icon, Func<Task> action, bool enabled = true)
        {
            // A command rather than a Click handler, so self-tests can run the item without showing
            // the menu.
            var command = new XamlUICommand();
            command.ExecuteRequested += (_, _) => Run(action);
            menu.Items.Add(new MenuFlyoutItem { Text = l[key], Tag = tag, IsEnabled = enabled, Icon = new FontIcon { Glyph = icon }, Command = command });
        }
        Add("OpenDefaultViewer", "ActionOpenFile", "\uE8A7", () => { OpenMedia(r); return Task.CompletedTask; }, exists);
        if (settings.ShowEditorInContextMenu) Add("EditMedia", "ActionEditMedia", "\uE70F", () => EditMediaAsync(r), exists);
        Add("ShowInExplorer", "OpenFolder", "\uE838", () => { OpenMedia(r, true); return Task.CompletedTask; }, exists);
        Add("LocateMediaFile", "Relink", "\uE71E", () => RelinkFileAsync(r));
        menu.Items.Add(new MenuFlyoutSeparator());
        if (!r.IsVideo) Add("CopyImage", "CopyImage", "\uE8C8", () => CopyMediaFileAsync(r), exists);
        Add("CopyFile", "Copy", "\uE8C8", () => CopyMediaFileAsync(r, false), exists);
        Add("CutFile", "Cut", "\uE8C6", () => CopyMediaFileAsync(r, true), exists);
        if (r.Url.Length > 0) Add("CopyUrl", "CopyUrl", "\uE71B", () => CopyMediaTextAsync(r.Url));
        if (r.OcrText.Length > 0) Add("CopyText", "ActionCopyText", "\uE8C8", () => CopyMediaTextAsync(r.OcrText));
        menu.Items.Add(new MenuFlyoutSeparator());
        Add("Rename", "Rename", "\uE8AC", () => RenameMediaAsync(r), exists);
        Add("MoveToFolder", "MoveToFolder", "\uE8DE", () => MoveToFolderAsync(r));
        Add("Favorite", r.Favorite ? "RemoveFavorite" : "AddFavorite", "\uE734", () => ToggleFavoriteAsync(r));
        Add("Export", "Export", "\uEDE1", () => ExportRecordAsync(r, false), exists);
        Add("ExportBundle", "ExportBundle", "\uE8F1", () => ExportRecordAsync(r, true), exists);
        menu.Items.Add(new MenuFlyoutSeparator());
        Add(r.Deleted ? "Restore" : "MoveTrash", r.Deleted ? "Restore" : "DeleteMedia", r.Deleted ? "\uE777" : "\uE74D", () => ToggleMediaTrashAsync(r));
        return menu;
    }

    Task ToggleFavoriteAsync(ScreenshotRecord r)
    {
        r.Favorite = !r.Favorite;
        try { library.Save(r); }
        catch { r.Favorite = !r.Favorite; throw; }
        RefreshGallery(false);
        BuildDetails();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fills the details pane with the selected capture: preview, metadata and its actions. With no
    /// selection the pane is emptied, and UpdateShellSizing hides it.
    /// </summary>
    void BuildDetails()
    {
        if (detailsHost is null) return;
        var r = selected;
        if (r is null || page is "Settings" or "Accounts" or "CloudSupport")
        {
            detailsHost.Child = null;
            UpdateShellSizing();
            return;
        }
        var panel = Ui.Stack(12);
        panel.Padding = new(18);
        var exists = File.Exists(r.FilePath);
        if (r.IsVideo && exists)
        {
            var player = new MediaPlayerElement { Source = MediaSource.CreateFromUri(new Uri(Path.GetFullPath(r.FilePath))), AreTransportControlsEnabled = true, Height = 170, Stretch = Stretch.Uniform };
            if (File.Exists(r.ThumbnailPath)) player.PosterSource = new BitmapImage(new Uri(r.ThumbnailPath));
            panel.Children.Add(player);
        }
        else if (File.Exists(r.PreviewPath))
            panel.Children.Add(new Border { Child = new Image { Source = new BitmapImage(new Uri(r.PreviewPath)) { DecodePixelWidth = 560 }, Stretch = Stretch.Uniform, MaxHeight = 190 }, CornerRadius = new(8), Background = Ui.Brush("EAF0F7") });
        if (!exists)
        {
            panel.Children.Add(Ui.Text(l["MissingFile"], 13, "B42318", true));
            panel.Children.Add(Ui.Button(l["Relink"], () => Run(() => RelinkFileAsync(r)), "link"));
        }
        var titleRow = new Grid { ColumnSpacing = 6 };
        titleRow.ColumnDefinitions.Add(new());
        titleRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Ui.Place(titleRow, Ui.Text(r.Title, 18, "172033", true), 0, 0);
        var favorite = Ui.IconButton("star", l[r.Favorite ? "RemoveFavorite" : "AddFavorite"], () => Run(() => ToggleFavoriteAsync(r)), 32);
        favorite.Content = Ui.Icon("star", 18, r.Favorite ? "D59412" : "738196");
        Ui.Place(titleRow, favorite, 0, 1);
        panel.Children.Add(titleRow);
        panel.Children.Add(CategoryBadge(r.Category));
        if (r.Description.Length > 0) panel.Children.Add(Ui.Text(r.Description, 13, "738196"));
        void Field(string key, string value)
        {
            if (value.Length == 0) return;
            var field = Ui.Stack(2);
            field.Children.Add(Ui.Text(l[key], 11, "738196", true));
            var text = Ui.Text(value, 13, "172033");
            text.IsTextSelectionEnabled = true;
            field.Children.Add(text);
            panel.Children.Add(field);
        }
        var folders = library.Folders();
        var folder = folders.FirstOrDefault(f => f.Id == r.FolderId);
        Field("Date", r.CreatedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + "  ·  " + r.Width + " × " + r.Height
            + (r.IsVideo ? "  ·  " + TimeSpan.FromSeconds(r.DurationSeconds).ToString(@"hh\:mm\:ss") : ""));
        Field("FileName", Path.GetFileName(r.FilePath));
        Field("Folder", folder is null ? l["Unfiled"] : FolderPath(folder, folders));
        Field("App", r.AppName);
        Field("WindowTitle", r.WindowTitle);
        Field("SourceUrl", r.Url);
        Field("Tags", r.Tags);
        Field("ActionUpload", r.UploadUrl);
        if (r.OcrText.Length > 0)
        {
            var text = Ui.Text(r.OcrText, 12, "172033");
            text.IsTextSelectionEnabled = true;
            panel.Children.Add(new Expander { Header = l["Text"], Content = text, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch });
        }
        var actions = new WrapPanel { Gap = 8 };
        void Action(string key, string icon, Func<Task> action, bool enabled = true)
        {
            var button = Ui.Button(l[key], () => Run(action), icon);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.IsEnabled = enabled;
            actions.Children.Add(button);
        }
        Action("ActionOpenFile", "external", () => OpenRecordAsync(r), exists);
        Action("ActionEditMedia", "edit", () => EditMediaAsync(r), exists);
        Action("Edit", "tag", () => EditRecord(r));
        Action("RenameMedia", "edit", () => RenameMediaAsync(r), exists);
        Action("MoveToFolder", "folder", () => MoveToFolderAsync(r));
        Action(r.IsVideo ? "Copy" : "CopyImage", "copy", () => CopyMediaFileAsync(r), exists);
        if (r.OcrText.Length > 0) Action("ActionCopyText", "copy", () => CopyMediaTextAsync(r.OcrText));
        if (!r.IsVideo && r.OcrText.Length == 0) Action("ActionOcr", "search", () => OcrAsync(r), exists);
        if (r.IsVideo && r.Activity.Count > 0) Action("RecordingActivity", "video", () => ShowRecordingActivityAsync(r));
        Action("Export", "download", () => ExportRecordAsync(r, false), exists);
        Action("OpenFolder", "folder", () => LocateMediaAsync(r), exists);
        Action(r.Deleted ? "Restore" : "DeleteMedia", "trash", () => ToggleMediaTrashAsync(r));
        panel.Children.Add(actions);
        detailsHost.Child = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        UpdateShellSizing();
    }

    /// <summary>
    /// Checks the new name in the rename dialog; a rejected name keeps the dialog open and shows the
    /// reason. The file and the record change together or not at all.
    /// </summary>
    void HandleRenameMedia(ScreenshotRecord record, TextBox input, TextBlock errorText, ContentDialogButtonClickEventArgs args)
    {
        try { MediaFiles.Rename(record, input.Text.Trim(), library.Save); }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException)
        {
            args.Cancel = true;
            errorText.Text = l[error.Message];
            errorText.Visibility = Visibility.Visible;
            return;
        }
        selected = record;
        RefreshGallery(false);
        BuildDetails();
    }

    /// <summary>
    /// Puts the caret in the name box once the dialog has opened, with the current name selected so
    /// typing replaces it. Focus can take a few layout passes to land.
    /// </summary>
    static async Task FocusNameText(FrameworkElement root, TextBox input, ContentDialog dialog)
    {
        for (var attempt = 0; attempt < 5 && !ReferenceEquals(FocusManager.GetFocusedElement(dialog.XamlRoot ?? root.XamlRoot), input); attempt++)
        {
            input.Focus(FocusState.Programmatic);
            await Task.Delay(40);
        }
        input.SelectAll();
    }
}
