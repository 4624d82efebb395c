/*
 * Nested helper objects for the settings editor: each one holds the model object it edits plus the
 * controls built for it, and its methods are wired as event handlers that write control values
 * straight back into the draft settings. ShortcutEditorView edits one ShortcutBinding and shows or
 * hides the panels for its target. ActionListView rebuilds one card per CaptureAction, pairing an
 * ActionRow (list operations) with an ActionRowControls (control references); every add, move or
 * removal calls Build again. TrayOptions keeps the taskbar and tray icon choices consistent.
 * CancelledExportCheck checks that an export cancelled before it starts leaves an existing
 * destination untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class CancelledExportCheck
    {
        // The diagnostics output folder and the fixture video the export reads.
        public string output;
        public string video;

        /// <summary>
        /// Writes a placeholder destination, then calls ExportAsync with a token that is already
        /// cancelled, so the export must end in OperationCanceledException before doing any visible
        /// work.
        /// </summary>
        internal async Task RunAsync()
        {
            string path = Path.Combine(output, "cancelled-video.mp4");
            // The known text "existing" lets the later read tell whether the export overwrote the
            // destination.
            await File.WriteAllTextAsync(path, "existing");
            VideoProject project = new VideoProject
            {
                Clips = new List<VideoClip> { new VideoClip { Path = video, End = 3.0 } },
                Annotations = new List<VideoAnnotation> { new VideoAnnotation { Kind = "Text", Text = "Cancel" } }
            };
            using var cancel = new CancellationTokenSource();
            cancel.Cancel();
            // Reaching the throw means the export ran to completion; that exception is not an
            // OperationCanceledException, so the catch below lets it escape and the check fails.
            try { await MediaTools.ExportAsync(project, path, cancel.Token); throw new Exception("Expected cancellation"); }
            catch (OperationCanceledException) { }
            Expect(await File.ReadAllTextAsync(path) == "existing", "Cancelled export replaced destination");
            // The source clip must still exist after the cancelled export.
            Expect(File.Exists(video), "Original missing");
            // Temporary files use the ".dorritia-*" prefix in the output folder, and a
            // cancelled export must delete them as well as leave the destination alone.
            Expect(!Directory.EnumerateFiles(output, ".dorritia-*").Any(), "Cancelled export left temp file");
        }
    }

    /// <summary>
    /// Edits the tray-related flags of the editing AppSettings; keep, minimize and trayOption are
    /// null-checked before use, so they may be left unset.
    /// </summary>
    private sealed class TrayOptions
    {
        public MainWindow owner;

        public CheckBox keep;

        public AppSettings editing;

        public CheckBox minimize;

        public CheckBox trayOption;

        public CheckBox taskbar;

        /// <summary>
        /// IsChecked is set in the initializer before the handlers are attached, so creating the
        /// box does not call changed; later toggles call it with true or false.
        /// </summary>
        internal CheckBox AddOption(StackPanel parent, string key, bool value, Action<bool> changed)
        {
            CheckBox checkBox = new CheckBox
            {
                Content = owner.l[key],
                IsChecked = value
            };
            Ui.Name(checkBox, owner.l[key]);
            checkBox.Checked += delegate
            {
                changed(true);
            };
            checkBox.Unchecked += delegate
            {
                changed(false);
            };
            parent.Children.Add(checkBox);
            return checkBox;
        }

        internal void UpdateEnabled()
        {
            if (keep != null)
            {
                // Keeping the taskbar icon in the background only applies when both the taskbar
                // and tray icons are shown.
                keep.IsEnabled = editing.ShowTaskbarIcon && editing.ShowTrayIcon;
            }
            if (minimize != null)
            {
                // Minimizing requires the tray icon and is disabled while WindowPresence reports
                // the taskbar icon is kept in the background.
                minimize.IsEnabled = editing.ShowTrayIcon && !WindowPresence.KeepTaskbarInBackground(editing);
            }
        }

        internal void SetTaskbar(bool value)
        {
            editing.ShowTaskbarIcon = value;
            // Turning the taskbar icon off while the tray icon is also off forces the tray icon
            // back on and ticks its box, so the two settings are never both false after this call.
            if (!value && !editing.ShowTrayIcon)
            {
                editing.ShowTrayIcon = true;
                if (trayOption != null)
                {
                    trayOption.IsChecked = true;
                }
            }
            // Both enabled rules read the icon flags, so they are re-evaluated after any flag
            // change.
            UpdateEnabled();
        }

        internal void SetTray(bool value)
        {
            editing.ShowTrayIcon = value;
            // Mirror of SetTaskbar: hiding the tray icon while the taskbar icon is off turns the
            // taskbar icon back on.
            if (!value && !editing.ShowTaskbarIcon)
            {
                editing.ShowTaskbarIcon = true;
                taskbar.IsChecked = true;
            }
            UpdateEnabled();
        }

        internal void SetKeepInBackground(bool value)
        {
            editing.KeepTaskbarIconInBackground = value;
            UpdateEnabled();
        }

        /// <summary>
        /// Neither minimize flag feeds UpdateEnabled, so these setters do not refresh the dependent
        /// boxes.
        /// </summary>
        internal void SetMinimizeWindow(bool value)
        {
            editing.MinimizeWindowToTray = value;
        }

        internal void SetMinimize(bool value)
        {
            editing.MinimizeToTray = value;
        }
    }

    private sealed class ProfileMatch
    {
        public AiProfile profile;

        /// <summary>
        /// Predicate that matches profiles by Id rather than by reference.
        /// </summary>
        internal bool Matches(AiProfile p)
        {
            return p.Id == profile.Id;
        }
    }

    private sealed class FolderMatch
    {
        public AiOptions options;

        /// <summary>
        /// True for the folder whose Id equals the configured AI root folder id.
        /// </summary>
        internal bool IsAiRoot(ScreenshotFolder f)
        {
            return f.Id == options.AiFolderRootId;
        }
    }

    /// <summary>
    /// Editor for one ShortcutBinding that is an element of owner.settingsDraft.Shortcuts; every
    /// handler writes into that binding directly, so changes land in the draft as the user types.
    /// </summary>
    private sealed class ShortcutEditorView
    {
        public ShortcutBinding binding;

        public TextBox name;

        public TextBox keys;

        public MainWindow owner;

        public TextBlock windowLabel;

        public Grid coordinates;

        public PixelArea area;

        public NumberBox x;

        public NumberBox y;

        public NumberBox w;

        public NumberBox h;

        public StackPanel fixedWindow;

        public StackPanel fixedRegion;

        public StackPanel profileHost;

        public StackPanel aiHost;

        public FrameworkElement actions;

        public CheckBox useDefaults;

        public ComboBox target;

        public Expander editor;

        internal void OnNameChanged(object a, TextChangedEventArgs b)
        {
            binding.Name = name.Text;
        }

        internal void OnKeysChanged(object a, TextChangedEventArgs b)
        {
            // Keys are stored trimmed, while the name is stored exactly as typed.
            binding.Keys = keys.Text.Trim();
        }

        internal void OnEnabled(object a, RoutedEventArgs b)
        {
            binding.Enabled = true;
        }

        internal void OnDisabled(object a, RoutedEventArgs b)
        {
            binding.Enabled = false;
        }

        internal string TargetName(string t)
        {
            // The localized label key is "Target" followed by the target id.
            return owner.l["Target" + t];
        }

        internal void PickWindow()
        {
            owner.Run(PickWindowAsync);
        }

        internal async Task PickWindowAsync()
        {
            WindowPart part = await owner.PickFixedWindowAsync();
            // A null result means no window was picked, and the binding keeps its previous window.
            if (part != null)
            {
                binding.WindowTitle = part.Title;
                binding.WindowProcess = part.App;
                // Label format is the title and the process joined by " · ".
                windowLabel.Text = part.Title + " · " + part.App;
            }
        }

        /// <summary>
        /// Width and height boxes have a minimum of 1, so a region cannot be zero-sized; position
        /// boxes accept values down to -100000. Every box goes in row 0 of the coordinates grid at
        /// the given column.
        /// </summary>
        internal NumberBox AddCoordinate(string header, int value, int column, bool dimension)
        {
            NumberBox num = new NumberBox
            {
                Header = header,
                Value = value,
                Minimum = dimension ? 1 : -100000,
                Maximum = 100000.0,
                SmallChange = 1.0,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
            };
            Ui.Place(coordinates, num, 0, column);
            return num;
        }

        internal void OnAreaChanged(NumberBox a, NumberBoxValueChangedEventArgs b)
        {
            // Any single box change rewrites all four area fields from the current box values.
            area.X = Pixel(x.Value);
            area.Y = Pixel(y.Value);
            area.Width = Pixel(w.Value);
            area.Height = Pixel(h.Value);
        }

        internal void PickArea()
        {
            owner.Run(PickAreaAsync);
        }

        internal async Task PickAreaAsync()
        {
            PixelArea pixelArea = await owner.PickFixedAreaAsync();
            // A null area means the pick was cancelled, and the boxes keep their values.
            if (pixelArea != null)
            {
                x.Value = pixelArea.X;
                y.Value = pixelArea.Y;
                w.Value = pixelArea.Width;
                h.Value = pixelArea.Height;
            }
        }

        internal void UpdateTargetOptions()
        {
            // Exactly one of the fixed window or fixed region panels can be visible, matching the
            // target id.
            fixedWindow.Visibility = ((!(binding.Target == "fixedWindow")) ? Visibility.Collapsed : Visibility.Visible);
            fixedRegion.Visibility = ((!(binding.Target == "fixedRegion")) ? Visibility.Collapsed : Visibility.Visible);
            // The profile and AI panels are rebuilt from scratch on every call; clearing first
            // avoids duplicated pickers when the target changes.
            profileHost.Children.Clear();
            profileHost.Visibility = (RecordingProfileStore.IsRecording(binding.Target) ? Visibility.Visible : Visibility.Collapsed);
            if (profileHost.Visibility == Visibility.Visible)
            {
                // The picker starts on the binding's current profile id, and its callback writes
                // the chosen id back into the binding.
                profileHost.Children.Add(owner.RecordingProfilePicker(owner.settingsDraft, binding.RecordingProfileId, delegate(string id)
                {
                    binding.RecordingProfileId = id;
                }, binding.Target, true));
                profileHost.Children.Add(Ui.Text(owner.l["ShortcutRecordingProfileHint"], 12.0, "738196"));
                profileHost.Children.Add(Ui.Button(owner.l["ManageRecordingProfiles"], OpenRecordingSettings, "settings"));
            }
            aiHost.Children.Clear();
            aiHost.Visibility = (AiProfileStore.IsCapture(binding.Target) ? Visibility.Visible : Visibility.Collapsed);
            if (aiHost.Visibility == Visibility.Visible)
            {
                // Same pattern as the recording picker, shown only for targets that AiProfileStore
                // treats as captures.
                aiHost.Children.Add(owner.AiProfilePicker(owner.settingsDraft, binding.AiProfileId, delegate(string id)
                {
                    binding.AiProfileId = id;
                }, binding.Target, false));
                aiHost.Children.Add(Ui.Text(owner.l["ShortcutAiProfileHint"], 12.0, "738196"));
                aiHost.Children.Add(Ui.Button(owner.l["ManageAiProfiles"], OpenAiSettings, "sparkles"));
            }
        }

        internal void SetRecordingProfile(string id)
        {
            binding.RecordingProfileId = id;
        }

        internal void OpenRecordingSettings()
        {
            owner.SwitchSettingsTab("RecordingSettings");
        }

        internal void SetAiProfile(string id)
        {
            binding.AiProfileId = id;
        }

        internal void OpenAiSettings()
        {
            owner.SwitchSettingsTab("AiSettings");
        }

        internal void OnUseDefaults(object a, RoutedEventArgs b)
        {
            binding.UseDefaultActions = true;
            // Choosing default actions hides the custom action list immediately; OnCustomActions
            // below shows it again.
            actions.Visibility = Visibility.Collapsed;
        }

        internal void OnCustomActions(object a, RoutedEventArgs b)
        {
            binding.UseDefaultActions = false;
            actions.Visibility = Visibility.Visible;
        }

        internal void UpdateActions()
        {
            // Library, recordStop and recordPause offer no action choice, so both the defaults
            // checkbox and the action list are hidden for them.
            bool flag = binding.Target == "library" || binding.Target == "recordStop" || binding.Target == "recordPause";
            useDefaults.Visibility = ((!flag) ? Visibility.Visible : Visibility.Collapsed);
            // Any target id starting with "record" gets the recording-specific label for the
            // defaults checkbox.
            useDefaults.Content = owner.l[binding.Target.StartsWith("record") ? "DefaultRecordingActions" : "UseDefaultActions"];
            // Example: target "fixedRegion" with UseDefaultActions false shows the list; with
            // UseDefaultActions true, or for "recordStop", it is hidden.
            actions.Visibility = ((!flag && !binding.UseDefaultActions) ? Visibility.Visible : Visibility.Collapsed);
        }

        internal void OnTargetChanged(object a, SelectionChangedEventArgs b)
        {
            // SelectedIndex is -1 when nothing is selected; the binding then keeps its target.
            // Otherwise the index maps by position into Workflow.Targets, so the combo items must
            // be in that same order.
            if (target.SelectedIndex >= 0)
            {
                binding.Target = Workflow.Targets[target.SelectedIndex];
            }
            // The target is assigned first because both updates read binding.Target.
            UpdateTargetOptions();
            UpdateActions();
        }

        internal void Remove()
        {
            owner.settingsDraft.Shortcuts.Remove(binding);
            // Rebuilding the whole settings view discards this editor along with the removed
            // binding.
            owner.BuildSettings();
        }

        internal void OnExpanding(object a, RoutedEventArgs b)
        {
            // Queued on the dispatcher so the scroll runs after this handler returns rather than
            // during the Expanding event.
            owner.DispatcherQueue.TryEnqueue(BringEditorIntoView);
        }

        internal void BringEditorIntoView()
        {
            // A ratio of 0 aligns the editor's top with the top of the viewport.
            editor.StartBringIntoView(new BringIntoViewOptions
            {
                AnimationDesired = false,
                VerticalAlignmentRatio = 0.0
            });
        }
    }

    /// <summary>
    /// Edits a list of CaptureAction by rebuilding its rows; the popup flag marks a list shown
    /// inside the popup, which changes which kinds and fields apply.
    /// </summary>
    private sealed class ActionListView
    {
        public bool popup;
        public List<SolidColorBrush> rowBrushes;
        public StackPanel rows;
        public List<CaptureAction> actions;
        public MainWindow owner;
        public string[] kinds;

        internal bool IsAvailable(string k)
        {
            // Example: in a popup list, "Popup" is unavailable; every kind is available elsewhere.
            return !popup || k != "Popup";
        }

        internal void Build()
        {
            // The brush list is cleared and the whole rebuild runs inside Ui.RetainThemeBrushes
            // with it.
            rowBrushes.Clear();
            using (Ui.RetainThemeBrushes(rowBrushes))
            {
                rows.Children.Clear();
                foreach (var current in actions)
                {
                    var row = new ActionRow { list = this, action = current };
                    var controls = new ActionRowControls { row = row };
                    var panel = Ui.Stack(10, Orientation.Vertical);
                    var g = new Grid { ColumnSpacing = 8 };
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    g.ColumnDefinitions.Add(new ColumnDefinition());
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var enabled = new CheckBox { IsChecked = row.action.Enabled, Width = 32, MinWidth = 32, VerticalAlignment = VerticalAlignment.Center };
                    Ui.Name(enabled, owner.l["Enabled"]);
                    enabled.Checked += row.OnEnabled;
                    enabled.Unchecked += row.OnDisabled;
                    Ui.Place(g, enabled, 0, 0);
                    // Items are the localized names in kinds order, so an index maps back to
                    // kinds; a kind not in kinds gives -1 and no selection.
                    controls.kind = new ComboBox { ItemsSource = kinds.Select(ActionName).ToList(), SelectedIndex = Array.IndexOf(kinds, row.action.Kind), HorizontalAlignment = HorizontalAlignment.Stretch };
                    Ui.Name(controls.kind, owner.l["Action"]);
                    Ui.Place(g, controls.kind, 0, 1);
                    var buttons = Ui.Stack(4, Orientation.Horizontal);
                    var up = Ui.IconButton("up", owner.l["MoveUp"], row.MoveUp, 32);
                    // With one action both move buttons are disabled; the first row cannot move up
                    // and the last cannot move down.
                    up.IsEnabled = actions.IndexOf(row.action) > 0;
                    buttons.Children.Add(up);
                    var down = Ui.IconButton("down", owner.l["MoveDown"], row.MoveDown, 32);
                    down.IsEnabled = actions.IndexOf(row.action) < actions.Count - 1;
                    buttons.Children.Add(down);
                    buttons.Children.Add(Ui.IconButton("trash", owner.l["RemoveAction"], row.Remove, 32));
                    Ui.Place(g, buttons, 0, 2);
                    panel.Children.Add(g);
                    controls.folder = Ui.Field(owner.l["SaveToFolder"], row.action.Folder);
                    controls.folder.TextChanged += controls.OnFolderChanged;
                    controls.folderRow = Ui.Stack(8, Orientation.Vertical);
                    controls.folderRow.Children.Add(controls.folder);
                    controls.folderRow.Children.Add(Ui.Button(owner.l["Browse"], controls.Browse, "folder"));
                    panel.Children.Add(controls.folderRow);
                    controls.label = Ui.Field(owner.l["ButtonLabel"], row.action.Label);
                    controls.label.TextChanged += controls.OnLabelChanged;
                    // The button label only applies to actions shown as popup buttons.
                    controls.label.Visibility = popup ? Visibility.Visible : Visibility.Collapsed;
                    panel.Children.Add(controls.label);
                    controls.ai = owner.AiProfilePicker(owner.settingsDraft, row.action.AiProfileId, row.SetAiProfile, null, true);
                    panel.Children.Add(controls.ai);
                    controls.hint = Ui.Text("", 12, "738196");
                    panel.Children.Add(controls.hint);
                    // The handler is attached after SelectedIndex was set, so the initial
                    // selection does not reassign the kind.
                    controls.kind.SelectionChanged += controls.OnKindChanged;
                    // Sets the first visibility of the folder, AI and hint controls for the
                    // current kind.
                    controls.ApplyKind();
                    StyleSettings(panel);
                    rows.Children.Add(Ui.Card(panel, new Thickness(16)));
                }
            }
        }

        internal string ActionName(string k)
        {
            return owner.l["Action" + k];
        }

        internal void AddAction()
        {
            // New actions start as "Copy" and are appended at the end before the rows are rebuilt.
            actions.Add(new CaptureAction("Copy"));
            Build();
        }
    }

    /// <summary>
    /// List operations for one action; each change rebuilds the owning list, which replaces this
    /// row with a new one.
    /// </summary>
    private sealed class ActionRow
    {
        public CaptureAction action;

        public ActionListView list;

        internal void OnEnabled(object a, RoutedEventArgs b)
        {
            action.Enabled = true;
        }

        internal void OnDisabled(object a, RoutedEventArgs b)
        {
            action.Enabled = false;
        }

        internal void MoveUp()
        {
            // Example: with [A, B, C] and B at index 1, B is removed and reinserted at 0, giving
            // [B, A, C].
            int num = list.actions.IndexOf(action);
            if (num > 0)
            {
                list.actions.RemoveAt(num);
                list.actions.Insert(num - 1, action);
                list.Build();
            }
        }

        internal void MoveDown()
        {
            int num = list.actions.IndexOf(action);
            // The last action does nothing; otherwise it swaps places with its successor.
            if (num < list.actions.Count - 1)
            {
                list.actions.RemoveAt(num);
                list.actions.Insert(num + 1, action);
                list.Build();
            }
        }

        internal void Remove()
        {
            // Removal is by reference, then the list is rebuilt without this row.
            list.actions.Remove(action);
            list.Build();
        }

        internal void SetAiProfile(string id)
        {
            action.AiProfileId = id;
        }
    }

    private sealed partial class ActionRowControls
    {
        public TextBox folder;

        public TextBox label;

        public StackPanel folderRow;

        public ComboBox ai;

        public TextBlock hint;

        public ComboBox kind;

        public ActionRow row;

        internal void OnFolderChanged(object a, TextChangedEventArgs b)
        {
            // The folder is stored trimmed; the label below is stored as typed.
            row.action.Folder = folder.Text.Trim();
        }

        internal void Browse()
        {
            row.list.owner.ChooseFolder(folder);
        }

        internal void OnLabelChanged(object a, TextChangedEventArgs b)
        {
            row.action.Label = label.Text;
        }

        /// <summary>
        /// Shows the folder only for SaveTo and the AI profile only for Analyze. The hint is hidden
        /// when its text is empty.
        /// </summary>
        internal void ApplyKind()
        {
            var owner = row.list.owner;
            folderRow.Visibility = row.action.Kind == "SaveTo" ? Visibility.Visible : Visibility.Collapsed;
            ai.Visibility = row.action.Kind == "Analyze" ? Visibility.Visible : Visibility.Collapsed;
            hint.Text = row.action.Kind == "Analyze" ? owner.l["AiActionHint"]
                : row.action.Kind is "Upload" or "CopyUploadUrl" ? owner.l["UploadActionHint"]
                : row.action.Kind is "Favorite" or "OpenFile" or "OpenLibrary" ? owner.l["ActionSavesHint"] : "";
            hint.Visibility = hint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void OnKindChanged(object a, SelectionChangedEventArgs b)
        {
            // -1 leaves the kind unchanged; otherwise the index maps into kinds, matching the item
            // order built in Build.
            if (kind.SelectedIndex >= 0) row.action.Kind = row.list.kinds[kind.SelectedIndex];
            // ApplyKind reads row.action.Kind, so it runs after the kind is stored.
            ApplyKind();
        }
    }
}
