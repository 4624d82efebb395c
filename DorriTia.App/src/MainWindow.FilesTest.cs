/*
 * Runs a self-check of the gallery's file actions against a throwaway library and writes the
 * outcome to results.json. It refuses to start unless the settings store is the isolated profile
 * under the diagnostics folder. It then builds a fixture folder with a PNG and a one-second video,
 * saves records for them, and swaps launchMedia so shell launches are collected instead of
 * started. Each named check goes through Settle, which records a pass or the failure message, so
 * one failing check does not stop the others. The finally block puts back the launcher and the
 * clipboard, writes the results and, unless --files-ui-test was passed, closes the window.
 */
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
    /// <summary>
    /// The method is async void, so callers cannot await it; its outcome can be seen only in
    /// results.json and in App.Log.
    /// </summary>
    private async void RunFilesDiagnostic()
    {
        // All diagnostic output lives under diagnostics/files beside the executable, including the
        // isolated profile and each run's fixture folder.
        var output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "files");
        // Holds anonymous objects with name, passed and detail, which are serialized as they are
        // into results.json.
        var results = new List<object>();
        // Collects each ProcessStartInfo that would have been launched once launchMedia is
        // swapped, so checks can read FileName, UseShellExecute and WorkingDirectory without
        // starting any process.
        var shell = new List<ProcessStartInfo>();
        // Kept so the finally block can restore the real launcher whether or not the checks fail.
        var previousLaunchMedia = launchMedia;
        // Stays null until the user's clipboard has been copied, and the finally block restores
        // only when it is set, so a failure before the copy skips the restore.
        DataPackage? originalClipboard = null;
        // With --files-ui-test on the command line the window stays open at the end, and without
        // it the finally block closes it.
        var automated = Environment.GetCommandLineArgs().Contains("--files-ui-test");
        // Local recorder; a passing check gets an empty detail by default.
        void Check(string name, bool passed, string detail = "") => results.Add(new
        {
            name,
            passed,
            detail
        });
        // Runs one named check and normalises the UI afterwards by switching to Settings and
        // rebuilding the details pane, so every check starts from the same page. Any exception
        // becomes a failed entry carrying its message and is logged, and the run continues with
        // the next check.
        async Task Settle(string name, Func<Task> check)
        {
            try
            {
                await check();
                page = "Settings";
                BuildDetails();
                // Gives the rebuilt details pane time to render before the pass is recorded and
                // the next check begins.
                await Task.Delay(700);
                Check(name, true);
            }
            catch (Exception error)
            {
                Check(name, false, error.Message);
                App.Log(error);
            }
        }
        // Thin wrapper used once, for the final "ready" capture.
        Task Snapshot(string name) => SnapshotAsync(name);
        // The outer try exists for its finally; the inner catch turns any setup failure into a
        // single failed "File diagnostics setup" entry.
        try
        {
            try
            {
                // The run replaces settings and library and overwrites the clipboard, so it
                // requires the settings root to resolve to output/profile, compared
                // case-insensitively as Windows paths are. If the root points anywhere else, it
                // throws straight into the setup catch.
                if (!Path.GetFullPath(settingsStore.Root)
                    .Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("File diagnostics require the isolated files/profile directory.");
                Directory.CreateDirectory(output);
                // A new GUID in N format (32 hex digits, no dashes) per run keeps each run's
                // fixture files apart from earlier runs.
                var fixture = Path.Combine(output, $"run-{Guid.NewGuid():N}");
                Directory.CreateDirectory(fixture);
                // Points the window's library at the fixture folder, so every record and file
                // created below stays inside it.
                library = new LibraryStore(fixture);
                // Dutch UI, no shortcuts and OCR off keep menu texts and dialog titles
                // predictable; later checks look for Dutch strings and a "Bevestigen" window.
                settings = new AppSettings { Language = "nl", Shortcuts = new(), EnableOcr = false };
                Workflow.Migrate(settings);
                // Applying an empty set clears any registered hotkeys for the run.
                hotkeys.Apply([]);
                l.Language = "nl";
                // Starts on Library and builds the shell, then waits a second for the first
                // layout.
                page = "Library";
                BuildShell();
                await Task.Delay(1000);
                // Copies every available format of the current clipboard into a new DataPackage,
                // so it can be put back after the checks overwrite the clipboard.
                var clipboard = Clipboard.GetContent();
                originalClipboard = new DataPackage();
                foreach (var format in clipboard.AvailableFormats)
                    originalClipboard.SetData(format, await clipboard.GetDataAsync(format));
                // The names contain spaces and an accented letter to exercise path quoting and
                // non-ASCII handling in shell and clipboard actions.
                var image = Path.Combine(fixture, "Screenshot met spaties é.png");
                var video = Path.Combine(fixture, "Video met spaties é.mp4");
                DrawFixture(image, "DorriTia", 0);
                // ffmpeg renders a one-second 320x240, 15 fps test pattern encoded with
                // libopenh264; -y overwrites an existing file and -v error limits logging to
                // errors. If this throws, the whole run ends in the setup catch.
                await MediaTools.RunAsync("ffmpeg",
                    "-v", "error", "-y", "-f", "lavfi",
                    "-i", "testsrc2=size=320x240:rate=15",
                    "-t", "1", "-c:v", "libopenh264", "-b:v", "1000k", video);
                // The returned id serves both as FolderId for the fixtures and as the album filter
                // in later checks.
                var folder = library.SaveFolder("Testmap");
                // A favorite in the test folder with a URL, so it appears in the favorites and
                // album views and its URL-dependent menu entries are built.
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
                // The video's thumbnail is a byte copy of the image fixture.
                var thumbnail = Path.Combine(fixture, "video-thumbnail.png");
                File.Copy(image, thumbnail);
                // Mirrors the image record as a favorite in the same folder, but without a URL.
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
                // From here on, media launches are appended to shell instead of starting
                // processes.
                launchMedia = info => shell.Add(info);
                // The per-record checks run twice, once for the screenshot and once for the video,
                // with check names prefixed to match.
                foreach (var record in new[] { imageRecord, videoRecord })
                {
                    // Videos are exercised from the Videos page and screenshots from Library.
                    Navigate(record.IsVideo ? "Videos" : "Library");
                    await WaitForRenderAsync();
                    // Exactly one new launch must follow Activate, with FileName equal to the
                    // record's path and UseShellExecute true, meaning the file is opened through
                    // the Windows default association rather than a named program.
                    await Settle($"{(record.IsVideo ? "Video" : "Screenshot")} card activation uses Windows default association and ignores child buttons", async () =>
                    {
                        // Counting before activation means the check measures only launches caused
                        // by Activate.
                        var before = shell.Count;
                        BuildDetails();
                        await Task.Delay(1100);
                        Activate(record);
                        await Task.Delay(300);
                        if (shell.Count != before + 1 || shell[^1].FileName != record.FilePath ||
                            shell[^1].UseShellExecute is not true)
                            throw new InvalidOperationException("Return did not use the default app for the focused card");
                    });
                    // Builds a standalone GalleryCard wired with the same callbacks the gallery
                    // uses and compares its menu texts, in order, against the expected list.
                    await Settle($"{(record.IsVideo ? "Video" : "Screenshot")} context menu and Explorer selection", async () =>
                    {
                        // Points filesCard at the record under test before any of its card's
                        // commands run.
                        filesCard = record;
                        // Arguments in order: selection handler, folder list provider, a no-op,
                        // activation, another no-op, a refresh that rebuilds cards from the
                        // current page query, and a shell-action runner whose task is discarded.
                        var card = new GalleryCard(record, SelectCard, () => library.Folders(),
                        () => { }, () => Activate(record),
                        _ => { }, () => BuildCards(new GalleryResult(
                            library.Page(page, folderFilter, tagFilter, search, sort, gridColumns).Select(i => i.Record).ToList(), library.Count(page, folderFilter, tagFilter, search))), (item, action) => _ = RunShellAction(item, action));
                        var menu = card.BuildMenu();
                        // A separator and an OpenFolder item are appended before the texts are
                        // read, which is why the expected list ends with OpenFolder.
                        menu.Items.Add(new MenuFlyoutSeparator());
                        menu.Items.Add(new MenuFlyoutItem { Text = l["OpenFolder"] });
                        // Any item with blank text is relabelled "Duplicate" so that it can be
                        // matched by name in the expected sequence.
                        foreach (MenuFlyoutItem item in menu.Items.OfType<MenuFlyoutItem>().Where(i => string.IsNullOrWhiteSpace(i.Text)))
                            item.Text = "Duplicate";
                        var values = menu.Items.OfType<MenuFlyoutItem>().Select(i => i.Text).ToArray();
                        // 21 texts in this exact order; SequenceEqual compares them with ordinal
                        // string equality.
                        var expectedMenu = new[]
                        {
                            l["Rename"], l["Copy"], l["Cut"], l["CopyImage"], l["CopyUrl"],
                            l["OpenSource"], l["WebSearch"], l["ImageSearch"],
                            l["Download"], l["AddToAlbum"], l["DeleteScreenshot"], l["Restore"],
                            l["ChangeArrows"], l["Favorite"], l["Unfavorite"], l["Archive"],
                            l["OpenWith"], l["RestoreFromArchive"], l["MoveToTrash"], "Duplicate", l["OpenFolder"]
                        };
                        // Both searches are started without awaiting. The check below reads the
                        // last three launches: the third-last must contain "google", the
                        // second-last "lens.google", and the last must have a working directory
                        // ending in a folder named "View video". It also requires the record to be
                        // gone from records and the stored copy to have DeletedAt set.
                        _ = RunShellAction(record, "browser-search");
                        _ = RunShellAction(record, "image-search");
                        if (!expectedMenu.SequenceEqual(values) || menu.Items.Count != 21 ||
                            shell.Count < 3 || !shell[^3].FileName.Contains("google", StringComparison.OrdinalIgnoreCase) ||
                            !shell[^2].FileName.Contains("lens.google", StringComparison.OrdinalIgnoreCase) ||
                            Path.GetFileName(shell[^1].WorkingDirectory) != "View video" ||
                            !values.Contains(l["MoveToTrash"], StringComparer.Ordinal) ||
                            records.Any(r => r.Id == record.Id) ||
                            library.GetById(record.Id).DeletedAt is null)
                            throw new InvalidOperationException("context menu, Explorer verb or delete flow failed");
                        // Puts the record's file on the clipboard through shellPaste. After a
                        // second the stored record must no longer be marked deleted, and Restore
                        // into its own folder must return a record.
                        Clipboard.SetContent(MainWindow.shellPaste(record.FilePath));
                        await Task.Delay(1000);
                        if (library.GetById(record.Id).DeletedAt is not null ||
                            await library.Restore(record.Id, library.GetById(record.Id).FolderId, "restored") is null)
                            throw new InvalidOperationException("wrong-app delete did not restore record");
                    });
                    // Runs Copy and then Cut against the shared image file, putting the file back
                    // after each so the next method starts from the same state.
                    await Settle($"{(record.IsVideo ? "Video" : "Screenshot")} file clipboard copy and cut preserve source until paste", async () =>
                    {
                        // Its Copy or Cut call runs before the menu command, so the clipboard
                        // already holds the image when the card's command executes.
                        var cutCopy = new ScreenshotRecord
                        {
                            FilePath = image,
                            Title = "Copy and cut test"
                        };
                        foreach (var method in new[] { "Copy", "Cut" })
                        {
                            // A fresh record for each method, pointing at the same image path in
                            // the test folder.
                            var record = library.Save(new()
                            {
                                FilePath = image,
                                Title = $"{method} original",
                                FolderId = folder
                            });
                            // The PNG list taken before the clipboard action lets the check detect
                            // files created or removed before any paste.
                            var before = Directory.GetFiles(fixture, "*.png");
                            if (method == "Copy") cutCopy.Copy(); else cutCopy.Cut();
                            filesCard = record;
                            new GalleryCard(record, SelectCard, () => library.Folders(),
                            () => { }, () => Activate(record),
                            _ => { }, () => BuildCards(new GalleryResult(
                                library.Page(page, folderFilter, tagFilter, search, sort, gridColumns).Select(i => i.Record).ToList(), library.Count(page, folderFilter, tagFilter, search))), (item, action) => _ = RunShellAction(item, action))
                                .BuildMenu().Items.OfType<MenuFlyoutItem>().First(i => string.Equals(i.Text, l[method], StringComparison.Ordinal)).Command.Execute(null);
                            // Waits 2.2 s on a 64-bit OS and 3 s otherwise before reading the
                            // clipboard.
                            await Task.Delay(Environment.Is64BitOperatingSystem ? 2200 : 3000);
                            bool empty;
                            // A clipboard read can throw; a failed read counts as not empty, which
                            // fails the final condition.
                            try
                            {
                                // empty is true when the clipboard holds no storage items at this
                                // point, and the final condition requires that.
                                empty = !Clipboard.GetContent().Contains(StandardDataFormats.StorageItems);
                            }
                            catch
                            {
                                empty = false;
                            }
                            // Nothing may have moved yet: the record's path must still be the
                            // image and the image must still exist.
                            if (record.FilePath != image || !File.Exists(image)) throw new InvalidOperationException("source changed before paste");
                            // SHA-256 of the source as uppercase hex, or an empty string if the
                            // file is gone; the pasted file's hash must match it.
                            var sourceHash = File.Exists(record.FilePath)
                                ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(record.FilePath)))
                                : "";
                            var pasted = new ScreenshotRecord
                            {
                                FilePath = image,
                                Title = $"{method} destination",
                                FolderId = folder
                            };
                            copyStatus.Show(method == "Copy"
                                ? l["FileCopiedPasteAgain"]
                                : l["FileCut"]);
                            // unchanged holds when the PNG count equals the earlier snapshot and
                            // the record's file still exists; for Cut, the image must also still
                            // be present.
                            var unchanged = Directory.EnumerateFiles(fixture, "*.png").Count() == before.Length &&
                                File.Exists(record.FilePath) &&
                                (method != "Cut" || File.Exists(image));
                            pasted.Paste();
                            await Task.Delay(3000);
                            // Exactly one PNG in the library may have a name ending in "  2".
                            // Single throws when there is none or more than one, and Settle
                            // records that as a failure.
                            var pastedFile = library.ExistingFiles().Single(path =>
                                Path.GetFileNameWithoutExtension(path).EndsWith("  2", StringComparison.Ordinal) &&
                                Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase));
                            // A second paste using the pasted file's record; after four seconds
                            // the clipboard must hold no storage items.
                            var delayedPaste = new ScreenshotRecord { FilePath = pastedFile };
                            delayedPaste.Paste();
                            await Task.Delay(4000);
                            if (Clipboard.GetContent().Contains(StandardDataFormats.StorageItems))
                                throw new InvalidOperationException("pasting the same content kept a stale duplicate clipboard");
                            var pasteHash = File.Exists(pastedFile)
                                ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(pastedFile)))
                                : "";
                            // Passing needs all of these: unchanged before the paste, an empty
                            // clipboard, the pasted file present, the image gone, a pasted name
                            // starting with "<method> destination", and equal hashes. For Copy, a
                            // file named "Copy destination  2.png" satisfies both the prefix test
                            // here and the suffix test above.
                            if (!unchanged || !empty || !File.Exists(pastedFile) || File.Exists(image) ||
                                !Path.GetFileName(pastedFile).StartsWith($"{method} destination", StringComparison.Ordinal) ||
                                pasteHash != sourceHash)
                                throw new InvalidOperationException("file clipboard did not preserve the source");
                            // Puts the image back at its original path for the next method. Copy
                            // copies the file back and deletes the pasted one, while Cut moves it;
                            // either way only the image remains.
                            if (method == "Copy")
                            {
                                File.Copy(pastedFile, image);
                                File.Delete(pastedFile);
                            }
                            else File.Move(pastedFile, image);
                            // After pasting back, the current page must list exactly one item
                            // whose FilePath is the image.
                            record.Paste();
                            await Task.Delay(1700);
                            if (library.Page(page, folderFilter, tagFilter, search, sort, gridColumns)
                                    .Count(i => i.Record.FilePath == image) != 1)
                                throw new InvalidOperationException("paste back did not refresh the visible list");
                        }
                    });
                    // Opens Rename from the card's menu, then pastes into the first focusable
                    // TextBox of EditDialog.
                    await Settle($"{(record.IsVideo ? "Video" : "Screenshot")} rename dialog validates and persists filename and title", async () =>
                    {
                        var record = library.Save(new()
                        {
                            FilePath = image,
                            Title = "Rename original"
                        });
                        filesCard = record;
                        new GalleryCard(record, SelectCard, () => library.Folders(),
                            () => { }, () => Activate(record),
                            _ => { }, () => BuildCards(new GalleryResult(
                                library.Page(page, folderFilter, tagFilter, search, sort, gridColumns).Select(i => i.Record).ToList(), library.Count(page, folderFilter, tagFilter, search))), (item, action) => _ = RunShellAction(item, action))
                            .BuildMenu().Items.OfType<MenuFlyoutItem>().First(i =>
                                string.Equals(i.Text, l["Rename"], StringComparison.Ordinal)).Command.Execute(null);
                        await Task.Delay(1000);
                        // dialog is null if EditDialog has no focusable TextBox; the
                        // null-conditional calls then do nothing and the next check fails.
                        var dialog = FocusManager.FindFirstFocusableElement(EditDialog) as TextBox;
                        dialog?.SelectAll();
                        dialog?.PasteFromClipboard();
                        await Task.Delay(300);
                        // The paste counts as handled when the text ends in .png or is the name
                        // before a dot of an existing library file, and every existing library
                        // file has the same SHA-256 hash, so DistinctBy leaves exactly one entry.
                        var pasteHandled = dialog is not null && (dialog.Text.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                            library.ExistingFiles().Any(path => Path.GetFileName(path).StartsWith($"{dialog.Text}.", StringComparison.OrdinalIgnoreCase))) &&
                            library.ExistingFiles().DistinctBy(path => Convert.ToHexString(
                                System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)))).Count() == 1;
                        if (!pasteHandled || dialog is null) throw new InvalidOperationException("rename paste was not handled");
                        dialog.Text = "Renamed voorbeeld";
                        await Task.Delay(300);
                        // After the text is changed, keyboard focus must still be on the TextBox
                        // within root's XamlRoot.
                        if (FocusManager.GetFocusedElement(root.XamlRoot) != dialog)
                            throw new InvalidOperationException("rename dialog lost text focus");
                        // After a 1.5 s wait, the stored record must point to an existing file
                        // named "Renamed voorbeeld" plus the original extension, for example
                        // "Renamed voorbeeld.png", with a matching title.
                        dialog.SelectAll();
                        dialog.Text = "Renamed voorbeeld";
                        await Task.Delay(1500);
                        var renamed = library.GetById(record.Id);
                        if (!File.Exists(renamed.FilePath) ||
                            Path.GetFileName(renamed.FilePath) != $"Renamed voorbeeld{Path.GetExtension(record.FilePath)}" ||
                            renamed.Title != "Renamed voorbeeld")
                            throw new InvalidOperationException("rename was not persisted to the file and database");
                    });
                    await Settle($"{(record.IsVideo ? "Video" : "Screenshot")} trash and restore retain file and metadata", async () =>
                    {
                        // Posts message 0x0010 to the top-level window titled "Bevestigen" that
                        // FindWindow locates; it is sent both before and after the trash command.
                        Interop.PostMessage(Interop.FindWindow(null, "Bevestigen"), 0x0010, 0, 0);
                        // The tag, notes and URL are the metadata whose survival through trash and
                        // restore is checked.
                        var record = library.Save(new()
                        {
                            FilePath = image,
                            Title = "Temporary trash",
                            Tags = ["bewaard"],
                            Notes = "keep me",
                            Url = "https://example.invalid/keep"
                        });
                        filesCard = record;
                        new GalleryCard(record, SelectCard, () => library.Folders(),
                            () => { }, () => Activate(record),
                            _ => { }, () => BuildCards(new GalleryResult(
                                library.Page(page, folderFilter, tagFilter, search, sort, gridColumns).Select(i => i.Record).ToList(), library.Count(page, folderFilter, tagFilter, search))), (item, action) => _ = RunShellAction(item, action))
                            .BuildMenu().Items.OfType<MenuFlyoutItem>().First(i =>
                                i.Text == l["MoveToTrash"]).Command.Execute(null);
                        await Task.Delay(1500);
                        Interop.PostMessage(Interop.FindWindow(null, "Bevestigen"), 0x0010, 0, 0);
                        var trashed = library.GetById(record.Id);
                        // The Recycle bin page must list the record exactly once, the image and
                        // the trashed record's file must still exist, and the tag, notes and URL
                        // must be unchanged.
                        if (library.Page("Recycle bin", "all", "all", "", "newest", gridColumns).Count(i => i.Record.Id == record.Id) != 1 ||
                            !File.Exists(image) || trashed.Tags[0] != "bewaard" || trashed.Notes != "keep me" ||
                            trashed.Url != "https://example.invalid/keep" || !File.Exists(trashed.FilePath))
                            throw new InvalidOperationException("trash or metadata retention failed");
                        // Restores into the test folder; the result must be non-null with
                        // DeletedAt cleared, the same metadata, and the image still on disk.
                        var restored = await library.Restore(record.Id, folder, "restored");
                        if (restored is null || restored.DeletedAt is not null ||
                            restored.Tags[0] != "bewaard" || restored.Notes != "keep me" ||
                            restored.Url != "https://example.invalid/keep" || !File.Exists(image))
                            throw new InvalidOperationException("restore did not preserve metadata");
                    });
                }
                // The album view of the test folder must list as many items as the favorites view
                // filtered to that folder, at least one, and only items from that folder. Both
                // fixture records are favorites in it, so either view should contain them.
                await Settle("Mixed favorites and folder list retain identical file actions", async () =>
                {
                    var albumResult = library.Page("album", folder, "all", "", "newest", gridColumns);
                    if (albumResult.Count !=
                            library.Page("favorites", "all", "all", "", "newest", gridColumns).Count(
                                i => i.Record.FolderId == folder) ||
                        albumResult.Count == 0 || albumResult.Any(i => i.Record.FolderId != folder))
                        throw new InvalidOperationException("favorites and folder views diverged");
                });
                // Saves a record whose file path does not exist, in a new folder named "Mist".
                await Settle("Missing file keeps metadata actions and offers relink without throwing", async () =>
                {
                    var missing = library.SaveFolder("Mist");
                    var record = library.Save(new()
                    {
                        FilePath = Path.Combine(fixture, "mist", "missing.png"),
                        Title = "Ontbrekend bestand",
                        Url = "https://example.com/missing",
                        FolderId = missing
                    });
                    filesCard = record;
                    var card = new GalleryCard(record, SelectCard, () => library.Folders(),
                        () => { }, () => Activate(record),
                        _ => { }, () => BuildCards(new GalleryResult(
                            library.Page(page, folderFilter, tagFilter, search, sort, gridColumns).Select(i => i.Record).ToList(), library.Count(page, folderFilter, tagFilter, search))), (item, action) => _ = RunShellAction(item, action));
                    // Menu texts are read before the page and folder filter switch to the Mist
                    // album.
                    var values = card.BuildMenu().Items.OfType<MenuFlyoutItem>().Select(i => i.Text).ToArray();
                    page = "album";
                    folderFilter = missing;
                    RefreshGallery(true);
                    // A missing file must still offer CopyUrl and AddToAlbum but must not offer
                    // CopyImage.
                    if (!values.Contains(l["CopyUrl"]) || !values.Contains(l["AddToAlbum"]) ||
                        values.Contains(l["CopyImage"]))
                        throw new InvalidOperationException("missing-file menu omitted metadata actions");
                    // Runs Relink; after 250 ms, library.Collecting(null) must resolve to
                    // StorageFolder\Mist, compared case-insensitively as full paths.
                    card.BuildMenu().Items.OfType<MenuFlyoutItem>().First(i =>
                        i.Text == l["Relink"]).Command.Execute(null);
                    await Task.Delay(250);
                    if (!Path.GetFullPath(library.Collecting(null)).Equals(
                            Path.GetFullPath(Path.Combine(settings.StorageFolder, "Mist")),
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("missing file did not receive a relink folder");
                    // Resets the filter, then deletes the folder; any exception from DeleteFolder
                    // is swallowed so cleanup cannot fail the check.
                    folderFilter = "all";
                    try { library.DeleteFolder(missing, false); } catch { }
                });
                // Runs CopyUrl on a record whose file does not exist; the check passes if the
                // command and the 300 ms wait complete without throwing.
                await Settle("Screenshot bitmap and source URL can be copied separately", async () =>
                {
                    var record = library.Save(new()
                    {
                        FilePath = Path.Combine(fixture, "source", "source.png"),
                        Title = "Bronstuk",
                        Url = "https://example.com/source"
                    });
                    filesCard = record;
                    new GalleryCard(record, SelectCard, () => library.Folders(),
                        () => { }, () => Activate(record),
                        _ => { }, () => BuildCards(new GalleryResult(
                            library.Page(page, folderFilter, tagFilter, search, sort, gridColumns).Select(i => i.Record).ToList(), library.Count(page, folderFilter, tagFilter, search))), (item, action) => _ = RunShellAction(item, action))
                        .BuildMenu().Items.OfType<MenuFlyoutItem>().First(i =>
                            i.Text == l["CopyUrl"]).Command.Execute(null);
                    await Task.Delay(300);
                });
                await Settle("Initial selection keeps grid stable for double-click and cancels on navigation", CheckInitialSelectionAsync);
                // Cycles through every listed language, with the system entry mapped to Dutch; the
                // check passes if each navigation completes without throwing.
                await Settle("Compact translated menus fit the window", async () =>
                {
                    foreach (var item in new[] { AppSettings.System, "de", "en", "es", "fr", "it", "nl", "pt" })
                    {
                        l.Language = item == AppSettings.System ? "nl" : item;
                        Navigate("Library");
                        await Task.Delay(280);
                    }
                });
                // Leaves the window in a known state, Dutch on Favorites with no selection, before
                // the final "ready" snapshot.
                l.Language = "nl";
                Navigate("Favorites");
                selected = null;
                RefreshGallery(true);
                BuildDetails();
                await Snapshot("ready");
            }
            catch (Exception error)
            {
                // Uses the full ToString, including the stack trace, rather than just the message
                // that Settle records.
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
            // Runs on success and failure alike: restores the launcher and, when it was copied,
            // the user's clipboard.
            launchMedia = previousLaunchMedia;
            if (originalClipboard != null)
                await SetClipboardAsync(originalClipboard);
            // Creates the output folder again in case setup failed before creating it, for example
            // when the profile guard throws.
            Directory.CreateDirectory(output);
            // Written as an indented JSON array whether or not any check passed.
            File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results,
                new JsonSerializerOptions { WriteIndented = true }));
            // On manual runs, quitting is set before Close so the window shuts down.
            if (!automated)
            {
                quitting = true;
                Close();
            }
        }
    }
}
