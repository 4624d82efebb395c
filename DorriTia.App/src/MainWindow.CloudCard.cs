/*
 * Handles captures and the cloud account page for the main window. Capture-menu choices become
 * either a recording or a still capture. Finished captures are copied into the library folder or
 * shown in popups, and their pending temporary files are deleted once a popup closes unsaved.
 * Cloud state is reloaded from disk on every read of Cloud. A one-minute dispatcher timer
 * refreshes support messages or auto-syncs only when nothing else is running, and cloudBusy keeps
 * login, sync and disconnect from overlapping. RunCloudDiagnostics drives the whole account flow
 * against a test server, writes results.json and then closes the window.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;
using Windows.ApplicationModel.DataTransfer;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A diagnostic dispatch delegate, when set and returning a task, replaces the real work.
    /// Otherwise a mode starting with "record" (ordinal, so case-sensitive) starts a recording and
    /// any other mode captures. Without a chosen window, the current foreground window's handle is
    /// used.
    /// </summary>
    private Task DispatchCaptureMenuAsync(CaptureMenuRequest choice) =>
        captureMenuDiagnosticDispatch?.Invoke(choice)
        ?? (choice.Mode.StartsWith("record", StringComparison.Ordinal)
            ? StartRecordingAsync(choice.Mode, choice.Window?.Handle ?? Native.GetForegroundWindow(), null, choice.Window, choice.Display)
            : CaptureAsync(choice.Mode, choice.Window?.Handle ?? Native.GetForegroundWindow(),
                chosenWindow: choice.Window, chosenDisplay: choice.Display, allDisplays: choice.AllDisplays));
    private MenuFlyout BuildCaptureMenu()
    {
        var menu = new MenuFlyout();
        // The menu is filled once now so it has items before it first opens, and is refilled on
        // every Opening so its items come from the state at that moment.
        menu.Opening += (_, _) => BuildCaptureMenuInto(menu);
        BuildCaptureMenuInto(menu);
        return menu;
    }

    /// <summary>
    /// Deep copy by JSON round trip, so only members the serializer handles survive. A null input
    /// comes back as null despite the non-null annotation.
    /// </summary>
    private static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    /// <summary>
    /// A record not yet in the library is copied to a folder chosen by the naming rules of
    /// storageSettings (or the current settings), so library.Save stores the copied path. Passing
    /// refresh false lets a caller save several records and refresh the gallery once.
    /// </summary>
    private void SaveCapture(ScreenshotRecord r, AppSettings? storageSettings = null, bool refresh = true)
    {
        if (!r.InLibrary)
        {
            var target = storageSettings ?? settings;
            var folder = FileNaming.Folder(target.StorageFolder, target.FileNaming, r);
            var path = FileNaming.Copy(r.FilePath, folder, target.FileNaming, r);
            // This must run before FilePath is reassigned, because DeletePending checks the old
            // pending path.
            DeletePending(r);
            r.FilePath = path;
        }
        library.Save(r);
        if (refresh) RefreshGallery(true);
    }

    private static void DeletePending(ScreenshotRecord r)
    {
        // The trailing separator makes the prefix match only files inside the pending folder, not
        // a sibling such as "pending2". Deletion errors are swallowed, so a locked file is simply
        // left behind.
        var pending = Path.GetFullPath(Path.Combine(SettingsStore.DefaultRoot, "pending")) + Path.DirectorySeparatorChar;
        if (!r.InLibrary && Path.GetFullPath(r.FilePath).StartsWith(pending, StringComparison.OrdinalIgnoreCase))
            try { File.Delete(r.FilePath); } catch { }
    }

    private static void CopyText(string text)
    {
        var pkg = new DataPackage();
        pkg.SetText(text);
        Clipboard.SetContent(pkg);
        // Flush keeps the text on the clipboard after the app exits.
        Clipboard.Flush();
    }

    /// <summary>
    /// Runs on the thread pool. The image is redrawn into 32-bit ARGB so every pixel is 4 bytes,
    /// then copied row by row because Stride can include padding. For a 3×2 image the buffer is 24
    /// bytes, and row y starts at y*12. The result is one "Format: text" line per barcode, or an
    /// empty string when none is found.
    /// </summary>
    internal static Task<string> ReadBarcodesAsync(string path) => Task.Run(() =>
    {
        using (var original = new System.Drawing.Bitmap(path))
        using (var bitmap = new System.Drawing.Bitmap(original.Width, original.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        {
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) graphics.DrawImageUnscaled(original, 0, 0);
            var rectangle = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(rectangle, System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
            var pixels = new byte[bitmap.Width * bitmap.Height * 4];
            try { for (var y = 0; y < bitmap.Height; y++) System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * bitmap.Width * 4, bitmap.Width * 4); }
            finally { bitmap.UnlockBits(data); }
            var reader = new ZXing.BarcodeReaderGeneric { AutoRotate = true, Options = new ZXing.Common.DecodingOptions { TryHarder = true } };
            // In memory, GDI+ 32bpp ARGB is stored as B, G, R, A bytes, which matches BGRA32.
            var results = reader.DecodeMultiple(pixels, bitmap.Width, bitmap.Height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
            return results is null ? "" : string.Join(Environment.NewLine, results.Select(x => x.BarcodeFormat + ": " + x.Text));
        }
    });

    /// <summary>
    /// The settings and popup actions are cloned, so later changes to settings don't affect an open
    /// popup. While an action runs, runningOperations is raised, which makes the cloud timer skip
    /// its tick.
    /// </summary>
    private void ShowCapturePopup(ScreenshotRecord r, AppSettings? aiSource = null, string? inheritedAiProfile = null)
    {
        aiSource = Clone(aiSource ?? settings);
        var popup = new CapturePopup(r, Clone(aiSource.PopupActions), settings.PopupPreview, new Localizer(l.Language), hwnd,
            async (action, owner) => { runningOperations++; try { return await ExecuteCaptureActionAsync(r, action, owner, aiSource, inheritedAiProfile); } finally { runningOperations--; } },
            settings.PopupAutoClose ? settings.PopupAutoCloseSeconds : 0, settings.PopupPauseOnHover);
        capturePopups.Add(popup);
        popupRecords.Add(r.Id);
        // On close, the popup stops being tracked, and DeletePending removes the temporary file
        // only if the record never reached the library.
        popup.Closed += (_, _) => { capturePopups.Remove(popup); popupRecords.Remove(r.Id); DeletePending(r); };
        popup.Activate();
    }


    /// <summary>
    /// async void, so every failure is caught below and recorded rather than thrown. The guard
    /// throws before any setting changes unless the store root is exactly the "profile" folder
    /// under the output directory. Timer and hotkeys are then disabled, and language, theme and
    /// startup are fixed so screenshots and label lookups are predictable.
    /// </summary>
    internal async void RunCloudDiagnostics()
    {
        var output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "cloud");
        var results = new List<object>();
        try
        {
            if (!Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Cloud diagnostics require an isolated profile.");
            Directory.CreateDirectory(output);
            cloudTimer?.Stop();
            hotkeys.Apply([]);
            settings.Language = "nl";
            l.Language = "nl";
            settings.Theme = "Light";
            settings.StartWithWindows = false;
            settingsStore.Save(settings);
            // The server comes from DORRITIA_CLOUD_TEST_SERVER, falling back to the local default.
            var connection = new CloudConnection { Server = Environment.GetEnvironmentVariable("DORRITIA_CLOUD_TEST_SERVER") ?? "http://127.0.0.1:8019" };
            connection.Save(settingsStore.Root);
            Navigate("Accounts");
            await Task.Delay(600);
            // Each check is recorded, and the first failure throws, which skips every later step.
            // The catch then adds the exception, and finally writes all results.
            void Check(bool ok, string name)
            {
                results.Add(new { name, ok });
                if (!ok) throw new InvalidOperationException(name);
            }
            Check(Descendants(mainHost).OfType<TextBlock>().Any(text => text.Text == l["CloudWelcome"]), "Cloud card visible without account");
            Check(Descendants(mainHost).OfType<Button>().Any(button => button.Content is string label && label == l["CloudWelcomeAction"]), "Native sign-in action available");
            var client = new CloudClient(connection);
            JsonNode login;
            try
            {
                login = await client.SendAsync(HttpMethod.Post, "auth/login",
                    new { email = "member@dorritia.test", password = Environment.GetEnvironmentVariable("DORRITIA_E2E_PASSWORD") ?? "<local-test-password>", device = "desktop", name = "Isolated cloud UI test" });
                // The token is stored only in protected form. The workspace id is taken from the
                // first workspace returned by the login response.
                connection.ProtectedToken = SettingsStore.Protect(CloudClient.Text(login, "token"));
                connection.UserId = CloudClient.Text(login["user"]!, "id");
                connection.WorkspaceId = CloudClient.Text(login["workspaces"]![0]!, "id");
                connection.Email = CloudClient.Text(login["user"]!, "email");
                connection.Save(settingsStore.Root);
            }
            finally { client.Dispose(); }
            var oldCapture = new ScreenshotRecord { Title = "Existing local capture" };
            library.Save(oldCapture);
            // The dialog task is started without awaiting, and the delay gives the dialog time to
            // appear. Hiding the dialog then acts as a cancel, which must return false and leave
            // consent unset.
            var cancelled = ChooseCloudScopeAsync(connection, settingsStore.Root, library);
            await Task.Delay(400);
            Check(accountDialog is not null, "Explicit upload scope dialog is shown");
            Check(Descendants(accountDialog!).OfType<ComboBox>().Single().SelectedIndex == 0, "Only new captures is the initial selection");
            accountDialog!.Hide();
            bool scopeDecision = await cancelled;
            Check(!scopeDecision && !connection.SyncSelectionConfirmed, "Cancelling scope grants no upload consent");
            // The first pass picks index 0 (new captures only), the second index 1 (all captures),
            // and each is confirmed through the primary button's automation peer. The capture
            // saved before connecting may upload only when "all" was chosen.
            foreach (bool all in new[] { false, true })
            {
                var choosing = ChooseCloudScopeAsync(connection, settingsStore.Root, library);
                await Task.Delay(400);
                Descendants(accountDialog!).OfType<ComboBox>().Single().SelectedIndex = all ? 1 : 0;
                var scopePath = Path.Combine(output, all ? "scope-all.png" : "scope-new.png");
                File.WriteAllBytes(scopePath, Array.Empty<byte>());
                await WindowCapture.SaveAsync(hwnd, scopePath, false);
                var scopePrimary = new ButtonAutomationPeer(Descendants(accountDialog!).OfType<Button>().Single(b => b.Name == "PrimaryButton"));
                ((IInvokeProvider)scopePrimary.GetPattern(PatternInterface.Invoke)).Invoke();
                scopeDecision = await choosing;
                Check(scopeDecision && connection.SyncSelectionConfirmed
                    && new CloudStateStore(settingsStore.Root, connection).CanUpload(oldCapture.Id) == all,
                    "Upload scope persisted from native dialog: " + (all ? "all" : "new"));
            }
            connection.Save(settingsStore.Root);
            // Setting cloudBusy imitates a running sync. DisconnectCloudAsync must then throw with
            // message "CloudSyncing" and leave the account connected. The finally clears the flag
            // even if the check fails.
            cloudBusy = true;
            try
            {
                bool blocked = false;
                try { await DisconnectCloudAsync(); }
                catch (InvalidOperationException exception) when (exception.Message == "CloudSyncing") { blocked = true; }
                Check(blocked && Cloud.Connected, "Disconnect cannot race with an active synchronization");
            }
            finally { cloudBusy = false; }
            // The shell is rebuilt per theme so both renderings are checked. A FontIcon glyph
            // longer than two characters fails the icon check.
            foreach (string theme in new[] { "Light", "Dark" })
            {
                settings.Theme = theme;
                BuildShell();
                Navigate("Accounts");
                await Task.Delay(600);
                Check(Descendants(mainHost).OfType<TextBlock>().Any(text => text.Text.Contains(l["CloudQuota"])), "Quota visible: " + theme);
                Check(Descendants(mainHost).OfType<ToggleSwitch>().Any(toggle => toggle.Header is string header && header == l["CloudAutoSync"]), "Auto sync opt-in: " + theme);
                Check(!Descendants(mainHost).OfType<FontIcon>().Any(icon => icon.Glyph.Length > 2), "Cloud icons render as paths or glyphs: " + theme);
                var path = Path.Combine(output, "account-" + theme + ".png");
                File.WriteAllBytes(path, Array.Empty<byte>());
                await WindowCapture.SaveAsync(hwnd, path, false);
            }
            client = new CloudClient(connection);
            try
            {
                // The login variable is reused for the ticket response. Setting supportTicket lets
                // the support page and the timer's support branch load this thread.
                login = await client.SendAsync(HttpMethod.Post, "support/tickets", new { subject = "Native UI support check", message = "Isolated test message; no personal captures.", category = "question" });
                supportTicket = CloudClient.Text(login, "id");
            }
            finally { client.Dispose(); }
            Navigate("CloudSupport");
            await Task.Delay(1500);
            await RefreshSupportMessagesAsync();
            Check(Descendants(mainHost).OfType<TextBlock>().Any(t => t.Text == "Isolated test message; no personal captures."), "Support thread renders server messages");
            Check(Descendants(mainHost).OfType<TextBox>().Any(t => t.PlaceholderText == l["CloudSupportReply"]), "Support reply composer available");
            var supportPath = Path.Combine(output, "support.png");
            File.WriteAllBytes(supportPath, Array.Empty<byte>());
            await WindowCapture.SaveAsync(hwnd, supportPath, false);
            client = new CloudClient(connection);
            try { await client.SendAsync(HttpMethod.Post, "auth/logout", null); }
            finally { client.Dispose(); }
            // After server logout the local token is cleared and saved. The check reloads through
            // Cloud to confirm the saved state reads as disconnected.
            connection.ProtectedToken = "";
            connection.Save(settingsStore.Root);
            Check(!Cloud.Connected, "Cloud disconnect persisted");
        }
        catch (Exception error) { App.Log(error); results.Add(new { name = error.ToString(), ok = false }); }
        finally
        {
            // The directory is created again in case the profile guard threw before the first
            // creation. quitting is set before Close so the timer tick stops scheduling work.
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results));
            quitting = true;
            Close();
        }
    }

    /// <summary>
    /// Each read loads a fresh instance from disk, so changes to one instance must be saved before
    /// other code sees them.
    /// </summary>
    private CloudConnection Cloud => CloudConnection.Load(settingsStore.Root);

    private void InitializeCloud()
    {
        cloudTimer = DispatcherQueue.CreateTimer();
        cloudTimer.Interval = TimeSpan.FromMinutes(1);
        cloudTimer.Tick += (_, _) =>
        {
            // The tick does nothing while any other operation is active. On the support page with
            // an open ticket it refreshes messages instead of syncing.
            if (cloudBusy || accountTransition || busy || recording is not null || runningOperations > 0 || quitting) return;
            if (page == "CloudSupport" && supportTicket is not null) { Run(RefreshSupportMessagesAsync); return; }
            var c = Cloud;
            if (c is not null && c.Connected && c.AutoSync) Run(() => SyncCloudAsync(false));
        };
        cloudTimer.Start();
        Closed += (_, _) => cloudTimer?.Stop();
    }

    private Border BuildCloudCard()
    {
        var c = Cloud;
        // Without a connection, the welcome card is shown, with its business variant chosen by the
        // current account tab.
        if (!c.Connected)
            return BuildAccountWelcome(accountTab == "business");
        var panel = Ui.Stack(18);
        panel.Children.Add(Ui.Badge(l["CloudConnected"], "188253", "E0F5EA"));
        panel.Children.Add(Ui.Text(l["CloudTitle"], 26, "172033", true));
        panel.Children.Add(Ui.Text(c.Email, 17, "172033", true));
        var columns = new Grid { ColumnSpacing = 24, RowSpacing = 20 };
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var quota = Ui.Stack(14);
        quota.Children.Add(Ui.Text(l["CloudFreeStorage"], 16, "172033", true));
        quota.Children.Add(Ui.Text(CloudSize(c.UsedBytes) + " / " + CloudSize(c.LimitBytes), 24, "172033", true));
        // The percentage is capped at 100, and a zero limit shows 0 instead of dividing by zero.
        // For example, 512 MB used of 1 GB gives 50.
        quota.Children.Add(new ProgressBar { Minimum = 0, Maximum = 100, Value = c.LimitBytes > 0 ? Math.Min(100, c.UsedBytes * 100d / c.LimitBytes) : 0, Height = 6 });
        quota.Children.Add(Ui.Text(l["CloudConnectedHint"], 13, "738196", false));
        if (c.LastSync is { } lastSync) quota.Children.Add(Ui.Text(l["CloudLastSync"] + ": " + lastSync.ToLocalTime().ToString("g"), 12, "738196", false));
        var quotaActions = new WrapPanel { Gap = 8 };
        quotaActions.Children.Add(Ui.Button(l["CloudSyncNow"], () => Run(() => SyncCloudAsync(true)), "refresh", true));
        quotaActions.Children.Add(Ui.Button(l["CloudOpenWeb"], () => OpenCloudWeb("/app"), "open"));
        quota.Children.Add(quotaActions);
        var quotaCard = Ui.Card(quota, new Thickness(20));
        quotaCard.Background = Ui.Brush("EDF6FF");
        Ui.Place(columns, quotaCard, 0, 0);
        var preferences = Ui.Stack(14);
        var auto = new ToggleSwitch { Header = l["CloudAutoSync"], IsOn = c.AutoSync };
        // The handler writes to the connection loaded when the card was built, saves it, then
        // applies the cloud preferences.
        auto.Toggled += (_, _) => Run(async () => { c.AutoSync = auto.IsOn; c.Save(settingsStore.Root); await ApplyCloudPreferencesAsync(); });
        preferences.Children.Add(auto);
        preferences.Children.Add(Ui.Text(l["CloudSyncHint"], 13, "738196", false));
        // The text has three states: scope not confirmed yet, all local captures, or new captures
        // only.
        preferences.Children.Add(Ui.Text(l[c.SyncSelectionConfirmed ? (c.IncludeExistingCaptures ? "CloudAllLocal" : "CloudNewOnly") : "CloudChooseScope"], 13, "738196", false));
        preferences.Children.Add(Ui.Divider());
        var prefButtons = new WrapPanel { Gap = 8 };
        prefButtons.Children.Add(Ui.Button(l["CloudSaveSettings"], () => Run(() => CloudSettingsAsync(false)), "upload"));
        prefButtons.Children.Add(Ui.Button(l["CloudLoadSettings"], () => Run(() => CloudSettingsAsync(true)), "download"));
        preferences.Children.Add(prefButtons);
        preferences.Children.Add(Ui.Text(l["CloudSafeSettings"], 12, "738196", false));
        Ui.Place(columns, preferences, 0, 1);
        // compact starts as null so the first SizeChanged always places the panel. Below 760
        // pixels wide, preferences move under the quota card (row 1, column 0); otherwise they sit
        // beside it (row 0, column 1). The layout changes only when the width crosses that
        // threshold.
        bool? compact = null;
        columns.SizeChanged += (_, e) =>
        {
            bool next = e.NewSize.Width < 760;
            if (compact == next) return;
            compact = next;
            Grid.SetColumn(preferences, next ? 0 : 1); Grid.SetRow(preferences, next ? 1 : 0);
        };
        panel.Children.Add(columns);
        panel.Children.Add(Ui.Divider());
        var actions = new WrapPanel { Gap = 8 };
        actions.Children.Add(Ui.Button(l["CloudProfile"], () => OpenCloudWeb(""), "settings"));
        actions.Children.Add(Ui.Button(l["CloudSupport"], () => Navigate("CloudSupport"), "help"));
        actions.Children.Add(Ui.Button(l["CloudLogout"], () => Run(DisconnectCloudAsync), "user"));
        panel.Children.Add(actions);
        return Ui.Card(panel, new Thickness(24));
    }

    /// <summary>
    /// 2^30 bytes is the GB threshold and 2^20 is the MB divisor. For example, 1610612736 gives
    /// "1.5 GB" and 5242880 gives "5 MB", since "0.##" drops trailing zeros.
    /// </summary>
    private static string CloudSize(long n) => n >= 1073741824 ? (n / 1073741824.0).ToString("0.##") + " GB" : (n / 1048576.0).ToString("0.##") + " MB";

    private void OpenCloudWeb(string path)
    {
        // The path is resolved against the validated origin, so "" opens the origin itself and
        // "/app" replaces any base path with "/app". The shell opens the address in the default
        // browser.
        var origin = CloudClient.ValidateServer(CloudRouting.IdentityOrigin(Cloud));
        var uri = new Uri(origin, path);
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// While cloudBusy is set, a second call returns at once. The finally clears the flag even when
    /// login fails.
    /// </summary>
    private async Task CloudLoginAsync()
    { if (cloudBusy) return; cloudBusy = true; try { await CloudLoginCoreAsync(); } finally { cloudBusy = false; } }
}
