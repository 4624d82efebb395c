/*
 * Builds the capture flyout and drives capture through it, and also holds a per-mode settings
 * dialog and self-checks for capture sources. `CaptureMenuBuilder.Rebuild` lists the top-level
 * windows and then fills the flyout with display, window, region, recording, method-settings and
 * import entries. Each capture entry stores a `CaptureMenuRequest` in its `Tag` and fires it when
 * clicked. `CaptureSourceChecks` sends such requests to `DispatchCaptureMenuAsync` and then
 * compares what lands in the library against the source it chose. `MethodSettingsDialog` edits one
 * mode's `CaptureMethodOptions` and commits a cloned settings object on save.
 */
using DorriTia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorriTia.App;
public sealed partial class MainWindow : Window
{
    sealed partial class CaptureSourceChecks
    {

        /// <summary>
        /// Minimizes the target first, so a window capture must restore it before shooting. The
        /// record's size must equal the window's bounds read after the capture. A second capture
        /// names a display while `AllMonitors` is on and must come out at that display's size only,
        /// so an explicit display outranks the setting.
        /// </summary>
        internal async Task ModesAsync()
        {
            Native.ShowWindow(target.Item1, Native.SW_MINIMIZE);
            await harness.window.DispatchCaptureMenuAsync(new("window", choice));
            Assert(!Native.IsIconic(target.Item1), "Selected minimized window not restored");
            var service = harness.window.library;
            var record = service.Query(new LibraryFilter()).First();
            var bounds = Native.Bounds(target.Item1);
            Assert(record.WindowTitle == target.Item2 && record.AppName=="powershell" && record.Width == bounds.Width && record.Height == bounds.Height, "Wrong window captured");
            var display = System.Windows.Forms.Screen.AllScreens[0].DeviceName; harness.window.settings.AllMonitors = true;
            await harness.window.DispatchCaptureMenuAsync(new("screen", null, display));
            record = service.Query(new LibraryFilter()).First(); var displayBounds = CaptureDisplayBounds(display);
            Assert(record.Width == displayBounds.Width && record.Height == displayBounds.Height, "Explicit display ignored all-monitor override");
        }

        /// <summary>
        /// A 100 ms WinForms timer polls the open forms during the scroll dispatch. It closes any
        /// window picker with Cancel and notes that it appeared, and presses Save in the scroll
        /// dialog once it is idle and has frames. The check passes only if the scroll dialog showed
        /// up and the picker never did.
        /// </summary>
        internal async Task DirectScrollAsync()
        {
            bool sawScroll = false, sawPicker = false;
            System.Windows.Forms.Timer timer = new() { Interval = 100 };
            try
            {
                timer.Tick += (_, _) =>
                {
                    // Iterates a copy, because closing a form inside the loop would otherwise run
                    // against the live `OpenForms` collection.
                    foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray())
                    {
                        if (form is WindowSelector)
                        {
                            sawPicker = true;
                            form.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                            form.Close();
                        }
                        if (form is ScrollCaptureDialog dialog)
                        {
                            sawScroll = true;
                            // The Save button is found by its localized text, and `Single` throws
                            // unless there is exactly one panel and one matching button.
                            if (!dialog.DiagnosticBusy && dialog.DiagnosticFrameCount > 0) dialog.Controls.OfType<System.Windows.Forms.FlowLayoutPanel>().Single().Controls.OfType<System.Windows.Forms.Button>().Single(i => i.Text == harness.window.l["Save"]).PerformClick();
                        }
                    }
                };
                timer.Start();
                await harness.window.DispatchCaptureMenuAsync(new("scroll", choice));
                Assert(sawScroll && !sawPicker, $"Direct scrolling failed: scroll={sawScroll}, picker={sawPicker}");
                Assert(harness.window.library.Query(new LibraryFilter()).First().WindowTitle == target.Item2, "Scrolling result was not saved with selected source metadata");
            }
            finally { timer.Dispose(); }
        }

        /// <summary>
        /// Records the window for about 1.4 s, stops, then waits with a 50000 limit until the
        /// recording is gone and finishing is over. Exactly one video must exist under the storage
        /// folder, with the chosen title and app and longer than 0.5 s.
        /// </summary>
        internal async Task RecordingAsync()
        {
            await harness.window.DispatchCaptureMenuAsync(new("recordWindow", choice)); Assert(harness.window.recording!=null, "Direct recording did not start"); await Task.Delay(1400); harness.window.StopRecording(); await WaitForAsync(()=>harness.window.recording==null && !harness.window.finishingRecording, 50000);
            var record = harness.window.library.Query(new LibraryFilter { MediaKind="video" }).Single(v=>v.FilePath.StartsWith(harness.window.settings.StorageFolder)); Assert(record.WindowTitle==target.Item2 && record.AppName=="powershell" && record.DurationSeconds>0.5, "Wrong video source recorded");
            // Iterates a copy of the popup collection while closing each popup.
            foreach (var popup in harness.window.capturePopups.ToArray()) popup.Close();
        }

