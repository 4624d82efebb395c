/*
 * Builds the body of the settings window for whichever workflow tab is selected. Every control
 * edits the in-memory settingsDraft, either through change handlers or, on the upload tab, through
 * the collectSettingsDraft delegate. Shortcut bindings and action lists get their editors here,
 * and their event handlers sit in ShortcutEditorView and ActionListView. The fixed-window and
 * fixed-area pickers hide the main window, capture the whole virtual desktop and show a modal
 * selector over it. The visual-tree walkers and button-invoking helpers at the end are
 * general-purpose statics.
 */
using DorriTia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WinForms = System.Windows.Forms;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Chooses a branch by comparing settingsTab with the tab names, and each branch fills the
    /// content stack. Several tabs hand the content stack to their own builders. A name no branch
    /// matches, such as "General", gets only the title.
    /// </summary>
    void BuildWorkflowSettings()
    {
        // Three rows: an auto-height header, a content row that takes the remaining space, and an
        // auto-height row below.
        var page = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition(), new RowDefinition { Height = GridLength.Auto } } };
        Ui.Place(page, SettingsHeader(), 0, 0, 1);
        var content = Ui.Stack(18, Orientation.Vertical);
        content.Padding = new Thickness(32, 0, 32, 24);
        content.Children.Add(Ui.Text(l[settingsTab], 23, "172033", true));
        if (settingsTab == "Shortcuts")
        {
            content.Children.Add(Ui.Text(l["ShortcutListHint"], 14, "738196"));
            var list = Ui.Stack(12);
            // One expander per binding, in the draft's list order.
            foreach (var binding in settingsDraft.Shortcuts) list.Children.Add(ShortcutEditor(binding));
            content.Children.Add(list);
            content.Children.Add(Ui.Button(l["AddShortcut"], () =>
            {
                // The list is capped at 64 shortcuts. A new binding starts with empty Keys, which
                // makes its expander open after BuildSettings redraws the page.
                if (settingsDraft.Shortcuts.Count >= 64) { ShowNotice(l["TooManyShortcuts"], true); return; }
                settingsDraft.Shortcuts.Add(new ShortcutBinding { Target = Workflow.Targets[0], Keys = "", Name = l["NewShortcut"] });
                BuildSettings();
            }, "plus"));
        }
        else if (settingsTab == "Editors")
        {
            var editors = Ui.Stack(16);
            editors.Children.Add(Ui.Text(l["EditorsHint"], 14, "738196"));
            // Empty OnContent and OffContent leave the switch with no on/off caption beside it.
            var menu = new ToggleSwitch { Header = l["EditorMenuOption"], IsOn = settingsDraft.ShowEditorInContextMenu, OnContent = "", OffContent = "" };
            menu.Toggled += (_, _) => settingsDraft.ShowEditorInContextMenu = menu.IsOn;
            editors.Children.Add(menu);
            editors.Children.Add(Ui.Text(l["EditorWorkflowHint"], 14, "738196"));
            var flow = new WrapPanel { Gap = 8 };
            // Each iteration of foreach captures its own tab variable, so each button switches to
            // its own tab.
            foreach (var tab in new[] { "AfterCapture", "Shortcuts", "PopupSettings", "RecordingSettings" })
                flow.Children.Add(Ui.Button(l[tab], () => SwitchSettingsTab(tab), SettingsIcon(tab)));
            editors.Children.Add(flow);
            content.Children.Add(Ui.Card(editors, new Thickness(24)));
        }
        else if (settingsTab == "AfterCapture")
        {
            content.Children.Add(Ui.Text(l["AfterCaptureHint"], 14, "738196"));
            content.Children.Add(ActionListEditor(settingsDraft.AfterCapture, false));
        }
        else if (settingsTab == "PopupSettings")
        {
            content.Children.Add(Ui.Text(l["PopupHint"], 14, "738196"));
            var popupPreview = new CheckBox { Content = l["ShowPreview"], IsChecked = settingsDraft.PopupPreview };
            // Separate Checked and Unchecked handlers keep the bool draft value in step, since
            // IsChecked is nullable.
            popupPreview.Checked += (_, _) => settingsDraft.PopupPreview = true;
            popupPreview.Unchecked += (_, _) => settingsDraft.PopupPreview = false;
            var previewPanel = Ui.Stack(14);
            previewPanel.Children.Add(popupPreview);
            content.Children.Add(Ui.Card(previewPanel));
            var autoPanel = Ui.Stack(12);
            var autoClose = new ToggleSwitch
            {
                Header = l["PopupAutoClose"],
                IsOn = settingsDraft.PopupAutoClose,
                OnContent = l["Enabled"],
                OffContent = l["PopupKeepOpen"]
            };
            var seconds = new NumberBox
            {
                Header = l["PopupAutoCloseSeconds"],
                Value = settingsDraft.PopupAutoCloseSeconds,
                Minimum = 1,
                Maximum = 300,
                SmallChange = 1,
                LargeChange = 5,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                Width = 200,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsEnabled = autoClose.IsOn
            };
            var hover = new CheckBox
            {
                Content = l["PopupPauseOnHover"],
                IsChecked = settingsDraft.PopupPauseOnHover,
                IsEnabled = autoClose.IsOn
            };
            // The chained assignment stores the switch state in the draft and enables or disables
            // the seconds box and the hover box in one step.
            autoClose.Toggled += (_, _) => settingsDraft.PopupAutoClose = seconds.IsEnabled = hover.IsEnabled = autoClose.IsOn;
            // Rounds and clamps to 1..300, so 2.6 becomes 3 and 500 becomes 300. A non-finite
            // Value, such as NaN when the box is empty, stores 0 instead.
            seconds.ValueChanged += (_, _) => settingsDraft.PopupAutoCloseSeconds = double.IsFinite(seconds.Value) ? (int)Math.Clamp(Math.Round(seconds.Value), 1, 300) : 0;
            hover.Checked += (_, _) => settingsDraft.PopupPauseOnHover = true;
            hover.Unchecked += (_, _) => settingsDraft.PopupPauseOnHover = false;
            autoPanel.Children.Add(autoClose);
            autoPanel.Children.Add(seconds);
            autoPanel.Children.Add(hover);
            autoPanel.Children.Add(Ui.Text(l["PopupAutoCloseHint"], 12, "738196"));
            content.Children.Add(Ui.Card(autoPanel));
            content.Children.Add(ActionListEditor(settingsDraft.PopupActions, true));
        }
        else if (settingsTab == "Storage")
        {
            BuildStorageSettings(content);
        }
        else if (settingsTab == "AiSettings")
        {
            BuildAiProfilePage(content);
        }
        else if (settingsTab == "TaskbarSettings")
        {
            BuildTaskbarSettings(content);
        }
        else if (settingsTab == "RecordingSettings")
        {
            BuildRecordingProfilePage(content);
        }
        else if (settingsTab == "ScrollingSettings")
        {
            BuildScrollingSettings(content, null);
        }
        else if (settingsTab == "UploadSettings")
        {
            content.Children.Add(Ui.Text(l["UploadContract"], 14, "738196"));
            var uploadPanel = Ui.Stack(16);
            var endpoint = Ui.Field(l["UploadEndpoint"], settingsDraft.Upload.Endpoint);
            endpoint.PlaceholderText = "https://uploads.example.com/api/screenshots";
            var field = Ui.Field(l["UploadField"], settingsDraft.Upload.FileField);
            var property = Ui.Field(l["UploadUrlProperty"], settingsDraft.Upload.UrlProperty);
            // The stored token is unprotected for display, and Peek mode reveals it only while the
            // reveal button is held.
            var token = new PasswordBox { Header = l["UploadToken"], Password = SettingsStore.Unprotect(settingsDraft.Upload.ProtectedToken), PasswordRevealMode = PasswordRevealMode.Peek };
            foreach (FrameworkElement item in new FrameworkElement[] { endpoint, field, property, token }) uploadPanel.Children.Add(item);
            PairFields(uploadPanel, field, property);
            uploadPanel.Children.Add(Ui.Text(l["UploadPrivacy"], 12, "738196"));
            content.Children.Add(Ui.Card(uploadPanel));
            // This delegate reads the boxes only when it is invoked, so typing does not change the
            // draft. Text fields are trimmed, and the token is protected again before it is
            // stored.
            collectSettingsDraft = () =>
            {
                settingsDraft.Upload.Endpoint = endpoint.Text.Trim();
                settingsDraft.Upload.FileField = field.Text.Trim();
                settingsDraft.Upload.UrlProperty = property.Text.Trim();
                settingsDraft.Upload.ProtectedToken = SettingsStore.Protect(token.Password);
            };
        }
        PolishSettingsCards(content);
        FinishSettingsPage(page, content);
    }
    /// <summary>
    /// Builds one shortcut's expander. Its handlers live in ShortcutEditorView (MainWindow.ShortcutEditorViews.cs),
    /// which shows the window picker, the area boxes, the recording-profile and AI-profile pickers
    /// and the action list for the chosen target.
    /// </summary>
    FrameworkElement ShortcutEditor(ShortcutBinding binding)
    {
        // The view object holds this binding's controls and the handlers that read and write the
        // binding.
        var view=new ShortcutEditorView{owner=this,binding=binding};
        var panel=Ui.Stack(14); view.name=Ui.Field(l["Name"],binding.Name); view.name.TextChanged+=view.OnNameChanged;
        view.keys=Ui.Field(l["Shortcut"],binding.Keys); view.keys.PlaceholderText="Ctrl+Shift+5"; view.keys.TextChanged+=view.OnKeysChanged;
        var enabled=new CheckBox{Content=l["Enabled"],IsChecked=binding.Enabled}; enabled.Checked+=view.OnEnabled; enabled.Unchecked+=view.OnDisabled;
        panel.Children.Add(view.name); panel.Children.Add(view.keys); PairFields(panel,view.name,view.keys); panel.Children.Add(enabled);
        // Array.IndexOf returns -1 when binding.Target is not in Workflow.Targets, which leaves
        // the combo box with no selection.
        view.target=new ComboBox{Header=l["CaptureTarget"],ItemsSource=Workflow.Targets.Select(view.TargetName).ToList(),
                SelectedIndex=Array.IndexOf(Workflow.Targets,binding.Target),HorizontalAlignment=HorizontalAlignment.Stretch}; panel.Children.Add(view.target);
        // Shows "title · process" only when a window title is stored, and the not-chosen text
        // otherwise.
        view.fixedWindow=Ui.Stack(8); view.windowLabel=Ui.Text(binding.WindowTitle?.Length>0?binding.WindowTitle+" · "+binding.WindowProcess:l["NoWindowChosen"],13,"738196");
        view.fixedWindow.Children.Add(view.windowLabel);
        view.fixedWindow.Children.Add(Ui.Button(l["ChooseWindow"],view.PickWindow,"window")); panel.Children.Add(view.fixedWindow);
        // Four equal columns, one each for X, Y, width and height.
        view.fixedRegion=Ui.Stack(10); view.coordinates=new Grid{ColumnSpacing=12}; for(var i=0;i<4;i++)view.coordinates.ColumnDefinitions.Add(new ColumnDefinition());
        // The boxes edit the binding's own area object, so OnAreaChanged writes straight into it.
        view.area=binding.Area??=new PixelArea();
        // The third argument is the column each coordinate box goes into.
        view.x=view.AddCoordinate("X (px)",view.area.X,0,false); view.y=view.AddCoordinate("Y (px)",view.area.Y,1,false);
        view.w=view.AddCoordinate(l["Width"]+" (px)",view.area.Width,2,true); view.h=view.AddCoordinate(l["Height"]+" (px)",view.area.Height,3,true);
        foreach(var item in new[]{view.x,view.y,view.w,view.h})item.ValueChanged+=view.OnAreaChanged;
        view.fixedRegion.Children.Add(view.coordinates);
        // Setting each Value fires OnAreaChanged, so the picked area reaches the binding.
        view.fixedRegion.Children.Add(Ui.Button(l["ChooseArea"],view.PickArea,"region")); panel.Children.Add(view.fixedRegion);
        view.profileHost=Ui.Stack(8); panel.Children.Add(view.profileHost);
        view.aiHost=Ui.Stack(8); panel.Children.Add(view.aiHost);
        view.useDefaults=new CheckBox{Content=l["UseDefaultActions"],IsChecked=binding.UseDefaultActions}; panel.Children.Add(view.useDefaults);
        // ??= gives the binding an empty list when it has none, so the action editor adds to the
        // binding's own list.
        view.actions=ActionListEditor(binding.Actions??=[],false); panel.Children.Add(view.actions);
        // The handlers are attached after IsChecked and SelectedIndex are set, so the initial
        // values do not fire them. The two Update calls then set the dependent panels to match the
        // starting state.
        view.useDefaults.Checked+=view.OnUseDefaults; view.useDefaults.Unchecked+=view.OnCustomActions;
        view.target.SelectionChanged+=view.OnTargetChanged;
        view.UpdateTargetOptions(); view.UpdateActions();
        var remove=Ui.Button(l["RemoveShortcut"],view.Remove,"trash"); remove.HorizontalAlignment=HorizontalAlignment.Right; panel.Children.Add(remove);
        // Falls back to the localized name of the target when the binding has no name, and to the
        // new-shortcut text when it has no keys.
        var header=(binding.Name?.Length>0?binding.Name:l["Target"+binding.Target])+" · "+(binding.Keys?.Length>0?binding.Keys:l["NewShortcut"]);
        // Tag carries the binding Id. The expander starts open for a binding with no keys yet, or
        // for the one matching focusedShortcutId.
        view.editor=new Expander{Tag=binding.Id,Header=header,Content=panel,IsExpanded=string.IsNullOrEmpty(binding.Keys)||binding.Id==focusedShortcutId,HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch};
        view.editor.Expanding+=(_,_)=>view.OnExpanding(view.editor,null);
        // Focus is queued on the dispatcher after Loaded, because the keys box cannot take focus
        // before it is in the live tree.
        if(binding.Id==focusedShortcutId)view.editor.Loaded+=(_,_)=>DispatcherQueue.TryEnqueue(()=>view.keys.Focus(FocusState.Programmatic));
        return view.editor;
    }
    /// <summary>
    /// Clamps a coordinate to ±100000 and truncates the fraction, so 12.7 becomes 12 and 1e9
    /// becomes 100000. NaN or infinity becomes 0.
    /// </summary>
    static int Pixel(double value) { return double.IsFinite(value) ? (int)Math.Clamp(value, -100000, 100000) : 0; }
    /// <summary>
    /// Builds an action list editor; ActionListView (MainWindow.ShortcutEditorViews.cs) draws one card per action and
    /// rebuilds the list after every move, removal or addition.
    /// </summary>
    FrameworkElement ActionListEditor(List<CaptureAction> actions,bool popup)
    {
        var panel=Ui.Stack(12); var rows=Ui.Stack(10); panel.Children.Add(rows);
        // rowBrushes starts empty, and ActionListView fills it as it draws rows.
        var list=new ActionListView{owner=this,actions=actions,popup=popup,rows=rows,rowBrushes=[]};
        // A popup's own action list cannot offer "Popup" again.
        list.kinds=Workflow.Actions.Where(list.IsAvailable).ToArray();
        list.Build();
        panel.Children.Add(Ui.Button(l["AddAction"],list.AddAction,"plus")); return panel;
    }
    /// <summary>
    /// The busy flag makes a second call return null while a picker is open. The finally block
    /// clears busy and shows the main window again, whether the dialog is confirmed, cancelled or
    /// throws.
    /// </summary>
    async Task<WindowPart> PickFixedWindowAsync()
    {
        if (busy) return null;
        busy = true;
        try
        {
            AppWindow.Hide();
            // The 300 ms pause lets the hidden window leave the screen before the desktop is
            // captured, so it does not appear in the background image.
            await Task.Delay(300);
            var area = WinForms.SystemInformation.VirtualScreen;
            using var background = CaptureService.Desktop(area, false);
            using var selector = new WindowSelector(background, area, l, wholeOnly: true);
            // Returns null when the dialog ends with anything other than OK.
            return selector.ShowDialog() == WinForms.DialogResult.OK ? selector.Selected : null;
        }
        finally { busy = false; ShowMain(); }
    }
    async Task<PixelArea> PickFixedAreaAsync()
    {
        if (busy) return null;
        busy = true;
        try
        {
            AppWindow.Hide();
            await Task.Delay(300);
            var area = WinForms.SystemInformation.VirtualScreen;
            using var background = CaptureService.Desktop(area, false);
            using var overlay = new RegionOverlay(background, area, l["RegionPixelHint"]);
            if (overlay.ShowDialog() != WinForms.DialogResult.OK) return null;
            var local = overlay.Selection;
            // The overlay reports its selection relative to the virtual screen's top-left corner,
            // so the corner is added back. With a monitor at X = -1920, a local X of 100 becomes
            // -1820.
            return new PixelArea { X=local.X+area.X, Y=local.Y+area.Y, Width=local.Width, Height=local.Height };
        }
        finally { busy = false; ShowMain(); }
    }
    /// <summary>
    /// These names are the values settingsTab takes and the keys used to localize tab titles.
    /// </summary>
    static readonly string[] SettingsTabs = { "General", "Storage", "AiSettings", "TaskbarSettings", "Shortcuts", "AfterCapture", "PopupSettings", "Editors", "RecordingSettings", "ScrollingSettings", "UploadSettings" };

    /// <summary>
    /// Yields the node, then its subtree depth-first in child order. The recursion is lazy: each
    /// level adds a nested iterator, so the cost per item grows with tree depth.
    /// </summary>
    internal static IEnumerable<DependencyObject> Descendants(DependencyObject node){yield return node;
        for(var i=0;i<Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);i++)foreach(var child in Descendants(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node,i)))yield return child;}
    /// <summary>
    /// Invokes the button through its UI Automation peer, which raises Click as a user press would,
    /// without needing pointer input.
    /// </summary>
    internal static void Click(Button button)=>((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button).GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();
    /// <summary>
    /// Same depth-first, node-first walk as Descendants.
    /// </summary>
    internal static IEnumerable<DependencyObject> VisualTree(DependencyObject node){yield return node;
        for(var i=0;i<Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);i++)foreach(var child in VisualTree(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node,i)))yield return child;}
    /// <summary>
    /// Same depth-first, node-first walk as Descendants.
    /// </summary>
    internal static IEnumerable<DependencyObject> WalkTree(DependencyObject node){yield return node;
        for(var i=0;i<Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);i++)foreach(var child in WalkTree(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node,i)))yield return child;}
    /// <summary>
    /// Same depth-first, node-first walk as Descendants.
    /// </summary>
    internal static IEnumerable<DependencyObject> TreeOf(DependencyObject node){yield return node;
        for(var i=0;i<Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);i++)foreach(var child in TreeOf(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node,i)))yield return child;}
    /// <summary>
    /// Invokes the button through its automation peer's Invoke pattern, the same steps as Click
    /// written out in separate statements.
    /// </summary>
    internal static void Press(Button button)
    {
        var automation=new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button);
        var invoke=(Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)automation.GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke);
        invoke.Invoke();
    }
    /// <summary>
    /// Polls every 50 ms for up to 5000 ms measured on TickCount64. After the loop, ready is
    /// evaluated once more and the result is passed to Verify with the timeout message.
    /// </summary>
    internal static async Task WaitUntil(Func<bool> ready)
    {
        var deadline=Environment.TickCount64+5000;
        while(!ready()&&Environment.TickCount64<deadline)await Task.Delay(50);
        Verify(ready(),"UI operation timed out");
    }
    internal static string Origin(string value)
    {
        // Returns an empty string for anything that does not parse as an absolute URI.
        if(!Uri.TryCreate(value,UriKind.Absolute,out var uri))return"";
        // Keeps only the scheme, host and any non-default port, dropping the path, query and
        // fragment.
        return uri.GetLeftPart(UriPartial.Authority);
    }
}
