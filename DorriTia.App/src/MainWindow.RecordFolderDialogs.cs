/*
 * Opens the main window's pickers and edit dialogs for records and folders, handles sign-out, and
 * copies media to the clipboard. Record and folder edits are saved through `library`, and then the
 * affected views are rebuilt. Each dialog is attached to `root.XamlRoot`. The `folderEditDialog`
 * field ensures only one folder dialog is open at a time.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;
using WinRT.Interop;
namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Nothing awaits this async void method, so every exception is caught here, logged and shown
    /// as a notice. If the picker is cancelled, the field keeps its text.
    /// </summary>
    private async void PickFolder(TextBox field)
    {
        try
        {
            FolderPicker picker = new() { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
            picker.FileTypeFilter.Add("*");
            // In a desktop WinUI app, a picker must be bound to the window handle before it is
            // shown.
            InitializeWithWindow.Initialize(picker, hwnd);
            StorageFolder? selected = await picker.PickSingleFolderAsync();
            if (selected is not null) field.Text = selected.Path;
        }
        catch (Exception ex) { App.Log(ex); ShowNotice(ex.Message, true); }
    }

    private async Task SignOutAsync()
    {
        var cloud = Cloud;
        using var client = new CloudClient(cloud);
        // A 401 means the server already treats the session as ended, so local sign-out continues.
        // Any other `CloudException` propagates and leaves the token in place.
        try { await client.SendAsync(HttpMethod.Post, "auth/logout"); }
        catch (CloudException ex) when (ex.StatusCode == 401) { }
        // The token is cleared and auto sync switched off before saving, so the persisted settings
        // reflect the signed-out state when accounts and navigation are rebuilt.
        cloud.ProtectedToken = "";
        cloud.AutoSync = false;
        cloud.Save(settingsStore.Root);
        BuildAccounts();
        BuildNav();
    }

    private async Task EditRecord(ScreenshotRecord r)
    {
        var form = Ui.Stack(14, Orientation.Vertical);
        var title = Ui.Field(l["Title"], r.Title, false);
        var url = Ui.Field(l["SourceUrl"], r.Url, false);
        var category = Ui.Field(l["Category"], r.Category, false);
        var tags = Ui.Field(l["Tags"], r.Tags, false);
        foreach (TextBox field in new[] { title, url, category, tags }) form.Children.Add(field);
        var dialog = new ThemedContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = l["Edit"],
            Content = form,
            PrimaryButtonText = l["Save"],
            CloseButtonText = l["Cancel"],
            DefaultButton = ContentDialogButton.Primary
        };
        // Cancelling or closing returns without touching the record.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        r.Title = title.Text.Trim(); r.Url = url.Text.Trim(); r.Category = category.Text.Trim(); r.Tags = tags.Text.Trim();
        library.Save(r);
        // The selection is pointed at the edited record before the library view is rebuilt.
        selected = r;
        BuildLibrary();
        ShowNotice(l["Saved"], false);
    }

    private async Task EditFolderAsync(string parentId, ScreenshotFolder? folder)
    {
        // This re-entrancy guard makes a second request return silently while a folder dialog is
        // open.
        if (folderEditDialog is not null) return;
        var input = Ui.Field(l["Name"], folder?.Name ?? "", false);
        var form = Ui.Stack(12, Orientation.Vertical);
        var folders = library.Folders();
        // A rename keeps the folder's own parent, while a new folder uses `parentId`. An empty
        // string means top level: with `parentId` "" and no folder, the title is `AddFolder` and
        // the location shows the `Folders` label.
        string parent = folder?.ParentId ?? parentId ?? "";
        var parentFolder = folders.FirstOrDefault(f => f.Id == parent);
        form.Children.Add(Ui.Text(
            $"{l["Location"]}: {(parentFolder is null ? l["Folders"] : FolderPath(parentFolder, folders))}",
            12, "738196", false));
        form.Children.Add(input);
        var dialog = new ThemedContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = l[folder is null ? (parent.Length > 0 ? "AddSubfolder" : "AddFolder") : "Rename"],
            Content = form,
            PrimaryButtonText = l["Save"],
            CloseButtonText = l["Cancel"],
            DefaultButton = ContentDialogButton.Primary
        };
        var error = Ui.Text("", 12, "B42318", false);
        form.Children.Add(error);
        // The exception message is used as a localization key. Setting `args.Cancel` keeps the
        // dialog open so the name can be corrected.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            try { library.SaveFolder(input.Text, folder?.Id, parent); }
            catch (ArgumentException ex)
            {
                args.Cancel = true;
                error.Text = l[ex.Message];
            }
        };
        try
        {
            // The guard is set before showing and cleared in `finally`, so it resets even if
            // `ShowAsync` throws.
            folderEditDialog = dialog;
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                RefreshGallery(true);
        }
        finally { folderEditDialog = null; }
    }

    private async Task CopyMediaFileAsync(ScreenshotRecord r)
    {
        if (r.IsVideo)
        {
            // Videos are handed to the two-argument overload. Only images are placed on the
            // clipboard as a bitmap here.
            await CopyMediaFileAsync(r, false);
            return;
        }
        var file = await StorageFile.GetFileFromPathAsync(r.FilePath);
        var data = new DataPackage();
        data.SetBitmap(RandomAccessStreamReference.CreateFromFile(file));
        await SetClipboardAsync(data);
        ShowNotice(l["Copied"], false);
    }
}