        /// <summary>
        /// Three isolation checks. A choice whose process id is off by one must fail validation,
        /// and an unknown display name must throw. After the second window is closed, it must
        /// vanish from a rebuilt menu, and a direct request for it must throw instead of capturing
        /// something else.
        /// </summary>
        internal async Task ClosedWindowAsync()
        {
            bool mismatchIsolated=false; try { (choice with { ProcessId = choice.ProcessId + 1u }).Validate(); } catch (InvalidOperationException) { mismatchIsolated=true; } Assert(mismatchIsolated, "Mismatched source process accepted");
            bool badDisplayIsolated=false; try { CaptureDisplayBounds("not-a-connected-display"); } catch (InvalidOperationException) { badDisplayIsolated=true; } Assert(badDisplayIsolated, "Missing display accepted");
            // `WM_CLOSE` only asks the window to close, so the check waits until the handle is no
            // longer a window.
            Native.SendMessage(beta.Item1, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); await WaitForAsync(() => !Native.IsWindow(beta.Item1), 10000);
            var removedItems=FindSubMenu(harness.CreateCaptureFlyout(), "window").Items.OfType<MenuFlyoutItem>().Where(i=>i.Tag is CaptureMenuRequest { Window: CaptureWindowChoice w } && w.Handle==beta.Item1); Assert(!removedItems.Any(), "Closed window still listed"); bool directIsolated=false; try { await harness.window.DispatchCaptureMenuAsync(new("window", new CaptureWindowChoice(beta.Item1,(uint)harness.fixture!.Id,beta.Item2,"powershell"))); } catch (InvalidOperationException) { directIsolated=true; } Assert(directIsolated, "Closed window silently fell back to another source");
        }
    }
    /// <summary>
    /// Handlers for the per-mode settings dialog. The two check handlers enable or disable the
    /// override fields, and each setter writes straight into `options`, which `Save` later
    /// validates and copies.
    /// </summary>
    class MethodSettingsDialog
    {
        public Microsoft.UI.Xaml.Controls.CheckBox defaults=null!;
        public Microsoft.UI.Xaml.Controls.ContentControl fieldsHost=null!;
        public Microsoft.UI.Xaml.Controls.TextBlock error=null!;
        public MainWindow owner=null!;
        public string mode=null!;
        public CaptureMethodOptions options=null!;
        internal void Defaults(object a,RoutedEventArgs b)=>fieldsHost.IsEnabled=false;
        internal void Override(object a,RoutedEventArgs b)=>fieldsHost.IsEnabled=true;
        internal void Recording(string id)=>options.RecordingProfileId=id;
        internal void Delay(int v)=>options.DelaySeconds=v;
        internal void Cursor(bool v)=>options.IncludeCursor=v;
        internal void Monitors(bool v)=>options.AllMonitors=v;
        internal void Ai(string id)=>options.AiProfileId=id;
        internal void Title(bool v)=>options.SaveWindowTitle=v;
        internal void Url(bool v)=>options.SaveBrowserUrl=v;
        /// <summary>
        /// Works on a clone, and assigns `owner.settings` only after the store has saved it, so any
        /// failure leaves the in-memory settings untouched. Any exception cancels the dialog close
        /// and shows its message in place.
        /// </summary>
        internal void Save(ContentDialog _,ContentDialogButtonClickEventArgs e) {
            try {
                var next = Clone(owner.settings);
                // Checking defaults removes the mode's entry rather than storing a copy of the
                // current options.
                if (defaults.IsChecked == true) next.CaptureMethods.Remove(mode);
                else { var err = DorriTia.Core.CaptureMethods.Validate(mode, options); if(err!=null) throw new InvalidOperationException(owner.l[err]); next.CaptureMethods[mode]=Clone(options); }
                owner.settingsStore.Save(next); owner.settings=next; owner.settingsDraft=null;
            } catch(Exception ex) { e.Cancel=true; error.Text=ex.Message; error.Visibility=Visibility.Visible; }
        }
    }
    /// <summary>
    /// String `==` is ordinal, so the device name must match exactly, including case.
    /// </summary>
    sealed class DisplayNameMatch { public string name = null!; internal bool Matches(System.Windows.Forms.Screen s) => s.DeviceName == name; }
    sealed partial class CaptureMenuBuilder
    {
        /// <summary>
        /// Refilled by every `Rebuild` before any window submenu is built, because `AddWindowMenu`
        /// reads this list.
        /// </summary>
        public System.Collections.Generic.List<CaptureWindowChoice> windows = null!;
        public MenuFlyout menu = null!;
        public MainWindow owner = null!;
        internal void Rebuild()
        {
            menu.Items.Clear();

            // Drops the shell window and any window whose process id comes back 0. It then sorts
            // by app and then title, ignoring case under the current culture.
            windows = Native.Windows(owner.hwnd, true)
                .Where(w => w.Item1 != Native.GetShellWindow())
                .Select(w => new CaptureWindowChoice(w.Item1, Native.ProcessId(w.Item1), w.Item2, Native.ProcessName(w.Item1)))
                .Where(w => w.ProcessId != 0)
                .OrderBy(w => w.App, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(w => w.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            AddDisplayMenu("FullScreen", "screen");
            AddWindowMenu("Window", "window");
            menu.Items.Add(CreateItem(owner.l["Region"], new("region"), "\uE7A7"));
            AddWindowMenu("ScrollingCapture", "scroll");
            menu.Items.Add(CreateItem(owner.l["ScrollRegion"], new("scrollRegion"), "\uE7A7"));
            menu.Items.Add(new MenuFlyoutSeparator());
            AddDisplayMenu("RecordScreen", "recordScreen");
            AddWindowMenu("RecordWindow", "recordWindow");
            menu.Items.Add(CreateItem(owner.l["RecordRegion"], new("recordRegion"), "\uE714"));
            // Enabled only if a recording exists when the menu is built; the state is not updated
            // until the next rebuild.
            MenuFlyoutItem stop = new()
            {
                Text = owner.l["StopRecording"],
                IsEnabled = owner.recording != null,
                Icon = new FontIcon
                {
                    Glyph = "\uE71A"
                }
            };
            stop.Click += OnStopRecording;
            menu.Items.Add(stop);
            menu.Items.Add(new MenuFlyoutSeparator());
            MenuFlyoutSubItem methodMenu = new()
            {
                Text = owner.l["MethodSettings"],
                Icon = new SymbolIcon(Symbol.Setting)
            };
            // One settings entry per capture mode, with the label looked up under the key "Target"
            // plus the mode name.
            foreach (var item in DorriTia.Core.CaptureMethods.Modes)
            {
                MenuFlyoutItem method = new() { Text = owner.l["Target" + item], Icon = new SymbolIcon(Symbol.Setting) };
                method.Click += new MethodItemClick { builder = this, method = item }.Invoke;
                methodMenu.Items.Add(method);
            }
            menu.Items.Add(methodMenu);
            var importItem = new MenuFlyoutItem
            {
                Text = owner.l["Import"],
                Icon = new FontIcon { Glyph = "\uE8B5" }
            };
            importItem.Click += OnImport;
            menu.Items.Add(importItem);
        }
        /// <summary>
        /// The request goes in `Tag` so callers can find entries by request, as the closed-window
        /// check does. The tooltip gets the untruncated text, because `AddWindowMenu` shortens
        /// `Text` only after this returns.
        /// </summary>
        internal MenuFlyoutItem CreateItem(string text, CaptureMenuRequest choice, string glyph)
        {
            var click = new CaptureItemClick { builder = this, choice = choice };
            MenuFlyoutItem item = new() { Text = text, Tag = click.choice };
            item.Icon = new FontIcon { Glyph = glyph };
            item.MaxWidth = 460;
            ToolTipService.SetToolTip(item, text);
            item.Click += click.Invoke;
            return item;
        }
        internal void AddWindowMenu(string key, string mode)
        {
            MenuFlyoutSubItem sub = new()
            {
                Text = owner.l[key],
                Tag = mode,
                Icon = new FontIcon { Glyph = "\uE737" }
            };
            // The first entry carries a request with no window attached.
            sub.Items.Add(CreateItem(owner.l["CaptureSelectSelf"], new(mode), "\uE7A7"));
            sub.Items.Add(new MenuFlyoutSeparator());
            Dictionary<string, int> occurrences = new();
            foreach (var w in windows)
            {
                var baseText = w.App + " · " + w.Title;
                // A missing key leaves `seen` at 0, so the first "App · Title" stays as is and the
                // second becomes "App · Title (2)".
                occurrences.TryGetValue(baseText, out int seen);
                occurrences[baseText] = ++seen;
                var text = seen == 1 ? baseText : baseText + " (" + seen + ")";
                // The minimized suffix is added after numbering, so it does not affect how
                // duplicates are counted.
                if (Native.IsIconic(w.Handle)) text += " · " + owner.l["CaptureMinimized"];
                MenuFlyoutItem item = CreateItem(text, new(mode, w), "\uE737");
                // Text over 64 chars keeps 61 chars plus "…", so a 70-char label becomes 62. If
                // index 60 starts a surrogate pair, only 60 chars are kept so the pair is not
                // split.
                if (item.Text.Length > 64)
                {
                    int r = char.IsHighSurrogate(item.Text[60]) ? 60 : 61;
                    item.Text = item.Text[..r] + "…";
                }
                sub.Items.Add(item);
            }
            // With no windows, a disabled placeholder follows the self-select entry and separator.
            if (windows.Count == 0) sub.Items.Add(new MenuFlyoutItem { Text = owner.l["CaptureNoWindows"], IsEnabled = false });
            menu.Items.Add(sub);
        }
    }
}
