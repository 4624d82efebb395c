/*
 * Builds the Settings page chrome and runs a design diagnostic over it. The diagnostic switches
 * into an isolated profile, then rebuilds the shell for four theme, language and window-size
 * cases. In each case it visits every settings tab, asserting scrolling, finite sizes, and
 * centring of accordions and checkboxes, and it saves a screenshot. It then checks draft survival,
 * discard, scroll restore, saving and translations, and writes results.json before closing. On the
 * UI side, SettingsHeader and SettingsFooter frame the content that FinishSettingsPage wraps in a
 * scroll viewer restoring each tab's saved offset. StyleSettings walks that content to apply
 * wrapping labels and stretch rules, and PairFields lays fields out in one or two columns
 * depending on width.
 */
using System.IO;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Windows.Foundation;
using Windows.Graphics;
using DorriTia.Core;
using static DorriTia.Core.Workflow;
using Point = Windows.Foundation.Point;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    internal async void RunSettingsDesignDiagnostics()
    {
        var output = Path.Combine(AppContext.BaseDirectory, "diagnostics", "settings-design");
        var results = new List<object>();
        // Runs one check and records its outcome; a failing check does not stop the others.
        async Task Check(string name, Func<Task> check)
        {
            try { await check(); results.Add(new { name, ok = true }); }
            catch (Exception exception) { App.Log(exception); results.Add(new { name, ok = false, result = exception.ToString() }); }
        }
        try
        {
            // The store root must be the profile folder inside this run's output folder before
            // settings are replaced and saved.
            Ensure(Path.GetFullPath(settingsStore.Root).Equals(Path.Combine(output, "profile"), StringComparison.OrdinalIgnoreCase), "Isolated profile required");
            Directory.CreateDirectory(output);
            settings = new AppSettings
            {
                Language = "nl",
                Theme = "Light",
                StorageFolder = Path.Combine(output, "captures"),
                Shortcuts =
                [
                    new() { Name = "Screenshot voor werk", Keys = "Ctrl+Alt+Shift+6", Target = "region", Enabled = false },
                    new() { Name = "Video met eigen profiel", Keys = "Ctrl+Alt+Shift+7", Target = "recordScreen", Enabled = false }
                ]
            };
            Migrate(settings);
            hotkeys.Apply([]);
            // The AI model loader is replaced with one that returns an empty list, so building the
            // AI tab lists no models.
            loadAiModels = (_, _) => Task.FromResult(new List<string>());
            settingsDraft = null;
            // Each case is (theme, language, width, height); the sizes are device-independent
            // units that are scaled to pixels below.
            var cases = new[] { ("Light", "nl", 1586, 992), ("Dark", "nl", 1100, 800), ("Light", "de", 1100, 800), ("Dark", "fr", 1586, 992) };
            foreach (var (theme, language, width, height) in cases)
            {
                settings.Theme = theme; settings.Language = language; l.Language = language;
                // Clearing the draft and stored scroll offsets makes each case start from saved
                // settings at the top of every tab.
                settingsDraft = null; settingsScrollPositions.Clear(); page = "Settings";
                // DPI divided by 96 gives the pixel scale; at 144 DPI the scale is 1.5, so
                // 1100×800 becomes a 1650×1200 window.
                var scale = Native.GetDpiForWindow(hwnd) / 96d;
                AppWindow.Resize(new SizeInt32((int)(width * scale), (int)(height * scale)));
                BuildShell();
                foreach (var tab in SettingsTabs)
                    await Check($"{tab} · {theme} · {language} · {width}", async () =>
                    {
                        SwitchSettingsTab(tab);
                        // The 240 ms pause lets the rebuilt tab lay out before ActualHeight and
                        // ViewportHeight are read.
                        await Task.Delay(240);
                        var content = (StackPanel)settingsScroll!.Content;
                        // Each tab must be taller than its viewport at every tested size, so
                        // scrolling is always exercised.
                        Ensure(content.Children.Count > 0 && content.ActualHeight > settingsScroll.ViewportHeight, "Settings tab does not scroll when its content is taller than the viewport");
                        Measure(content);
                        Ensure(!double.IsInfinity(content.DesiredSize.Height) && content.DesiredSize.Height > 0, "Settings content has no finite rendered height");
                        Walk(content, item =>
                        {
                            if (item is FrameworkElement element)
                                Ensure(!double.IsInfinity(element.ActualWidth) && !double.IsInfinity(element.ActualHeight), $"A {element.GetType().Name} has an infinite actual size");
                        });
                        Walk(content, item =>
                        {
                            if (item is Expander expander)
                            {
                                // An expander passes only if its centre is within 2 px of the
                                // content's horizontal centre and its header button's centre is
                                // within 2 px of the expander's centre.
                                Ensure(expander.HorizontalAlignment == HorizontalAlignment.Stretch && expander.HorizontalContentAlignment == HorizontalAlignment.Stretch, "An accordion expander is not fully centred inside its card");
                                var button = FindDescendants<Microsoft.UI.Xaml.Controls.Primitives.ButtonBase>(expander).First();
                                var expanderCenter = expander.TransformToVisual(content).TransformPoint(new Point(expander.ActualWidth / 2d, expander.ActualHeight / 2d)).X;
                                var headerCenter = button.TransformToVisual(content).TransformPoint(new Point(button.ActualWidth / 2d, button.ActualHeight / 2d)).X;
                                Ensure(Math.Abs(expanderCenter - content.ActualWidth / 2d) <= 2 && Math.Abs(headerCenter - expanderCenter) <= 2, "An accordion/header is not aligned with its card");
                            }
                            else if (item is CheckBox checkBox)
                            {
                                // Rows must stretch and be at least 36 px tall, matching the
                                // MinHeight that StyleSettings sets on text-labelled checkboxes.
                                Ensure(checkBox.HorizontalAlignment == HorizontalAlignment.Stretch && checkBox.ActualHeight >= 36, "A checkbox setting is not a full-width aligned row");
                                // Vertical centres are compared between the first descendant that
                                // is not the CheckBox itself and the first descendant overall;
                                // they may differ by at most 2 px.
                                var text = FindDescendants<FrameworkElement>(checkBox).First(e => e != checkBox);
                                var checkbox = FindDescendants<FrameworkElement>(checkBox).First();
                                var checkboxCenter = checkbox.TransformToVisual(content).TransformPoint(new Point(checkbox.ActualWidth / 2d, checkbox.ActualHeight / 2d));
                                var textCenter = text.TransformToVisual(content).TransformPoint(new Point(text.ActualWidth / 2d, text.ActualHeight / 2d));
                                Ensure(Math.Abs(checkboxCenter.Y - textCenter.Y) <= 2, "Checkbox setting text is not vertically centred");
                            }
                        });
                        // Screenshot file names combine tab, theme and language, so the two Light
                        // and two Dark cases produce distinct names.
                        await CaptureSelfTestWindowAsync(output, hwnd, $"{tab}-{theme}-{language}");
                    });
            }
            // Edits made in one tab must still show after visiting another tab; running the revert
            // command must then bring back the saved theme and folder.
            await Check("Draft changes survive tab navigation; discard restores saved values", async () =>
            {
                page = "Settings"; SwitchSettingsTab("General"); await Task.Delay(240);
                ((ComboBox)FindByTag(settingsScroll!, "theme")!).SelectedItem = "Dark";
                ((TextBox)FindByTag(settingsScroll!, "folder")!).Text = "draft-folder";
                SwitchSettingsTab("Shortcuts"); await Task.Delay(240);
                SwitchSettingsTab("General"); await Task.Delay(240);
                Ensure((string)((ComboBox)FindByTag(settingsScroll!, "theme")!).SelectedItem == "Dark" && (string)((TextBox)FindByTag(settingsScroll!, "folder")!).Text == "draft-folder", "Draft control values were not restored after tab navigation");
                var discard = (Button)FindByTag(mainHost, "settings-revert")!;
                // Running the button's Command directly uses the same handler as a click, which is
                // the discard lambda in SettingsFooter.
                discard.Command.Execute(discard.CommandParameter);
                Ensure(((ComboBox)FindByTag(settingsScroll!, "theme")!).SelectedItem?.ToString() == settings.Theme && ((TextBox)FindByTag(settingsScroll!, "folder")!).Text == settings.StorageFolder, "Discard did not restore saved values");
            });
            // The General tab is scrolled to 100 and must come back within 2 px after a round trip
            // through Shortcuts.
            await Check("Tab navigation restores the previous scroll position", async () =>
            {
                page = "Settings";
                SwitchSettingsTab("General"); await Task.Delay(240);
                Ensure(settingsScroll!.ScrollableHeight > 10, "General tab is too short to prove scroll restore");
                settingsScroll.ChangeView(null, 100, null, true); await Task.Delay(120);
                var expected = settingsScroll.VerticalOffset;
                Ensure(expected >= 99, "Could not scroll the General tab before navigation");
                SwitchSettingsTab("Shortcuts"); await Task.Delay(240);
                // The longer 600 ms wait gives the rebuilt scroll viewer's Loaded handler time to
                // apply the stored offset.
                SwitchSettingsTab("General"); await Task.Delay(600);
                Ensure(Math.Abs(settingsScroll!.VerticalOffset - expected) <= 2, "Returning to a tab did not restore its prior scroll position");
            });
            // A JPEG value of 63 and a folder ending in "saved" must both be read back by a fresh
            // SettingsStore. After saving, mainHost must still hold a Grid page layout.
            await Check("Save persists settings across new SettingsStore and redraw", async () =>
            {
                page = "Settings"; SwitchSettingsTab("General"); await Task.Delay(240);
                ((TextBox)FindByTag(settingsScroll!, "folder")!).Text = Path.Combine(output, "saved");
                ((NumberBox)FindByTag(settingsScroll!, "jpeg")!).Value = 63;
                var save = (Button)FindByTag(mainHost, "settings-save")!;
                save.Command.Execute(save.CommandParameter);
                await Task.Delay(600);
                var persisted = new SettingsStore().Load();
                Ensure(persisted.StorageFolder.EndsWith("saved", StringComparison.Ordinal) && persisted.Jpeg == 63, "Save did not persist through a new SettingsStore");
                Ensure(mainHost.Child is Grid, "Save replaced the settings page instead of redrawing it");
            });
            await Check("All languages have settings layout labels", () =>
            {
                foreach (var code in Localizer.Codes)
                {
                    var localizer = new Localizer(code);
                    foreach (var key in new[] { "SettingsOverview", "SettingsRevert", "SettingsVideoQuality", "SettingsVisibility", "SettingsRecordingBehavior" })
                        Ensure(localizer[key] != key, $"Missing translation {code} {key}");
                }
                return Task.CompletedTask;
            });
        }
        catch (Exception exception) { results.Add(new { name = "Settings harness", ok = false, result = exception.ToString() }); }
        finally
        {
            File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
            quitting = true; Close();
        }
    }
    /// <summary>
    /// Maps a settings tab key to an icon name; TaskbarSettings and PopupSettings share "window",
    /// and any unknown key falls back to "settings".
    /// </summary>
    private static string SettingsIcon(string key) => key switch
    {
        "General" => "settings", "Storage" => "folder", "AiSettings" => "sparkles",
        "TaskbarSettings" => "window", "Shortcuts" => "keyboard", "AfterCapture" => "camera",
        "PopupSettings" => "window", "Editors" => "edit", "RecordingSettings" => "video",
        "ScrollingSettings" => "list", "UploadSettings" => "share", _ => "settings"
    };

    private StackPanel SettingsHeader()
    {
        var header = Ui.Stack(14);
        header.Margin = new(28, 22, 28, 18);
        header.Children.Add(Ui.Text(l["Settings"], 28, "172033", bold: true));
        header.Children.Add(Ui.Text(l["SettingsOverview"], 13, "738196"));
        var tabs = new WrapPanel { Gap = 6 };
        foreach (var tab in SettingsTabs)
        {
            // The fourth argument is true only for the tab that is currently open. Each button's
            // tag is "settings-tab-" plus the tab key, so it can be found by tag.
            var button = Ui.Button(l[tab], () => SwitchSettingsTab(tab), SettingsIcon(tab), tab == settingsTab);
            button.Tag = "settings-tab-" + tab; button.Height = 36; button.Padding = new(12, 0, 12, 0);
            tabs.Children.Add(button);
        }
        header.Children.Add(Ui.Card(tabs, new(8)));
        return header;
    }

    private Grid SettingsFooter()
    {
        // The first column takes the remaining width for the save hint, and the two Auto columns
        // size to the discard and save buttons.
        var footer = new Grid { Padding = new(28, 12, 28, 12), ColumnSpacing = 12, Background = Ui.Brush("FAFBFD"), BorderBrush = Ui.Brush("E2E8F0"), BorderThickness = new(0, 1, 0, 0) };
        footer.ColumnDefinitions.Add(new());
        footer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Ui.Place(footer, Ui.Text(l["SaveHint"], 12, "738196"), 0, 0);
        // Discard replaces the draft with a clone of the saved settings and drops the draft
        // collector before rebuilding, so nothing edited is carried over.
        var discard = Ui.Button(l["SettingsRevert"], () => { settingsDraft = Clone(settings); collectSettingsDraft = null; BuildSettings(); }, "\uE7A7", false);
        discard.Tag = "settings-revert";
        Ui.Place(footer, discard, 0, 1);
        // The settings-revert and settings-save tags are the handles the diagnostic uses to find
        // these buttons.
        var save = Ui.Button(l["Save"], () => Run(SaveSettingsDraftAsync), "check", true);
        save.Width = 136; save.Tag = "settings-save";
        Ui.Place(footer, save, 0, 2);
        return footer;
    }

    private void FinishSettingsPage(Grid layout, StackPanel content)
    {
        // MaxWidth 1180 pairs with the width clamp below, so content never grows wider than 1180
        // or narrower than 0.
        content.Padding = new(28, 0, 28, 28); content.MaxWidth = 1180; content.HorizontalAlignment = HorizontalAlignment.Stretch; content.Spacing = 16;
        content.Tag = "settings-content";
        StyleSettings(content);
        settingsScroll = new() { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        settingsScroll.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The scroll viewer and tab are captured here because settingsScroll and settingsTab
        // change when the user switches tabs.
        var currentScroll = settingsScroll;
        var tab = settingsTab;
        currentScroll.SizeChanged += (_, _) => content.Width = Math.Min(1180, Math.Max(0, currentScroll.ActualWidth));
        currentScroll.Loaded += (_, _) =>
        {
            content.Width = Math.Min(1180, Math.Max(0, currentScroll.ActualWidth));
            // The offset is restored only if this is still the current tab and scroll viewer, so a
            // late Loaded from a replaced page does nothing. A tab with no stored offset gets 0,
            // the top.
            if (settingsTab == tab && settingsScroll == currentScroll)
                currentScroll.ChangeView(null, settingsScrollPositions.GetValueOrDefault(tab), null, true);
        };
        // Placement arguments are row then column: the scroll content goes in row 1 and the footer
        // in row 2.
        Ui.Place(layout, currentScroll, 1, 0);
        Ui.Place(layout, SettingsFooter(), 2, 0);
        mainHost.Child = layout;
    }

    /// <summary>
    /// Yields logical children only for panels, borders, scroll viewers and content controls; other
    /// element types end the walk at that node.
    /// </summary>
    private static IEnumerable<DependencyObject> SettingsChildren(DependencyObject node)
    {
        if (node is Panel panel) foreach (var child in panel.Children) yield return child;
        else if (node is Border { Child: { } child }) yield return child;
        else if (node is ScrollViewer { Content: DependencyObject scrolled }) yield return scrolled;
        else if (node is ContentControl { Content: DependencyObject content }) yield return content;
    }

    private static void StyleSettings(DependencyObject node)
    {
        // One wrapping label template is loaded per call and shared by every matched control in
        // the tree.
        var label = (DataTemplate)XamlReader.Load("""
                <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                    <TextBlock Text="{Binding}" TextWrapping="Wrap" />
                </DataTemplate>
                """);
        void Walk(DependencyObject item)
        {
            switch (item)
            {
                case TextBox text: if (text.Header is not null) text.HeaderTemplate = label; text.MinHeight = 38; break;
                case PasswordBox password: if (password.Header is not null) password.HeaderTemplate = label; password.MinHeight = 38; break;
                // A NaN width means auto width, so together with Stretch the NumberBox fills its
                // row instead of keeping a fixed width.
                case NumberBox number: if (number.Header is not null) number.HeaderTemplate = label; number.Width = double.NaN; number.MaxWidth = double.PositiveInfinity; number.HorizontalAlignment = HorizontalAlignment.Stretch; break;
                case ComboBox combo: if (combo.Header is not null) combo.HeaderTemplate = label; combo.MinHeight = 38; break;
                // Only checkboxes whose content is a plain string get the label template, since it
                // binds the content directly as text.
                case CheckBox check when check.Content is string: check.ContentTemplate = label; check.HorizontalAlignment = HorizontalAlignment.Stretch; check.MinHeight = 36; break;
                case ToggleSwitch toggle:
                    if (toggle.Header is not null) toggle.HeaderTemplate = label;
                    break;
                case Expander expander: expander.HorizontalAlignment = HorizontalAlignment.Stretch; expander.HorizontalContentAlignment = HorizontalAlignment.Stretch; break;
            }
            // The control's own settings are applied first, then its children are walked, so
            // nested containers such as an expander's content are styled too.
            foreach (var child in SettingsChildren(item)) Walk(child);
        }
        Walk(node);
    }

    /// <summary>
    /// title and hint are localization keys. The heading goes in at index 0 and the hint at index
    /// 1, so both end up above anything the panel already holds.
    /// </summary>
    private void CardHeading(StackPanel panel, string title, string icon, string? hint = null)
    {
        var heading = new Grid { ColumnSpacing = 12 };
        heading.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        heading.ColumnDefinitions.Add(new());
        Ui.Place(heading, new Border { Width = 36, Height = 36, CornerRadius = new(10), Background = Ui.Brush("E7F2FF"), Child = Ui.Icon(icon, 20, "278DBC") }, 0, 0);
        Ui.Place(heading, Ui.Text(l[title], 18, "172033", bold: true), 0, 1);
        panel.Children.Insert(0, heading);
        if (hint is not null) panel.Children.Insert(1, Ui.Text(l[hint], 13, "738196"));
    }

    private static void PairFields(StackPanel parent, params FrameworkElement[] fields)
    {
        // Fewer than two fields, or a first field that is not in the parent, leaves the parent
        // unchanged.
        if (fields.Length < 2) return;
        var index = parent.Children.IndexOf(fields[0]);
        if (index < 0) return;
        foreach (var field in fields) parent.Children.Remove(field);
        var grid = new Grid { ColumnSpacing = 18, RowSpacing = 14 };
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new());
        foreach (var field in fields) grid.Children.Add(field);
        bool? previous = null;
        void Arrange()
        {
            // At 650 px or wider the fields use two columns, otherwise one. previous skips
            // relayout unless that choice changes.
            var wide = grid.ActualWidth >= 650;
            if (previous == wide) return; previous = wide;
            int c = wide ? 2 : 1;
            grid.RowDefinitions.Clear();
            // With three fields in two columns there are ceil(3/2)=2 rows, and field 2 lands at
            // row 1, column 0. In one column each field gets its own row.
            for (var i = 0; i < Math.Ceiling(fields.Length / (double)c); i++) grid.RowDefinitions.Add(new());
            for (var i = 0; i < fields.Length; i++) { Grid.SetRow(fields[i], i / c); Grid.SetColumn(fields[i], i % c); }
        }
        grid.SizeChanged += (_, _) => Arrange();
        // Runs once before the first layout, when ActualWidth is still 0, so the grid starts in
        // one column; SizeChanged switches it later.
        Arrange();
        // The grid takes the first field's former position, so fields keep their place in the
        // parent's order.
        parent.Children.Insert(index, grid);
    }
}
