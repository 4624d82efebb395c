/*
 * Drives a MainWindow's file-menu and media-card behaviour and checks the results with
 * FileMenuAssert. FileMenuTestRun holds the window, its recorded shell launches and the screenshot
 * folder. FileMenuChecks reaches the window through its run field, and MediaCardChecks through
 * fileMenu.run, so those fields must be set before any check runs. The clipboard checks have the
 * window write to the system clipboard and then read it back. Several checks save PNG screenshots
 * into the run's output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Capture;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using ScreenRecorderLib;
using DorriTia.Core;
using ZXing.QrCode;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// State shared by the file-menu checks: the window under test, the shell launches it asked
    /// for (recorded instead of run) and the folder its screenshots go to.
    /// </summary>
    private sealed partial class FileMenuTestRun
    {
        public MainWindow window;
        /// <summary>
        /// Checks read Count before acting, expect exactly one new entry afterwards, and inspect
        /// the newest launch through Last().
        /// </summary>
        public List<System.Diagnostics.ProcessStartInfo> shell = [];
        public string output;

        /// <summary>
        /// Saves the main window as name.png in the output folder.
        /// </summary>
        internal async Task SaveScreenshotAsync(string name)
        {
            // CreateDirectory does nothing when the folder already exists, so every screenshot can
            // call it safely.
            Directory.CreateDirectory(output);
            await WindowCapture.SaveAsync(window.hwnd, Path.Combine(output, name + ".png"), false);
        }
    }

    private sealed partial class FileMenuChecks
    {
        public FileMenuTestRun run;
        public ScreenshotRecord image;
        public string folder;
        public string fixture;

        /// <summary>
        /// The bitmap check has to come before the URL copy, because copying the text replaces the
        /// clipboard content that held the bitmap.
        /// </summary>
        internal async Task VerifyCopyImageAsync()
        {
            await this.run.window.CopyMediaFileAsync(this.image);
            MainWindow.FileMenuAssert(Clipboard.GetContent().Contains(StandardDataFormats.Bitmap), "Bitmap format missing");
            await this.run.window.CopyMediaTextAsync(this.image.Url);
            string text = await Clipboard.GetContent().GetTextAsync();
            MainWindow.FileMenuAssert(text == this.image.Url, "Wrong URL");
        }

        internal async Task VerifyMixedListMenusAsync()
        {
            string[] tabs = new[] { "Favorites", "Folders" };
            for (int i = 0; i < tabs.Length; i++)
            {
                string tab = tabs[i];
                this.run.window.Navigate(tab);
                // For the Folders tab, currentFolderId is set to the fixture folder and the
                // library is rebuilt before the gallery refresh, so the list is built from that
                // folder.
                if (tab == "Folders")
                {
                    this.run.window.currentFolderId = this.folder;
                    this.run.window.BuildLibrary();
                }
                this.run.window.listMode = true;
                this.run.window.RefreshGallery(true);
                await this.run.window.WaitLayoutAsync();
                // Each tab must show exactly two cards in list mode, and every card needs a
                // MenuFlyout as its context menu.
                MainWindow.FileMenuAssert(this.run.window.galleryCards.Count == 2
                    && this.run.window.galleryCards.All(c => c.Item1.ContextFlyout is MenuFlyout),
                    "Mixed list missing context menu");
            }
            // The screenshot is taken once, after the loop, so it shows the last tab, Folders.
            // listMode is then switched back off for the checks that follow.
            await this.run.SaveScreenshotAsync("mixed-list");
            this.run.window.listMode = false;
        }

        internal async Task VerifyMissingFileMenuAsync()
        {
            // The record points at missing.png in the fixture folder, and the check treats that
            // file as absent.
            ScreenshotRecord missing = new ScreenshotRecord
            {
                FilePath = Path.Combine(this.fixture, "missing.png"),
                Title = "Missing"
            };
            List<MenuFlyoutItem> items = this.run.window.ScreenshotMenu(missing).Items.OfType<MenuFlyoutItem>().ToList();
            // Items are found by Tag, and Single throws if a tag is missing or repeated. For a
            // missing file, Open must be disabled, Locate must be visible, and MoveTrash must stay
            // enabled.
            MainWindow.FileMenuAssert(!items.Single(i => object.Equals(i.Tag, "OpenDefaultViewer")).IsEnabled
                && items.Single(i => object.Equals(i.Tag, "LocateMediaFile")).Visibility == Visibility.Visible
                && items.Single(i => object.Equals(i.Tag, "MoveTrash")).IsEnabled,
                "Missing file menu unsafe");
            // Only FileNotFoundException counts as prevention. Any other exception propagates, and
            // a normal return leaves prevented false, so the check fails.
            bool prevented = false;
            try
            {
                this.run.window.OpenMedia(missing, false);
            }
            catch (FileNotFoundException)
            {
                prevented = true;
            }
            MainWindow.FileMenuAssert(prevented, "Missing file shell launch not prevented");
            // The method has no other await, so it awaits a completed task to remain an async Task
            // method.
            await Task.CompletedTask;
        }
    }

    private sealed partial class MediaCardChecks
    {
        public ScreenshotRecord record;
        public FileMenuChecks fileMenu;
        public Func<ScreenshotRecord, bool> cad;
        public Func<ScreenshotRecord, bool> cae;
        public Func<ScreenshotRecord, bool> caf;

        public MediaCardChecks()
        {
        }

        internal Task VerifyCardOpensFileAsync()
        {
            // Single requires the gallery to hold exactly one card. The shell count is taken
            // before activation so the new launch can be counted.
            GridViewItem card = this.fileMenu.run.window.galleryCards.Single().Item1;
            int count = this.fileMenu.run.shell.Count;
            // Activating from the first child of the card's Grid must return true and add one
            // shell-execute launch of the record's FilePath.
            MainWindow.FileMenuAssert(this.fileMenu.run.window.ActivateMediaCard(card, ((Grid)((ContentControl)card).Content).Children[0]), "Card not activated");
            MainWindow.FileMenuAssert(this.fileMenu.run.shell.Count == count + 1
                && this.fileMenu.run.shell.Last().UseShellExecute
                && this.fileMenu.run.shell.Last().FileName == this.record.FilePath,
                "Wrong shell launch");
            // Activating from the card's first Button must return false and add no launch, so the
            // count stays at count + 1.
            MainWindow.FileMenuAssert(!this.fileMenu.run.window.ActivateMediaCard(card, MainWindow.Visual(card).OfType<Button>().First()) && this.fileMenu.run.shell.Count == count + 1, "Button activated external viewer");
            return Task.CompletedTask;
        }

        internal async Task VerifyContextMenuAsync()
        {
            GridViewItem card4 = this.fileMenu.run.window.galleryCards.Single().Item1;
            MenuFlyout menu2 = (MenuFlyout)card4.ContextFlyout;
            menu2.ShowAt(card4);
            // The layout wait comes before the screenshot so the capture shows the open flyout.
            await this.fileMenu.run.window.WaitLayoutAsync();
            MainWindow.FileMenuAssert(new[] { "OpenDefaultViewer", "ShowInExplorer", "CutFile", "CopyFile", "Rename", "MoveToFolder", "MoveTrash" }
                .All(t => menu2.Items.OfType<MenuFlyoutItem>().Any(i => object.Equals(i.Tag, t))), "Missing menu action");
            // CopyImage must appear exactly when the record is not a video.
            MainWindow.FileMenuAssert(menu2.Items.OfType<MenuFlyoutItem>().Any(i => object.Equals(i.Tag, "CopyImage")) == !this.record.IsVideo, "Incorrect image-only action");
            await this.fileMenu.run.SaveScreenshotAsync(this.record.IsVideo ? "video-menu" : "screenshot-menu");
            MainWindow.InvokeMenuItem(menu2.Items.OfType<MenuFlyoutItem>().Single(i => object.Equals(i.Tag, "ShowInExplorer")));
            await this.fileMenu.run.window.WaitLayoutAsync();
            // The path is quoted so spaces keep it as one argument. For example, C:\a b\x.png must
            // give /select,"C:\a b\x.png".
            MainWindow.FileMenuAssert(this.fileMenu.run.shell.Last().FileName == "explorer.exe"
                && this.fileMenu.run.shell.Last().Arguments == "/select,\"" + this.record.FilePath + "\"",
                "Explorer would not select exact file");
            // The menu is hidden so later checks start without an open flyout.
            menu2.Hide();
        }

        internal async Task VerifyFileClipboardAsync()
        {
            // The loop runs a copy (cut = false) first, then a cut (cut = true).
            foreach (bool cut in new[] { false, true })
            {
                await this.fileMenu.run.window.CopyMediaFileAsync(this.record, cut);
                await Task.Delay(150);
                DataPackageView content = Clipboard.GetContent();
                MainWindow.FileMenuAssert(content.Contains(StandardDataFormats.StorageItems),
                    "Clipboard file format missing (cut=" + cut + ")");
                IReadOnlyList<IStorageItem> items = await content.GetStorageItemsAsync();
                // The clipboard must carry only the record's path. RequestedOperation must be Move
                // for a cut and Copy otherwise, and the file must still exist, because cutting
                // only marks it and nothing is moved yet.
                MainWindow.FileMenuAssert(items.Count == 1
                    && items[0].Path == this.record.FilePath
                    && content.RequestedOperation == (cut ? DataPackageOperation.Move : DataPackageOperation.Copy)
                    && File.Exists(this.record.FilePath),
                    "Invalid file clipboard or premature move (cut=" + cut + ")");
            }
            // After the file checks, the path is copied as plain text and must read back
            // unchanged.
            await this.fileMenu.run.window.CopyMediaTextAsync(this.record.FilePath);
            await Task.Delay(150);
            MainWindow.FileMenuAssert(await Clipboard.GetContent().GetTextAsync() == this.record.FilePath, "Path clipboard mismatch");
        }

        /// <summary>
        /// HasRecordId, HasSameId and MatchesRecordId return the same result: true when r has this
        /// record's Id. Each fits the Func&lt;ScreenshotRecord, bool&gt; shape.
        /// </summary>
        internal bool HasRecordId(ScreenshotRecord r)
        {
            return r.Id == this.record.Id;
        }

        internal bool HasSameId(ScreenshotRecord r)
        {
            return r.Id == this.record.Id;
        }

        internal bool MatchesRecordId(ScreenshotRecord r)
        {
            return r.Id == this.record.Id;
        }
    }
}
