/*
 * Carries out the actions that can follow a capture, exports or bundles a record, and handles
 * gallery selection, import and relinking for the main window. ExecuteCaptureActionAsync picks the
 * work by the action kind string and returns a localized status text or a result such as OCR text
 * or an upload URL. Record changes are written back through library.Save or SaveCapture. The save
 * and open pickers are tied to a window handle before they are shown, because WinRT pickers need
 * an owner.
 */
using System.Runtime.InteropServices; using Microsoft.UI; using Microsoft.UI.Windowing; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Input; using Microsoft.UI.Xaml.Input; using Microsoft.UI.Xaml.Media; using Windows.Storage.Streams; using Windows.Foundation; using Microsoft.UI.Dispatching; using System.Diagnostics; using System.IO.Compression; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using DorriTia.Core; using System.Net;
using MediaBrush=Microsoft.UI.Xaml.Media.Brush;using MediaColor=Windows.UI.Color;using MediaColors=Microsoft.UI.Colors;using MediaFontFamily=Microsoft.UI.Xaml.Media.FontFamily;using MediaGradientStop=Microsoft.UI.Xaml.Media.GradientStop;using MediaImage=Microsoft.UI.Xaml.Controls.Image;using MediaImageSource=Microsoft.UI.Xaml.Media.ImageSource;using MediaLinearGradientBrush=Microsoft.UI.Xaml.Media.LinearGradientBrush;using MediaPen=Microsoft.UI.Xaml.Shapes.Line;using MediaSolidColorBrush=Microsoft.UI.Xaml.Media.SolidColorBrush;using MediaTextBox=Microsoft.UI.Xaml.Controls.TextBox;using Keys=System.Windows.Forms.Keys;
namespace DorriTia.App;
public sealed partial class MainWindow:Window
{
    /// <summary>
    /// Unknown kinds throw rather than being ignored. aiSource, when given, replaces the window
    /// settings for file naming and analysis.
    /// </summary>
    private async Task<string> ExecuteCaptureActionAsync(ScreenshotRecord r,CaptureAction action,nint owner,AppSettings? aiSource=null,string? inheritedAiProfile=null)
    {
        switch(action.Kind)
        {
            case "Save":SaveCapture(r,aiSource);return l["CaptureSaved"];
            case "SaveAs":
                var p=new Windows.Storage.Pickers.FileSavePicker{SuggestedFileName=FileNaming.Stem((aiSource??settings).FileNaming,r)};
                // Images are always offered as PNG, while videos keep their own extension; the
                // choice label is that extension without its dot, in upper case, so ".mp4" becomes
                // "MP4".
                var ext=r.IsVideo?Path.GetExtension(r.FilePath):".png";p.FileTypeChoices.Add(ext.Substring(1).ToUpperInvariant(),new List<string>{ext});
                WinRT.Interop.InitializeWithWindow.Initialize(p,owner);
                // A null file means the picker was cancelled. The copy is skipped when the chosen
                // path resolves to the source file, compared case-insensitively, so a file is
                // never copied onto itself.
                var f=await p.PickSaveFileAsync();if(f==null)return l["Cancelled"];if(!Path.GetFullPath(f.Path).Equals(Path.GetFullPath(r.FilePath),StringComparison.OrdinalIgnoreCase))File.Copy(r.FilePath,f.Path,true);return l["Exported"];
            case "SaveTo":
                // A relative or empty folder throws "ChooseFolder" before any directory is
                // created.
                if(!Path.IsPathFullyQualified(action.Folder))throw new InvalidOperationException("ChooseFolder");Directory.CreateDirectory(action.Folder);FileNaming.Copy(r.FilePath,action.Folder,(aiSource??settings).FileNaming,r);return l["Exported"];
            case "Ocr"or"CopyText":
                // OCR runs on the preview image only when the record has no text yet.
                // ScreenshotRecord is used with "as", so it is a reference type, and the result
                // lands on r itself.
                if(r.OcrText.Length==0){var previewText=r;previewText.OcrText=await AnalysisService.ReadTextAsync(r.PreviewPath);}
                if(r.InLibrary)library.Save(r);
                // Text goes to the clipboard only for CopyText and only when OCR found something.
                if(action.Kind=="CopyText"&&r.OcrText.Length>0)CopyText(r.OcrText);
                return r.OcrText.Length>0?r.OcrText:l["NoText"];
            case "Barcode":return await ReadBarcodesAsync(r.PreviewPath);
            // The action's own AI profile wins; an empty one falls back to the profile inherited
            // from the caller.
            case "Analyze":await AnalyzeWithProfileAsync(r,aiSource??settings,string.IsNullOrEmpty(action.AiProfileId)?inheritedAiProfile:action.AiProfileId);RefreshGallery();BuildDetails();return l["AiDone"];
            case "EditMedia":await EditMediaAsync(r);return l["Done"];
            case "Upload":
                var upRecord=r;upRecord.UploadUrl=await UploadClient.UploadAsync(r.FilePath,settings.Upload);
                if(r.InLibrary)library.Save(r);return r.UploadUrl;
            case "CopyUploadUrl":
                // Copying is refused with "UploadNotComplete" until an Upload step has stored a
                // valid URL.
                if(!UploadClient.ValidUrl(r.UploadUrl))throw new InvalidOperationException("UploadNotComplete");
                CopyText(r.UploadUrl);return l["Copied"]+" · "+r.UploadUrl;
            case "OpenFile":
                SaveCapture(r);OpenFile(r.FilePath);return l["Saved"];
            case "OpenLibrary":
                SaveCapture(r);ShowMain();Navigate(r.IsVideo?"Videos":"Library");selected=r;RefreshGallery();BuildDetails();return l["Saved"];
            case "Favorite":
                r.Favorite=true;SaveCapture(r);return l["Saved"];
            case "Copy":await CopyMediaFileAsync(r);return l["Copied"];
            case "Share":await CloudShareAsync(r);return l["Share"];
            // An empty string is returned because the popup shows the record itself.
            case "Popup":ShowCapturePopup(r,aiSource,inheritedAiProfile);return"";
            default:throw new InvalidOperationException("InvalidAction");
        }
    }
    private async Task ExportRecordAsync(ScreenshotRecord r,bool bundle)
    {
        // A bundle export needs confirmation; any result other than the primary button aborts.
        if(bundle&&await new ThemedContentDialog{XamlRoot=root.XamlRoot,Title=l["ExportBundle"],Content=l["MetadataExport"],PrimaryButtonText=l["Export"],CloseButtonText=l["Cancel"]}.ShowAsync()!=ContentDialogResult.Primary)return;
        var p=new Windows.Storage.Pickers.FileSavePicker{SuggestedFileName=Path.GetFileNameWithoutExtension(r.FilePath),SuggestedStartLocation=Windows.Storage.Pickers.PickerLocationId.PicturesLibrary};
        var ext=r.IsVideo?Path.GetExtension(r.FilePath):".png";p.FileTypeChoices.Add(bundle?"ZIP":ext.Substring(1).ToUpperInvariant(),new List<string>{bundle?".zip":ext});
        // When the export folder exists, no picker is shown: the file is created there, and a
        // clash gets a unique name. Otherwise the user picks a target.
        WinRT.Interop.InitializeWithWindow.Initialize(p,hwnd);var f=Directory.Exists(settings.ExportFolder)?await(await Windows.Storage.StorageFolder.GetFolderFromPathAsync(settings.ExportFolder)).CreateFileAsync(p.SuggestedFileName+(bundle?".zip":ext),Windows.Storage.CreationCollisionOption.GenerateUniqueName):await p.PickSaveFileAsync();
        if(f==null||Path.GetFullPath(f.Path).Equals(Path.GetFullPath(r.FilePath),StringComparison.OrdinalIgnoreCase))return;
        // The bundle holds the media under its own file name plus an indented metadata.json with
        // the listed record fields.
        if(bundle){using var zf=new FileStream(f.Path,FileMode.Create);using var zip=new ZipArchive(zf,ZipArchiveMode.Create);zip.CreateEntryFromFile(r.FilePath,Path.GetFileName(r.FilePath));var entry=zip.CreateEntry("metadata.json");using var j=new StreamWriter(entry.Open());await j.WriteAsync(JsonSerializer.Serialize(new{r.Title,r.WindowTitle,r.AppName,r.Url,r.Category,r.Tags,r.OcrText,r.Description,r.CreatedAt,r.Width,r.Height},new JsonSerializerOptions{WriteIndented=true}));}else File.Copy(r.FilePath,f.Path,true);ShowNotice(l["Exported"]);
    }
    /// <summary>
    /// Each change bumps gallerySelectionVersion. While the details pane is collapsed, building
    /// details waits one double-click time plus 50 ms. It then runs only if no newer selection came
    /// in, the sender is still the gallery and the record is unchanged. For example, selecting A
    /// then B quickly leaves A's version stale, so only B is built.
    /// </summary>
    private async void GallerySelectionChanged(object sender,SelectionChangedEventArgs e){if(loading)return;var g=(GridView)sender;selected=(g.SelectedItem as GridViewItem)?.Tag as ScreenshotRecord;var version=++gallerySelectionVersion;var record=selected;UpdateSelectionBorders();if(record!=null&&detailsHost.Visibility==Visibility.Collapsed){await Task.Delay((int)GetDoubleClickTime()+50);}if(!quitting&&version==gallerySelectionVersion&&g==gallery&&ReferenceEquals(record,selected))BuildDetails();}
    private async Task ImportFromPickerAsync()
    {
        var p=new Windows.Storage.Pickers.FileOpenPicker{SuggestedStartLocation=Windows.Storage.Pickers.PickerLocationId.PicturesLibrary};foreach(var t in new[]{".png",".jpg",".jpeg",".bmp",".mp4",".webm",".mkv",".mov",".avi"})p.FileTypeFilter.Add(t);
        // Import runs only when at least one file was picked.
        WinRT.Interop.InitializeWithWindow.Initialize(p,hwnd);var files=await p.PickMultipleFilesAsync();if(files.Count>0)await ImportFilesAsync(files.Select(f=>f.Path));
    }
    private async Task RelinkFileAsync(ScreenshotRecord record)
    {
        // The picker offers only the record's current extension, so the new file has the same
        // type.
        var p=new Windows.Storage.Pickers.FileOpenPicker{FileTypeFilter={Path.GetExtension(record.FilePath)}};WinRT.Interop.InitializeWithWindow.Initialize(p,hwnd);var f=await p.PickSingleFileAsync();if(f==null)return;
        // If saving fails, the old path is put back on the record before the error is rethrown.
        var old=record.FilePath;record.FilePath=f.Path;try{library.Save(record);}catch{record.FilePath=old;throw;}selected=record;RefreshGallery();BuildDetails();ShowNotice(l["Saved"]);
    }
}
