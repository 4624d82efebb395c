/*
 * Runs three modal record actions for the main window: moving a record into an existing or newly
 * created folder, viewing an image or sending a video to the editor, and renaming a media file.
 * Each builds a ThemedContentDialog on the window's XamlRoot from localized strings. The move path
 * saves the record and then refreshes the gallery and details panes. The rename dialog is kept in
 * renameMediaDialog while it is shown.
 */
using Image = Microsoft.UI.Xaml.Controls.Image;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    private async Task MoveToFolderAsync(ScreenshotRecord r)
    {
        var folders = library.Folders();
        folders = folders.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // FindIndex gives -1 when no folder matches the record, so Math.Max falls back to this
        // Unfiled entry at index 0.
        folders.Insert(0, new ScreenshotFolder("", l["Unfiled"], 0));
        var panel = Ui.Stack(14, Orientation.Vertical);
        var folderBox = new ComboBox
        {
            ItemsSource = folders.Select(f => f.Name).ToList(),
            SelectedIndex = Math.Max(0, folders.FindIndex(f => f.Id == r.FolderId)),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        panel.Children.Add(folderBox);
        var newFolder = Ui.Field(l["NewFolderOptional"], "");
        panel.Children.Add(newFolder);
        var dialog = new ThemedContentDialog { XamlRoot = root.XamlRoot, Title = l["MoveToFolder"], Content = panel, PrimaryButtonText = l["Save"], CloseButtonText = l["Cancel"] };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // A non-blank new name creates a folder through SaveFolder, with the chosen folder's id as
        // its third argument, and files the record there.
        r.FolderId = newFolder.Text.Trim().Length > 0
            ? library.SaveFolder(newFolder.Text, null, folders[folderBox.SelectedIndex].Id)
            : folders[folderBox.SelectedIndex].Id;
        library.Save(r);
        selected = r;
        RefreshGallery(true);
        BuildDetails();
    }

    private async Task OpenRecordAsync(ScreenshotRecord r)
    {
        // Videos skip the image viewer and open in EditMediaAsync with a null second argument.
        if (r.IsVideo)
        {
            await EditMediaAsync(r, null);
            return;
        }

        if (!File.Exists(r.FilePath)) throw new FileNotFoundException(l["MissingFile"]);
        var image = new Image { Source = new BitmapImage(new Uri(r.FilePath)), MaxHeight = 650, Stretch = Stretch.Uniform };
        var dialog = new ThemedContentDialog { XamlRoot = root.XamlRoot, Title = r.Title, Content = image, CloseButtonText = l["Close"] };
        await dialog.ShowAsync();
    }

    private async Task RenameMediaAsync(ScreenshotRecord record)
    {
        var panel = Ui.Stack(12, Orientation.Vertical);
        var input = Ui.Field(l["FileName"], Path.GetFileNameWithoutExtension(record.FilePath));
        input.MaxLength = 180;
        panel.Children.Add(input);
        panel.Children.Add(Ui.Text(string.Format(l["RenameFileHint"], Path.GetExtension(record.FilePath)), 13, "738196"));
        var errorText = Ui.Text("", 13, "C42B1C");
        errorText.Visibility = Visibility.Collapsed;
        panel.Children.Add(errorText);
        var dialog = new ThemedContentDialog { XamlRoot = root.XamlRoot, Title = l["Rename"], Content = panel, PrimaryButtonText = l["Save"], CloseButtonText = l["Cancel"], DefaultButton = ContentDialogButton.Primary };
        // HandleRenameMedia gets the field, the collapsed error label and the click args to
        // validate and apply the name.
        dialog.PrimaryButtonClick += (_, args) => HandleRenameMedia(record, input, errorText, args);
        dialog.Opened += (sender, e) => _ = FocusNameText(root, input, sender);
        renameMediaDialog = dialog;
        // The finally clears the field even when ShowAsync throws.
        try { await dialog.ShowAsync(); }
        finally { renameMediaDialog = null; }
    }
}
