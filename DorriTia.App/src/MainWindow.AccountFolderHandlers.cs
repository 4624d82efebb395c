/*
 * Backs the main window's folder, account, cloud-login and layout-check handlers with small helper
 * classes, each capturing the window and the controls or records one handler needs. Folder
 * deletion runs as a hand-driven async state machine that awaits a confirmation dialog and only
 * then deletes and refreshes the gallery, while folder saving keeps its dialog open on validation
 * errors. The accounts and cloud panels switch between wide and narrow grid layouts at fixed width
 * breakpoints and route their buttons through the window's Run. The layout and scale checks drive
 * the real window through pages, sizes and searches, assert on the resulting controls, capture
 * PNGs into an output folder and append a result object per step to a shared list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using DorriTia.Core;
using Windows.Graphics;
using Windows.Storage;
using Windows.System;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class DeleteFolderScope
    {
        internal partial struct DeleteFolderStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Each call runs until the dialog task is pending or the work is finished; resumeState
            /// 0 means the dialog was already shown and its awaiter is parked in dialogAwaiter.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                int state = resumeState;
                DeleteFolderScope closure = scope;
                try
                {
                    TaskAwaiter<Microsoft.UI.Xaml.Controls.ContentDialogResult> awaiter;
                    // Any state other than 0 is treated as the first entry, so the dialog is built
                    // and shown here.
                    if (state != 0)
                    {
                        awaiter = new ThemedContentDialog
                        {
                            XamlRoot = closure.windowScope.window.root.XamlRoot, Title = closure.windowScope.window.l["DeleteFolder"] + ": " + closure.folder.Name, Content = closure.windowScope.window.l["DeleteFolderHint"], PrimaryButtonText = closure.windowScope.window.l["DeleteFolder"], CloseButtonText = closure.windowScope.window.l["Cancel"]
                        }.ShowAsync().GetAwaiter();
                        // If the dialog has not closed yet, the awaiter is stored and the builder
                        // resumes this struct later; if it already completed, execution falls
                        // straight through to reading the result.
                        if (!awaiter.IsCompleted)
                        {
                            resumeState = 0;
                            dialogAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // On resumption the parked awaiter is taken back and the field is cleared
                        // so the finished dialog task is not kept alive by the state machine.
                        awaiter = dialogAwaiter;
                        dialogAwaiter = default(TaskAwaiter<Microsoft.UI.Xaml.Controls.ContentDialogResult>);
                        resumeState = -1;
                    }
                    // Only the primary (delete) button deletes; Cancel, closing the dialog or any
                    // other result leaves the library untouched.
                    if (awaiter.GetResult() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
                    {
                        closure.windowScope.window.library.DeleteFolder(closure.folder.Id);
                        // The gallery is rebuilt only after the delete succeeds; if DeleteFolder
                        // throws, the catch below reports the exception through the builder and no
                        // refresh happens.
                        closure.windowScope.window.RefreshGallery(true);
                    }
                }
                catch (Exception ex)
                {
                    // -2 marks the machine as finished on both the failure and the success path,
                    // so it is never resumed again.
                    resumeState = -2;
                    builder.SetException(ex);
                    return;
                }
                resumeState = -2;
                builder.SetResult();
            }
            /// <summary>
            /// Hands the boxed copy of this struct to the builder so later resumptions run against
            /// that copy rather than a stale stack value.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }
    }
    /// <summary>
    /// Shared state for the create or rename folder dialog: the text box, the error label, the
    /// folder being edited (null when none) and the parent folder id.
    /// </summary>
    private sealed class FolderEditState
    {
        public string? parent;
        public MainWindow owner;
        public Microsoft.UI.Xaml.Controls.TextBox input;
        public ScreenshotFolder? folder;
        public Microsoft.UI.Xaml.Controls.TextBlock error;
        public FolderEditState()
        {
        }
        internal bool IsParent(ScreenshotFolder f)
        {
            return f.Id == parent;
        }
        /// <summary>
        /// When SaveFolder throws ArgumentException, setting Cancel keeps the dialog open, and the
        /// exception message is used as a localization key for the text shown in the error label.
        /// </summary>
        internal void OnPrimaryClick(Microsoft.UI.Xaml.Controls.ContentDialog sender, Microsoft.UI.Xaml.Controls.ContentDialogButtonClickEventArgs args)
        {
            try
            {
                owner.library.SaveFolder(input.Text, folder?.Id, parent);
            }
            catch (ArgumentException ex)
            {
                args.Cancel = true;
                error.Text = owner.l[ex.Message];
            }
        }
    }
    /// <summary>
    /// Holds the full folder list and the screenshot being moved, so folder options can show
    /// complete paths and mark the screenshot's current folder.
    /// </summary>
    private sealed class FolderChoices
    {
        public List<ScreenshotFolder> folders;
        public ScreenshotRecord screenshot;
        public FolderChoices()
        {
        }
        internal string PathOfFolder(ScreenshotFolder f)
        {
            return FolderPath(f, folders);
        }
        internal string PathOfOption(ScreenshotFolder f)
        {
            return FolderPath(f, folders);
        }
        internal bool IsScreenshotFolder(ScreenshotFolder f)
        {
            return f.Id == screenshot.FolderId;
        }
    }
    private sealed class AccountsPage
    {
        public MainWindow owner;
        public Microsoft.UI.Xaml.Controls.Grid features;
        public bool? previous;
        public List<Microsoft.UI.Xaml.Controls.Border> cards;
        public Func<Task> createAccount;
        public AccountsPage()
        {
        }
        /// <summary>
        /// Re-lays out the three feature cards only when the width crosses the 900 breakpoint, not
        /// on every resize.
        /// </summary>
        internal void OnFeaturesSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
        {
            bool narrow = features.ActualWidth < 900;
            bool? last = previous;
            // previous starts null, so the first call always lays out; afterwards it returns early
            // when the narrow state is unchanged, e.g. previous true and width 850.
            if (last.GetValueOrDefault() == narrow & last.HasValue)
            {
                return;
            }
            previous = narrow;
            // Narrow gives three auto rows with columns 1 and 2 collapsed to zero width; wide
            // gives one row and three star columns. At width 850 card i goes to row i, column 0;
            // at 1000 it goes to row 0, column i.
            features.RowDefinitions.Clear();
            int row = 0;
            while (row < (narrow ? 3 : 1))
            {
                features.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition
                {
                    Height = GridLength.Auto
                });
                row++;
            }
            for (int column = 1; column < 3; column++)
            {
                features.ColumnDefinitions[column].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            }
            for (int i = 0; i < cards.Count; i++)
            {
                Microsoft.UI.Xaml.Controls.Grid.SetRow(cards[i], narrow ? i : 0);
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(cards[i], narrow ? 0 : i);
            }
        }
        /// <summary>
        /// Builds the switcher entry with the label "name · kind" from the window's formatters,
        /// keyed by the account id.
        /// </summary>
        internal AccountChoice ToChoice(LocalAccount account)
        {
            return new AccountChoice(account.Id, owner.AccountName(account) + " · " + owner.AccountKind(account));
        }
        internal void OnCreateAccount()
        {
            owner.Run(CreateAccountAsync);
        }
        internal Task CreateAccountAsync()
        {
            return owner.CreateAccountDialogAsync(owner.accountTab);
        }
    }
    private sealed class AccountTabSelector
    {
        public string kind;
        public AccountsPage page;
        public AccountTabSelector()
        {
        }
        /// <summary>
        /// The tab kind is stored on the window before BuildAccounts, which rebuilds the page for
        /// that tab.
        /// </summary>
        internal void SelectTab()
        {
            page.owner.accountTab = kind;
            page.owner.BuildAccounts();
        }
    }
    private sealed class AccountSwitcher
    {
        public Microsoft.UI.Xaml.Controls.ComboBox switcher;
        public AccountsPage page;
        public AccountSwitcher()
        {
        }
        internal void OnSelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            AccountSwitch change = new AccountSwitch();
            change.source = this;
            object item = switcher.SelectedItem;
            change.choice = item as AccountChoice;
            // Selecting the already active account does nothing, which also stops the reset in
            // SwitchAsync's finally block from starting a second switch when it re-selects the
            // active id.
            if (change.choice != null && change.choice.Id != page.owner.accountIndex.ActiveId)
            {
                page.owner.Run(change.SwitchAsync);
            }
        }
    }
    private sealed class AccountSwitch
    {
        public AccountChoice choice;
        public AccountSwitcher source;
        public AccountSwitch()
        {
        }
        internal async Task SwitchAsync()
        {
            try
            {
                await source.page.owner.SwitchAccountAsync(choice.Id);
            }
            finally
            {
                // Runs whether the switch succeeded or threw, so the combo box always ends up
                // showing the account that is actually active.
                source.switcher.SelectedValue = source.page.owner.accountIndex.ActiveId;
            }
        }
    }
    /// <summary>
    /// Per-account card actions; each button handler goes through the window's Run, passing the
    /// matching async dialog or switch for this card's account.
    /// </summary>
    private sealed class AccountActions
    {
        public LocalAccount account;
        public AccountsPage page;
        public Func<Task> switchAccount;
        public Func<Task> copyAccount;
        public Func<Task> renameAccount;
        public AccountActions()
        {
        }
        internal void OnSwitch()
        {
            page.owner.Run(SwitchAsync);
        }
        internal Task SwitchAsync()
        {
            return page.owner.SwitchAccountAsync(account.Id);
        }
        internal void OnCopy()
        {
            page.owner.Run(CopyAsync);
        }
        internal Task CopyAsync()
        {
            return page.owner.CopyAccountDialogAsync(account);
        }
        internal void OnRename()
        {
            page.owner.Run(RenameAsync);
        }
        internal Task RenameAsync()
        {
            return page.owner.RenameAccountDialogAsync(account);
        }
    }
    /// <summary>
    /// Drives the window to one language, page and size, checks the layout against the expected
    /// breakpoints, then saves a PNG and records the outcome in results.
    /// </summary>
    private sealed class LayoutShots
    {
        public MainWindow owner;
        public string output;
        public List<object> results;
        public LayoutShots()
        {
        }
        internal async Task CaptureLayoutAsync(string name, int width, int height, string destination, string language = "nl")
        {
            owner.settings.Language = language;
            owner.l.Language = language;
            owner.page = destination;
            // Sizes are given in logical pixels and scaled to physical ones, e.g. a window DPI of
            // 144 gives scale 1.5, so 1280 by 800 becomes 1920 by 1200.
            double scale = Native.GetDpiForWindow(owner.hwnd) / 96d;
            owner.AppWindow.Resize(new SizeInt32((int)(width * scale), (int)(height * scale)));
            // Selects the first record of an unfiltered query; First throws if the library is
            // empty, failing the capture before any layout is built.
            owner.selected = owner.library.Query(new LibraryFilter("", false, false, "", null, null, "", "", 0, null, 0)).First();
            owner.BuildShell();
            // The two delays give the rebuilt shell time to load and finish layout before its
            // sizes are measured.
            await Task.Delay(900);
            owner.root.UpdateLayout();
            await Task.Delay(200);
            if (destination == "Settings")
            {
                // Stacking applies when the host width minus 64 is below 960, e.g. 1000 gives 936
                // and stacks. Stacked puts section i at row i, column 0; otherwise section 3
                // belongs at row 1, column 1.
                bool stacked = owner.mainHost.ActualWidth - 64 < 960;
                for (int i = 0; i < owner.settingSections.Count; i++)
                {
                    if (Microsoft.UI.Xaml.Controls.Grid.GetRow(owner.settingSections[i]) != (stacked ? i : i / 2) || Microsoft.UI.Xaml.Controls.Grid.GetColumn(owner.settingSections[i]) != (stacked ? 0 : i % 2))
                    {
                        throw new Exception("Incorrect settings breakpoint");
                    }
                    if (owner.settingSections[i].ActualWidth < 350)
                    {
                        throw new Exception("Settings cards are too narrow");
                    }
                }
            }
            else
            {
                if (owner.galleryCards.Count != 6)
                {
                    throw new Exception("Expected six gallery cards");
                }
                Microsoft.UI.Xaml.Controls.ItemsWrapGrid panel = (Microsoft.UI.Xaml.Controls.ItemsWrapGrid)owner.gallery.ItemsPanelRoot;
                // The gallery shows three columns from 720 wide, else two; at width 900 the item
                // width must be 300 to within one pixel.
                int columns = owner.gallery.ActualWidth >= 720 ? 3 : 2;
                if (Math.Abs(panel.ItemWidth * columns - owner.gallery.ActualWidth) > 1)
                {
                    throw new Exception("Gallery columns do not fit");
                }
                if (owner.captureButtons.Any(b => b.ActualWidth < 150))
                {
                    throw new Exception("Capture cards clipped");
                }
            }
            string path = Path.Combine(output, name + ".png");
            // Creates or empties the PNG file at the path before the window capture writes the
            // image into it.
            File.WriteAllBytes(path, []);
            await WindowCapture.SaveAsync(owner.hwnd, path, false);
            results.Add(new { name, ok = true, width = owner.root.ActualWidth, height = owner.root.ActualHeight });
        }
        /// <summary>
        /// Captures the current window after a half-second settle without any layout assertions.
        /// </summary>
        internal async Task CaptureAsync(string name)
        {
            await Task.Delay(500);
            owner.root.UpdateLayout();
            string path = Path.Combine(output, name + ".png");
            File.WriteAllBytes(path, []);
            await WindowCapture.SaveAsync(owner.hwnd, path, false);
            results.Add(new { name, ok = true });
        }
    }
    /// <summary>
    /// Compares a folder's name with the category at index i; the index is read at call time, so it
    /// follows whatever i currently holds.
    /// </summary>
    private sealed class CategoryMatch
    {
        public string[] categories;
        public int i;
        public Func<ScreenshotFolder, bool> matches;
        public CategoryMatch()
        {
        }
        internal bool IsCategory(ScreenshotFolder f)
        {
            return f.Name == categories[i];
        }
    }
    private sealed class CloudPanel
    {
        public MainWindow owner;
        public Microsoft.UI.Xaml.Controls.Grid grid;
        public bool? compact;
        public Microsoft.UI.Xaml.Controls.Border tile;
        public CloudPanel()
        {
        }
        internal void OnRegister()
        {
            owner.Run(owner.CloudRegisterAsync);
        }
        internal void OnLogin()
        {
            owner.Run(owner.CloudLoginAsync);
        }
        internal void OnForgot(object sender, RoutedEventArgs e)
        {
            owner.Run(owner.CloudForgotAsync);
        }
        /// <summary>
        /// Moves the cloud tile below the form when the grid is narrower than 760, and back beside
        /// it otherwise, acting only when that state changes.
        /// </summary>
        internal void OnGridSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
        {
            bool narrow = grid.ActualWidth < 760;
            bool? last = compact;
            // A null compact means no layout was applied yet, so the first size change always sets
            // the column width and the tile's row and column.
            if (narrow == last.GetValueOrDefault() & last.HasValue)
            {
                return;
            }
            compact = narrow;
            grid.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(tile, !narrow ? 1 : 0);
            Microsoft.UI.Xaml.Controls.Grid.SetRow(tile, narrow ? 1 : 0);
        }
    }
    private sealed partial class ScaleLibraryChecks
    {
        public List<object> results;
        public MainWindow owner;
        public string output;
        public ScaleLibraryChecks()
        {
        }
        /// <summary>
        /// A failing check is recorded with its exception text instead of being rethrown, so later
        /// checks still run; passing checks record the elapsed milliseconds.
        /// </summary>
        internal async Task RunTestAsync(string name, Func<Task> test)
        {
            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                await test();
                results.Add(new { name, passed = true, milliseconds = timer.Elapsed.TotalMilliseconds });
            }
            catch (Exception ex)
            {
                results.Add(new { name, passed = false, detail = ex.ToString() });
            }
        }
        internal async Task SettleAsync()
        {
            await Task.Delay(500);
            owner.root.UpdateLayout();
        }
        /// <summary>
        /// Accepts a capture only if it shows more than 20 distinct colors, sampling every 21st
        /// pixel from (20, 20); it retries up to four times, half a second apart, then throws.
        /// </summary>
        internal async Task CaptureVerifiedAsync(string name)
        {
            string path = System.IO.Path.Combine(output, name + ".png");
            for (int attempt = 0;
                attempt < 4;
                attempt++)
            {
                await Task.Delay(500);
                owner.root.UpdateLayout();
                System.IO.File.WriteAllBytes(path, []);
                await WindowCapture.SaveAsync(owner.hwnd, path, false);
                // The bitmap is disposed before the next attempt, so the file can be rewritten in
                // place on a retry.
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(path))
                {
                    HashSet<int> colors = new HashSet<int>();
                    for (int y = 20; y < bitmap.Height; y += 21)
                    {
                        for (int x = 20; x < bitmap.Width; x += 21)
                        {
                            colors.Add(bitmap.GetPixel(x, y).ToArgb());
                        }
                    }
                    if (colors.Count > 20)
                    {
                        return;
                    }
                }
            }
            throw new Exception("Window has not rendered a usable preview");
        }
        internal async Task LibraryCheckAsync()
        {
            owner.page = "Library";
            owner.BuildShell();
            await SettleAsync();
            // The first gallery page must hold exactly GalleryPageSize cards and items with the
            // next button enabled, showing that a large library is paged.
            Require(owner.galleryCards.Count == GalleryPageSize && owner.gallery.Items.Count == GalleryPageSize && owner.galleryNext.IsEnabled, "Gallery is unbounded or next page missing");
            // Each card carries its ScreenshotRecord in the Tag of its first item; the screenshots
            // page must hold no video records.
            Require(owner.galleryCards.All(c => !(c.Item1.Tag as ScreenshotRecord).IsVideo), "Screenshots page contains videos");
            await CaptureVerifiedAsync("library-100k");
        }
        internal async Task NextPageCheckAsync()
        {
            // The next page must be full, share no card with the first page, and enable the
            // "previous" button.
            HashSet<string> first = owner.galleryCards.Select(c => ((ScreenshotRecord)c.Item1.Tag).Id).ToHashSet();
            // The next button is clicked and the page allowed to settle before the new cards are
            // compared with the saved first-page ids.
            ClickButton(owner.galleryNext);
            await SettleAsync();
            Require(owner.galleryCards.Count == GalleryPageSize && owner.galleryCards.All(c => !first.Contains(((ScreenshotRecord)c.Item1.Tag).Id)) && owner.galleryPrevious.IsEnabled, "Paging lost items or leaked old cards");
            await CaptureVerifiedAsync("paging-100k");
        }
        internal async Task UrlSearchCheckAsync()
        {
            // A fragment from the middle of a URL, including the query separator, must match
            // exactly one record and leave no next page.
            owner.search.Text = "oject-9876?view";
            await SettleAsync();
            Require(owner.galleryCards.Count == 1 && ((ScreenshotRecord)owner.galleryCards[0].Item1.Tag).Id == "scale-009876" && !owner.galleryNext.IsEnabled, "URL search failed");
            owner.gallery.SelectedItem = owner.galleryCards[0].Item1;
            await SettleAsync();
            // Selecting that card must put the full URL, with its query string and fragment, into
            // the selected record unchanged.
            Require(owner.selected?.Url == "https://example.com/customer/project-9876?view=overview#details", "Details lost the exact URL");
            await CaptureVerifiedAsync("url-search-100k");
        }
        internal async Task FilteredPagesCheckAsync()
        {
            // Videos, favorites and the one folder each stay paged to a full first page holding
            // only their own records (MainWindow.GalleryPagingChecks.cs).
            owner.search.Text = "";
            // SettleAsync is passed along so the shared check waits and updates layout the same
            // way after each filter change.
            await owner.VerifyFilteredPages(SettleAsync);
            await CaptureVerifiedAsync("folder-100k");
        }
        internal async Task SearchRaceCheckAsync()
        {
            // An older slow search never replaces a newer one (MainWindow.GalleryPagingChecks.cs); the search is
            // cleared again afterwards.
            await owner.VerifySearchRace(SettleAsync);
            // The search box is emptied after the race check so later checks start from the
            // unfiltered library.
            owner.search.Text = "";
            await SettleAsync();
        }
        internal async Task SortingCheckAsync()
        {
            // Oldest-first and title sorting order the whole library (MainWindow.GalleryPagingChecks.cs); the
            // default sort is restored before the capture.
            await owner.VerifyGallerySorting(SettleAsync);
            // Index 0 is set directly on the sort filter, relying on its selection change to
            // re-sort the gallery before the verified capture.
            owner.sortFilter.SelectedIndex = 0;
            await CaptureVerifiedAsync("sorting-100k");
        }
    }
}
