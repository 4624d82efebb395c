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
    void BuildWorkflowSettings()
    {
        var page = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition(), new RowDefinition { Height = GridLength.Auto } } };
        Ui.Place(page, SettingsHeader(), 0, 0, 1);
        var content = Ui.Stack(18, Orientation.Vertical);
        content.Padding = new Thickness(32, 0, 32, 24);
        content.Children.Add(Ui.Text(l[settingsTab], 23, "172033", true));
        if (settingsTab == "Shortcuts")
        {
            content.Children.Add(Ui.Text(l["ShortcutListHint"], 14, "738196"));
            var list = Ui.Stack(12);
            foreach (var binding in settingsDraft.Shortcuts) list.Children.Add(ShortcutEditor(binding));
            content.Children.Add(list);
            content.Children.Add(Ui.Button(l["AddShortcut"], () =>
            {
                // New shortcuts are capped at 64. Past that, a notice is shown and nothing is
                // added.
                if (settingsDraft.Shortcuts.Count >= 64) { ShowNotice(l["TooManyShortcuts"], true); return; }
                settingsDraft.Shortcuts.Add(new ShortcutBinding { Keys = "", Name = l["NewShortcut"] });
                // The whole settings page is rebuilt so the new binding gets its own editor.
                BuildSettings();
            }, "plus"));
        }
        else if (settingsTab == "Editors")
        {
            var editors = Ui.Stack(16);
            editors.Children.Add(Ui.Text(l["EditorsHint"], 14, "738196"));
            var menu = new ToggleSwitch { Header = l["EditorMenuOption"], IsOn = settingsDraft.ShowEditorInContextMenu, OnContent = "", OffContent = "" };
            menu.Toggled += (_, _) => settingsDraft.ShowEditorInContextMenu = menu.IsOn;
            editors.Children.Add(menu);
            editors.Children.Add(Ui.Text(l["EditorWorkflowHint"], 14, "738196"));
            var flow = new WrapPanel { Gap = 8 };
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
            // Chained assignment: the toggle state drives both the saved flag and whether the
            // seconds box and pause-on-hover checkbox can be edited, so they stay in step.
            autoClose.Toggled += (_, _) => settingsDraft.PopupAutoClose = seconds.IsEnabled = hover.IsEnabled = autoClose.IsOn;
            // A cleared NumberBox reports NaN. A non-finite value is stored as 0, and any real
            // value is rounded and held to the same 1–300 range the box allows. For example, 7.6
            // is stored as 8 and 999 as 300.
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
            BuildAiSettings(content);
        }
        else if (settingsTab == "TaskbarSettings")
        {
            BuildTaskbarSettings(content);
        }
        else if (settingsTab == "RecordingSettings")
        {
            BuildRecordingSettings(content, null);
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
            // The stored token is unprotected only for display. The collector below protects it
            // again on save.
            var token = new PasswordBox { Header = l["UploadToken"], Password = SettingsStore.Unprotect(settingsDraft.Upload.ProtectedToken), PasswordRevealMode = PasswordRevealMode.Peek };
            foreach (FrameworkElement item in new FrameworkElement[] { endpoint, field, property, token }) uploadPanel.Children.Add(item);
            PairFields(uploadPanel, field, property);
            uploadPanel.Children.Add(Ui.Text(l["UploadPrivacy"], 12, "738196"));
            content.Children.Add(Ui.Card(uploadPanel));
            // Text fields are read only when settings are collected. Values are trimmed before
            // they are stored.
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
    FrameworkElement ShortcutEditor(ShortcutBinding binding)
    {
        var panel=Ui.Stack(14); var name=Ui.Field(l["Name"],binding.Name); name.TextChanged+=(_,_)=>binding.Name=name.Text.Trim();
        var keys=Ui.Field(l["Shortcut"],binding.Keys); keys.PlaceholderText="Ctrl+Shift+5"; keys.TextChanged+=(_,_)=>binding.Keys=keys.Text.Trim();
        var enabled=new CheckBox{Content=l["Enabled"],IsChecked=binding.Enabled}; enabled.Checked+=(_,_)=>binding.Enabled=true; enabled.Unchecked+=(_,_)=>binding.Enabled=false;
        panel.Children.Add(name); panel.Children.Add(keys); PairFields(panel,name,keys); panel.Children.Add(enabled);
        var target=new ComboBox{Header=l["CaptureTarget"],ItemsSource=Workflow.Targets.Select(targetName=>l["Target"+targetName]).ToList(),
                SelectedIndex=Array.IndexOf(Workflow.Targets,binding.Target),HorizontalAlignment=HorizontalAlignment.Stretch}; panel.Children.Add(target);
        var fixedWindow=Ui.Stack(8); var windowLabel=Ui.Text(binding.WindowTitle.Length>0?binding.WindowTitle:l["NoWindowChosen"],13,"738196");
        fixedWindow.Children.Add(windowLabel);
        fixedWindow.Children.Add(Ui.Button(l["ChooseWindow"],async()=>{var picked=await PickFixedWindowAsync();if(picked is null)return;
            _=PurgeWindowIcon(binding);binding.WindowTitle=picked.Title;binding.WindowProcess=picked.Process;binding.WindowClass=picked.ClassName;
            windowLabel.Text=picked.Title.Length>0?picked.Title:picked.Process;}, "window")); panel.Children.Add(fixedWindow);
        var fixedRegion=Ui.Stack(10); var coordinates=new Grid{ColumnSpacing=12}; for(var i=0;i<4;i++)coordinates.ColumnDefinitions.Add(new ColumnDefinition());
        var area=binding.Area; NumberBox X=Coordinate("X (px)", area.X, 0, false), Y=Coordinate("Y (px)", area.Y, 1, false), W=Coordinate(l["Width"]+" (px)", area.Width, 2, true), H=Coordinate(l["Height"]+" (px)", area.Height, 3, true);
        // One handler serves all four boxes. It skips the update while any box is non-finite, such
        // as a cleared box showing NaN, so a half-edited area never reaches the binding.
        foreach(var item in new[]{X,Y,W,H})item.ValueChanged+=(_,_)=>{if(!double.IsFinite(X.Value)||!double.IsFinite(Y.Value)||!double.IsFinite(W.Value)||!double.IsFinite(H.Value))return;
            // Width and height are kept at 1 or more, even if the box range is bypassed. For
            // example, a width of 0.4 becomes 0 after Pixel and is stored as 1.
            binding.Area=new PixelArea{X=Pixel(X.Value),Y=Pixel(Y.Value),Width=Math.Max(1,Pixel(W.Value)),Height=Math.Max(1,Pixel(H.Value))};
            // A binding linked to a saved layout profile pushes its new area back into that
            // profile, so the two don't drift apart.
            if(binding.ProfileId.Length>0){var profile=SettingsIo.ProfileById(settingsDraft,binding.ProfileId);if(profile!=null)SettingsIo.SyncProfileArea(profile,binding);}};
        fixedRegion.Children.Add(coordinates);
        // Setting each Value fires the ValueChanged handler above. Until H is set, the area
        // briefly holds the new X, Y and width with the old height.
        fixedRegion.Children.Add(Ui.Button(l["ChooseArea"],async()=>{var selected=await PickFixedAreaAsync();if(selected is null)return;X.Value=selected.X;Y.Value=selected.Y;W.Value=selected.Width;H.Value=selected.Height;},"region")); panel.Children.Add(fixedRegion);
        var profileHost=Ui.Stack(8); panel.Children.Add(profileHost);
        var aiHost=Ui.Stack(8); panel.Children.Add(aiHost);
        void RenderProfile()
        {
            profileHost.Children.Clear();
            // Saved layouts are offered only when index 0 of Workflow.Targets is selected.
            // RenderFixed makes the same index-0 check.
            if(target.SelectedIndex!=0)return;
            var profiles=settingsDraft.LayoutProfiles;
            var combo=new ComboBox{Header=l["UseSavedLayout"],HorizontalAlignment=HorizontalAlignment.Stretch,ItemsSource=profiles.Select(profile=>profile.Name.Length>0?profile.Name:l["SavedLayout"]).ToList()};
            profileHost.Children.Add(combo);
            // Comes out as -1 when the binding has no profile or its id is no longer in the list,
            // which leaves the combo empty.
            combo.SelectedIndex=binding.ProfileId.Length==0?-1:profiles.FindIndex(profile=>profile.Id==binding.ProfileId);
            var choice=combo.SelectedIndex;
            // Remembers the last confirmed index, so a declined replacement puts the combo back
            // where it was.
            Action revert=()=>combo.SelectedIndex=choice;
            // The switchDepth guard ignores selection changes while tabs are being switched. Index
            // -1, which also comes from the revert clearing the selection, is ignored too.
            combo.SelectionChanged+=async(_,_)=>{if(switchDepth>0||combo.SelectedIndex<0||combo.SelectedIndex>=profiles.Count)return;
                if(!await ConfirmReplaceLayoutProfile(binding,profiles[combo.SelectedIndex],"Screen layout")){revert();return;}
                // RenderProfile rebuilds this host, so the combo and handler here are replaced.
                // The later assignment to choice only updates the discarded closure.
                ApplyLayoutProfile(profiles[combo.SelectedIndex],binding);RenderProfile();choice=combo.SelectedIndex;};
        }
        void RenderAi()
        {
            aiHost.Children.Clear();
            // AI profiles are shown only for the target at index 2.
            if(target.SelectedIndex!=2)return;
            var profiles=ValidatedAiProfiles(settingsDraft).ToList();
            var combo=new ComboBox{Header=l["AiProfile"],HorizontalAlignment=HorizontalAlignment.Stretch,ItemsSource=profiles.Select(profile=>profile.Name.Length>0?profile.Name:l["AiProfile"]).ToList()};
            aiHost.Children.Add(combo);
            combo.SelectedIndex=binding.AiProfileId.Length==0?-1:profiles.FindIndex(profile=>profile.Id==binding.AiProfileId);
            // Unlike the layout combo, this one assigns the profile id directly, with no
            // confirmation.
            combo.SelectionChanged+=(_,_)=>{if(switchDepth==0&&combo.SelectedIndex>=0&&combo.SelectedIndex<profiles.Count)binding.AiProfileId=profiles[combo.SelectedIndex].Id;};
        }
        void RenderFixed()
        {
            // The fixed-region editor is hidden only when the binding points at a layout profile
            // that still exists. A dangling ProfileId shows the coordinates again.
            var useProfile=target.SelectedIndex==0&&binding.ProfileId.Length>0&&settingsDraft.LayoutProfiles.Any(profile=>profile.Id==binding.ProfileId);
            fixedWindow.Visibility=target.SelectedIndex==1?Visibility.Visible:Visibility.Collapsed;
            fixedRegion.Visibility=target.SelectedIndex==0&&!useProfile?Visibility.Visible:Visibility.Collapsed;
        }
        NumberBox Coordinate(string header,int value,int column,bool positive)
        {
            // Width and height boxes start at 1, while X and Y may go to -100000 to allow monitors
            // left of or above the primary screen.
            var box=Ui.Number(header,positive?1:-100000,100000,value,20000,160);
            Grid.SetColumn(box,column); coordinates.Children.Add(box);
            return box;
        }
        RenderProfile();RenderAi();
        var useDefaults=new CheckBox{Content=l["UseDefaultActions"],IsChecked=binding.UseDefaultActions}; panel.Children.Add(useDefaults);
        var actions=ActionListEditor(binding.Actions,false); actions.Visibility=binding.UseDefaultActions?Visibility.Collapsed:Visibility.Visible; panel.Children.Add(actions);
        useDefaults.Checked+=(_,_)=>{binding.UseDefaultActions=true;actions.Visibility=Visibility.Collapsed;}; useDefaults.Unchecked+=(_,_)=>{binding.UseDefaultActions=false;actions.Visibility=Visibility.Visible;};
        // Only indexes 0–2 are written back to binding.Target. The three Render calls then update
        // which sections are visible.
        target.SelectionChanged+=(_,_)=>{if(switchDepth>0)return;if(target.SelectedIndex is >=0 and <3)binding.Target=Workflow.Targets[target.SelectedIndex];RenderProfile();RenderAi();RenderFixed();};
        // ReadyForRemoval decides whether the removal goes ahead. When it returns false, the
        // binding stays in the list.
        RenderFixed(); var remove=Ui.Button(l["RemoveShortcut"],async()=>{if(!await ReadyForRemoval(() => HotkeyService.RemovePending(binding)))return;
            // Matches by reference, not by value, so an identical-looking binding elsewhere in the
            // list is never removed.
            for(var i=0;i<settingsDraft.Shortcuts.Count;i++) if(ReferenceEquals(settingsDraft.Shortcuts[i],binding)){settingsDraft.Shortcuts.RemoveAt(i);break;}
            _=PurgeWindowIcon(binding);BuildSettings();},"trash"); remove.HorizontalAlignment=HorizontalAlignment.Right; panel.Children.Add(remove);
        var header=(binding.Name.Length>0?binding.Name:l["Target"+binding.Target])+" · "+(binding.Keys.Length>0?binding.Keys:l["NewShortcut"]);
        // A new shortcut with no keys, or the focused one, opens expanded.
        var editor=new Expander{Tag=binding.Id,Header=header,Content=panel,IsExpanded=binding.Keys.Length==0||binding.Id==focusedShortcutId,HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch};
        // Focus is deferred through the dispatcher until after Loaded, so that the expander's
        // content exists.
        if(binding.Id==focusedShortcutId)editor.Loaded+=(_,_)=>DispatcherQueue.TryEnqueue(()=>FocusKeyRecorder(editor));
        return editor;
    }
    /// <summary>
    /// NaN and infinity become 0. Other values are clamped to ±100000 and truncated toward zero, so
    /// -3.7 becomes -3.
    /// </summary>
    static int Pixel(double value) { return double.IsFinite(value) ? (int)Math.Clamp(value, -100000, 100000) : 0; }
    FrameworkElement ActionListEditor(List<CaptureAction> actions,bool popup)
    {
        var panel=Ui.Stack(12); var rows=Ui.Stack(10); panel.Children.Add(rows);
        // The popup action list leaves out "preview".
        var kinds=Workflow.Actions.Where(kind=>!(popup&&kind=="preview")).ToArray();
        var rowBrushes=new List<Microsoft.UI.Xaml.Media.SolidColorBrush>();
        Action render=null;
        // The render closure refers to itself so each row can redraw the whole list. rowBrushes is
        // rebuilt with one entry per action, in order.
        render=()=>{rows.Children.Clear();rowBrushes.Clear();for(var i=0;i<actions.Count;i++)rowBrushes.Add(ActionRow(actions,rows,kinds,i,render));};
        render(); panel.Children.Add(Ui.Button(l["AddAction"],()=>{
            // New actions default to the first known kind. If no kind is known, the kind is an
            // empty string.
            actions.Add(new CaptureAction{Kind=kinds.FirstOrDefault(k=>HotkeyService.KnownActions.Contains(k))??""});render();
            if (rowBrushes.Count > 0) ShowFocus(rowBrushes.Last());
        },"plus")); return panel;
    }
    async Task<WindowPart> PickFixedWindowAsync()
    {
        // The busy flag stops a second picker from opening while one is already showing. A
        // rejected call returns null, the same as cancelling.
        if (busy) return null;
        busy = true;
        try
        {
            AppWindow.Hide();
            // The delay gives the hidden main window time to leave the screen before the desktop
            // is captured.
            await Task.Delay(300);
            var area = WinForms.SystemInformation.VirtualScreen;
            using var background = CaptureService.Desktop(area, false);
            using var selector = new WindowSelector(background, area, l, fixedWindow: true);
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
            // The overlay selection is relative to the virtual screen's top-left corner. Adding
            // the origin converts it to desktop coordinates. For example, with area.X = -1920, a
            // local X of 100 becomes -1820.
            return new PixelArea { X=local.X+area.X, Y=local.Y+area.Y, Width=local.Width, Height=local.Height };
        }
        finally { busy = false; ShowMain(); }
    }
    static readonly string[] SettingsTabs = { "General", "Storage", "AiSettings", "TaskbarSettings", "Shortcuts", "AfterCapture", "PopupSettings", "Editors", "RecordingSettings", "ScrollingSettings", "UploadSettings" };

    internal static IEnumerable<DependencyObject> Descendants(DependencyObject node){yield return node;
        for(var i=0;i<Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);i++)foreach(var child in Descendants(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node,i)))yield return child;}
    internal static void Click(Button button)=>((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button).GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();
    internal static IEnumerable<DependencyObject> VisualTree(DependencyObject node){yield return node;
        for(var i=0;i<Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);i++)foreach(var child in VisualTree(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node,i)))yield return child;}
    internal static IEnumerable<DependencyObject> WalkTree(DependencyObject node){yield return node;
        for(var i=0;i<Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);i++)foreach(var child in WalkTree(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node,i)))yield return child;}
    internal static IEnumerable<DependencyObject> TreeOf(DependencyObject node){yield return node;
        for(var i=0;i<Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);i++)foreach(var child in TreeOf(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node,i)))yield return child;}
    internal static void Press(Button button)
    {
        var automation=new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button);
        var invoke=(Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)automation.GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke);
        invoke.Invoke();
    }
    internal static async Task WaitUntil(Func<bool> ready)
    {
        // The wait polls every 50 ms for up to 5 seconds. It checks again after the deadline, so a
        // condition that becomes true on the last tick still passes.
        var deadline=Environment.TickCount64+5000;
        while(!ready()&&Environment.TickCount64<deadline)await Task.Delay(50);
        Verify(ready(),"UI operation timed out");
    }
    internal static string Origin(string value)
    {
        // A value that isn't an absolute URI gives an empty string. Otherwise the result is the
        // scheme, host and port only, with the path dropped.
        if(!Uri.TryCreate(value,UriKind.Absolute,out var uri))return"";
        return uri.GetLeftPart(UriPartial.Authority);
    }
}
