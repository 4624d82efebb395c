/*
 * Builds and shows four dialogs on the main window: per-mode capture settings, a file-naming
 * variable reference, a searchable log of a recording's windows, and a recording audio test. Each
 * method keeps its open dialog in a field while it shows and clears that field in a finally block.
 * The capture-method and audio-test paths save the same way: they change a clone of settings, save
 * it through settingsStore, and only then replace settings and drop settingsDraft. A failed save
 * therefore leaves the live settings as they were.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    // Per capture mode settings; unchecking "use general settings" stores an override for that mode only.
    private async Task ShowCaptureMethodSettingsAsync(string mode)
    {
        if (busy || captureMethodDialog != null)
        {
            return;
        }

        // saved stays null when the mode has no stored override; the checkbox below relies on
        // that. The fields then start from FromDefaults, so unchecking the box begins from the
        // general values.
        var options = settings.CaptureMethods.TryGetValue(mode, out var saved) ? Clone(saved) : CaptureMethods.FromDefaults(settings);
        var content = Ui.Stack(16);
        content.Children.Add(Ui.Text(l["MethodSettingsHint"], 13, "738196"));
        var defaults = new CheckBox { Content = l["UseGeneralSettings"], IsChecked = saved is null };
        Ui.Name(defaults, l["UseGeneralSettings"]);
        content.Children.Add(defaults);
        var fields = Ui.Stack(16);
        // A single host wraps every field so one IsEnabled switch greys them all out while the
        // general settings apply; the two handlers below keep it matched to the checkbox.
        var fieldsHost = new ContentControl
        {
            Content = fields,
            IsEnabled = defaults.IsChecked != true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        defaults.Checked += (_, _) => fieldsHost.IsEnabled = false;
        defaults.Unchecked += (_, _) => fieldsHost.IsEnabled = true;

        // Recording modes only pick a recording profile; delay, cursor and scrolling options are
        // offered for the other modes only.
        if (RecordingProfileStore.IsRecording(mode))
        {
            fields.Children.Add(RecordingProfilePicker(settings, options.RecordingProfileId ?? "", id => options.RecordingProfileId = id, null, false));
            fields.Children.Add(Ui.Text(l["MethodRecordingProfileHint"], 13, "738196"));
        }
        else
        {
            var capture = Ui.Stack(14);
            MediaNumber(capture, "Delay", options.DelaySeconds, 0, 10, value => options.DelaySeconds = value);
            MediaToggle(capture, "Cursor", options.IncludeCursor, value => options.IncludeCursor = value);
            // All-monitor capture is offered only for the "screen" mode.
            if (mode == "screen")
            {
                MediaToggle(capture, "AllMonitors", options.AllMonitors, value => options.AllMonitors = value);
            }
            fields.Children.Add(Ui.Card(capture));
            if (mode is "window" or "scroll" or "scrollRegion")
            {
                BuildScrollingSettings(fields, options.Scrolling);
            }
        }

        var privacy = Ui.Stack(12);
        privacy.Children.Add(Ui.Text(l["Privacy"], 18, "172033", true));
        fields.Children.Add(AiProfilePicker(settings, options.AiProfileId, id => options.AiProfileId = id, null, false));
        fields.Children.Add(Ui.Text(l["ShortcutAiProfileHint"], 12, "738196"));
        MediaToggle(privacy, "SaveTitle", options.SaveWindowTitle, value => options.SaveWindowTitle = value);
        MediaToggle(privacy, "SaveUrlShort", options.SaveBrowserUrl, value => options.SaveBrowserUrl = value);
        fields.Children.Add(Ui.Card(privacy));
        content.Children.Add(fieldsHost);

        // Stays collapsed until a save attempt fails; the Save handler fills it with the exception
        // message.
        var error = Ui.Text("", 13, "C42B1C");
        error.Visibility = Visibility.Collapsed;
        content.Children.Add(error);

        // The title resource key is "Target" plus the mode. MaxHeight follows the window: 700 tall
        // gives 460, 400 gives 160 raised to 220, and 1000 gives 760 capped at 620.
        var dialog = new ThemedContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = l["Settings"] + " · " + l["Target" + mode],
            Content = new ScrollViewer
            {
                Content = content,
                MaxHeight = Math.Clamp(root.ActualHeight - 240, 220, 620),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            },
            PrimaryButtonText = l["Save"],
            CloseButtonText = l["Cancel"],
            DefaultButton = ContentDialogButton.Primary,
        };
        // Any exception from validation or saving sets e.Cancel, so the dialog stays open and
        // shows the message instead of closing.
        dialog.PrimaryButtonClick += (_, e) =>
        {
            try
            {
                // Changes go into a clone, so settings is replaced only after settingsStore.Save
                // succeeds.
                var updated = Clone(settings);
                if (defaults.IsChecked == true)
                {
                    // Removing the entry makes the mode fall back to the general settings.
                    updated.CaptureMethods.Remove(mode);
                }
                else
                {
                    // Validate returns a localization key or null. The key is thrown so it reaches
                    // the same catch path as a save failure.
                    var problem = CaptureMethods.Validate(mode, options);
                    if (problem != null)
                    {
                        throw new InvalidOperationException(l[problem]);
                    }
                    updated.CaptureMethods[mode] = Clone(options);
                }
                settingsStore.Save(updated);
                settings = updated;
                // Drops any pending draft; readers such as ShowNamingHelpAsync then fall back to
                // the saved settings.
                settingsDraft = null;
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                error.Text = ex.Message;
                error.Visibility = Visibility.Visible;
            }
        };
        captureMethodDialog = dialog;
        try
        {
            // The handler has already saved by the time Primary is returned; this only shows the
            // confirmation.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                ShowNotice(l["SettingsSaved"], false);
            }
        }
        finally
        {
            captureMethodDialog = null;
        }
    }

    // Lists every file naming variable with what it expands to for a sample screenshot.
    private async Task ShowNamingHelpAsync()
    {
        var content = Ui.Stack(12);
        content.Children.Add(Ui.Text(l["NamingSyntax"], 14, "172033"));
        content.Children.Add(Ui.Text(l["NamingFolderHelp"], 14, "172033"));
        // A fixed sample record, so every row is rendered from the same values.
        var sample = new ScreenshotRecord
        {
            Id = "a1b2c3d4e5f6478899aabbccddeeff00",
            Title = "Dashboard",
            WindowTitle = "Dashboard - Microsoft Edge",
            AppName = "msedge",
            Url = "https://example.com/dashboard",
            Category = "Work",
            Width = 1920,
            Height = 1080,
        };
        // Each row renders a pattern made of that one variable alone through FileNaming.Stem, so
        // the right column shows exactly what that variable expands to.
        foreach (var variable in FileNaming.Variables)
        {
            var row = new Grid { ColumnSpacing = 16 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            Ui.Place(row, Ui.Text("{" + variable + "}", 14, "278DBC"), 0, 0, 1);
            var example = FileNaming.Stem(new FileNamingOptions
            {
                ImagePattern = "{" + variable + "}",
                Utc = settingsDraft?.FileNaming.Utc ?? settings.FileNaming.Utc,
            }, sample);
            Ui.Place(row, Ui.Text(example, 14, "172033"), 0, 1, 1);
            content.Children.Add(row);
        }
        content.Children.Add(Ui.Text(l["NamingVariablesInfo"], 13, "738196"));

        var dialog = new ThemedContentDialog
        {
            XamlRoot = root.XamlRoot,
            Title = l["NamingHelp"],
            Content = new ScrollViewer
            {
                Content = content,
                MaxHeight = 440,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            },
            CloseButtonText = l["Close"],
        };
        // The field refers to the dialog only while it is shown; the finally block clears it even
        // if ShowAsync throws.
        namingHelpDialog = dialog;
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            namingHelpDialog = null;
        }
    }

    // Lists the recording's window log: type to filter it and jump to a moment in the recording.
    private async Task ShowRecordingActivityAsync(ScreenshotRecord record)
    {
        // These locals are declared before refresh so the local function can capture them; refresh
        // does nothing until all three are assigned.
        ThemedContentDialog? dialog = null;
        ListView? rows = null;
        TextBlock? matches = null;
        TextBox? searchActivity = null;
        void refresh()
        {
            if (rows is null || matches is null || searchActivity is null)
            {
                return;
            }
            var search = searchActivity.Text ?? "";
            // An empty search keeps every entry; otherwise each entry is matched alone through
            // SearchText, ignoring case under the current culture.
            var items = record.Activity
                .Where(entry => search.Length == 0 || RecordingActivityTimeline.SearchText([entry]).Contains(search, StringComparison.CurrentCultureIgnoreCase))
                .ToList();
            // Rows show the entry's time span; opening jumps to its StartSeconds.
            rows.ItemsSource = items.Select(entry => new ActivityRow(entry)).ToList();
            // With no search, the match count is hidden and the first entry is preselected, which
            // enables the open button through SelectionChanged.
            if (search.Length == 0)
            {
                matches.Visibility = Visibility.Collapsed;
                matches.Text = "";
                if (items.Count > 0)
                {
                    rows.SelectedIndex = 0;
                }
                return;
            }

            matches.Visibility = Visibility.Visible;
            // The singular key is used only for exactly one match, and zero takes the plural. For
            // example, 3 matches for "mail" gives the WindowMatches text with {n} replaced by 3,
            // followed by - like "mail".
            matches.Text = $"{l[items.Count == 1 ? "WindowMatch" : "WindowMatches"].Replace("{n}", items.Count.ToString(System.Globalization.CultureInfo.CurrentCulture), StringComparison.Ordinal)} - like \"{search}\"";
            if (items.Count > 0)
            {
                rows.SelectedIndex = 0;
                // Scrolls so the first match is visible after the list is filtered.
                rows.ScrollIntoView(rows.SelectedItem);
            }
        }

        var content = Ui.Stack(12);
        content.Width = 480;
        // Prefers 480 wide but narrows with the window, never below 260.
        content.MaxWidth = Math.Max(260, root.ActualWidth - 100);
        content.Children.Add(Ui.Text(l["ActivitySearchHint"], 12, "738196"));
        searchActivity = Ui.Field("", "");
        searchActivity.PlaceholderText = l["SearchActivity"];
        Ui.Name(searchActivity, l["SearchActivity"]);
        content.Children.Add(searchActivity);
        // The height follows the window: 600 tall gives 290, clamped between 180 and 360.
        rows = new()
        {
            Height = Math.Clamp(root.ActualHeight - 310, 180, 360),
            SelectionMode = ListViewSelectionMode.Single,
            ItemTemplate = (Microsoft.UI.Xaml.DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">\r\n" +
                "  <StackPanel Spacing=\"5\" Padding=\"8,8,8,12\">\r\n" +
                "    <TextBlock Text=\"{Binding Time}\" FontSize=\"12\" Foreground=\"{ThemeResource AccentTextFillColorPrimaryBrush}\"/>\r\n" +
                "    <TextBlock Text=\"{Binding Caption}\" FontSize=\"14\" FontWeight=\"SemiBold\" TextWrapping=\"Wrap\"/>\r\n" +
                "    <TextBlock Text=\"{Binding Detail}\" FontSize=\"12\" Foreground=\"{ThemeResource TextFillColorSecondaryBrush}\" TextWrapping=\"Wrap\" IsTextSelectionEnabled=\"True\"/>\r\n" +
                "  </StackPanel>\r\n" +
                "</DataTemplate>"),
        };
        content.Children.Add(rows);
        matches = Ui.Text("", 12, "738196");
        content.Children.Add(matches);
        dialog = new()
        {
            XamlRoot = root.XamlRoot,
            Title = l["RecordingActivity"],
            Content = content,
            PrimaryButtonText = l["OpenAtTime"],
            CloseButtonText = l["Close"],
            IsPrimaryButtonEnabled = false,
        };
        searchActivity.TextChanged += (_, _) => refresh();
        // The open button works only while an ActivityRow is selected; it starts disabled in the
        // dialog initializer.
        rows.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = rows.SelectedItem is ActivityRow;
        // The first refresh runs after the handlers are attached, so the initial selection also
        // enables the button.
        refresh();
        recordingActivityDialog = dialog;
        // The result is kept so the field is cleared before the editor opens below.
        ContentDialogResult dialogResult;
        try
        {
            dialogResult = await dialog.ShowAsync();
        }
        finally
        {
            recordingActivityDialog = null;
        }
        // Opens the media editor at the chosen entry's StartSeconds only when the dialog was
        // accepted with a row selected.
        if (dialogResult == ContentDialogResult.Primary && rows.SelectedItem is ActivityRow row)
        {
            await EditMediaAsync(record, row.Entry.StartSeconds);
        }
    }

    // Tries the audio of a recording profile; with a draft the result goes back into it, otherwise into the saved profile.
    private async Task TestRecordingAsync(RecordingSettings? draft)
    {
        // Returns silently if a test dialog is already showing.
        if (recordingTestDialog != null)
        {
            return;
        }
        // Refuses with a notice while a recording is running or finishing, or while the window is
        // busy.
        if (recording != null || finishingRecording || busy)
        {
            ShowNotice(l["RecordingActive"], true);
            return;
        }

        // A draft is wrapped as a single profile with id "draft"; without one, every saved profile
        // is offered.
        var profiles = draft != null
            ? new List<RecordingProfile> { new RecordingProfile { Id = "draft", Name = l["RecordingProfile"], Options = draft } }
            : RecordingProfileStore.All(settings);
        // Preselects the profile stored for "recordScreen", or the wrapped draft.
        var selected = draft == null ? RecordingProfileStore.SelectedId(settings, "recordScreen", null) : "draft";
        // The using declaration disposes the dialog when the method returns on any path.
        using var dialog = new RecordingTestDialog(new Localizer(l.Language), settingsStore.Root, profiles, selected)
        {
            XamlRoot = root.XamlRoot,
        };
        recordingTestDialog = dialog;
        try
        {
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
            // With a draft, the audio choices are copied into it and the settings view is rebuilt;
            // nothing is saved here.
            if (draft != null)
            {
                CopyAudio(dialog.Options, draft);
                BuildSettings();
            }
            else
            {
                var updated = Clone(settings);
                // The profile is looked up in the clone, so the copied audio is what gets saved.
                // Single throws if the id does not match exactly one profile, and then nothing is
                // saved.
                var target = RecordingProfileStore.All(updated).Single(profile => profile.Id == dialog.ProfileId).Options;
                CopyAudio(dialog.Options, target);
                settingsStore.Save(updated);
                settings = updated;
                settingsDraft = null;
                ShowNotice(l["Saved"], false);
            }
        }
        finally
        {
            recordingTestDialog = null;
        }
    }
}
