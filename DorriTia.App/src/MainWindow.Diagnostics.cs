/*
 * Runs two self-test passes and writes their results under a diagnostics folder next to the
 * executable, then sets quitting and calls Close. The browser pass serves a local test page and
 * opens each installed browser on it. It checks that the URL reader and the whole-window, region
 * and window-part captures all report that exact URL, then removes the pending captures and closes
 * the browser processes. The button pass builds a grid of sample buttons, drives each through
 * Normal, PointerOver, Pressed and Disabled, checks contrast and label colours, and saves a panel
 * image per step. Both passes refuse to run unless the settings store root is the pass's own
 * profile folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;
using DorriTia.Core;
using U = Microsoft.UI.Xaml.Controls;

namespace DorriTia.App;
public sealed partial class MainWindow
{
/// <summary>
/// Entry point for the browser pass. Because it is async void, any failure is caught here and
/// written to error.txt in the output folder rather than escaping, and the finally block closes the
/// window whether the checks passed or not.
/// </summary>
internal async void RunBrowserDiagnostics()
{
    var output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "browser-storage");
    Directory.CreateDirectory(output);
    try
    {
        // The settings store root, resolved to a full path, must equal the profile folder inside
        // this pass's output folder (compared case-insensitively), so the pass runs only against
        // its own profile.
        if (!Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase))
            throw new Exception("Isolated profile required");
        // ShowMain brings the window up, and the short delay lets it appear before any browser is
        // launched over it.
        ShowMain();
        await Task.Delay(300);
        await CheckBrowserUrlsAsync(output);
    }
    catch (Exception exception) { File.WriteAllText(Path.Combine(output, "error.txt"), exception.ToString()); }
    finally { quitting = true; Close(); }
}
/// <summary>
/// Starts a local HTTP fixture, then runs checks for each browser found: URL reading, three capture
/// modes, the disabled-URL setting and, except for Firefox, a second window with the same title.
/// Any failed check throws and ends the loop, but the outer finally still stops the server and
/// writes browser-url-results.json with the reports collected so far.
/// </summary>
async Task CheckBrowserUrlsAsync(string output)
{
    // Only the browser executables present at these fixed install paths are tested, in this order.
    var browsers = new[]
    {
        @"C:\Program Files\Google\Chrome\Application\chrome.exe",
        @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
        @"C:\Program Files\Mozilla Firefox\firefox.exe"
    }.Where(File.Exists).ToArray();
    if (browsers.Length == 0) throw new Exception("Browser URL checks require Chrome or Edge");
    // Binding a listener to port 0 lets the OS pick a free loopback port, whose number is read and
    // released so the HttpListener below can use it.
    using var port = new TcpListener(IPAddress.Loopback, 0);
    port.Start();
    var number = ((IPEndPoint)port.LocalEndpoint).Port;
    port.Stop();
    using var server = new HttpListener();
    server.Prefixes.Add($"http://127.0.0.1:{number}/");
    server.Start();
    using var stop = new CancellationTokenSource();
    // A random 8-hex-character suffix makes the page title unique to this run, so a title search
    // cannot match a window left over from an earlier run.
    var title = "DorriTia URL fixture " + Guid.NewGuid().ToString("N")[..8];
    // Background serve loop that answers every request, whatever its path, with the same page
    // until stop is cancelled.
    var serve = Task.Run(async () =>
    {
        Task<HttpListenerContext>? pending = null;
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext? context = null;
            try
            {
                // The accept task is kept across timeouts and replaced only when it is null or
                // faulted. A request arriving after a 250 ms wait has lapsed is therefore still
                // picked up by the same task instead of being lost.
                if (pending == null || pending.IsFaulted) pending = server.GetContextAsync();
                // The 250 ms wait bounds how long the loop goes without checking the stop token; a
                // lapse throws TimeoutException, which is swallowed below.
                context = await pending.WaitAsync(TimeSpan.FromMilliseconds(250));
                pending = null;
                var encoded = JavaScriptEncoder.Default.Encode(title);
                // The title is also the page heading, and the page is 2500 px tall. The fixed
                // input sits above the visible area and holds the text spoofed, so a reader that
                // returned page input text instead of the address would fail the exact-URL
                // comparison.
                var buffer = System.Text.Encoding.UTF8.GetBytes("<!doctype html><style>body{height:2500px}</style><title>" + encoded + "</title><h1>" + encoded + "</h1><input style='position:fixed;top:-200px;left:0;width:10px' value='spoofed'>");
                // no-store keeps browsers from showing a cached copy of the fixture.
                context.Response.Headers.Set("Cache-Control", "no-store, max-age=0");
                context.Response.ContentType = "text/html";
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            }
            catch (TimeoutException) { }
            catch (OperationCanceledException) { }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
            finally { context?.Response.Close(); }
        }
    });
    // Holds one anonymous report per browser that passed every check; the list is serialized in
    // the final finally block.
    var reports = new List<object>();
    try
    {
        foreach (var browser in browsers)
        {
            var app = Path.GetFileNameWithoutExtension(browser);
            // The URL carries a percent-encoded ampersand inside the query plus a fragment; for
            // Chrome the query is capture=chrome%26test. Later checks demand this exact string, so
            // a reader that decodes %26 or drops #section fails.
            var url = $"http://127.0.0.1:{number}/page?capture={app}%26test#section";
            // Each browser gets a fresh profile folder with a random suffix, so no earlier session
            // state carries over.
            var profile = Path.Combine(output, "url-test-" + app + "-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(profile);
            if (app == "firefox")
                File.WriteAllText(Path.Combine(profile, "user.js"), """
                user_pref("browser.aboutwelcome.enabled", false);
                user_pref("browser.startup.homepage_override.mstone", "ignore");
                user_pref("browser.shell.checkDefaultBrowser", false);
                user_pref("termsofuse.bypassNotification", true);
                user_pref("accessibility.force_disabled", -1);
                user_pref("datareporting.policy.firstRunURL", "");
                
                """);
            var start = CreateBrowserStart(browser, profile, url);
            using var process = Process.Start(start)!;
            // Both the launched process and the process that owns the fixture window are tracked,
            // because the window may belong to a different process than the one started. All
            // tracked processes are closed in the finally block.
            var ownedProcesses = new HashSet<int> { process.Id };
            var target = nint.Zero;
            try
            {
                // Polls up to 60 times, 250 ms apart (about 15 s), for a top-level window whose
                // title contains the fixture title.
                for (var i = 0; i < 60; i++)
                {
                    target = Native.Windows(0).FirstOrDefault(window => Native.Title(window.Hwnd).Contains(title, StringComparison.OrdinalIgnoreCase)).Hwnd;
                    if (target != 0) break;
                    await Task.Delay(250);
                }
                if (target == 0) throw new Exception(app + ": test page did not open");
                ownedProcesses.Add((int)Native.ProcessId(target));
                SetWindowPos(target, -1, 0, 0, 0, 0, 0x0043);
                // Tries up to 20 times, 100 ms apart, to make the browser the foreground window.
                // The loop stops early once GetForegroundWindow reports it, but nothing fails if
                // it never does.
                for (var i = 0; i < 20; i++)
                {
                    Native.ShowWindow(target, 9);
                    Native.SetForegroundWindow(target);
                    await Task.Delay(100);
                    if (Native.GetForegroundWindow() == target) break;
                }
                await Task.Delay(300);
                var found = "";
                // Reads the URL up to 40 times, 250 ms apart, and stops at the first exact match;
                // found keeps the last reading for the error message.
                for (var i = 0; i < 40; i++) { found = await BrowserUrlReader.ReadAsync(target, Native.Title(target), app); if (found == url) break; await Task.Delay(250); }
                // On a mismatch, a diagnostic trace and a screenshot are saved beside the results
                // before the exception ends this browser's run.
                if (found != url)
                {
                    var trace = new ConcurrentQueue<string>();
                    // Diagnose runs on the thread pool with a 5 s limit. A timeout or error is
                    // added to the trace as its message, so the trace file is still written.
                    try { await Task.Run(() => BrowserUrlReader.Diagnose(target, Native.Title(target), app, trace)).WaitAsync(TimeSpan.FromSeconds(5)); } catch (Exception exception) { trace.Enqueue(exception.Message); }
                    File.WriteAllLines(Path.Combine(output, "url-test-" + app + "-trace.txt"), trace);
                    var screenshot = Path.Combine(output, "url-test-" + app + "-failed.png");
                    // An empty file is created at the screenshot path before the capture is saved
                    // there.
                    File.WriteAllBytes(screenshot, []);
                    await WindowCapture.SaveAsync(target, screenshot, false);
                    throw new Exception(app + ": full URL was not read (expected " + url + ", got " + found + ")");
                }
                var captureSettings = new AppSettings { SaveBrowserUrl = true, SaveWindowTitle = true };
                // Whole-window capture with URL and title saving on. Its URL must equal the
                // fixture URL exactly; otherwise a trace with the captured app, title and URL is
                // saved and the run fails.
                var whole = await CaptureService.CaptureAsync("fixedWindow", target, captureSettings, "");
                // The finally deletes the pending capture whether the check passes or throws, and
                // CopyVisualDiagnostics runs only after the check has passed.
                try
                {
                    if (whole?.Url != url)
                    {
                        var trace = new ConcurrentQueue<string>();
                        trace.Enqueue($"Capture app={whole?.AppName}; title={whole?.WindowTitle}; URL={whole?.Url}");
                        try { await Task.Run(() => BrowserUrlReader.Diagnose(target, Native.Title(target), app, trace)).WaitAsync(TimeSpan.FromSeconds(5)); } catch (Exception exception) { trace.Enqueue(exception.Message); }
                        File.WriteAllLines(Path.Combine(output, "url-capture-" + app + "-trace.txt"), trace);
                        throw new Exception(app + ": window capture lost its URL");
                    }
                    CopyVisualDiagnostics(whole!, output);
                }
                finally { if (whole != null) DeletePending(whole); }
                var bounds = Native.Bounds(target);
                // The region is a 160×100 pixel area offset 120 px right and 240 px down from the
                // browser's top-left corner; with bounds at (0,0) it spans (120,240) to (280,340).
                var selectedArea = new PixelArea { X = bounds.X + 120, Y = bounds.Y + 240, Width = 160, Height = 100 };
                // The handle passed here is this app's own window, not the browser's. The check
                // still requires the browser's URL and app name, so the capture has to find its
                // source window from the selected area.
                var region = await CaptureService.CaptureAsync("fixedRegion", hwnd, captureSettings, "", selectedArea);
                try
                {
                    if (region?.Url != url || region.AppName != app) throw new Exception(app + ": region used the wrong source window or URL");
                    CopyVisualDiagnostics(region!, output);
                }
                finally { if (region != null) DeletePending(region); }
                // root describes the whole browser window as the starting part for ReadParts.
                var root = new WindowPart(target, bounds, Native.Title(target), app, Native.Title(target), true, false);
                // ReadParts runs on the thread pool with a 5 s limit. Among parts larger than
                // 100×80, the one with the largest area is picked; a 1200×800 part beats a 300×200
                // one.
                var selectedPart = (await Task.Run(() => WindowSelector.ReadParts(root)).WaitAsync(TimeSpan.FromSeconds(5))).Where(part => part.Bounds.Width > 100 && part.Bounds.Height > 80).OrderByDescending(part => part.Bounds.Width * part.Bounds.Height).FirstOrDefault();
                if (selectedPart == null) throw new Exception(app + ": no selectable browser part");
                // Capturing that part, again with this app's handle, must still report the parent
                // browser's URL and app name.
                var part = await CaptureService.CaptureAsync("window", hwnd, captureSettings, "", null, selectedPart);
                try
                {
                    if (part?.Url != url || part.AppName != app) throw new Exception(app + ": selected window part lost the parent browser URL");
                    CopyVisualDiagnostics(part!, output);
                }
                finally { if (part != null) DeletePending(part); }
                // The same settings object is reused with URL saving turned off. The next capture
                // must report an empty string, and a null URL also fails this check.
                captureSettings.SaveBrowserUrl = false;
                var disabled = await CaptureService.CaptureAsync("fixedWindow", target, captureSettings, "");
                try { if (disabled?.Url != "") throw new Exception(app + ": URL setting was ignored"); }
                finally { if (disabled != null) DeletePending(disabled); }
                // Firefox skips the second-window check, and its report records
                // third_browser_window as false.
                if (app != "firefox")
                {
                    // The second page differs only in its path. Because the server returns the
                    // same page for any path, both windows get the same title and the reader must
                    // tell them apart by window rather than by title.
                    var secondUrl = url.Replace("/page?", "/second?");
                    using var second = Process.Start(CreateBrowserStart(browser, profile, secondUrl))!;
                    var secondWindow = nint.Zero;
                    for (var i = 0; i < 40; i++)
                    {
                        // Up to 40 tries, 250 ms apart, for a window with the fixture title that
                        // is not the first window.
                        secondWindow = Native.Windows(0).FirstOrDefault(window => window.Hwnd != target && Native.Title(window.Hwnd).Contains(title, StringComparison.OrdinalIgnoreCase)).Hwnd;
                        if (secondWindow != 0) break;
                        await Task.Delay(250);
                    }
                    if (secondWindow == 0) throw new Exception(app + ": second browser fixture did not open");
                    var distinct = false;
                    // Both windows must read back their own URL in the same pass, with up to 8
                    // passes 250 ms apart. The first window is read only if the second one
                    // matched.
                    for (var i = 0; i < 8 && !distinct; i++)
                    {
                        distinct = await BrowserUrlReader.ReadAsync(secondWindow, Native.Title(secondWindow), app) == secondUrl;
                        if (distinct) distinct = await BrowserUrlReader.ReadAsync(target, Native.Title(target), app) == url;
                        if (!distinct) await Task.Delay(250);
                    }
                    if (!distinct) throw new Exception(app + ": same-title browser windows were confused");
                }
                // Reached only when every check above passed for this browser.
                reports.Add(new { app, exact_url = true, parts = "Exact URL with query/fragment; whole window; selected window part; region with different initial foreground; URL disabled; page-input URL ignored", third_browser_window = app != "firefox" });
            }
            finally
            {
                // A process that is already gone makes GetProcessById throw ArgumentException and
                // is skipped. Every other process gets a close request and 3 s to exit, and is
                // then killed together with its child processes.
                foreach (var id in ownedProcesses)
                {
                    Process? owned;
                    try { owned = Process.GetProcessById(id); }
                    catch (ArgumentException) { continue; }
                    using (owned)
                    {
                        if (owned.HasExited) continue;
                        owned.CloseMainWindow();
                        try { await owned.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)); }
                        catch (TimeoutException) { owned.Kill(true); await owned.WaitForExitAsync(); }
                    }
                }
            }
        }
    }
    finally
    {
        // Cancelling the token and stopping the server end the serve loop: a pending accept fails
        // with an exception the loop swallows, and the loop then sees the cancelled token. The
        // results file is written even when a browser check threw.
        stop.Cancel();
        server.Stop();
        await serve;
        File.WriteAllText(Path.Combine(output, "browser-url-results.json"), JsonSerializer.Serialize(reports, new JsonSerializerOptions { WriteIndented = true }));
    }
}
/// <summary>
/// Entry point for the button pass. Each step's name and success go into results; a failure adds
/// one entry with the exception and stops the remaining steps. results.json is written and the
/// window closed either way.
/// </summary>
internal async void RunButtonDiagnostics()
{
    var output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "buttons");
    var results = new List<object>();
    try
    {
        // Same profile guard as the browser pass, using the buttons folder's profile; it runs
        // before the output folder is created.
        if (!Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Button diagnostics require an isolated profile.");
        Directory.CreateDirectory(output);
        // Light theme and Dutch text are fixed, and hotkeys are applied from an empty list, so
        // every run renders the same labels and colours; the sample labels below are Dutch to
        // match.
        settings.Theme = "Light";
        settings.Language = "nl";
        l.Language = "nl";
        hotkeys.Apply([]);
        // Sizes the window to 1400×900 scaled by the window's DPI; at 144 DPI the scale is 1.5,
        // giving 2100×1350 pixels.
        var scale = Native.GetDpiForWindow(hwnd) / 96.0;
        AppWindow.Resize(new SizeInt32((int)(1400 * scale), (int)(900 * scale)));
        page = "Library";
        selected = null;
        BuildShell();
        await Task.Delay(900);
        // The toolbar capture button is found by its translated automation name; Single throws if
        // there is no match or more than one.
        var capture = VisualDescendants(root).OfType<Button>().Single(button => AutomationProperties.GetName(button) == Tr("Capture screenshot"));
        // For each state, prepare puts the button into that state, waits 120 ms, then resets it to
        // Normal and enabled so the next step starts from the same look.
        foreach (var state in new[] { "Normal", "PointerOver", "Pressed", "Disabled" })
            await Capture("Screenshot toolbar: " + state, async () =>
            {
                switch (state)
                {
                    case "Normal": break;
                    case "PointerOver":
                        Native.ReleaseMouseCapture();
                        MoveCursorOver(capture);
                        capture.Focus(FocusState.Programmatic);
                        await Task.Delay(120);
                        break;
                    case "Pressed": capture.Focus(FocusState.Pointer); VisualStateManager.GoToState(capture, "Pressed", false); break;
                    default: capture.IsEnabled = false; break;
                }
                await Task.Delay(120);
                VisualStateManager.GoToState(capture, "Normal", false);
                capture.IsEnabled = true;
            });
        // Row 0 holds the kind headers and column 0 the state labels. Columns 1 to 4 each hold one
        // kind across the four state rows, and column 5 holds the two comparison buttons.
        var matrix = new Grid { ColumnSpacing = 20, RowSpacing = 22, Padding = new Thickness(28) };
        for (var item = 0; item < 6; item++) matrix.ColumnDefinitions.Add(new ColumnDefinition());
        for (var row = 0; row < 6; row++) matrix.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var states = new[] { "Normal", "PointerOver", "Pressed", "Disabled" };
        var names = new[] { "Primair", "Standaard", "Blauwe tekst", "Icoon" };
        for (var row = 0; row < 4; row++) Ui.Place(matrix, Ui.Text(states[row], 14, "172033", true), 0, row + 1);
        var samples = new List<(Button Button, string Name, string State)>();
        for (var column = 0; column < 4; column++)
        {
            var kind = names[column];
            Ui.Place(matrix, Ui.Text(kind, 14, "172033"), column + 1, 0);
            for (var row = 0; row < 4; row++)
            {
                // The column index selects which sample builder makes the button, in the same
                // order as names.
                Button button = column switch
                {
                    0 => Ui.Button("Opslaan", () => { }, "check", true),
                    1 => Ui.Button("Kopiëren", () => { }, "copy"),
                    2 => Ui.Button("Delen", () => { }, "share", false, true),
                    _ => Ui.IconButton("settings", "Instellingen", () => { })
                };
                Ui.Place(matrix, button, column + 1, row + 1);
                // samples ends with 16 entries (four kinds by four states), each remembering the
                // state it should be driven to.
                samples.Add((button, kind, states[row]));
            }
        }
        // White text on a 278DBC background serves as a known low-contrast control. Its check
        // throws if the measured contrast reaches 3, which would mean Contrast failed to flag it.
        var legacy = new Button { Content = Ui.Text("Oude knop", 14, "FFFFFF"), Background = Ui.Brush("278DBC") };
        Ui.Place(matrix, legacy, 5, 1);
        mainHost.Child = Ui.Card(matrix);
        await Task.Delay(500);
        await Capture("Regression control detects legacy hover contrast", async () =>
        {
            if (Contrast(((SolidColorBrush)legacy.Background).Color, Windows.UI.Color.FromArgb(255, 255, 255, 255)) >= 3) throw new Exception("Legacy contrast failure was not reproduced");
        });
        // The control is hidden after its check, so it does not appear in later panels.
        legacy.Visibility = Visibility.Collapsed;
        // A button using the framework's AccentButtonStyle resource, placed for comparison with
        // the app's own buttons in both themes.
        var nativeAccent = new Button
        {
            Content = new TextBlock { Text = "Inloggen" },
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Ui.Place(matrix, nativeAccent, 5, 2);
        await Task.Delay(200);
        // Each sample is driven to its own state, and its state chrome is checked for contrast
        // before the panel is saved.
        foreach (var sample in samples)
            await Capture(sample.Name + ": " + sample.State, async () =>
            {
                await MoveToStateAsync(sample.Button, sample.State);
                AssertStateChromeContrast(sample.Button);
            });
        await SavePanel(hwnd, "button-states");
        // Both themes are applied in turn, and the theme is set back to Light afterwards for the
        // remaining steps.
        foreach (var theme in new[] { "Light", "Dark" })
        {
            Ui.SetTheme(theme);
            await Task.Delay(200);
            // Only samples named Opslaan (the primary column) are checked here. Every TextBlock
            // inside the label must have a solid white foreground, so a non-solid brush also
            // fails.
            foreach (var sample in samples.Where(sample => AutomationProperties.GetName(sample.Button) == "Opslaan"))
                await Capture("White primary label " + theme + ": " + sample.State, async () =>
                {
                    await MoveToStateAsync(sample.Button, sample.State);
                    AssertStateChromeContrast(sample.Button);
                    if (VisualDescendants((DependencyObject)sample.Button.Content).OfType<TextBlock>().Any(label => (label.Foreground as SolidColorBrush)?.Color != Microsoft.UI.Colors.White))
                        throw new Exception("Primary label must stay white");
                });
            foreach (var state in states)
                await Capture("Native accent " + theme + ": " + state, async () =>
                {
                    switch (state)
                    {
                        case "Normal": break;
                        case "PointerOver":
                            Native.ReleaseMouseCapture();
                            MoveCursorOver(nativeAccent);
                            nativeAccent.Focus(FocusState.Programmatic);
                            await Task.Delay(120);
                            break;
                        case "Pressed":
                            nativeAccent.Focus(FocusState.Pointer);
                            VisualStateManager.GoToState(nativeAccent, "Pressed", false);
                            break;
                        default: nativeAccent.IsEnabled = false; break;
                    }
                    await Task.Delay(120);
                    VisualStateManager.GoToState(nativeAccent, "Normal", false);
                    nativeAccent.IsEnabled = true;
                });
            // The dark-theme panel is saved once, after all dark steps.
            if (theme == "Dark") await SavePanel(hwnd, "button-states-dark");
        }
        Ui.SetTheme("Light");
        // The capture button's background is read before hovering. Hovering must give Hover of
        // that colour, and a disable/enable round trip must restore the original exactly.
        await Capture("Selected background survives hover and disabled round trips", async () =>
        {
            var original = ((SolidColorBrush)capture.Background).Color;
            Native.ReleaseMouseCapture();
            MoveCursorOver(capture);
            capture.Focus(FocusState.Programmatic);
            await Task.Delay(120);
            if (((SolidColorBrush)capture.Background).Color != Hover(original)) throw new Exception("Hover did not change the selected background");
            capture.IsEnabled = false;
            await Task.Delay(80);
            capture.IsEnabled = true;
            await Task.Delay(120);
            if (((SolidColorBrush)capture.Background).Color != original) throw new Exception("Selected background was not restored");
        });
        // Opens a capture popup for a sample 800×600 record with Copy and Save actions. The
        // finally block closes it even when a step throws.
        var popup = new CapturePopup(new ScreenshotRecord { Title = "Voorbeeld screenshot", Width = 800, Height = 600 }, [new CaptureAction("Copy"), new CaptureAction("Save")], false, l, hwnd, (_, _) => Task.FromResult(""), 0);
        popup.Activate();
        await Task.Delay(700);
        try
        {
            foreach (var state in states)
                await Capture("Screenshot popup: " + state, async () =>
                {
                    switch (state)
                    {
                        case "Normal": break;
                        case "PointerOver":
                            Native.ReleaseMouseCapture();
                            // The cursor is placed 40 px from the popup's left edge and 36 px
                            // above its bottom edge, in the screen pixels returned by
                            // Native.Bounds.
                            Native.SetCursorPos(Native.Bounds(popup.Handle).X + 40, Native.Bounds(popup.Handle).Y + Native.Bounds(popup.Handle).Height - 36);
                            break;
                        case "Pressed":
                            Native.SetCursorPos(Native.Bounds(popup.Handle).X + 40, Native.Bounds(popup.Handle).Y + Native.Bounds(popup.Handle).Height - 36);
                            Native.SendMouse(0x0002);
                            break;
                        default: popup.Enabled = false; break;
                    }
                    await Task.Delay(120);
                    // The Pressed case sends one mouse code before the wait and another after it,
                    // and the popup is re-enabled after every state.
                    if (state == "Pressed") Native.SendMouse(0x0004);
                    popup.Enabled = true;
                });
        }
        finally { popup.Close(); }
        // Runs prepare, waits 120 ms, saves the panel under a name built from the step name, and
        // only then records success. An exception skips the record and propagates to the outer
        // catch.
        async Task Capture(string name, Func<Task> prepare)
        {
            await prepare();
            await Task.Delay(120);
            await SavePanel(hwnd, Other(Slug(name)));
            results.Add(new { name, success = true });
        }
    }
    catch (Exception exception) { results.Add(new { name = "Button diagnostics", success = false, error = exception.ToString() }); App.Log(exception); }
    // Created again here because the profile guard can throw before the first creation, which
    // would leave no folder for results.json.
    Directory.CreateDirectory(output);
    File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
    quitting = true;
    Close();
}
/// <summary>
/// Moves the mouse to the point 32×32 DIPs inside the element's top-left corner.
/// TransformToVisual(null) gives window-relative DIPs, which are scaled to physical pixels and then
/// converted from client to screen coordinates. For example, an element at (100,50) at 150% scale
/// gives (132,82) DIPs and client pixels (198,123).
/// </summary>
private void MoveCursorOver(UIElement element)
{
    var scale = Native.GetDpiForWindow(hwnd) / 96.0;
    var offset = element.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(32, 32));
    var point = new PointInt32((int)(offset.X * scale), (int)(offset.Y * scale));
    Native.ClientToScreen(hwnd, ref point);
    Native.SetCursorPos(point.X, point.Y);
}
}
