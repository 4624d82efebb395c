/*
 * Drives the AI profile and AI connection parts of the settings page and holds helpers for in-app
 * self-tests. Profile actions first collect pending edits into the settings draft, set the
 * window's editingAiProfileId and rebuild the settings page from the draft. The connection form
 * writes its controls into the AiOptions being edited and loads the model list; a cancellation
 * source and a version counter, both kept on the window, drop any reply that has gone stale. The
 * test helpers serve a local page whose title finds browser windows, check that a captured URL
 * survives save and reload, and move buttons through visual states to check contrast. Each check
 * records a named pass or fail entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;
namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every action that changes the profile list first runs collectSettingsDraft, so edits on the
    /// current page reach the draft before BuildSettings rebuilds the page from it.
    /// </summary>
    sealed class AiProfileEditor
    {
        public MainWindow window;
        public AppSettings draft;
        public ComboBox picker;
        /// <summary>
        /// The profile the page currently shows; duplicate, make-default, remove, name edits and
        /// the Uses checks all act on it.
        /// </summary>
        public AiProfile selected;
        public TextBox name;

        internal bool IsEditingProfile(AiProfile p) { return p.Id == window.editingAiProfileId; }

        internal bool IsDefaultProfile(AiProfile p) { return p.Id == draft.DefaultAiProfileId; }

        /// <summary>
        /// The Id is kept so a picked item maps back to its profile; only the default profile's
        /// label gets " · " plus the localized DefaultAiProfile text after its name.
        /// </summary>
        internal MainWindow.AiProfileChoice ToProfileChoice(AiProfile p) { return new MainWindow.AiProfileChoice(p.Id, p.Name + (p.Id == draft.DefaultAiProfileId ? " · " + window.l["DefaultAiProfile"] : "")); }

        /// <summary>
        /// Collecting first keeps edits from the page about to be torn down; editingAiProfileId is
        /// set before BuildSettings so the rebuilt page opens on that profile.
        /// </summary>
        internal void SelectProfile(string id)
        {
            window.collectSettingsDraft?.Invoke();
            window.editingAiProfileId = id;
            window.BuildSettings();
        }

        /// <summary>
        /// Items that are not AiProfileChoice, including a null selection, are ignored.
        /// </summary>
        internal void OnProfilePicked(object a, SelectionChangedEventArgs b) { if (picker.SelectedItem is MainWindow.AiProfileChoice c) SelectProfile(c.Id); }

        internal void AddProfile()
        {
            window.collectSettingsDraft?.Invoke();
            // The new profile's Id becomes the edited one, so the rebuilt page opens on it.
            window.editingAiProfileId = AiProfileStore.Add(draft, window.l["NewAiProfile"]).Id;
            window.BuildSettings();
        }

        internal void DuplicateProfile()
        {
            window.collectSettingsDraft?.Invoke();
            // The copy takes the selected profile's Options and its name plus " · " and the
            // localized ProfileCopy text, e.g. "Work" becomes "Work · " followed by that text.
            window.editingAiProfileId = AiProfileStore.Add(draft, selected.Name + " · " + window.l["ProfileCopy"], selected.Options).Id;
            window.BuildSettings();
        }

        /// <summary>
        /// Going through SelectProfile collects edits and rebuilds, so the default marker in the
        /// picker labels moves to the new default.
        /// </summary>
        internal void MakeDefault() { draft.DefaultAiProfileId = selected.Id; SelectProfile(selected.Id); }

        public Func<Task> confirmRemoveHandler;
        /// <summary>
        /// The handler is created once and cached, so each call passes the same delegate to
        /// window.Run.
        /// </summary>
        internal void RemoveProfile() { window.Run(confirmRemoveHandler ??= ConfirmRemoveProfileAsync); }

        /// <summary>
        /// Edits are collected before the dialog so they survive the rebuild that follows a
        /// removal.
        /// </summary>
        async Task ConfirmRemoveProfileAsync()
        {
            window.collectSettingsDraft?.Invoke();
            var dialog = new ThemedContentDialog
            {
                XamlRoot = window.root.XamlRoot,
                Title = window.l["RemoveAiProfile"],
                Content = selected.Name + "\n\n" + window.l["RemoveAiProfileHint"],
                PrimaryButtonText = window.l["RemoveAiProfile"],
                CloseButtonText = window.l["Cancel"]
            };
            // The open dialog is published on the window, and the finally block clears it even
            // when ShowAsync throws.
            window.aiProfileDeleteDialog = dialog;
            // Any result other than Primary, such as Cancel, leaves the profile untouched.
            try { if (await dialog.ShowAsync() != ContentDialogResult.Primary) return; }
            finally { window.aiProfileDeleteDialog = null; }
            AiProfileStore.Remove(draft, selected.Id);
            // After removal the page opens on whatever default id the draft holds once Remove has
            // run.
            window.editingAiProfileId = draft.DefaultAiProfileId;
            window.BuildSettings();
        }

        /// <summary>
        /// Edits are ignored while the box is read-only; the name is stored trimmed, so "  Work "
        /// becomes "Work".
        /// </summary>
        internal void OnNameChanged(object a, TextChangedEventArgs b) { if (!name.IsReadOnly) selected.Name = name.Text.Trim(); }

        internal bool ShortcutUsesProfile(ShortcutBinding b) { return b.AiProfileId == selected.Id; }

        internal bool MethodUsesProfile(CaptureMethodOptions m) { return m.AiProfileId == selected.Id; }

        /// <summary>
        /// Only Analyze actions count as using a profile; other action kinds are ignored even when
        /// their AiProfileId matches.
        /// </summary>
        internal bool ActionUsesProfile(CaptureAction a) { return a.Kind == "Analyze" && a.AiProfileId == selected.Id; }
    }

    /// <summary>
    /// Binds the provider, endpoint, key and model controls, plus the AI filing options, to the
    /// AiOptions in editing.
    /// </summary>
    sealed class AiConnectionForm
    {
        public ComboBox provider;
        public TextBox endpoint;
        public AiOptions editing;
        public PasswordBox key;
        public ComboBox model;
        public bool filling;
        public TextBlock status;
        public MainWindow window;
        /// <summary>
        /// The origin the key was entered for; when the endpoint's origin later differs, the key is
        /// cleared.
        /// </summary>
        public string credentialOrigin;
        public List<ScreenshotFolder> folders;
        public ComboBox rootFolder;
        public List<ScreenshotFolder> options;
        public TextBox context;

        /// <summary>
        /// Provider index 0 always uses the fixed OpenAI chat-completions endpoint, whatever the
        /// text box holds; any other index uses the trimmed endpoint text.
        /// </summary>
        internal string EndpointUrl() { return provider.SelectedIndex == 0 ? "https://api.openai.com/v1/chat/completions" : endpoint.Text.Trim(); }

        /// <summary>
        /// Runs before every model load, connection test and draft collection, so each one sees the
        /// current control values.
        /// </summary>
        internal void CollectConnection()
        {
            editing.AiEndpoint = EndpointUrl();
            var protectedKey = key.Password.Trim();
            // The key is protected again only when its text differs from what the stored value
            // unprotects to, so an unchanged key keeps its stored form.
            if (SettingsStore.Unprotect(editing.ProtectedApiKey) != protectedKey) editing.ProtectedApiKey = SettingsStore.Protect(protectedKey);
            // A typed name is taken only from an editable picker with non-blank text and no
            // selected item; otherwise AiModel keeps the value set by OnModelSelected.
            if (model.IsEditable && model.SelectedItem is null && !string.IsNullOrWhiteSpace(model.Text)) editing.AiModel = model.Text.Trim();
        }

        internal void FillModelPicker(IEnumerable<string> ids)
        {
            // An empty AiModel is shown as the "auto" entry.
            var chosen = editing.AiModel.Length > 0 ? editing.AiModel : "auto";
            var choices = new List<MainWindow.ModelChoice> { new("auto", window.l["AiAutoModel"]) };
            // "auto" always comes first with its localized label; incoming ids lose "auto" and
            // duplicates, so ["m1","auto","m1"] gives auto, m1.
            choices.AddRange(ids.Where(id => id != "auto").Distinct().Select(id => new MainWindow.ModelChoice(id, id)));
            // A saved model missing from the list is appended with the localized Saved marker, so
            // the current choice stays selectable even before any load.
            if (chosen != "auto" && !choices.Any(m => m.Id == chosen)) choices.Add(new(chosen, chosen + " (" + window.l["Saved"] + ")"));
            // Resetting ItemsSource raises SelectionChanged; the flag stops OnModelSelected from writing that
            // transient selection into AiModel.
            filling = true;
            model.ItemsSource = choices;
            model.SelectedValue = chosen;
            filling = false;
        }

        internal void OnModelSelected(object a, SelectionChangedEventArgs b) { if (!filling && model.SelectedItem is MainWindow.ModelChoice m) editing.AiModel = m.Id; }

        internal void OnModelSubmitted(ComboBox a, ComboBoxTextSubmittedEventArgs b)
        {
            if (!model.IsEditable || string.IsNullOrWhiteSpace(model.Text)) return;
            editing.AiModel = model.Text.Trim();
            // Refilling with no ids makes the typed name show up as the saved entry and stay
            // selected.
            FillModelPicker([]);
        }

        /// <summary>
        /// Each call cancels the previous request and bumps aiModelsVersion; results apply only
        /// when the version still matches, the token is not cancelled and this form's picker is
        /// still the window's aiModelPicker.
        /// </summary>
        internal async Task LoadModelsAsync(bool debounce)
        {
            window.aiModelsCancellation?.Cancel();
            window.aiModelsCancellation?.Dispose();
            var cancellation = new CancellationTokenSource();
            window.aiModelsCancellation = cancellation;
            var version = ++window.aiModelsVersion;
            CollectConnection();
            // Options are merged from the settings draft and this profile, so the request uses the
            // values just collected.
            var options = AiProfileStore.Apply(window.settingsDraft, editing);
            // The picker is reset to auto plus the saved model before any network call.
            FillModelPicker([]);
            // With no key, no request is made and the status asks for one.
            if (key.Password.Trim().Length == 0) { status.Text = window.l["AiEnterKey"]; return; }
            status.Text = window.l["AiLoadingModels"];
            try
            {
                // A newer call cancels this token during the 750 ms wait, and the resulting
                // OperationCanceledException is swallowed below.
                if (debounce) await Task.Delay(750, cancellation.Token);
                var found = await window.loadAiModels(options, cancellation.Token);
                if (version != window.aiModelsVersion || cancellation.IsCancellationRequested || window.aiModelPicker != model) return;
                // For provider 0 only vision candidates are kept; other providers show every
                // returned id.
                var usable = (provider.SelectedIndex == 0 ? found.Where(AiModels.IsVisionCandidate) : (IEnumerable<string>)found).ToList();
                FillModelPicker(usable);
                string recommended;
                // If Best throws InvalidOperationException, the status shows the localized
                // no-models text instead of a model name.
                try { recommended = AiModels.Best(usable); }
                catch (InvalidOperationException) { recommended = window.l["AiNoModels"]; }
                // Produces e.g. "12 " plus the loaded text, then " · Auto: " and the recommended
                // model.
                status.Text = usable.Count + " " + window.l["AiModelsLoaded"] + " · Auto: " + recommended;
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { if (version == window.aiModelsVersion && !cancellation.IsCancellationRequested) status.Text = window.l["AiLoadFailed"] + " · " + window.l[exception.Message]; }
        }

        /// <summary>
        /// Entering a key records the current endpoint's origin; the debounced load restarts its
        /// wait on each keystroke.
        /// </summary>
        internal void OnKeyChanged(object a, RoutedEventArgs b) { if (key.Password.Length > 0) credentialOrigin = ApiOrigin(EndpointUrl()); LoadModelsAsync(true); }

        internal void OnProviderChanged(object a, SelectionChangedEventArgs b)
        {
            // Index 1 enables the endpoint box and typed model names; index 0 disables both.
            endpoint.IsEnabled = model.IsEditable = provider.SelectedIndex == 1;
            // The key is cleared on every provider switch.
            key.Password = "";
            if (provider.SelectedIndex == 0) endpoint.Text = "https://api.openai.com/v1/chat/completions";
            LoadModelsAsync(false);
        }

        /// <summary>
        /// While the endpoint is typed, the pending load is cancelled and the version bumped so
        /// in-flight replies are discarded; the reload waits for focus loss.
        /// </summary>
        internal void OnEndpointTextChanged(object a, TextChangedEventArgs b) { window.aiModelsCancellation?.Cancel(); window.aiModelsVersion++; }

        /// <summary>
        /// If the endpoint's origin no longer matches where the key was entered, the key is cleared
        /// before reloading.
        /// </summary>
        internal void OnEndpointLostFocus(object a, RoutedEventArgs b) { if (key.Password.Length > 0 && ApiOrigin(EndpointUrl()) != credentialOrigin) key.Password = ""; LoadModelsAsync(false); }

        internal void ReloadModels() { LoadModelsAsync(false); }

        public Func<Task> testConnectionHandler;
        internal void TestConnection() { window.Run(testConnectionHandler ??= TestConnectionAsync); }

        async Task TestConnectionAsync()
        {
            CollectConnection();
            var options = AiProfileStore.Apply(window.settingsDraft, editing);
            // The returned value is discarded; a failure propagates to window.Run and only success
            // shows the Connected notice.
            _ = await OpenAiAnalyzer.TestAsync(options, options.AiEndpoint, SettingsStore.Unprotect(options.ProtectedApiKey));
            window.ShowNotice(window.l["Connected"]);
        }

        internal void SetAutoCategorize(bool v) { editing.AutoCategorize = v; }

        internal void SetAutoFile(bool v) { editing.AiAutoFile = v; }

        internal string FolderSortKey(ScreenshotFolder f) { return MainWindow.FolderPath(f, folders); }

        internal bool IsRootFolder(ScreenshotFolder f) { return f.Id == editing.AiFolderRootId; }

        internal string FolderLabel(ScreenshotFolder f) { return MainWindow.FolderPath(f, folders); }

        internal bool IsSelectedRoot(ScreenshotFolder f) { return f.Id == editing.AiFolderRootId; }

        /// <summary>
        /// options is indexed in step with rootFolder's items; index -1 (no selection) leaves the
        /// root unchanged.
        /// </summary>
        internal void OnRootFolderChanged(object a, SelectionChangedEventArgs b) { if (rootFolder.SelectedIndex >= 0) editing.AiFolderRootId = options[rootFolder.SelectedIndex].Id; }

        internal void SetCreateFolders(bool v) { editing.AiCreateFolders = v; }

        internal void SetOnlyUnfiled(bool v) { editing.AiFolderOnlyUnfiled = v; }

        internal void SetMaxDepth(int v) { editing.AiFolderMaxDepth = v; }

        /// <summary>
        /// Draft collection also stores the trimmed folder context.
        /// </summary>
        internal void CollectDraft() { CollectConnection(); editing.AiFolderContext = context.Text.Trim(); }

        internal void OnModelPickerLoaded(object a, RoutedEventArgs b) { LoadModelsAsync(false); }

        /// <summary>
        /// Cancels only while this picker is still the window's active one, so unloading an old
        /// page cannot stop a newer load.
        /// </summary>
        internal void OnModelPickerUnloaded(object a, RoutedEventArgs b) { if (window.aiModelPicker == model) window.aiModelsCancellation?.Cancel(); }
    }

    /// <summary>
    /// Answers every request with the same page, whose title is title, until stop is cancelled.
    /// </summary>
    sealed class BrowserTestPageServer
    {
        public HttpListener server;
        public CancellationTokenSource stop;
        public string title;

        internal async Task ServeAsync()
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // WaitAsync lets stop end the wait for a request; cancellation and listener
                    // errors end the loop without rethrowing.
                    var context = await server.GetContextAsync().WaitAsync(stop.Token);
                    // The page holds an address-labelled input with a different URL, so a reader
                    // that takes page fields instead of the browser address fails the check.
                    var html = System.Text.Encoding.UTF8.GetBytes("<!doctype html><html><head><title>" + title + "</title></head><body><h1>DorriTia browser test</h1><p>Local test page</p><input aria-label='Address' value='https://wrong.example/form-value'><p>Page fields must not become screenshot URLs.</p></body></html>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.ContentLength64 = html.Length;
                    // The connection is not kept alive, and each response is closed after its
                    // single write.
                    context.Response.KeepAlive = false;
                    await context.Response.OutputStream.WriteAsync(html);
                    context.Response.Close();
                }
            }
            catch (OperationCanceledException) { }
            catch (HttpListenerException) { }
        }
    }

    // The locals that BrowserUrlCheck's methods take by reference; the decompiler dropped their declarations.
    struct BrowserPathRef { public string browser; }
    struct OutputPathRef { public string output; }
    /// <summary>
    /// One browser run: target is the test window's handle and url the address the capture must
    /// record.
    /// </summary>
    sealed class BrowserUrlCheck
    {
        public string app;
        public string profile;
        public nint target;
        public string url;
        public BrowserTestPageServer pageServer;
        public Func<(nint, string), bool> isTestWindowCache;
        public Func<(nint, string), bool> isOtherTestWindowCache;

        internal ProcessStartInfo CreateStartInfo(string address, ref BrowserPathRef a)
        {
            var psi = new ProcessStartInfo(a.browser) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal };
            // Firefox gets an isolated profile via --no-remote; other browsers get a user data dir
            // plus flags that force renderer accessibility and turn off background and occlusion
            // throttling.
            var arguments = app == "firefox" ? new[] { "--no-remote", "--profile", profile, "--new-window", address } : new[] { "--user-data-dir=" + profile, "--no-first-run", "--no-default-browser-check", "--force-renderer-accessibility", "--disable-background-mode", "--disable-backgrounding-occluded-windows", "--disable-renderer-backgrounding", "--disable-features=CalculateNativeWinOcclusion", "--new-window", address };
            foreach (var argument in arguments) psi.ArgumentList.Add(argument);
            return psi;
        }

        /// <summary>
        /// A prefix match, so text after the page title still matches; the owning process name must
        /// equal app.
        /// </summary>
        internal bool IsTestWindow((nint Handle, string Title) w) { return w.Title.StartsWith(pageServer.title, StringComparison.Ordinal) && Native.ProcessName(w.Handle) == app; }

        internal void VerifyUrlSurvivesReopen(ScreenshotRecord record, ref OutputPathRef a)
        {
            // Each browser gets its own library directory under the output path.
            var libraryDirectory = Path.Combine(a.output, "url-metadata-" + app);
            new LibraryStore(libraryDirectory).Save(Clone(record));
            // A second store instance reads the record back; Single throws when the URL filter
            // finds no record, or more than one, with that Id.
            var saved = new LibraryStore(libraryDirectory).Query(new LibraryFilter(url)).Single(r => r.Id == record.Id);
            if (saved.Url != url || saved.WindowTitle != record.WindowTitle) throw new Exception(app + ": source URL lost after save/reopen/search");
        }

        /// <summary>
        /// Same match as IsTestWindow but skips the first window, for finding another test window.
        /// </summary>
        internal bool IsOtherTestWindow((nint Handle, string Title) w) { return w.Handle != target && w.Title.StartsWith(pageServer.title, StringComparison.Ordinal) && Native.ProcessName(w.Handle) == app; }
    }

    /// <summary>
    /// Ties the root window part to the URL check so readers can reach the target window.
    /// </summary>
    sealed class WindowPartsScope
    {
        public WindowPart rootPart;

        public BrowserUrlCheck urlCheck;
        internal List<WindowPart> ReadParts() { return WindowSelector.ReadParts(rootPart); }
    }

    sealed class BrowserAddressTrace
    {
        public ConcurrentQueue<string> trace;

        public WindowPartsScope partsScope;
        /// <summary>
        /// The three readers run in turn on the same target and all write into the one queue, so
        /// the trace shows what each reader saw.
        /// </summary>
        internal void ReadAllAddresses() { BrowserUrlReader.ActivateBrowserContent(partsScope.urlCheck.target, trace.Enqueue); BrowserUrlReader.ReadAccessibleWindow(partsScope.urlCheck.target, trace.Enqueue); BrowserUrlReader.ReadWindow(partsScope.urlCheck.target, trace.Enqueue); }
    }

    sealed class AccessibleAddressRead
    {
        public ConcurrentQueue<string> trace;

        public WindowPartsScope partsScope;
        /// <summary>
        /// Runs only the accessibility reader, returning its address while still tracing.
        /// </summary>
        internal string ReadAccessibleAddress() { return BrowserUrlReader.ReadAccessibleWindow(partsScope.urlCheck.target, trace.Enqueue); }
    }

    /// <summary>
    /// Collects named pass or fail entries for the contrast run; a failure is logged with full
    /// exception text and the run goes on.
    /// </summary>
    sealed class ContrastTestRun
    {
        public List<object> results;
        public string output;
        public MainWindow window;

        internal async Task RunCheckAsync(string name, Func<Task> action)
        {
            // A throwing check becomes a failed entry instead of stopping later checks.
            try { await action(); results.Add(new { name, passed = true }); }
            catch (Exception exception) { results.Add(new { name, passed = false, error = exception.ToString() }); App.Log(exception); }
        }

        internal async Task SaveScreenshotAsync(nint handle, string name)
        {
            // Waits 300 ms after the last state change before capturing.
            await Task.Delay(300);
            var screenshot = Path.Combine(output, name + ".png");
            // The target file is created empty before the capture writes to that path.
            File.WriteAllBytes(screenshot, Array.Empty<byte>());
            await WindowCapture.SaveAsync(handle, screenshot, false);
        }

        /// <summary>
        /// Matches by automation name against localized text, so the result depends on the current
        /// language.
        /// </summary>
        internal bool IsNewScreenshotButton(Button b) { return AutomationProperties.GetName(b) == window.l["NewScreenshot"]; }
    }

    /// <summary>
    /// Shared buttons, samples, popup and run used by the per-state check classes through their
    /// checks field.
    /// </summary>
    sealed class ButtonStateChecks
    {
        public Button capture;
        public Button legacy;
        public Button nativeAccent;
        public List<(Button Button, string Before, string After)> samples;

        public CapturePopup popup;
        public ContrastTestRun run;
        internal async Task VerifyLegacyContrastFailsAsync()
        {
            await MainWindow.MoveToStateAsync(legacy, "PointerOver");
            var before = MainWindow.Contrast(Colors.White, MainWindow.ButtonStateBackground(legacy));
            // Passes only when white on the legacy hover background is below 4.5:1, the WCAG AA
            // text ratio; 4.5 or more means the old failure was not reproduced.
            if (before >= 4.5) throw new Exception("Legacy failure was not reproduced");
        }

        internal async Task VerifyCustomBackgroundRestoredAsync()
        {
            // Uses the last sample button and enables it so it can enter every state.
            var missing = samples.Last().Button;
            missing.IsEnabled = true;
            missing.Background = Ui.Brush("DEEDF9");
            // After each of the three states, returning to Normal must restore the custom
            // background colour exactly, or the check throws.
            foreach (var state in new[] { "PointerOver", "Pressed", "Disabled" }) { await MainWindow.MoveToStateAsync(missing, state); await MainWindow.MoveToStateAsync(missing, "Normal"); if (MainWindow.ButtonStateBackground(missing) != Ui.Brush("DEEDF9").Color) throw new Exception("Normal state lost selected background"); }
        }
    }

    sealed class ToolbarStateCheck
    {
        public string state;

        public ButtonStateChecks checks;
        internal async Task VerifyStateAsync()
        {
            await MainWindow.MoveToStateAsync(checks.capture, state);
            MainWindow.AssertStateChromeContrast(checks.capture);
            // Only the hover state saves a screenshot, of the main window.
            if (state == "PointerOver") await checks.run.SaveScreenshotAsync(checks.run.window.hwnd, "toolbar-hover");
        }
    }

    sealed class NativeAccentStateCheck
    {
        public string state;

        public ButtonStateChecks checks;
        internal async Task VerifyStateAsync()
        {
            await MainWindow.MoveToStateAsync(checks.nativeAccent, state);
            // Disabled is the only state whose contrast is not asserted.
            if (state != "Disabled") MainWindow.AssertStateChromeContrast(checks.nativeAccent);
        }
    }

    sealed class PopupStateCheck
    {
        public string state;

        public ButtonStateChecks checks;
        internal async Task VerifyStateAsync()
        {
            // Every popup action button is moved to the same state and checked.
            foreach (var button in checks.popup.ActionButtons) { await MainWindow.MoveToStateAsync(button, state); MainWindow.AssertStateChromeContrast(button); }
            if (state == "PointerOver") await checks.run.SaveScreenshotAsync(checks.popup.Handle, "popup-hover");
        }
    }

    sealed partial class CaptureMenuRun
    {
        public MainWindow window;
        /// <summary>
        /// Each built menu is added here, so the run keeps a reference to it.
        /// </summary>
        public List<MenuFlyout> keptMenus;
        public List<object> results;
        public string output;
        public Process fixture;
        public Func<(nint, string), bool> ownedByFixtureCache;
        public Func<System.Windows.Forms.Button, bool> cyz;
        public Func<Task> cza;
        public Func<ScreenshotRecord, bool> inStorageCache;
        public Func<bool> czc;

        internal MenuFlyout BuildKeptMenu()
        {
            var menu = window.BuildCaptureMenu();
            keptMenus.Add(menu);
            return menu;
        }

        /// <summary>
        /// Same recording as ContrastTestRun, except the exception is logged before the entry is
        /// added.
        /// </summary>
        internal async Task RunCheckAsync(string name, Func<Task> action) { try { await action(); results.Add(new { name, passed = true }); } catch (Exception exception) { App.Log(exception); results.Add(new { name, passed = false, error = exception.ToString() }); } }
    }
}
