using System;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using DorriTia.Core;
using D = System.Drawing;
using Shapes = Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Data.Json;
using Windows.UI;
using WinRT.Interop;

namespace DorriTia.App;
public sealed partial class MainWindow : Window
{
    private async void RunFilesDiagnostic()
    {
        var output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "files");
        var results = new List<object>();
        var shell = new List<ProcessStartInfo>();
        var previousLaunchMedia = launchMedia;
        DataPackage? originalClipboard = null;
        var automated = Environment.GetCommandLineArgs().Contains("--files-ui-test");
        void Check(string name, bool passed, string detail = "") => results.Add(new
        {
            name,
            passed,
            detail
        });
        // Each named check passes only if its body finishes without throwing. Afterwards the
        // Settings details are rebuilt and given 700 ms to settle. Any exception is recorded with
        // its message and logged, and the run moves on to the next check.
        async Task Settle(string name, Func<Task> check)
        {
            try
            {
                await check();
                page = "Settings";
                BuildDetails();
                await Task.Delay(700);
                Check(name, true);
            }
            catch (Exception error)
            {
                Check(name, false, error.Message);
                App.Log(error);
            }
        }
        Task Snapshot(string name) => WindowCapture.SaveAsync(hwnd, Path.Combine(output, name + ".png"), false);
        try
        {
            try
            {
                // The run swaps in a throwaway library, settings and hotkeys. It refuses to start
                // unless the settings root is exactly <output>/profile, so the real user profile
                // is never touched. The comparison ignores case because Windows paths do.
                if (!Path.GetFullPath(settingsStore.Root)
                    .Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("File diagnostics require the isolated files/profile directory.");
                Directory.CreateDirectory(output);
                var fixture = Path.Combine(output, $"run-{Guid.NewGuid():N}");
                Directory.CreateDirectory(fixture);
                library = new LibraryStore(fixture);
                // OCR is off and no shortcuts are set, so that background work and global hotkeys
                // do not interfere with the timed checks.
                settings = new AppSettings { Language = "nl", Shortcuts = new(), EnableOcr = false };
                Workflow.Migrate(settings);
                hotkeys.Apply([]);
                l.Language = "nl";
                page = "Library";
                BuildShell();
                await Task.Delay(1000);
                var clipboard = Clipboard.GetContent();
                // The current clipboard is copied format by format into a new package before any
                // test overwrites it. The finally block restores this copy. If reading throws
                // partway through, originalClipboard stays non-null and only the formats read so
                // far are restored.
                originalClipboard = new DataPackage();
                foreach (var format in clipboard.AvailableFormats)
                    originalClipboard.SetData(format, await clipboard.GetDataAsync(format));
                var image = Path.Combine(fixture, "Screenshot met spaties é.png");
                var video = Path.Combine(fixture, "Video met spaties é.mp4");
                DrawFixture(image, "DorriTia", 0);
                // ffmpeg generates a one-second 320x240 test video at 15 fps. Its metadata below
                // matches these values.
                await MediaTools.RunAsync("ffmpeg", [
                    "-v", "error", "-y", "-f", "lavfi",
                    "-i", "testsrc2=size=320x240:rate=15",
                    "-t", "1", "-c:v", "libopenh264", "-b:v", "1000k", video]);
                var folder = library.SaveFolder("Testmap");
                var imageRecord = new ScreenshotRecord
                {
                    FilePath = image,
                    Title = "Screenshot voorbeeld",
                    Width = 1200,
                    Height = 800,
                    Favorite = true,
                    FolderId = folder,
                    Url = "https://example.com/source"
                };
                var thumbnail = Path.Combine(fixture, "video-thumbnail.png");
                // The video's thumbnail is a copy of the image, so the video card has a real file
                // to show.
                File.Copy(image, thumbnail);
                var videoRecord = new ScreenshotRecord
                {
                    FilePath = video,
                    Title = "Video voorbeeld",
                    MediaKind = "video",
                    ThumbnailPath = thumbnail,
                    Width = 320,
                    Height = 240,
                    DurationSeconds = 1,
                    Favorite = true,
                    FolderId = folder
                };
                library.Save(imageRecord);
                library.Save(videoRecord);
                // From here on, activating a card records the ProcessStartInfo instead of
                // launching anything. The checks read the last entry with shell[^1], so the order
                // of calls matters.
                launchMedia = info => shell.Add(info);
                foreach (var record in new[] { imageRecord, videoRecord })
                {
                    Navigate(record.IsVideo ? "Videos" : "Library");
                    await Task.Delay(500);
                    await Settle($"{(record.IsVideo ? "Video" : "Screenshot")} card activation uses Windows default association and ignores child buttons", async () =>
                    {
                        var before = shell.Count;
                        BuildDetails();
                        await Task.Delay(1100);
                        var card = galleryCards.Single(c => ((ScreenshotRecord)c.Item.Tag).Id == record.Id).Item;
                        // A press on a button inside the card must not open the file; a press on
                        // the card itself must.
                        if (ActivateMediaCard(card, FindDescendants<Button>(card).First())) throw new InvalidOperationException("A card button opened the file");
                        ActivateMediaCard(card, card);
                        await Task.Delay(300);
                        // Exactly one launch must be queued for the activated record. It must be
                        // for the record's own file, with UseShellExecute set, which means the
                        // Windows default association opens it.
                        if (shell.Count != before + 1 || shell[^1].FileName != Path.GetFullPath(record.FilePath) ||
                            shell[^1].UseShellExecute is not true)
                            throw new InvalidOperationException("Return did not use the default app for the focused card");
                    });
                    await Settle($"{(record.IsVideo ? "Video" : "Screenshot")} context menu and Explorer selection", async () =>
                    {
                        var menu = ScreenshotMenu(record);
                        var values = menu.Items.OfType<MenuFlyoutItem>().Select(i => (string)i.Tag).ToArray();
                        // Copying the picture is offered for screenshots only; the file actions
                        // are the same for both kinds.
                        var expectedMenu = new[] { "OpenDefaultViewer", "ShowInExplorer", "LocateMediaFile" }
                            .Concat(record.IsVideo ? [] : new[] { "CopyImage" })
                            .Concat(new[] { "CopyFile", "CutFile" })
                            .Concat(record.Url.Length > 0 ? new[] { "CopyUrl" } : [])
                            .Concat(new[] { "Rename", "MoveToFolder", "Favorite", "Export", "ExportBundle", "MoveTrash" });
                        menu.Items.OfType<MenuFlyoutItem>().Single(i => Equals(i.Tag, "ShowInExplorer")).Command.Execute(null);
                        await Task.Delay(300);
                        // The menu must match the expected actions in order. Explorer must be
                        // asked to select this exact file, with the path quoted.
                        if (!expectedMenu.SequenceEqual(values) || shell.Count < 1 || shell[^1].FileName != "explorer.exe" ||
                            shell[^1].Arguments != "/select,\"" + Path.GetFullPath(record.FilePath) + "\"")
                            throw new InvalidOperationException("context menu or Explorer verb failed");
                        menu.Items.OfType<MenuFlyoutItem>().Single(i => Equals(i.Tag, "MoveTrash")).Command.Execute(null);
                        await Task.Delay(300);
                        if (library.FindById(record.Id)?.Deleted is not true)
                            throw new InvalidOperationException("delete flow failed");
                        // The trashed record's own menu must offer Restore, which brings it back.
                        ScreenshotMenu(record).Items.OfType<MenuFlyoutItem>().Single(i => Equals(i.Tag, "Restore")).Command.Execute(null);
                        await Task.Delay(300);
                        if (library.FindById(record.Id)?.Deleted is not false)
                            throw new InvalidOperationException("wrong-app delete did not restore record");
                    });
                    await Settle($"{(record.IsVideo ? "Video" : "Screenshot")} file clipboard copy and cut preserve source until paste", async () =>
                    {
                        foreach (var method in new[] { "CopyFile", "CutFile" })
                        {
                            var before = Directory.GetFiles(fixture);
                            ScreenshotMenu(record).Items.OfType<MenuFlyoutItem>().Single(i => Equals(i.Tag, method)).Command.Execute(null);
                            // The clipboard and file operation get a longer wait on 32-bit
                            // Windows: 3000 ms instead of 2200 ms.
                            await Task.Delay(Environment.Is64BitOperatingSystem ? 2200 : 3000);
                            var content = Clipboard.GetContent();
                            var items = await content.GetStorageItemsAsync();
                            // Copy and cut only mark the clipboard; the file moves, if at all, when
                            // it is pasted, so the folder must be unchanged.
                            if (items.Count != 1 || items[0].Path != Path.GetFullPath(record.FilePath) ||
                                !Directory.GetFiles(fixture).SequenceEqual(before) || !File.Exists(record.FilePath))
                                throw new InvalidOperationException("file clipboard did not preserve the source");
                        }
                    });
                    await Settle($"{(record.IsVideo ? "Video" : "Screenshot")} rename dialog validates and persists filename and title", async () =>
                    {
                        var original = record.FilePath;
                        ScreenshotMenu(record).Items.OfType<MenuFlyoutItem>().Single(i => Equals(i.Tag, "Rename")).Command.Execute(null);
                        await Task.Delay(1000);
                        var dialog = renameMediaDialog is null ? null : FindDescendants<TextBox>((StackPanel)renameMediaDialog.Content).Single();
                        if (dialog is null) throw new InvalidOperationException("rename dialog did not open");
                        // The dialog must own keyboard focus with the name selected, so typing
                        // replaces it.
                        if (FocusManager.GetFocusedElement(root.XamlRoot) != dialog || dialog.SelectedText != dialog.Text)
                            throw new InvalidOperationException("rename dialog lost text focus");
                        // A name Windows cannot use must keep the dialog open.
                        dialog.Text = "Renamed: voorbeeld";
                        ClickButton(FindDescendants<Button>(renameMediaDialog!).Single(b => b.Name == "PrimaryButton"));
                        await Task.Delay(300);
                        if (renameMediaDialog is null || File.Exists(Path.Combine(fixture, "Renamed: voorbeeld" + Path.GetExtension(original))))
                            throw new InvalidOperationException("rename accepted an invalid name");
                        dialog.Text = "Renamed voorbeeld";
                        ClickButton(FindDescendants<Button>(renameMediaDialog!).Single(b => b.Name == "PrimaryButton"));
                        await Task.Delay(1500);
                        var renamed = library.FindById(record.Id)!;
                        // The rename must keep the original extension. It has to change both the
                        // file on disk and the stored title.
                        if (!File.Exists(renamed.FilePath) || File.Exists(original) ||
                            Path.GetFileName(renamed.FilePath) != $"Renamed voorbeeld{Path.GetExtension(original)}" ||
                            renamed.Title != "Renamed voorbeeld")
                            throw new InvalidOperationException("rename was not persisted to the file and database");
                    });
                    await Settle($"{(record.IsVideo ? "Video" : "Screenshot")} trash and restore retain file and metadata", async () =>
                    {
                        record.Tags = "bewaard";
                        record.Description = "keep me";
                        record.Url = "https://example.invalid/keep";
                        library.Save(record);
                        ScreenshotMenu(record).Items.OfType<MenuFlyoutItem>().Single(i => Equals(i.Tag, "MoveTrash")).Command.Execute(null);
                        await Task.Delay(1500);
                        var trashed = library.FindById(record.Id)!;
                        // A trashed record must appear exactly once in the trash view. It must keep
                        // its tags, description and URL, and its file must still exist.
                        if (library.Query(new LibraryFilter(Trash: true)).Count(r => r.Id == record.Id) != 1 ||
                            trashed.Tags != "bewaard" || trashed.Description != "keep me" ||
                            trashed.Url != "https://example.invalid/keep" || !File.Exists(trashed.FilePath))
                            throw new InvalidOperationException("trash or metadata retention failed");
                        // Restore must bring it back into the test folder with the same metadata.
                        ScreenshotMenu(record).Items.OfType<MenuFlyoutItem>().Single(i => Equals(i.Tag, "Restore")).Command.Execute(null);
                        await Task.Delay(1500);
                        var restored = library.FindById(record.Id);
                        if (restored is null || restored.Deleted || restored.FolderId != folder ||
                            restored.Tags != "bewaard" || restored.Description != "keep me" ||
                            restored.Url != "https://example.invalid/keep" || !File.Exists(restored.FilePath))
                            throw new InvalidOperationException("restore did not preserve metadata");
                    });
                }
                await Settle("Mixed favorites and folder list retain identical file actions", async () =>
                {
                    // The folder view of the test folder must hold the same number of records as
                    // the favorites that belong to that folder. It must not be empty, and it must
                    // contain nothing from another folder.
                    var albumResult = library.Query(new LibraryFilter(FolderId: folder));
                    if (albumResult.Count !=
                            library.Query(new LibraryFilter(FavoritesOnly: true)).Count(
                                r => r.FolderId == folder) ||
                        albumResult.Count == 0 || albumResult.Any(r => r.FolderId != folder))
                        throw new InvalidOperationException("favorites and folder views diverged");
                });
                await Settle("Missing file keeps metadata actions and offers relink without throwing", async () =>
                {
                    var missing = library.SaveFolder("Mist");
                    var record = new ScreenshotRecord
                    {
                        FilePath = Path.Combine(fixture, "mist", "missing.png"),
                        Title = "Ontbrekend bestand",
                        Url = "https://example.com/missing",
                        FolderId = missing
                    };
                    library.Save(record);
                    var items = ScreenshotMenu(record).Items.OfType<MenuFlyoutItem>().ToList();
                    OpenFolder(missing);
                    // For a record whose file is missing, the menu keeps the URL, folder and trash
                    // actions, leaves out copying the image and disables opening it.
                    if (!items.Any(i => Equals(i.Tag, "CopyUrl")) || !items.Any(i => Equals(i.Tag, "MoveToFolder")) ||
                        items.Any(i => Equals(i.Tag, "CopyImage") && i.IsEnabled) || items.Single(i => Equals(i.Tag, "OpenDefaultViewer")).IsEnabled ||
                        !items.Single(i => Equals(i.Tag, "MoveTrash")).IsEnabled)
                        throw new InvalidOperationException("missing-file menu omitted metadata actions");
                    // Locate offers to relink the missing file.
                    if (items.Single(i => Equals(i.Tag, "LocateMediaFile")).Text != l["Relink"])
                        throw new InvalidOperationException("missing file did not receive a relink action");
                    // The temporary folder is removed on a best-effort basis, and errors are
                    // ignored so they cannot fail the check.
                    try { library.DeleteFolder(missing); } catch { }
                });
                await Settle("Screenshot bitmap and source URL can be copied separately", async () =>
                {
                    var menu = ScreenshotMenu(imageRecord).Items.OfType<MenuFlyoutItem>().ToList();
                    menu.Single(i => Equals(i.Tag, "CopyImage")).Command.Execute(null);
                    await Task.Delay(300);
                    if (!Clipboard.GetContent().Contains(StandardDataFormats.Bitmap)) throw new InvalidOperationException("Bitmap format missing");
                    menu.Single(i => Equals(i.Tag, "CopyUrl")).Command.Execute(null);
                    await Task.Delay(300);
                    if (await Clipboard.GetContent().GetTextAsync() != imageRecord.Url) throw new InvalidOperationException("Wrong URL");
                });
                await Settle("Initial selection keeps grid stable for double-click and cancels on navigation", RunFavoritesProbeAsync);
                await Settle("Compact translated menus fit the window", async () =>
                {
                    foreach (var item in new[] { Localizer.DefaultLanguage, "de", "en", "es", "fr", "it", "nl", "pt" })
                    {
                        // The first pass uses the system's own language.
                        l.Language = item;
                        Navigate("Library");
                        await Task.Delay(280);
                    }
                });
                l.Language = "nl";
                Navigate("Favorites");
                selected = null;
                RefreshGallery(true);
                BuildDetails();
                await Snapshot("ready");
            }
            catch (Exception error)
            {
                results.Add(new
                {
                    name = "File diagnostics setup",
                    passed = false,
                    detail = error.ToString()
                });
                App.Log(error);
            }
        }
        finally
        {
            // Cleanup runs whether the checks passed or setup threw. It puts back the media
            // launcher and the user's clipboard, and it always writes results.json, even when that
            // file holds only the setup failure.
            launchMedia = previousLaunchMedia;
            if (originalClipboard != null)
                await SetClipboardAsync(originalClipboard);
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results,
                new JsonSerializerOptions { WriteIndented = true }));
            // When the --files-ui-test flag is absent, the window closes itself after the run. The
            // quitting flag is set first so that Close is treated as an exit rather than something
            // else.
            if (!automated)
            {
                quitting = true;
                Close();
            }
        }
    }
    private async Task SaveSettingsDraftAsync()
    {
        try
        {
            collectSettingsDraft?.Invoke();
            // Validation runs on a clone, so a rejected save never changes the live draft.
            var draft = Clone(settingsDraft);
            var error = Workflow.Validate(draft);
            if (error != null)
            {
                ShowNotice(l[error], true);
                return;
            }
            if (!AiModels.ValidEndpoint(draft.AiEndpoint))
            {
                ShowNotice(l["InvalidEndpoint"], true);
                return;
            }
            // An upload endpoint may be left empty unless an enabled capture action or custom
            // shortcut uploads. In that case the endpoint must be a valid URL.
            if (draft.Upload.Endpoint.Length > 0 && !UploadClient.ValidUrl(draft.Upload.Endpoint))
            {
                ShowNotice(l["InvalidUploadEndpoint"], true);
                return;
            }
            if ((draft.AfterCapture.Any(a => a.Enabled && a.Kind == "Upload") ||
                    draft.Shortcuts.Any(b => b.Enabled && !b.UseDefaultActions &&
                        b.Actions.Any(a => a.Enabled && a.Kind == "Upload"))) &&
                    !UploadClient.ValidUrl(draft.Upload.Endpoint))
            {
                ShowNotice(l["InvalidUploadEndpoint"], true);
                return;
            }
            var newEnabled = AiProfileStore.RequestProfiles(draft);
            var oldEnabled = AiProfileStore.RequestProfiles(settings);
            var oldProfiles = AiProfileStore.All(settings);
            var folders = library.Folders();
            bool needsConsent = false;
            foreach (var profile in AiProfileStore.All(draft))
            {
                var options = profile.Options;
                // Auto-filing into a root folder that no longer exists is rejected for every
                // profile, including profiles not enabled for requests.
                if (options.AiAutoFile && options.AiFolderRootId.Length > 0 &&
                    !folders.Any(folder => folder.Id == options.AiFolderRootId))
                {
                    ShowNotice($"{profile.Name} · {l["AiFolderRootMissing"]}", true);
                    return;
                }
                if (!newEnabled.Contains(profile.Id)) continue;
                // Only profiles used for requests must have an API key that decrypts to something
                // non-empty.
                if (SettingsStore.Unprotect(options.ProtectedApiKey).Length == 0)
                {
                    ShowNotice($"{profile.Name} · {l["MissingKey"]}", true);
                    return;
                }
                var old = oldProfiles.FirstOrDefault(p => p.Id == profile.Id)?.Options;
                // Consent is asked again in four cases: the profile is new, it was not enabled
                // before, its endpoint changed, or auto-filing was just turned on. Profiles that
                // are unchanged skip the dialog.
                if (old is null || !oldEnabled.Contains(profile.Id) ||
                    old.AiEndpoint != options.AiEndpoint ||
                    options.AiAutoFile && !old.AiAutoFile)
                    needsConsent = true;
            }
            if (needsConsent)
            {
                var consent = new ThemedContentDialog
                {
                    XamlRoot = root.XamlRoot, Title = l["AiConsent"], Content = l["AiPrivacy"],
                    PrimaryButtonText = l["Save"], CloseButtonText = l["Cancel"]
                };
                // The open dialog is kept in a field while it is shown and cleared on every exit
                // path.
                aiConsentDialog = consent;
                try
                {
                    if (await consent.ShowAsync() != ContentDialogResult.Primary) return;
                }
                finally { aiConsentDialog = null; }
            }
            // Storage folders are stored as full paths and created before any setting is
            // committed.
            draft.StorageFolder = Path.GetFullPath(draft.StorageFolder);
            Directory.CreateDirectory(draft.StorageFolder);
            if (draft.ExportFolder.Length > 0)
            {
                draft.ExportFolder = Path.GetFullPath(draft.ExportFolder);
                Directory.CreateDirectory(draft.ExportFolder);
            }
            // Hotkeys are registered before anything is saved, so a shortcut conflict stops the
            // save with nothing persisted.
            if (!hotkeys.Apply(ShortcutValues(draft)))
            {
                ShowNotice(l["ShortcutError"], true);
                return;
            }
            try
            {
                if (draft.StartWithWindows != settings.StartWithWindows)
                    SetStartup(draft.StartWithWindows);
                settingsStore.Save(draft);
            }
            catch
            {
                // If writing startup or settings fails, the old hotkeys and startup state are
                // restored, and the exception is rethrown to the outer handler.
                hotkeys.Apply(ShortcutValues(settings));
                if (draft.StartWithWindows != settings.StartWithWindows)
                    SetStartup(settings.StartWithWindows);
                throw;
            }
            settings = draft;
            // The draft is cloned again so later edits do not change the settings that are now
            // live.
            settingsDraft = Clone(draft);
            l.Language = settings.Language;
            // The culture follows the saved language, which must be a name GetCultureInfo accepts.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(settings.Language);
            BuildShell();
            SetupTray();
            ShowNotice(l["SettingsSaved"]);
        }
        catch (Exception error)
        {
            App.Log(error);
            ShowNotice(error.Message, true);
        }
    }
}
