/*
 * Builds the main window's outer shell and several settings pages, and adjusts their layout to the
 * window width. BuildShell recreates the whole visual tree from the current settings and ends by
 * showing the current page, so theme and language edits take effect by calling it again. Settings
 * controls write into the shared settingsDraft, save it through settingsStore and reload the
 * settings field after each change. Storage edits are different: they are read back through
 * collectSettingsDraft. FormRow and UpdateShellSizing switch between wide and narrow arrangements
 * at fixed pixel widths as the window resizes.
 */
using Image = Microsoft.UI.Xaml.Controls.Image;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Applies per-tab finishing touches to settings cards that are already built. The cards are
    /// the Border children whose Child is a StackPanel, taken in visual order, so every index used
    /// below depends on the order in which the tab's builder added its cards.
    /// </summary>
    void PolishSettingsCards(StackPanel content)
    {
        foreach (var x in content.Children.OfType<Button>()) x.HorizontalAlignment = HorizontalAlignment.Left;
        var cards = content.Children.OfType<Border>().Where(b => b.Child is StackPanel).ToArray();
        foreach (var card in cards) { card.Padding = new Thickness(22); card.VerticalAlignment = VerticalAlignment.Top; }
        // Each tab gives its cards a heading by position. A tab that builds fewer cards than the
        // indices named here depends on SetCardHeading coping with that.
        switch (settingsTab)
        {
            case "Storage": SetCardHeading(cards, 0, "StorageFolder", "folder"); break;
            case "AiSettings": SetCardHeading(cards, 0, "AiProfile", "sparkles"); break;
            case "RecordingSettings":
                SetCardHeading(cards, 0, "RecordingProfile", "video"); SetCardHeading(cards, 1, "SettingsVideoQuality", "video"); SetCardHeading(cards, 2, "TrackRecordingActivity", "list"); break;
            case "TaskbarSettings": SetCardHeading(cards, 0, "SettingsVisibility", "window"); SetCardHeading(cards, 1, "SettingsWindowBehavior", "settings"); break;
            case "PopupSettings": SetCardHeading(cards, 0, "PopupSettings", "window"); break;
            case "Editors": SetCardHeading(cards, 0, "Editors", "edit"); break;
            case "ScrollingSettings": SetCardHeading(cards, 0, "ScrollingSettings", "list"); break;
            case "UploadSettings": SetCardHeading(cards, 0, "UploadSettings", "share"); break;
        }
        // On these two tabs, the first ComboBox and the first TextBox of the first card are
        // paired. This happens only when both are present.
        if (settingsTab is "AiSettings" or "RecordingSettings")
        {
            var first = cards.FirstOrDefault()?.Child as StackPanel;
            if (first is not null)
            {
                var format = first.Children.OfType<ComboBox>().FirstOrDefault();
                var frameRate = first.Children.OfType<TextBox>().FirstOrDefault();
                if (format is not null && frameRate is not null) PairFields(first, format, frameRate);
            }
        }
        foreach (var card in cards)
        {
            if (card.Child is not StackPanel panel) continue;
            // A first child that is a TextBlock of size 18 or more is taken as a plain title. It
            // is swapped for a CardHeading with the tab's icon, and its text is kept.
            if (panel.Children.FirstOrDefault() is TextBlock t && t.FontSize >= 18)
            {
                panel.Children.Remove(t); CardHeading(panel, t.Text, SettingsIcon(settingsTab));
            }
            // Every NumberBox in the card is passed to PairFields. A card with no number boxes
            // gets an empty array.
            PairFields(panel, [.. panel.Children.OfType<NumberBox>().Cast<FrameworkElement>()]);
        }
        void Pair(FrameworkElement[] first, FrameworkElement[] second) => new SectionColumns { content = content }.question(first, second);
        // Cards are regrouped into two columns only for these exact counts. For example,
        // AiSettings with 4 cards puts cards 1 and 2 in one column and card 3 in the other, and
        // card 0 is left where it is. Any other count keeps the default layout.
        if (settingsTab == "AiSettings" && cards.Length == 4) Pair([cards[1], cards[2]], [cards[3]]);
        if (settingsTab == "RecordingSettings" && cards.Length == 5) Pair([cards[1], cards[2]], [cards[3], cards[4]]);
        if (settingsTab == "TaskbarSettings" && cards.Length == 2) Pair([cards[0]], [cards[1]]);
    }

    /// <summary>
    /// Builds a labelled switch row and returns the switch. Only the knob is shown, because the On
    /// and Off text is blanked and the width is fixed at 52. The localized label sits in the
    /// stretching first column.
    /// </summary>
    ToggleSwitch SettingsToggle(StackPanel parent, string key, bool value, Action<bool> change)
    {
        var toggle = new ToggleSwitch { IsOn = value, OnContent = "", OffContent = "", MinWidth = 0, Width = 52, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        Ui.Name(toggle, l[key]);
        var row = new Grid { ColumnSpacing = 16, MinHeight = 36 };
        row.ColumnDefinitions.Add(new());
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Ui.Place(row, Ui.Text(l[key], 14, "172033"), 0);
        Ui.Place(row, toggle, 0, 1);
        parent.Children.Add(row);
        // The Toggled handler is attached after IsOn has been set from value, so building the row
        // never calls change.
        toggle.Toggled += (_, _) => change(toggle.IsOn);
        return toggle;
    }

    /// <summary>
    /// Rebuilds the General tab from scratch. settingSections is cleared first so that sections
    /// from an earlier build are not kept. The shell has three rows: an auto-height header, a star
    /// content row and an auto-height footer.
    /// </summary>
    void BuildGeneralSettings()
    {
        settingSections.Clear();
        var shell = new Grid();
        shell.RowDefinitions.Add(new() { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new());
        shell.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Ui.Place(shell, SettingsHeader(), 0);
        var editing = settingsDraft;
        var content = Ui.Stack(20); content.Padding = new(32, 0, 32, 24);
        settingsCards = new Grid { ColumnSpacing = 20, RowSpacing = 20 };
        settingsCards.ColumnDefinitions.Add(new());
        settingsCards.ColumnDefinitions.Add(new());
        var sections = new SettingsPage { owner = this, editing = editing, content = content };
        StackPanel Card(string title, string icon) => sections.card(title, icon);
        var appearance = Card("General", "settings");
        // Math.Max turns an unknown language code, which gives index -1, into index 0, the first
        // listed language.
        var language = new ComboBox { ItemsSource = Localizer.Names, SelectedIndex = Math.Max(0, Array.IndexOf(Localizer.Codes, editing.Language)), HorizontalAlignment = HorizontalAlignment.Stretch };
        appearance.Children.Add(FormRow(l["Language"], language));
        language.SelectionChanged += (_, _) =>
        {
            editing.Language = Localizer.Codes[language.SelectedIndex];
            // Each change saves the draft and then reloads the settings, so the settings field is
            // replaced by a freshly loaded object after every edit.
            settingsStore.Save(editing); settings = settingsStore.Load();
            // Setting l.Language and calling BuildShell recreates every page, so all visible text
            // is read again in the new language.
            l.Language = settings.Language; Ui.UseTheme(root); BuildShell(); }; var themes = new[] { "Auto", "Light", "Dark" };
        // If Normalize returned a name outside the three themes, IndexOf would give -1 and the box
        // would show no selection.
        var theme = new ComboBox { ItemsSource = themes.Select(t => l[t]).ToList(), SelectedIndex = Array.IndexOf(themes, ThemePreference.Normalize(editing.Theme)), HorizontalAlignment = HorizontalAlignment.Stretch };
        appearance.Children.Add(FormRow(l["Theme"], theme));
        appearance.Children.Add(Ui.Text(l["ThemeHint"], 12, "738196"));
        theme.SelectionChanged += (_, _) =>
        {
            editing.Theme = themes[theme.SelectedIndex];
            settingsStore.Save(editing); settings = settingsStore.Load();
            Ui.SetTheme(settings.Theme); Ui.UseTheme(root); BuildShell();
        };
        // Turning this switch on or off also writes or removes the Windows Run entry through
        // SetStartup before the draft is saved.
        SettingsToggle(appearance, "Startup", editing.StartWithWindows,
            value => { editing.StartWithWindows = value; SetStartup(value); settingsStore.Save(editing); settings = settingsStore.Load(); });
        SettingsToggle(appearance, "AllMonitors", editing.AllMonitors,
            value => { editing.AllMonitors = value; settingsStore.Save(editing); settings = settingsStore.Load(); });
        var delay = new NumberBox { Value = editing.CaptureDelaySeconds, Minimum = 0, Maximum = 10, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        appearance.Children.Add(FormRow(l["Delay"], delay));
        // The value is rounded to whole seconds before saving. For example, 2.6 is stored as 3.
        delay.ValueChanged += (_, _) => { editing.CaptureDelaySeconds = (int)Math.Round(delay.Value); settingsStore.Save(editing); settings = settingsStore.Load(); };
        var privacy = Card("Privacy", "lock");
        SettingsToggle(privacy, "SaveTitle", editing.SaveWindowTitle,
            value => { editing.SaveWindowTitle = value; settingsStore.Save(editing); settings = settingsStore.Load(); });
        SettingsToggle(privacy, "SaveUrlShort", editing.SaveBrowserUrl,
            value => { editing.SaveBrowserUrl = value; settingsStore.Save(editing); settings = settingsStore.Load(); });
        SettingsToggle(privacy, "Cursor", editing.IncludeCursor,
            value => { editing.IncludeCursor = value; settingsStore.Save(editing); settings = settingsStore.Load(); });
        SettingsToggle(privacy, "OcrShort", editing.EnableOcr,
            value => { editing.EnableOcr = value; settingsStore.Save(editing); settings = settingsStore.Load(); });
        privacy.Children.Add(Ui.Text(l["LocalOcrHint"], 12, "738196"));
        privacy.Children.Add(Ui.Text(l["BrowserHint"], 12, "738196"));
        var workflow = Card("AfterCapture", "camera");
        workflow.Children.Add(Ui.Text(l["WorkflowIntro"], 14, "738196"));
        // Each pass of foreach creates a fresh tab variable. This lets each button's lambda open
        // its own tab rather than the last one in the list.
        foreach (var (tab, icon) in new[] { ("AfterCapture", "camera"), ("Shortcuts", "keyboard"), ("PopupSettings", "window") })
            workflow.Children.Add(Ui.Button(l[tab], () => SwitchSettingsTab(tab), icon));
        var sharing = Card("Sharing", "user");
        sharing.Children.Add(FormRow(l["NoAccount"], Ui.Badge(l["Active"], "188253", "E0F5EA")));
        sharing.Children.Add(Ui.Text(l["AccountInfo"], 12, "738196"));
        sharing.Children.Add(Ui.Button(l["Storage"], () => SwitchSettingsTab("Storage"), "folder"));
        sharing.Children.Add(Ui.Button(l["AiSettings"], () => SwitchSettingsTab("AiSettings"), "sparkles"));
        sharing.Children.Add(Ui.Button(l["Accounts"], () => Navigate("Accounts"), "user"));
        var diagnostics = Card("Diagnostics", "folder");
        diagnostics.Children.Add(Ui.Text(l["CrashLogsHint"], 13, "738196"));
        var folder = Ui.Text(Program.Diagnostics.Folder, 12, "738196");
        // The log folder path can be selected so that it can be copied.
        folder.IsTextSelectionEnabled = true;
        diagnostics.Children.Add(folder);
        diagnostics.Children.Add(Ui.Button(l["OpenLogFolder"], () => Run(sections.openDiagnosticsFolder), "folder"));
        content.Children.Add(settingsCards);
        // The sections reflow between one and two columns only when the width crosses the
        // threshold, so ordinary resizes don't rebuild the card arrangement.
        content.SizeChanged += sections.layout;
        FinishSettingsPage(shell, content);
    }
    /// <summary>
    /// Builds the storage card with the main storage folder and an optional export folder. Both are
    /// trimmed and copied into the draft when collectSettingsDraft is called.
    /// </summary>
    void BuildStorageSettings(StackPanel content)
    {
        var editing = settingsDraft;
        var card = Ui.Stack(16);
        var storage = Ui.Field(l["StorageFolder"], editing.StorageFolder);
        card.Children.Add(storage);
        var actions = Ui.Stack(8, Orientation.Horizontal);
        actions.Children.Add(Ui.Button(l["Browse"], () => ChooseFolder(storage), "folder"));
        // The folder is created first, so opening a storage path that does not exist yet still
        // works. CreateDirectory does nothing if the folder is already there.
        actions.Children.Add(Ui.Button(l["OpenFolder"], () => Run(() => { Directory.CreateDirectory(storage.Text); OpenFile(storage.Text); return Task.CompletedTask; }), "external"));
        card.Children.Add(actions);
        card.Children.Add(Ui.Text(l["StorageInfo"], 12, "738196"));
        var export = Ui.Field(l["ExportFolder"], editing.ExportFolder);
        export.PlaceholderText = l["ChooseFolder"];
        card.Children.Add(Ui.Divider());
        card.Children.Add(export);
        var browseExport = Ui.Button(l["Browse"], () => ChooseFolder(export), "folder");
        browseExport.HorizontalAlignment = HorizontalAlignment.Left;
        card.Children.Add(browseExport);
        content.Children.Add(Ui.Card(card));
        collectSettingsDraft = () =>
        {
            editing.StorageFolder = storage.Text.Trim();
            editing.ExportFolder = export.Text.Trim();
        };
        BuildNamingSettings(content);
        // This handler is attached after BuildNamingSettings. It keeps StorageFolder current while
        // the user types so that the naming preview can be redrawn. The null-conditional call
        // skips the refresh when no preview callback is set.
        storage.TextChanged += (_, _) =>
        {
            editing.StorageFolder = storage.Text.Trim();
            refreshNamingPreview?.Invoke();
        };
    }
    /// <summary>
    /// Lays out a label and a control side by side using star columns of .43 and .57. For example,
    /// a 900-pixel row minus 16 of spacing gives the label about 380 pixels and the control about
    /// 504. A second auto-height row is added for the narrow layout.
    /// </summary>
    static Grid FormRow(string label, FrameworkElement control, double height = 36)
    {
        var row = new Grid { ColumnSpacing = 16, MinHeight = height };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(.43, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(.57, GridUnitType.Star) });
        Ui.Place(row, Ui.Text(label, 14, "172033"), 0);
        control.VerticalAlignment = VerticalAlignment.Center;
        // Empty labels skip Ui.Name, so a control without a label is not given an empty name.
        if (label.Length > 0) Ui.Name(control, label);
        Ui.Place(row, control, 0, 1);
        row.RowDefinitions.Add(new() { Height = GridLength.Auto });
        row.RowDefinitions.Add(new() { Height = GridLength.Auto });
        row.RowSpacing = 8;
        row.SizeChanged += (_, _) =>
        {
            // The row only reacts when its direct parent is a Grid named SettingsCards. Rows
            // placed anywhere else keep the side-by-side layout.
            if (row.Parent is not Grid grid || grid.Name != "SettingsCards") return;
            // Below 936 pixels of grid width, the control moves under the label in column 0 and
            // the second row becomes 36 pixels high. For example, at a grid width of 800, a
            // NumberBox or TimePicker is made 798 wide. At 936 or more, the second row collapses
            // to 0 and the control returns beside the label.
            var single = grid.ActualWidth < 936;
            row.RowDefinitions.Last().Height = new(single ? 36 : 0);
            Grid.SetRow(control, single ? 1 : 0);
            Grid.SetColumn(control, single ? 0 : 1);
            if (single)
            {
                control.HorizontalAlignment = HorizontalAlignment.Stretch;
                if (control is NumberBox or TimePicker) control.Width = grid.ActualWidth - 2;
            }
        };
        return row;
    }

    /// <summary>
    /// Lets the user pick a folder and writes its path into the given field. Cancelling gives null,
    /// which leaves the field unchanged. The picker is tied to the window handle before it is
    /// shown.
    /// </summary>
    async void ChooseFolder(TextBox field)
    {
        var picker = new Windows.Storage.Pickers.FolderPicker();
        picker.FileTypeFilter.Add("*");
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        var folder = await picker.PickSingleFolderAsync();
        if (folder is not null) field.Text = folder.Path;
    }

    static void SetStartup(bool enabled)
    {
        // When DORRITIA_DATA_DIR is set, the Run key is left untouched, so a redirected data
        // folder never registers itself to start with Windows.
        if (Environment.GetEnvironmentVariable("DORRITIA_DATA_DIR") is not null) return;
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // The path is quoted so that an executable path with spaces is read as a single argument.
        // Passing false to DeleteValue means a missing entry is not treated as an error.
        if (enabled) key.SetValue("DorriTia", $"\"{Environment.ProcessPath}\" --minimized");
        else key.DeleteValue("DorriTia", false);
    }
    /// <summary>
    /// Recreates the whole window content and replaces Content, so earlier controls and handlers
    /// are dropped. The theme is set before root is built and applied to it. Rows, top to bottom: a
    /// 48-pixel title bar, the star body, the auto-height notice and a 30-pixel status bar.
    /// </summary>
    void BuildShell()
    {
        Ui.SetTheme(settings.Theme);
        root = new Grid { Background = Ui.Brush("FAFBFD") };
        Ui.UseTheme(root);
        root.Resources["SystemAccentColor"] = Ui.RawBrush("278DBC").Color;
        root.RowDefinitions.Add(new() { Height = new GridLength(48) });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(30) });
        var topBrand = Ui.Stack(12, Orientation.Horizontal);
        topBrand.Margin = new(20, 0, 140, 0);
        topBrand.Children.Add(new Image { Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "app.png"))), Width = 28, Height = 28, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform });
        topBrand.Children.Add(Ui.Text("DorriTia", 15, "FFFFFF", true));
        var title = new Border { Background = Ui.Brush("278DBC"), Child = topBrand };
        Ui.Place(root, title, 0);
        Content = root; ExtendsContentIntoTitleBar = true; SetTitleBar(title);
        var titleBar = AppWindow.TitleBar;
        // These ARGB values are the same colour as the title background 278DBC (hex 27, 8D and BC
        // are 39, 141 and 188), so the caption buttons blend into the bar.
        titleBar.ButtonBackgroundColor = titleBar.ButtonInactiveBackgroundColor = Windows.UI.Color.FromArgb(255, 39, 141, 188);
        titleBar.ButtonForegroundColor = titleBar.ButtonInactiveForegroundColor = Microsoft.UI.Colors.White;
        body = new Grid();
        // Body columns are 232, star and 310 pixels wide. mainHost and detailsHost are placed in
        // columns 1 and 2, and column 0 is not filled here.
        body.ColumnDefinitions.Add(new() { Width = new GridLength(232) });
        body.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new() { Width = new GridLength(310) });
        Ui.Place(root, body, 1);
        mainHost = new() { };
        detailsHost = new Border { BorderBrush = Ui.Brush("E2E8F0"), BorderThickness = new(1, 0, 0, 0), Background = Ui.Brush("F7FAFE") };
        Ui.Place(body, mainHost, 0, 1); Ui.Place(body, detailsHost, 0, 2);
        notice = new() { IsOpen = false, IsClosable = true, Margin = new(240, 0, 12, 0) };
        Ui.Place(root, notice, 2);
        var status = new Grid { Padding = new(20, 0, 20, 0), BorderBrush = Ui.Brush("E2E8F0"), BorderThickness = new(0, 1, 0, 0) };
        status.ColumnDefinitions.Add(new()); status.ColumnDefinitions.Add(new());
        count = Ui.Text("", 11, "738196");
        var savedStatus = Ui.Stack(7, Orientation.Horizontal);
        savedStatus.HorizontalAlignment = HorizontalAlignment.Right;
        savedStatus.Children.Add(Ui.Icon("check", 13, "248647"));
        footer = Ui.SingleLine(l["Saved"], 11, "738196");
        savedStatus.Children.Add(footer);
        Ui.Place(status, count, 0);
        Ui.Place(status, savedStatus, 0, 1);
        Ui.Place(root, status, 3);
        root.SizeChanged += (_, _) =>
        {
            UpdateShellSizing();
        };
        // BuildNav and ShowPage run last, after root, body, the hosts, notice and the status texts
        // all exist.
        BuildNav(); ShowPage(page);
    }
    /// <summary>
    /// Called on every root resize. Below 1250 pixels the layout switches to narrow: the first body
    /// column is 196 instead of 232, the details column is 278 instead of 310, and the notice's
    /// left margin is 204 instead of 240.
    /// </summary>
    void UpdateShellSizing()
    {
        var narrow = root.ActualWidth < 1250;
        body.ColumnDefinitions[0].Width = new(narrow ? 196 : 232);
        // Details are shown only when an item is selected, the page is not Settings, Accounts or
        // CloudSupport, and, on Folders, only when a folder is open. When details are hidden, the
        // column width is 0 and mainHost spans both columns.
        bool details = page is not "Settings" and not "Accounts" and not "CloudSupport"
            && selected is not null && (page != "Folders" || currentFolderId != null);
        body.ColumnDefinitions[2].Width = new(details ? narrow ? 278 : 310 : 0);
        detailsHost.Visibility = details ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumnSpan(mainHost, details ? 1 : 2);
        notice.Margin = new(narrow ? 204 : 240, 0, 12, 0);
        UpdateGallerySizing();
    }
}
