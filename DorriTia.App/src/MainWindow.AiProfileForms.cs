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
    sealed class iw
    {
        public MainWindow cwa;
        public AppSettings draft;
        public ComboBox picker;
        public AiProfile selected;
        public TextBox name;

        internal bool cwc(AiProfile p) { return p.Id == cwa.editingAiProfileId; }

        internal bool cwd(AiProfile p) { return p.Id == draft.DefaultAiProfileId; }

        internal MainWindow.AiProfileChoice cwe(AiProfile p) { return new MainWindow.AiProfileChoice(p.Id, p.Name + (p.Id == draft.DefaultAiProfileId ? " · " + cwa.l["DefaultAiProfile"] : "")); }

        internal void cwf(string id)
        {
            // Pulls edits from the current controls into the draft before BuildSettings replaces
            // them.
            cwa.collectSettingsDraft?.Invoke();
            cwa.editingAiProfileId = id;
            cwa.BuildSettings();
        }

        internal void cwg(object a, SelectionChangedEventArgs b) { if (picker.SelectedItem is MainWindow.AiProfileChoice c) cwf(c.Id); }

        internal void cwh()
        {
            cwa.collectSettingsDraft?.Invoke();
            cwa.editingAiProfileId = AiProfileStore.Add(draft, cwa.l["NewAiProfile"]).Id;
            cwa.BuildSettings();
        }

        internal void cwi()
        {
            cwa.collectSettingsDraft?.Invoke();
            cwa.editingAiProfileId = AiProfileStore.Add(draft, selected.Name + " · " + cwa.l["ProfileCopy"], selected.Options).Id;
            cwa.BuildSettings();
        }

        internal void cwj() { draft.DefaultAiProfileId = selected.Id; cwf(selected.Id); }

        public Func<Task> cwb;
        internal void cwk() { cwa.Run(cwb ??= cwl); }

        async Task cwl()
        {
            cwa.collectSettingsDraft?.Invoke();
            var dialog = new ThemedContentDialog
            {
                XamlRoot = cwa.root.XamlRoot,
                Title = cwa.l["RemoveAiProfile"],
                Content = selected.Name + "\n\n" + cwa.l["RemoveAiProfileHint"],
                PrimaryButtonText = cwa.l["RemoveAiProfile"],
                CloseButtonText = cwa.l["Cancel"]
            };
            cwa.aiProfileDeleteDialog = dialog;
            // The open dialog is exposed through aiProfileDeleteDialog and cleared in every case,
            // including cancel.
            try { if (await dialog.ShowAsync() != ContentDialogResult.Primary) return; }
            finally { cwa.aiProfileDeleteDialog = null; }
            AiProfileStore.Remove(draft, selected.Id);
            // After removal the editor falls back to the default profile.
            cwa.editingAiProfileId = draft.DefaultAiProfileId;
            cwa.BuildSettings();
        }

        /// <summary>
        /// A read-only name box never writes back into the profile.
        /// </summary>
        internal void cwm(object a, TextChangedEventArgs b) { if (!name.IsReadOnly) selected.Name = name.Text.Trim(); }

        internal bool cwn(ShortcutBinding b) { return b.AiProfileId == selected.Id; }

        internal bool cwo(CaptureMethodOptions m) { return m.AiProfileId == selected.Id; }

        internal bool cwp(CaptureAction a) { return a.Kind == "Analyze" && a.AiProfileId == selected.Id; }
    }

    sealed class ix
    {
        public ComboBox provider;
        public TextBox endpoint;
        public AiOptions editing;
        public PasswordBox key;
        public ComboBox model;
        public bool filling;
        public TextBlock status;
        public MainWindow cwq;
        public string credentialOrigin;
        public List<ScreenshotFolder> folders;
        public ComboBox rootFolder;
        public List<ScreenshotFolder> options;
        public TextBox context;

        internal string cws() { return provider.SelectedIndex == 0 ? "https://api.openai.com/v1/chat/completions" : endpoint.Text.Trim(); }

        internal void cwt()
        {
            editing.AiEndpoint = cws();
            var protectedKey = key.Password.Trim();
            // The key is compared in plain form and protected again only when it changed, so an
            // unchanged key keeps its stored value.
            if (SettingsStore.Unprotect(editing.ProtectedApiKey) != protectedKey) editing.ProtectedApiKey = SettingsStore.Protect(protectedKey);
            // An editable picker with text but no selected item holds a typed model id.
            if (model.IsEditable && model.SelectedItem is null && !string.IsNullOrWhiteSpace(model.Text)) editing.AiModel = model.Text.Trim();
        }

        internal void cwu(IEnumerable<string> ids)
        {
            // An empty AiModel means automatic choice.
            var chosen = editing.AiModel.Length > 0 ? editing.AiModel : "auto";
            var choices = new List<MainWindow.ModelChoice> { new("auto", cwq.l["AiAutoModel"]) };
            choices.AddRange(ids.Where(id => id != "auto").Distinct().Select(id => new MainWindow.ModelChoice(id, id)));
            // A saved model missing from the fetched list is still offered, marked as saved, so
            // the current choice is not lost.
            if (chosen != "auto" && !choices.Any(m => m.Id == chosen)) choices.Add(new(chosen, chosen + " (" + cwq.l["Saved"] + ")"));
            // Resetting ItemsSource raises SelectionChanged; the flag stops cwv from writing that
            // transient selection into AiModel.
            filling = true;
            model.ItemsSource = choices;
            model.SelectedValue = chosen;
            filling = false;
        }

        internal void cwv(object a, SelectionChangedEventArgs b) { if (!filling && model.SelectedItem is MainWindow.ModelChoice m) editing.AiModel = m.Id; }

        internal void cww(ComboBox a, ComboBoxTextSubmittedEventArgs b)
        {
            if (!model.IsEditable || string.IsNullOrWhiteSpace(model.Text)) return;
            editing.AiModel = model.Text.Trim();
            // An empty id list rebuilds the picker with "auto" plus the typed model as a saved
            // entry.
            cwu([]);
        }

        internal async Task cwx(bool debounce)
        {
            // Each load cancels and replaces the previous one, and the version bump makes any
            // reply still in flight count as stale.
            cwq.aiModelsCancellation?.Cancel();
            cwq.aiModelsCancellation?.Dispose();
            var cancellation = new CancellationTokenSource();
            cwq.aiModelsCancellation = cancellation;
            var version = ++cwq.aiModelsVersion;
            cwt();
            var options = AiProfileStore.Apply(cwq.settingsDraft, editing);
            cwu([]);
            // With no key the picker keeps only "auto" and any saved model, and no request is
            // made.
            if (key.Password.Trim().Length == 0) { status.Text = cwq.l["AiEnterKey"]; return; }
            status.Text = cwq.l["AiLoadingModels"];
            try
            {
                // The 750 ms wait lets keystrokes settle; cancelling during it throws
                // OperationCanceledException, which is ignored below.
                if (debounce) await Task.Delay(750, cancellation.Token);
                var found = await cwq.loadAiModels(options, cancellation.Token);
                // The settings page may have been rebuilt while the request ran, creating a new
                // model picker; a result is applied only if it is still the latest request, was
                // not cancelled and belongs to the picker on screen.
                if (version != cwq.aiModelsVersion || cancellation.IsCancellationRequested || cwq.aiModelPicker != model) return;
                // The fixed provider lists only vision-capable models; a custom endpoint keeps
                // every id it returns.
                var usable = (provider.SelectedIndex == 0 ? found.Where(AiModels.IsVisionCandidate) : (IEnumerable<string>)found).ToList();
                cwu(usable);
                string recommended;
                // An empty list makes Best throw, which shows the no-models text instead of a
                // recommendation.
                try { recommended = AiModels.Best(usable); }
                catch (InvalidOperationException) { recommended = cwq.l["AiNoModels"]; }
                status.Text = usable.Count + " " + cwq.l["AiModelsLoaded"] + " · Auto: " + recommended;
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { if (version == cwq.aiModelsVersion && !cancellation.IsCancellationRequested) status.Text = cwq.l["AiLoadFailed"] + " · " + cwq.l[exception.Message]; }
        }

        /// <summary>
        /// Remembers which origin the key was entered for, then loads models after a debounce.
        /// </summary>
        internal void cwy(object a, RoutedEventArgs b) { if (key.Password.Length > 0) credentialOrigin = ApiOrigin(cws()); cwx(true); }

        internal void cwz(object a, SelectionChangedEventArgs b)
        {
            // Index 1 is the custom provider: its endpoint is editable and a model can be typed
            // freely. Switching providers always clears the key.
            endpoint.IsEnabled = model.IsEditable = provider.SelectedIndex == 1;
            key.Password = "";
            if (provider.SelectedIndex == 0) endpoint.Text = "https://api.openai.com/v1/chat/completions";
            cwx(false);
        }

        /// <summary>
        /// Typing in the endpoint only invalidates the pending load; the next load starts when the
        /// field is committed.
        /// </summary>
        internal void cxa(object a, TextChangedEventArgs b) { cwq.aiModelsCancellation?.Cancel(); cwq.aiModelsVersion++; }

        /// <summary>
        /// A key typed for one endpoint origin is cleared when the endpoint moves to another
        /// origin, so it is not sent to the new host.
        /// </summary>
        internal void cxb(object a, RoutedEventArgs b) { if (key.Password.Length > 0 && ApiOrigin(cws()) != credentialOrigin) key.Password = ""; cwx(false); }

        internal void cxc() { cwx(false); }

        public Func<Task> cwr;
        internal void cxd() { cwq.Run(cwr ??= cxe); }

        async Task cxe()
        {
            cwt();
            var options = AiProfileStore.Apply(cwq.settingsDraft, editing);
            _ = await OpenAiAnalyzer.TestAsync(options, options.AiEndpoint, SettingsStore.Unprotect(options.ProtectedApiKey));
            cwq.ShowNotice(cwq.l["Connected"]);
        }

        internal void cxf(bool v) { editing.AutoCategorize = v; }

        internal void cxg(bool v) { editing.AiAutoFile = v; }

        internal string cxh(ScreenshotFolder f) { return MainWindow.FolderPath(f, folders); }

        internal bool cxi(ScreenshotFolder f) { return f.Id == editing.AiFolderRootId; }

        internal string cxj(ScreenshotFolder f) { return MainWindow.FolderPath(f, folders); }

        internal bool cxk(ScreenshotFolder f) { return f.Id == editing.AiFolderRootId; }

        /// <summary>
        /// Picker positions match the options list one to one; -1 means nothing is selected.
        /// </summary>
        internal void cxl(object a, SelectionChangedEventArgs b) { if (rootFolder.SelectedIndex >= 0) editing.AiFolderRootId = options[rootFolder.SelectedIndex].Id; }

        internal void cxm(bool v) { editing.AiCreateFolders = v; }

        internal void cxn(bool v) { editing.AiFolderOnlyUnfiled = v; }

        internal void cxo(int v) { editing.AiFolderMaxDepth = v; }

        internal void cxp() { cwt(); editing.AiFolderContext = context.Text.Trim(); }

        internal void cxq(object a, RoutedEventArgs b) { cwx(false); }

        /// <summary>
        /// Cancels only while this picker is still the current one.
        /// </summary>
        internal void cxr(object a, RoutedEventArgs b) { if (cwq.aiModelPicker == model) cwq.aiModelsCancellation?.Cancel(); }
    }

    sealed class ja
    {
        public HttpListener server;
        public CancellationTokenSource stop;
        public string title;

        internal async Task cxt()
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // WaitAsync lets the stop token end a pending wait; stopping the listener
                    // raises HttpListenerException, which also ends the loop.
                    var context = await server.GetContextAsync().WaitAsync(stop.Token);
                    // The page title identifies the test window, and the input holds a different
                    // URL so the check fails if a page field is read as the address.
                    var html = System.Text.Encoding.UTF8.GetBytes("<!doctype html><html><head><title>" + title + "</title></head><body><h1>DorriTia browser test</h1><p>Local test page</p><input aria-label='Address' value='https://wrong.example/form-value'><p>Page fields must not become screenshot URLs.</p></body></html>");
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.ContentLength64 = html.Length;
                    // Each request gets one response on its own connection.
                    context.Response.KeepAlive = false;
                    await context.Response.OutputStream.WriteAsync(html);
                    context.Response.Close();
                }
            }
            catch (OperationCanceledException) { }
            catch (HttpListenerException) { }
        }
    }

    // The locals that jc's methods take by reference; the decompiler dropped their declarations.
    struct jb { public string browser; }
    struct iz { public string output; }
    sealed class jc
    {
        public string app;
        public string profile;
        public nint target;
        public string url;
        public ja cxu;
        public Func<(nint, string), bool> cxv;
        public Func<(nint, string), bool> cxw;

        internal ProcessStartInfo cxx(string address, ref jb a)
        {
            var psi = new ProcessStartInfo(a.browser) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal };
            // A separate profile keeps the test browser apart from any running one; the Chromium
            // flags turn on renderer accessibility and stop background throttling so the address
            // can be read while the window is hidden.
            var arguments = app == "firefox" ? new[] { "--no-remote", "--profile", profile, "--new-window", address } : new[] { "--user-data-dir=" + profile, "--no-first-run", "--no-default-browser-check", "--force-renderer-accessibility", "--disable-background-mode", "--disable-backgrounding-occluded-windows", "--disable-renderer-backgrounding", "--disable-features=CalculateNativeWinOcclusion", "--new-window", address };
            foreach (var argument in arguments) psi.ArgumentList.Add(argument);
            return psi;
        }

        internal bool cxy((nint Handle, string Title) w) { return w.Title.StartsWith(cxu.title, StringComparison.Ordinal) && Native.ProcessName(w.Handle) == app; }

        internal void cxz(ScreenshotRecord record, ref iz a)
        {
            var libraryDirectory = Path.Combine(a.output, "url-metadata-" + app);
            // A clone is saved and then read back through a fresh store filtered by URL, so the
            // check covers save, reopen and search; Single throws if the record is missing or
            // duplicated.
            new LibraryStore(libraryDirectory).Save(Clone(record));
            var saved = new LibraryStore(libraryDirectory).Query(new LibraryFilter(url)).Single(r => r.Id == record.Id);
            if (saved.Url != url || saved.WindowTitle != record.WindowTitle) throw new Exception(app + ": source URL lost after save/reopen/search");
        }

        /// <summary>
        /// Same match as cxy but skips the first window, for finding another test window.
        /// </summary>
        internal bool cya((nint Handle, string Title) w) { return w.Handle != target && w.Title.StartsWith(cxu.title, StringComparison.Ordinal) && Native.ProcessName(w.Handle) == app; }
    }

    sealed class jd
    {
        public WindowPart rootPart;

        public jc cyb;
        internal List<WindowPart> cyc() { return WindowSelector.ReadParts(rootPart); }
    }

    sealed class je
    {
        public ConcurrentQueue<string> trace;

        public jd cyd;
        internal void cye() { BrowserUrlReader.ActivateBrowserContent(cyd.cyb.target, trace.Enqueue); BrowserUrlReader.ReadAccessibleWindow(cyd.cyb.target, trace.Enqueue); BrowserUrlReader.ReadWindow(cyd.cyb.target, trace.Enqueue); }
    }

    sealed class jg
    {
        public ConcurrentQueue<string> trace;

        public jd cyg;
        internal string cyh() { return BrowserUrlReader.ReadAccessibleWindow(cyg.cyb.target, trace.Enqueue); }
    }

    sealed class jh
    {
        public List<object> results;
        public string output;
        public MainWindow cyi;

        internal async Task cyj(string name, Func<Task> action)
        {
            // A failing check is logged and recorded, and the remaining checks still run.
            try { await action(); results.Add(new { name, passed = true }); }
            catch (Exception exception) { results.Add(new { name, passed = false, error = exception.ToString() }); App.Log(exception); }
        }

        internal async Task cyk(nint handle, string name)
        {
            // The 300 ms pause lets the new visual state render before the capture.
            await Task.Delay(300);
            var screenshot = Path.Combine(output, name + ".png");
            File.WriteAllBytes(screenshot, Array.Empty<byte>());
            await WindowCapture.SaveAsync(handle, screenshot, false);
        }

        internal bool cyl(Button b) { return AutomationProperties.GetName(b) == cyi.l["NewScreenshot"]; }
    }

    sealed class ji
    {
        public Button capture;
        public Button legacy;
        public Button nativeAccent;
        public List<(Button Button, string Before, string After)> samples;

        public CapturePopup popup;
        public jh cym;
        internal async Task cyn()
        {
            await MainWindow.MoveToStateAsync(legacy, "PointerOver");
            var before = MainWindow.Contrast(Colors.White, MainWindow.ButtonStateBackground(legacy));
            // 4.5 is the WCAG contrast minimum for normal text; this check expects the legacy
            // style against white to fall below it.
            if (before >= 4.5) throw new Exception("Legacy failure was not reproduced");
        }

        internal async Task cyo()
        {
            var missing = samples.Last().Button;
            missing.IsEnabled = true;
            missing.Background = Ui.Brush("DEEDF9");
            // After each other state, returning to Normal must restore the custom background.
            foreach (var state in new[] { "PointerOver", "Pressed", "Disabled" }) { await MainWindow.MoveToStateAsync(missing, state); await MainWindow.MoveToStateAsync(missing, "Normal"); if (MainWindow.ButtonStateBackground(missing) != Ui.Brush("DEEDF9").Color) throw new Exception("Normal state lost selected background"); }
        }
    }

    sealed class jj
    {
        public string state;

        public ji cyp;
        internal async Task cyq()
        {
            await MainWindow.MoveToStateAsync(cyp.capture, state);
            MainWindow.AssertStateChromeContrast(cyp.capture);
            if (state == "PointerOver") await cyp.cym.cyk(cyp.cym.cyi.hwnd, "toolbar-hover");
        }
    }

    sealed class jm
    {
        public string state;

        public ji cyt;
        internal async Task cyu()
        {
            await MainWindow.MoveToStateAsync(cyt.nativeAccent, state);
            // Disabled is excluded from the contrast check.
            if (state != "Disabled") MainWindow.AssertStateChromeContrast(cyt.nativeAccent);
        }
    }

    sealed class jn
    {
        public string state;

        public ji cyv;
        internal async Task cyw()
        {
            foreach (var button in cyv.popup.ActionButtons) { await MainWindow.MoveToStateAsync(button, state); MainWindow.AssertStateChromeContrast(button); }
            if (state == "PointerOver") await cyv.cym.cyk(cyv.popup.Handle, "popup-hover");
        }
    }

    sealed partial class jo
    {
        public MainWindow cyx;
        public List<MenuFlyout> keptMenus;
        public List<object> results;
        public string output;
        public Process fixture;
        public Func<(nint, string), bool> cyy;
        public Func<System.Windows.Forms.Button, bool> cyz;
        public Func<Task> cza;
        public Func<ScreenshotRecord, bool> czb;
        public Func<bool> czc;

        internal MenuFlyout czd()
        {
            var menu = cyx.BuildCaptureMenu();
            // Built menus are held in keptMenus for the whole test run.
            keptMenus.Add(menu);
            return menu;
        }

        internal async Task cze(string name, Func<Task> action) { try { await action(); results.Add(new { name, passed = true }); } catch (Exception exception) { App.Log(exception); results.Add(new { name, passed = false, error = exception.ToString() }); } }
    }
}
