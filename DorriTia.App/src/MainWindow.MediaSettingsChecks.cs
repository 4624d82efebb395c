/*
 * Runs in-app checks against the live window for renaming, trashing and restoring media, for the
 * settings tabs and their layout, and for loading the AI model list. Small scope objects carry the
 * window, folder, record or menu that a check works on, so each check reaches the window through
 * them. SettingsTestSuite.RunAsync wraps a check, logs any exception it throws and adds a pass or
 * fail entry to results. Many checks wait fixed delays before reading the visual tree, so they
 * rely on the window finishing its work within those times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class MediaTestScope
    {
        public MediaFolderScope folderScope;
        public ScreenshotRecord record;

        /// <summary>
        /// The record must already exist on disk and in the library, because the final check looks
        /// it up by Id with Single.
        /// </summary>
        internal async Task RenameTestAsync()
        {
            MainWindow window = folderScope.testScope.window;
            // The rename task is started but not awaited, so the dialog it opens can be filled in
            // and submitted; it is awaited only after a valid name is accepted.
            Task rename = window.RenameMediaAsync(record);
            await window.WaitLayoutAsync();

            TextBox nameBox = Descendants(window.renameMediaDialog).OfType<TextBox>().Single();
            // CON is a reserved device name on Windows, so submitting it must keep the dialog open
            // and leave the file where it is.
            nameBox.Text = "CON";
            Click(Descendants(window.renameMediaDialog).OfType<Button>().Single(b => b.Name == "PrimaryButton"));
            await window.WaitLayoutAsync();
            Require(window.renameMediaDialog != null && File.Exists(record.FilePath), "Invalid rename dismissed dialog");

            nameBox.Text = record.IsVideo ? "Video hernoemd" : "Screenshot hernoemd";
            Click(Descendants(window.renameMediaDialog).OfType<Button>().Single(b => b.Name == "PrimaryButton"));
            await rename;
            await window.WaitLayoutAsync();

            // Passes only if the file is still at record.FilePath and the library title for this
            // Id matches the text typed into the box.
            bool saved = File.Exists(record.FilePath)
                && window.library.Query(new LibraryFilter("", false, false, "", default(DateTimeOffset?), null, "", "", 0, default(int?), 0))
                    .Single(r => r.Id == record.Id).Title == nameBox.Text;
            Require(saved, "Rename not saved");
        }

        /// <summary>
        /// The restore check needs the record to be a favourite in folderScope.folder before the
        /// test starts, because it expects both to survive a trash and restore round trip.
        /// </summary>
        internal async Task TrashTestAsync()
        {
            MainWindow window = folderScope.testScope.window;
            await window.ToggleMediaTrashAsync(record);

            // This query differs from the restore query only in its third argument, which is true
            // here, and the record must appear in its results.
            List<ScreenshotRecord> trashed = window.library.Query(new LibraryFilter("", false, true, "", default(DateTimeOffset?), null, "", "", 0, default(int?), 0));
            Require(trashed.Any(r => r.Id == record.Id) && File.Exists(record.FilePath), "Trash permanently removed file");
            // While the record is trashed, its context menu must offer an item tagged Restore.
            Require(window.ScreenshotMenu(record).Items.OfType<MenuFlyoutItem>().Any(i => Equals(i.Tag, "Restore")), "Restore action missing");

            // A second toggle on the same record restores it.
            await window.ToggleMediaTrashAsync(record);

            List<ScreenshotRecord> restored = window.library.Query(new LibraryFilter("", false, false, "", default(DateTimeOffset?), null, "", "", 0, default(int?), 0));
            Require(restored.Any(r => r.Id == record.Id) && record.Favorite && record.FolderId == folderScope.folder, "Restore lost metadata");
        }
    }

    /// <summary>The folder a media test works in, inside the run that owns the window.</summary>
    private sealed class MediaFolderScope
    {
        public MediaRunScope testScope;
        public string folder;
    }

    private sealed class MediaRunScope
    {
        public MainWindow window;
    }

    private sealed class MenuScope
    {
        public MenuFlyout menu;

        internal bool HasEnabledItem(string tag)
        {
            // OfType skips entries that are not MenuFlyoutItem, so a matching tag on a disabled
            // item or on a non-item entry returns false.
            return menu.Items.OfType<MenuFlyoutItem>().Any(i => Equals(i.Tag, tag) && i.IsEnabled);
        }
    }

    private sealed class SettingsTestSuite
    {
        public List<object> results;
        public MainWindow window;
        public string output;

        /// <summary>
        /// A thrown exception marks the check as failed and stores its full text; a successful
        /// check stores an empty Error. Checks run in order only if callers await each call.
        /// </summary>
        internal async Task RunAsync(string name, Func<Task> test)
        {
            try
            {
                await test();
                results.Add(new { Name = name, Passed = true, Error = "" });
            }
            catch (Exception ex)
            {
                App.Log(ex);
                results.Add(new { Name = name, Passed = false, Error = ex.ToString() });
            }
        }

        internal async Task OpenTabAsync(string tab)
        {
            window.SwitchSettingsTab(tab);
            // The fixed delay gives the tab switch time to finish before the layout pass and any
            // tree lookup.
            await Task.Delay(350);
            window.root.UpdateLayout();
        }

        internal async Task CaptureAsync(string name)
        {
            string path = Path.Combine(output, name + ".png");
            // The target file is created or truncated to zero bytes before the capture writes to
            // the same path.
            File.WriteAllBytes(path, Array.Empty<byte>());
            await WindowCapture.SaveAsync(window.hwnd, path, false);
        }

        internal async Task GeneralAndStorageTestAsync()
        {
            Expect(!VisualTree(window.mainHost).OfType<Expander>().Any(), "Old advanced foldout remains");
            Expect(!VisualTree(window.mainHost).OfType<PasswordBox>().Any(), "AI controls remain in General");
            await OpenTabAsync("Storage");
            Expect(VisualTree(window.mainHost).OfType<TextBox>().Any(t => Equals(t.Header, window.l["StorageFolder"])), "Storage field missing");
            await CaptureAsync("storage");
        }

        internal async Task CompactAiFoldersTestAsync()
        {
            // Turns the window DPI into a scale factor so the size below is in physical pixels; at
            // 144 DPI the scale is 1.5 and the window becomes 1650 by 1275.
            double scale = Native.GetDpiForWindow(window.hwnd) / 96d;
            window.AppWindow.Resize(new SizeInt32((int)(1100d * scale), (int)(850d * scale)));
            await Task.Delay(300);

            ScrollViewer scroller = VisualTree(window.mainHost).OfType<ScrollViewer>().First();
            // Scrolls the first ScrollViewer to its bottom without animation so the capture shows
            // the folder section.
            scroller.ChangeView(null, scroller.ScrollableHeight, null, true);
            await Task.Delay(300);
            await CaptureAsync("ai-folders-compact");

            TextBox context = VisualTree(window.mainHost).OfType<TextBox>().Single(t => Equals(t.Header, window.l["AiFolderContext"]));
            // The context field must be wider than 300 but narrower than the host, so it neither
            // collapses nor overflows at this compact size.
            Expect(context.ActualWidth > 300d && context.ActualWidth < window.mainHost.ActualWidth, "Context field overflows");
            Expect(VisualTree(window.mainHost).OfType<Button>().Any(b => b.ActualWidth > 0d && Equals(AutomationProperties.GetName(b), window.l["Save"])), "Save button missing");
        }
    }

    private sealed partial class AiModelTests
    {
        public int loads;
        public PasswordBox key;
        public string image;
        public AppSettings options;
        public AiFixtureHandler handler;
        public string rootId;
        public string manualId;
        public SettingsTestSuite suite;

        /// <summary>
        /// Stands in for the model loader and counts its calls; it also returns an embedding model,
        /// which the test expects to be absent from the picker.
        /// </summary>
        internal Task<List<string>> LoadModels(AppSettings settings, CancellationToken token)
        {
            loads++;
            return Task.FromResult(new List<string> { "gpt-6-astra", "gpt-4.1-mini", "text-embedding-3-small" });
        }

        internal async Task ModelListTestAsync()
        {
            key.Password = "test-key";
            // Waits long enough for a load to start after the key changes; loads must then be
            // exactly one.
            await Task.Delay(1100);
            List<ModelChoice> models = ((IEnumerable<ModelChoice>)suite.window.aiModelPicker.ItemsSource).ToList();
            Expect(loads == 1 && models.Any(c => c.Id == "gpt-6-astra") && !models.Any(c => c.Id.Contains("embedding")), "Wrong models or request count");
            Expect(suite.window.settingsDraft.AiModel == "auto", "Loading changed Auto preference");
        }

        internal async Task StaleKeyTestAsync()
        {
            var old = new TaskCompletionSource<List<string>>();
            int calls = 0;
            // Replaces the loader so the first call stays pending until old is completed and any
            // later call answers at once.
            suite.window.loadAiModels = (_, _) =>
            {
                calls++;
                return calls == 1 ? old.Task : Task.FromResult(new List<string> { "gpt-6-astra" });
            };

            key.Password = "old-key";
            await Task.Delay(900);
            key.Password = "new-key";
            await Task.Delay(1000);
            // Finishing the first request only after the second one has answered must not replace
            // the current list; calls must equal 2, one load per key change.
            old.SetResult(new List<string> { "gpt-4o-mini" });
            await Task.Delay(150);

            List<ModelChoice> models = ((IEnumerable<ModelChoice>)suite.window.aiModelPicker.ItemsSource).ToList();
            Expect(calls == 2 && models.Any(c => c.Id == "gpt-6-astra") && !models.Any(c => c.Id == "gpt-4o-mini"), "Stale key results replaced current models");
        }
    }
}
