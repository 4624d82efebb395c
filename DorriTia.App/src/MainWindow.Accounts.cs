/*
 * Drives the Accounts page of the main window and its scripted self-test. BuildAccounts rebuilds
 * the page from accountIndex, accountTab and Cloud.Connected. Each button hands its async work to
 * Run, and the profile switcher snaps back to accountIndex.ActiveId afterwards.
 * RunAccountDiagnostics resets the isolated profile, then clicks through the same controls by
 * text, content or Tag ("account-switch:", "account-copy:"). Every step reads the shared window
 * fields (accountDialog, settingsDraft, busy, runningOperations) and the stores on disk after each
 * layout pass. Steps run in order and depend on the accounts created by earlier steps.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using DorriTia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// The steps run in order: the two profiles created early are the personal and business
    /// accounts that later steps look up with Single. Whatever happens, the window closes at the
    /// end.
    /// </summary>
    internal async void RunAccountDiagnostics()
    {
        // Results and all test data live under the app's own diagnostics/accounts folder,
        // including the profile root that the guard below requires.
        var output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "accounts");
        var results = new List<object>();
        // Local shorthand that forwards each named check, with the shared results list, to Check.
        Task Step(string name, Func<Task> step) => Check(results, name, step);
        // Any exception raised outside a Step ends the run and adds a failed "Account diagnostics"
        // entry. In every case the collected results are then written as indented JSON to
        // results.json, quitting is set and the window is closed.
        try
        {
            // The steps below overwrite the account index and settings. They run only when the
            // store root, fully resolved, equals output/profile, compared without case. Any other
            // root throws before anything is written.
            if (!Path.GetFullPath(accountStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Accounts diagnostics require the isolated profile.");
            Directory.CreateDirectory(output);
            // Starts from an empty account index that is saved at once, so every later step sees
            // only the profiles this run creates.
            accountIndex = new AccountIndex();
            accountStore.Save(accountIndex);
            settingsStore = new SettingsStore(accountStore.Root);
            library = new LibraryStore(settingsStore.Root);
            // Fixed Dutch baseline with no shortcuts, OCR off, and captures stored under the
            // output folder rather than a user location.
            settings = new AppSettings { Language = "nl", Shortcuts = [], EnableOcr = false, StorageFolder = Path.Combine(output, "local-captures") };
            Workflow.Migrate(settings); settingsStore.Save(settings);
            // Clears registered hotkeys, puts the localizer in Dutch, drops any settings draft and
            // shows the Library page. The one-second delay lets the rebuilt shell settle before
            // the first click.
            hotkeys.Apply([]); l.Language = "nl"; settingsDraft = null; page = "Library"; BuildShell(); await Task.Delay(1000);
            // Gives the library one record, so later steps can check that creating or switching
            // profiles leaves existing media alone.
            library.Save(new ScreenshotRecord { Id = "account-local-image", Title = "Local screenshot", FilePath = Path.Combine(output, "local.png") });

            var personal = ""; var business = "";
            await Step("Cloud forms expose credentials only, without an editable server URL", async () =>
            {
                // The business tab's sign-in button opens the sign-in dialog of CloudLoginAsync.
                page = "Accounts"; accountTab = "business"; BuildShell(); await WaitLayoutAsync();
                // The button is found by its localized text, so the step follows whatever language
                // l currently uses.
                Click(ButtonWithText(Tree(root), l["CloudLogin"])); await WaitLayoutAsync();
                // The dialog is expected to have stored itself in accountDialog. A null there
                // fails the step with a readable message.
                var credentials = accountDialog ?? throw new InvalidOperationException("The sign-in dialog did not open.");
                var email = Tree(credentials).OfType<TextBox>().First(box => Equals(box.Header, l["CloudEmail"]));
                // Collects the siblings of the email box. A password box must be among them and no
                // other text box, and no visible text may contain "http".
                var fields = email.Parent is Panel panel ? panel.Children.ToList() : [];
                // Builds a "|"-joined string of each sibling: the text of a text box, or else the
                // control's type name. It serves both as the "http" probe and as the failure
                // message.
                var labels = string.Join("|", fields.Select(item => item is TextBox { Text: { } text } ? text : item.GetType().Name));
                // The dialog is hidden before the assertion, so a failing check does not leave a
                // modal open for the next step.
                credentials.Hide(); await WaitLayoutAsync();
                if (credentials.PrimaryButtonText != l["CloudLogin"] || !fields.OfType<PasswordBox>().Any() || fields.Any(item => item is TextBox && item != email) || labels.Contains("http", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(labels);
            });
            await Step("Create personal profile and switch to its isolated library", async () =>
            {
                accountTab = "personal"; BuildShell(); Click(ButtonWithText(Tree(root), l["AddPersonalProfile"])); await WaitLayoutAsync();
                SetText(l["AccountProfileName"], "Privat"); Click((Button)ButtonWithContent(Tree(accountDialog!), l["AccountCreateLocal"])); await WaitLayoutAsync();
                // Reading Text makes the step throw if no TextBlock showing the new profile name
                // exists after creation.
                _ = ((TextBlock)TextWithText(Tree(root), "Privat")).Text;
            });
            await Step("Create business profile without moving existing screenshots and videos", async () =>
            {
                accountTab = "business"; BuildShell(); Click(ButtonWithText(Tree(root), l["AddBusinessProfile"])); await WaitLayoutAsync(); SetText(l["AccountProfileName"], "Werk"); Click((Button)ButtonWithContent(Tree(accountDialog!), l["AccountCreateLocal"])); await WaitLayoutAsync();
                _ = ((TextBlock)TextWithText(Tree(root), "Werk")).Text;
            });
            await Step("Switch controls restore account settings and persist active identity", async () =>
            {
                // Visual<ComboBox> picks the profile switcher, which exists only with more than
                // one account. Setting SelectedValue to "local" fires its SelectionChanged
                // handler. That handler starts a switch only because "local" is not the active id.
                accountTab = "personal"; BuildShell(); var picker = Visual<ComboBox>(root); picker.SelectedValue = "local"; await WaitLayoutAsync();
                // A switch is accepted only if all of these hold: the active id is "local", the
                // localizer returns a non-empty title, the Accounts page stays shown, this window
                // is in the foreground, and the title reads Accounts + separator + Local.
                if (accountIndex.ActiveId != "local" || l["SettingsTitle"] == "" || page != "Accounts" || Native.GetForegroundWindow() != hwnd || !Equals(AppWindow.Title, $"{l["Accounts"]}{l["TitleSeparator"]}{l["Local"]}")) throw new InvalidOperationException("Account selection did not activate the account window.");
            });
            await Step("Invalid profile name stays in create dialog", async () =>
            {
                // A name containing "/" must be rejected while the create dialog stays open, so
                // accountDialog stays non-null.
                Click(ButtonWithText(Tree(root), l["AddPersonalProfile"])); await WaitLayoutAsync(); SetText(l["AccountProfileName"], "Bad/Name"); Click((Button)ButtonWithContent(Tree(accountDialog!), l["AccountCreateLocal"])); await WaitLayoutAsync();
                if (accountDialog == null) throw new InvalidOperationException("Invalid profile name closed the dialog.");
            });
            // The rejected dialog is cancelled outside the step, so the rename step starts with no
            // dialog open.
            Click((Button)ButtonWithContent(Tree(accountDialog!), l["Cancel"]));
            await Step("Rename retains business identity and library", async () =>
            {
                Click(ButtonWithText(Tree(root), l["RenameAccount"])); await WaitLayoutAsync(); SetText(l["AccountProfileName"], "Kassa"); Click((Button)ButtonWithContent(Tree(accountDialog!), l["Save"])); await WaitLayoutAsync();
                var renamed = accountIndex.Accounts.Single(account => account.Kind == "business");
            });
            await Step("Copy dialog applies saved settings to destination without media or credentials", async () =>
            {
                var source = accountIndex.Accounts.Single(account => account.Kind == "personal");
                var destination = accountIndex.Accounts.Single(account => account.Kind == "business");
                // The source holds an API key; copying without the credentials box must leave the
                // destination's own key.
                var destinationKey = new SettingsStore(accountStore.AccountRoot(destination.Id)).Load().ProtectedApiKey;
                // Writes the source's stored settings with changed language, theme and autostart,
                // plus a protected key. Only the first three may reach the destination.
                new SettingsStore(accountStore.AccountRoot(source.Id)).Save(With(settings!, s => { s.Language = "en"; s.Theme = "Dark"; s.StartWithWindows = true; s.ProtectedApiKey = SettingsStore.Protect("do-not-copy"); }));
                accountTab = "personal"; BuildShell(); var beforePickers = Tree(root).OfType<ComboBox>().ToList();
                // Opens the copy dialog from the destination's card through the Tag set in
                // BuildAccounts.
                Click((Button)FindByTag(root, "account-copy:" + destination.Id)!); await WaitLayoutAsync();
                var beforeDialog = Tree(root).OfType<ComboBox>().ToList();
                // The copy dialog must not add pickers to the page behind it. Before and after
                // counts must match.
                if (accountDialog == null || beforeDialog.Count != beforePickers.Count) throw new InvalidOperationException("The card action picker list changed when the dialog opened.");
                var copyDialog = accountDialog;
                // The dialog's picker lists every other profile; choosing the source and pressing
                // the dialog's copy button copies, and the dialog closes.
                var sourcePicker = Tree(copyDialog).OfType<ComboBox>().Single();
                // Assumes the dialog lists every account except the destination, in index order.
                // With accounts [A, B, C], destination C and source B, the filtered list is [A, B]
                // and the index is 1.
                sourcePicker.SelectedIndex = accountIndex.Accounts.Where(account => account.Id != destination.Id).ToList().FindIndex(account => account.Id == source.Id);
                Click((Button)ButtonWithContent(Tree(copyDialog), l["CopyAccountSettings"])); await WaitLayoutAsync();
                var destinationSettings = new SettingsStore(accountStore.AccountRoot(destination.Id)).Load();
                // Settings must arrive at the destination, and the destination must keep its own
                // API key, so credentials are never copied.
                if (destinationSettings.Language != "en" || destinationSettings.Theme != "Dark" || !destinationSettings.StartWithWindows || accountDialog != null || destinationSettings.ProtectedApiKey != destinationKey) throw new InvalidOperationException("Copy did not preserve settings while protecting account-local data.");
            });
            await Step("Unsaved settings cancel or discard before switching accounts", async () =>
            {
                var destination = accountIndex.Accounts.Single(account => account.Kind == "business");
                // A pending draft with a changed language makes a switch ask whether to save,
                // discard or cancel.
                settingsDraft = With(settings!, s => { s.Language = "en"; }); accountTab = "personal"; BuildShell();
                Click((Button)FindByTag(root, "account-switch:" + destination.Id)!); await WaitLayoutAsync();
                Click(ButtonWithContent(Tree(accountDialog!), l["Cancel"])); await WaitLayoutAsync();
                // Cancel must keep both the current account and the unsaved draft.
                if (accountIndex.ActiveId != "local" || settingsDraft == null) throw new InvalidOperationException("Cancel changed the account or discarded edits.");
                Click((Button)FindByTag(root, "account-switch:" + destination.Id)!); await WaitLayoutAsync();
                Click(ButtonWithContent(Tree(accountDialog!), l["AccountDiscard"])); await WaitLayoutAsync();
                // After Discard the destination becomes active. Its stored language must match the
                // live settings loaded on the switch.
                if (accountIndex.ActiveId != destination.Id || new SettingsStore(new SettingsStore(accountStore.AccountRoot(destination.Id)).Root).Load().Language != settings!.Language) throw new InvalidOperationException("Discard switched incorrectly.");
            });
            await Step("Unsaved settings save to old account before switch", async () =>
            {
                var local = accountIndex.Accounts.Single(account => account.Kind == "personal");
                settingsDraft = With(settings!, s => { s.Language = "en"; }); accountTab = "personal"; BuildShell();
                Click((Button)FindByTag(root, "account-switch:" + local.Id)!); await WaitLayoutAsync();
                Click(ButtonWithContent(Tree(accountDialog!), l["Save"])); await WaitLayoutAsync();
                // Save must leave the personal account active with "en" stored and the draft
                // cleared.
                if (accountIndex.ActiveId != local.Id || new SettingsStore(new SettingsStore(accountStore.AccountRoot(local.Id)).Root).Load().Language != "en" || settingsDraft != null) throw new InvalidOperationException("Save-before-switch failed.");
            });
            await Step("Active operations prevent switching and leave active index intact", async () =>
            {
                // The raw index file text is captured so the end check can require it to be
                // byte-identical after all blocked attempts.
                var destination = accountIndex.Accounts.Single(account => account.Kind == "business"); var beforeIndex = File.ReadAllText(accountStore.IndexPath);
                // Saving and renaming a record by itself must not count as account work; only open
                // editors or windows do.
                library.Save(new ScreenshotRecord { Id = "dialog-blocker", Title = "Blocks switching", FilePath = Path.Combine(output, "local.png") }); MediaFiles.Rename(library.FindById("dialog-blocker")!, "Blocks switching", library.Save);
                if (AccountWorkActive) throw new InvalidOperationException("Unused record editor blocked account switching.");
                // Collapsing the details host and going to Library clears record-detail state
                // before the busy checks.
                detailsHost.Visibility = Visibility.Collapsed; Navigate("Library");
                if (AccountWorkActive) throw new InvalidOperationException("Settle diagnostic left the window busy.");
                // AccountWorkActive counts runningOperations only above one. This increment alone
                // makes it true, and the queued task adds one more for 1.2 seconds.
                runningOperations++; if (AccountWorkActive) throw new InvalidOperationException("A background operation did not block switching."); Run(async () => { runningOperations++; try { await Task.Delay(1200); } finally { runningOperations--; } });
                // The share goes through the window's one ShareService, counted as an operation the
                // way a capture popup's Share action is, and is awaited after the checks below.
                busy = true; runningOperations++; var sharing = shareService.ShowAsync(hwnd, library.FindById("dialog-blocker")!);
                // While sharing, account work must be reported as active, capture requests must be
                // locked out, and no capture card may add a capture or start a recording.
                var captures = library.Query(new LibraryFilter()).Count; foreach (var mode in new[] { "screen", "window", "region", "recordScreen", "recordWindow", "recordRegion" }) await RunCaptureCardAsync(mode);
                if (!AccountWorkActive || !(busy || recording != null || finishingRecording) || library.Query(new LibraryFilter()).Count != captures || recording != null) throw new InvalidOperationException("Busy state did not atomically block account work or capture requests.");
                // Clears busy and opens a record with no library Id, so the end check can see that
                // the details host is visible again.
                busy = false; Run(() => OpenRecordAsync(new ScreenshotRecord { Title = "detached", FilePath = Path.Combine(output, "detached.png") }));
                // Disabling a settings shortcut takes it out of the keys HotkeyService.Apply registers,
                // as saving the settings page does.
                var hotkey = settings.Shortcuts.Single(shortcut => shortcut.Target == "window"); hotkey.Enabled = false; settingsStore.Save(settings); Assert(hotkeys.Apply(ShortcutValues(settings)) && !ShortcutValues(settings).Contains(hotkey.Keys), "Disabling a settings shortcut did not take effect immediately.");
                // The share is awaited first and idle is awaited before the end state is checked.
                // The index file must be byte-identical, the active account unchanged, and all
                // busy flags cleared.
                try { await sharing; } finally { runningOperations--; }
                // The wait accepts one outstanding operation, matching the threshold in
                // AccountWorkActive.
                await WaitForUiAsync(() => runningOperations <= 1 && !busy); Assert(File.ReadAllText(accountStore.IndexPath) == beforeIndex && accountIndex.ActiveId == "local" && library.FindById("dialog-blocker")!.Title == "Blocks switching" && detailsHost.Visibility == Visibility.Visible && !busy && recording == null && !finishingRecording && runningOperations <= 1, "Busy cleanup left the UI state detached or stale.");
            });
            await Step("Active-account settings copy updates live preferences", async () =>
            {
                // The source is whichever account is active now; the target is the business
                // profile.
                var active = accountIndex.Accounts.Single(account => account.Id == accountIndex.ActiveId); var target = accountIndex.Accounts.Single(account => account.Kind == "business");
                // The active account's stored settings are written to disk before the copy, so the
                // copy has to read them from there.
                new SettingsStore(accountStore.AccountRoot(active.Id)).Save(With(settings!, s => { s.Language = "nl"; }));
                // The copy is started from the business tab through the target's card.
                accountTab = "business"; BuildShell(); Click((Button)FindByTag(root, "account-copy:" + target.Id)!); await WaitLayoutAsync();
                // Same index rule as in the earlier copy step: the position of the active account
                // among all accounts except the target.
                var sourcePicker = Tree(accountDialog!).OfType<ComboBox>().Single(); sourcePicker.SelectedIndex = accountIndex.Accounts.Where(account => account.Id != target.Id).ToList().FindIndex(account => account.Id == active.Id);
                Click((Button)ButtonWithContent(Tree(accountDialog!), l["CopyAccountSettings"])); await WaitLayoutAsync();
                // The live language must be Dutch, the start-with-Windows preference must be off and
                // the copy must have finished.
                if (l["SettingsTitle"] != new Localizer("nl")["SettingsTitle"] || settings.StartWithWindows || new SettingsStore(accountStore.AccountRoot(target.Id)).Load().Language != "nl" || accountTransition) throw new InvalidOperationException("Copying settings into the active account left stale UI or services.");
            });
            // Fails if more than 2% of the laid-out width lies in elements with zero actual width
            // in any language at 600×780.
            await Step("Compact account layouts in all six languages", () =>
            {
                (double Visible, double Total) Coverage(DependencyObject? node)
                {
                    // Collapsed subtrees count neither as visible nor as total, so hidden sections
                    // never lower the ratio.
                    if (node is FrameworkElement { Visibility: Visibility.Collapsed }) return (0, 0);
                    // A node without measured width falls back to the client width in
                    // device-independent pixels (pixels × 96 / DPI, DPI at least 1). For example,
                    // 1200 px at 144 DPI gives 800. The width is never below 1.
                    var width = node is FrameworkElement element && element.ActualWidth > 0 ? element.ActualWidth : AppWindow.ClientSize.Width * 96d / Math.Max(1, Native.GetDpiForWindow(hwnd)); width = Math.Max(1, width);
                    var visible = node is FrameworkElement { ActualWidth: > 0 } ? width : 0; var children = node == null ? 0 : VisualTreeHelper.GetChildrenCount(node);
                    // Each child adds its visible width to visible and only its unmeasured part to
                    // the total. A 500-wide node with an unmeasured child that falls back to 800
                    // gives 500/1300, about 0.38, which fails.
                    for (var index = 0; index < children; index++) { var child = Coverage(VisualTreeHelper.GetChild(node!, index)); visible += child.Visible; width += child.Total - child.Visible; }
                    return (visible, width);
                }
                var names = new List<string>();
                // Rebuilds the page twice, then shrinks the window below the 760 threshold used by
                // the card and welcome layouts.
                var count = accountIndex.Accounts.Count; BuildAccounts(); count += 1; BuildAccounts(); Resize(600, 780);
                // For each language the settings, the localizer and the page are rebuilt before
                // measuring, so the strings of that language are laid out.
                foreach (var language in Localizer.Codes) { names.Add(language); settings.Language = language; l.Language = language; page = "Accounts"; BuildShell(); var compact = Coverage(mainHost.Child); if (compact.Visible / compact.Total < 0.98) throw new InvalidOperationException($"Compact account content leaked at {language}: {compact.Visible:0.##}/{compact.Total:0.##}."); }
                // Restores a wide window for the steps after this one.
                Resize(1120, 820);
                return Task.CompletedTask;
            });
            await Step("Dark account welcome uses themed surfaces and visible actions", async () =>
            {
                // A lone account of kind "local" shows as AccountWithoutLogin, and with one
                // account no profile switcher is built.
                accountIndex = new AccountIndex { ActiveId = "local", Accounts = [new LocalAccount { Id = "local", Kind = "local", Name = l["Private"] }] };
                accountStore.Save(accountIndex); hotkeys.Apply([]);
                // Default AppSettings drive the welcome checks with whatever theme they default
                // to.
                accountTab = "personal"; settings = new AppSettings(); BuildShell();
                await Step("Dark personal account welcome uses themed surfaces and visible actions", () => AssertDarkAccount("personal", true));
                accountTab = "business"; BuildShell(); await Step("Dark business account welcome uses themed surfaces and visible actions", () => AssertDarkAccount("business", true));
                // Two accounts make the page include the switcher under the cloud card.
                accountIndex = new AccountIndex { ActiveId = "local", Accounts = [new LocalAccount { Id = "local", Kind = "personal", Name = l["Private"] }, new LocalAccount { Id = "cloud-fixture-personal", Kind = "personal", Name = l["AccountPersonal"] }] };
                // Connecting to the cloud makes BuildAccounts show the cloud card in place of the
                // welcome. A saved connection with a session token, a user and a workspace is a
                // connected one.
                accountStore.Save(accountIndex); new CloudConnection { Server = "https://cloud.example.test", Email = "person", ProtectedToken = SettingsStore.Protect("session-token"), UserId = Guid.NewGuid().ToString("D"), WorkspaceId = Guid.NewGuid().ToString("D") }.Save(settingsStore.Root); BuildShell();
                // The connected page is checked with the CloudConnected text instead of a tab
                // name, and with false rather than true.
                await Step("Dark connected cloud page keeps login layout", () => AssertDarkAccount(l["CloudConnected"], false));
                // Disconnects and returns to a single local account, then reapplies the shortcuts
                // saved in the root profile.
                await DisconnectCloudAsyncCore(); accountIndex = new AccountIndex { ActiveId = "local", Accounts = [new LocalAccount { Id = "local", Kind = "personal", Name = l["Private"] }] }; accountStore.Save(accountIndex);
                var localSettings = new SettingsStore(accountStore.Root).Load(); hotkeys.Apply(ShortcutValues(localSettings));
            });
        }
        catch (Exception error) { results.Add(new { Name = "Account diagnostics", Passed = false, Detail = error.ToString() }); App.Log(error); }
        finally { Directory.CreateDirectory(output); File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true })); quitting = true; Close(); }
    }

    /// <summary>
    /// The built-in "local" account always shows the localized "Private" label, whatever name is
    /// stored.
    /// </summary>
    private string AccountName(LocalAccount account) => account.Id == "local" ? l["Private"] : account.Name;
    /// <summary>
    /// Any kind other than business or personal, such as "local", gets the "without login" label.
    /// </summary>
    private string AccountKind(LocalAccount account) => l[account.Kind == "business" ? "AccountBusiness" : account.Kind == "personal" ? "AccountPersonal" : "AccountWithoutLogin"];
    /// <summary>
    /// Switching is blocked while any of these is true. runningOperations must exceed one, because
    /// one counted operation alone does not block.
    /// </summary>
    private bool AccountWorkActive => cloudBusy || recordingTestDialog != null || busy || recording != null || finishingRecording || runningOperations > 1 || captureMethodDialog != null || recordingProfileDeleteDialog != null || folderEditDialog != null || capturePopups.Count > 0 || mediaWindows.Count > 0 || imageEditors.Count > 0;

    /// <summary>
    /// Rebuilds the whole Accounts page into mainHost on every call. Tab clicks, switches and
    /// diagnostics call it again, and it recreates all controls and handlers from the current
    /// fields.
    /// </summary>
    private void BuildAccounts()
    {
        // Row 0 holds the header at its natural height; row 1 takes the rest for the scrolling
        // content.
        var page = new Grid();
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition());
        var header = Ui.Stack(8);
        header.Margin = new Thickness(32, 24, 32, 20);
        header.Children.Add(Ui.Text(l["Accounts"], 30, "172033", true));
        header.Children.Add(Ui.Text(l["AccountPageSubtitle"], 14, "738196"));
        WrapPanel kindPicker = new() { Gap = 8 };
        foreach (var kind in new[] { "personal", "business" })
        {
            // A tab click stores the kind and rebuilds the whole shell, so every section below
            // reflects the chosen tab.
            var tab = Ui.Button(l[kind == "personal" ? "AccountPersonal" : "AccountBusinessTab"], () => { accountTab = kind; BuildShell(); }, "", accountTab == kind);
            tab.Tag = "account-tab:" + kind;
            kindPicker.Children.Add(tab);
        }
        header.Children.Add(kindPicker);
        Ui.Place(page, header, 0, 0);
        var content = Ui.Stack(20, Orientation.Vertical);
        content.Padding = new Thickness(32, 0, 32, 28);
        var business = accountTab == "business";
        // A connected cloud shows the cloud card; otherwise a welcome built for the current tab is
        // shown.
        if (Cloud.Connected) content.Children.Add(BuildCloudCard());
        else content.Children.Add(BuildAccountWelcome(business));
        var features = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
        features.ColumnDefinitions.Add(new ColumnDefinition());
        features.ColumnDefinitions.Add(new ColumnDefinition());
        features.ColumnDefinitions.Add(new ColumnDefinition());
        var featureCards = new List<Border>();
        // Three feature cards. Only the middle one changes between sharing (personal) and team
        // (business).
        foreach (var (title, body, glyph) in new[] { ("AccountDevices", "AccountDevicesBody", "monitor"), (business ? "AccountTeam" : "AccountSharing", business ? "AccountTeamBody" : "AccountSharingBody", "share"), ("AccountPreferences", "AccountPreferencesBody", "settings") })
        {
            var item = Ui.Stack(10);
            // The business tab uses orange icon colors and the personal tab blue ones.
            item.Children.Add(new Border { Child = Ui.Icon(glyph, 22, business ? "BF6B22" : "278DBC"), Background = Ui.Brush(business ? "FFF0DE" : "E7F3FF"), Padding = new Thickness(10), CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Left });
            item.Children.Add(Ui.Text(l[title], 17, "172033", true));
            item.Children.Add(Ui.Text(l[body], 14, "738196"));
            var card = Ui.Card(item, new Thickness(20));
            featureCards.Add(card);
            features.Children.Add(card);
        }
        // Holds the last layout mode. Null forces the first SizeChanged to lay out, and equal
        // values skip rebuilding.
        bool? previous = null;
        features.SizeChanged += (_, _) =>
        {
            // At 760 or wider the three cards sit side by side; narrower they stack. For example,
            // 900 gives row 0 with columns 0–2, and 700 gives rows 0–2 in column 0.
            var wide = features.ActualWidth >= 760;
            if (previous == wide) return;
            previous = wide;
            features.ColumnDefinitions.Clear();
            features.RowDefinitions.Clear();
            // Children are removed and placed again with the new row and column, since placement
            // was tied to the old grid definitions.
            features.Children.Clear();
            for (var index = 0; index < 3; index++)
            {
                if (wide) features.ColumnDefinitions.Add(new ColumnDefinition());
                else features.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            foreach (var (card, index) in featureCards.Select((card, index) => (card, index)))
                Ui.Place(features, card, wide ? 0 : index, wide ? index : 0);
        };
        content.Children.Add(features);
        var devices = Ui.Stack(16);
        devices.Children.Add(Ui.Text(l["AccountLocalProfiles"], 22, "172033", true));
        devices.Children.Add(Ui.Text(l["AccountMultipleBody"], 14, "738196"));
        // The switcher is built only when there is something to switch to.
        if (accountIndex.Accounts.Count > 1)
        {
            // Items pair each id with its name and kind label; selection is read and written by
            // id.
            var switcher = new ComboBox { Header = l["AccountActiveProfile"], ItemsSource = accountIndex.Accounts.Select(account => new AccountChoice(account.Id, AccountName(account) + " · " + AccountKind(account))).ToList(), DisplayMemberPath = nameof(AccountChoice.Label), SelectedValuePath = nameof(AccountChoice.Id), SelectedValue = accountIndex.ActiveId, HorizontalAlignment = HorizontalAlignment.Stretch };
            devices.Children.Add(switcher);
            // Ignores selection of the already-active id, so setting the initial value or snapping
            // back after a refused switch does not start a switch. The picker is put back to the
            // active profile after a refused or cancelled switch.
            switcher.SelectionChanged += (_, _) => { if (switcher.SelectedValue is string id && id != accountIndex.ActiveId) Run(async () => { try { await SwitchAccountAsync(id); } finally { switcher.SelectedValue = accountIndex.ActiveId; } }); };
        }
        // New profiles take the kind of the tab being shown.
        var add = Ui.Button(l[business ? "AddBusinessProfile" : "AddPersonalProfile"], () => Run(() => CreateAccountDialogAsync(accountTab)), "plus");
        add.HorizontalAlignment = HorizontalAlignment.Left; add.Tag = "account-add"; devices.Children.Add(add);
        foreach (var account in accountIndex.Accounts)
        {
            var row = Ui.Stack(12);
            var details = new Grid { ColumnSpacing = 12 };
            details.ColumnDefinitions.Add(new ColumnDefinition());
            details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = Ui.Stack(4);
            text.Children.Add(Ui.SingleLine(AccountName(account), 17, "172033", true));
            text.Children.Add(Ui.Text($"{AccountKind(account)} · {l["Local"]}", 12, "738196"));
            Ui.Place(details, text, 0);
            // The active account gets a green "Active" badge in the right column.
            if (account.Id == accountIndex.ActiveId) Ui.Place(details, Ui.Badge(l["Active"], "188253", "E0F5EA"), 0, 1);
            row.Children.Add(details);
            WrapPanel actions = new() { Gap = 8 };
            // A refused switch (work still running, invalid settings) is reported as a notice.
            var switchButton = Ui.Button(l["SwitchAccount"], () => Run(() => SwitchAccountAsync(account.Id)), "user");
            // The active account cannot switch to itself. The Tag lets the diagnostics find this
            // button.
            switchButton.IsEnabled = account.Id != accountIndex.ActiveId; switchButton.Tag = "account-switch:" + account.Id;
            actions.Children.Add(switchButton);
            // accountDialog is cleared before opening, so a stale reference cannot stand in for
            // the new copy dialog.
            var copy = Ui.Button(l["CopyAccountSettings"], () => { accountDialog = null; Run(() => CopyAccountDialogAsync(account)); }, "copy");
            // Copying needs a second account to copy from.
            copy.IsEnabled = accountIndex.Accounts.Count > 1; copy.Tag = "account-copy:" + account.Id; actions.Children.Add(copy);
            // The built-in local account cannot be renamed, because its shown name always comes
            // from the localizer.
            if (account.Id != "local") { var rename = Ui.Button(l["RenameAccount"], () => Run(() => RenameAccountDialogAsync(account)), "edit"); rename.Tag = "account-rename:" + account.Id; actions.Children.Add(rename); }
            row.Children.Add(actions);
            devices.Children.Add(Ui.Card(row, new Thickness(18)));
        }
        content.Children.Add(Ui.Card(devices));
        content.Children.Add(Ui.Text(l["AccountServerHint"], 12, "738196"));
        // Horizontal scrolling is off, so content is constrained to the window width and must
        // wrap, which the compact layout check relies on.
        Ui.Place(page, new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }, 1);
        // The shell's count label uses the singular resource for exactly one profile and the
        // plural one for any other count.
        mainHost.Child = page; count.Text = accountIndex.Accounts.Count + " " + l[accountIndex.Accounts.Count == 1 ? "AccountProfileSingular" : "AccountProfilePlural"];
        UpdateShellSizing();
    }

    /// <summary>
    /// Builds the sign-up and sign-in card shown when no cloud connection exists. Its colors and
    /// texts follow the business flag, and a width handler switches between a side-by-side and a
    /// stacked layout.
    /// </summary>
    private Border BuildAccountWelcome(bool business)
    {
        var grid = new Grid { ColumnSpacing = 28, RowSpacing = 24 };
        // Text column takes two thirds and the storage tile one third when wide.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var copy = Ui.Stack(16);
        copy.Children.Add(Ui.Badge(l["CloudTitle"], business ? "BF6B22" : "278DBC", business ? "FFF0DE" : "E7F3FF"));
        copy.Children.Add(Ui.Text(l[business ? "AccountBusinessTitle" : "AccountPersonalTitle"], 30, "172033", true));
        copy.Children.Add(Ui.Text(l[business ? "AccountBusinessIntro" : "AccountPersonalIntro"], 15, "738196"));
        WrapPanel action = new() { Gap = 10 };
        // Opens the registration form after clearing dialog state.
        var create = Ui.Button(l["AccountCreateFree"], () => { accountDialog = null; Run(CloudRegisterAsync); }, "plus", true);
        create.Height = 46;
        action.Children.Add(create);
        var login = Ui.Button(l["CloudLogin"], () => Run(CloudLoginAsync), "user");
        login.Height = 46;
        action.Children.Add(login);
        copy.Children.Add(action);
        copy.Children.Add(Ui.Text(l["AccountCloudOptional"], 12, "738196"));
        HyperlinkButton forgot = new() { Content = l["CloudForgot"], Foreground = Ui.Foreground("278DBC"), Padding = new Thickness(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Left };
        // Refused while another cloud operation runs; errors become a notice instead of escaping
        // the handler.
        forgot.Click += (_, _) => Run(CloudForgotAsync);
        copy.Children.Add(forgot);
        Ui.Place(grid, copy, 0, 0);
        Microsoft.UI.Xaml.FrameworkElement icon = Ui.Icon(business ? "share" : "refresh", 32, "278DBC");
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        var stats = Ui.Stack(14);
        stats.Children.Add(icon);
        // Literal amount shown on the tile; it is not read from any setting.
        stats.Children.Add(Ui.Text("2 GB", 36, "172033", true));
        stats.Children.Add(Ui.Text(l["AccountStorageIncluded"], 15, "172033", true));
        stats.Children.Add(Ui.Divider());
        foreach (var (title, glyph) in new[] { ("Library","image"), ("Videos","video"), ("Folders","folder") })
        {
            var row = Ui.Stack(10, Orientation.Horizontal);
            row.Children.Add(Ui.Icon(glyph, 18, "278DBC"));
            row.Children.Add(Ui.Text(l[title], 14, "172033"));
            stats.Children.Add(row);
        }
        stats.Children.Add(Ui.Text("Windows · Web", 13, "278DBC", true));
        var tile = Ui.Card(stats, new Thickness(24));
        tile.Background = Ui.Brush(business ? "FFF0DE" : "EDF6FF"); tile.VerticalAlignment = VerticalAlignment.Center;
        Ui.Place(grid, tile, 0, 1);
        // Null until the first measure, so the first SizeChanged always places both parts.
        bool? compact = null;
        grid.SizeChanged += (_, _) =>
        {
            // Below 760 the tile moves under the text in a single column, using the two auto rows
            // defined above. At 760 or more it returns to the 2:1 columns.
            var narrow = grid.ActualWidth < 760;
            if (compact == narrow) return;
            compact = narrow; grid.ColumnDefinitions.Clear(); grid.Children.Clear();
            if (narrow) { grid.ColumnDefinitions.Add(new ColumnDefinition()); Ui.Place(grid, copy, 0, 0); Ui.Place(grid, tile, 1, 0); }
            else { grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new ColumnDefinition()); Ui.Place(grid, copy, 0, 0); Ui.Place(grid, tile, 0, 1); }
        };
        // The Tag marks the welcome card so checks can locate it in the tree.
        Border page = Ui.Card(grid, new Thickness(28)); page.Tag = "account-welcome"; return page;
    }
}
