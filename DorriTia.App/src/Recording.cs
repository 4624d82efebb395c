/*
 * Builds a WinUI dialog that tests a recording profile's audio and records a short sample clip.
 * RecordingAudioControls edits the audio mode and device fields of a RecordingSettings object in
 * place and raises Changed after each edit and after each device refresh. RecordingTestDialog
 * hosts those controls for a copy of the selected profile's settings and passes each change to the
 * live meters. It also records a timed clip of a chosen screen through RecordingTestSession and
 * plays it back. Starting a new test or changing a setting releases the earlier clip, and Dispose
 * stops the meters, cancels any running test and releases the player and session.
 */
namespace DorriTia.App;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DorriTia.Core;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Pickers;
using Grid = Microsoft.UI.Xaml.Controls.Grid;

/// <summary>
/// Writes every user choice straight into the RecordingSettings passed to the constructor, so the
/// owner sees edits without copying them back.
/// </summary>
sealed class RecordingAudioControls :StackPanel
{
    readonly TextBlock status;
    readonly RecordingSettings options;
    readonly Localizer l;
    /// <summary>
    /// Set while RefreshDevices swaps picker items, so the SelectionChanged events caused by
    /// resetting ItemsSource and SelectedValue neither overwrite the stored device Ids nor raise
    /// Changed.
    /// </summary>
    bool refreshing;
    internal RecordingAudioControls(RecordingSettings options, Localizer localizer)
    {
        this.options = options;l = localizer;Spacing = 12;
        // SelectedIndex is cast to and from RecordingAudioMode, so the order of these four labels
        // must follow that enum's numeric values.
        Mode = new() { Header = l["RecordingAudioMode"], ItemsSource = new[]{l["RecordingAudioNone"], l["RecordingAudioSystem"], l["RecordingAudioMicrophone"], l["RecordingAudioBoth"]}, SelectedIndex = (int)options.AudioMode, HorizontalAlignment = HorizontalAlignment.Stretch };
        Ui.Name(Mode, l["RecordingAudioMode"]);Children.Add(Mode);
        Microphone = Picker("Microphone");Output = Picker("SystemAudio");Children.Add(Pair(Microphone, Output));
        Microphone.SelectionChanged += delegate{if(!refreshing&&Microphone.SelectedItem is Device device){options.MicrophoneDevice=device.Id;Changed?.Invoke();}};
        Output.SelectionChanged += delegate{if(!refreshing&&Output.SelectedItem is Device device){options.OutputDevice=device.Id;Changed?.Invoke();}};
        // SelectedIndex is -1 when nothing is selected; skipping it keeps an invalid value out of
        // AudioMode.
        Mode.SelectionChanged += delegate{if(Mode.SelectedIndex<0)return;options.AudioMode=(RecordingAudioMode)Mode.SelectedIndex;UpdateEnabled();Changed?.Invoke();};
        Refresh=Ui.Button(l["RefreshAudioDevices"],RefreshDevices);Refresh.HorizontalAlignment=HorizontalAlignment.Left;Children.Add(Refresh);
        status=Ui.Text("", 12, "738196");status.Visibility=Visibility.Collapsed;Children.Add(status);
        // Runs before the owner can subscribe, so the Changed raised here reaches no handler.
        RefreshDevices();
    }
    internal ComboBox Mode { get; }
    internal ComboBox Microphone { get; }
    internal ComboBox Output { get; }
    internal Button Refresh { get; }
    internal event Action? Changed;
    ComboBox Picker(string key)
    {
        var box = new ComboBox { Header = l[key], DisplayMemberPath = nameof(Device.Name), SelectedValuePath = nameof(Device.Id), HorizontalAlignment = HorizontalAlignment.Stretch };
        Ui.Name(box, l[key]);
        return box;
    }
    /// <summary>
    /// Places two elements side by side, or stacks them when the grid is under 520 wide; for
    /// example, at 600 wide they share row 0, and at 400 wide the second moves to row 1 and both
    /// span both columns.
    /// </summary>
    internal static Grid Pair(FrameworkElement first, FrameworkElement second)
    {
        var grid = new Grid { ColumnSpacing = 14, RowSpacing = 12 };
        grid.ColumnDefinitions.Add(new());grid.ColumnDefinitions.Add(new());
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Ui.Place(grid, first, 0, 0);Ui.Place(grid, second, 0, 1);
        grid.SizeChanged += delegate
        {
            var narrow = grid.ActualWidth < 520;
            Grid.SetColumnSpan(first, narrow ? 2 : 1);Grid.SetColumn(second, narrow ? 0 : 1);Grid.SetRow(second, narrow ? 1 : 0);Grid.SetColumnSpan(second, narrow ? 2 : 1);
        };
        return grid;
    }
    /// <summary>
    /// Each picker is enabled only when the matching Microphone or SystemAudio flag of options is
    /// set.
    /// </summary>
    void UpdateEnabled() { Microphone.IsEnabled = options.Microphone;Output.IsEnabled = options.SystemAudio; }
    internal void RefreshDevices()
    {
        // Clears any earlier device error before enumerating again.
        refreshing = true;status.Text="";status.Visibility=Visibility.Collapsed;
        // If enumeration throws, the missing-device message is shown; either way the finally block
        // clears the flag, updates enabled states and raises Changed.
        try
        {
            // Microphones come from capture devices and the system-audio list from loopback
            // devices; the Id is the device name and the label is the friendly name.
            Fill(Microphone,AudioDevices.Capture().Select(d=>new Device(d.DeviceName,d.FriendlyName)),options.MicrophoneDevice);
            Fill(Output,AudioDevices.Loopback().Select(d=>new Device(d.DeviceName,d.FriendlyName)),options.OutputDevice);
        }
        catch(Exception exception){App.Log(exception);status.Text=l["AudioDeviceMissing"];status.Visibility=Visibility.Visible;}
        finally{refreshing=false;UpdateEnabled();Changed?.Invoke();}
        void Fill(ComboBox box,IEnumerable<Device> devices,string current)
        {
            // The first entry, with an empty Id, stands for the default device.
            var list=new List<Device>{new("",l["DefaultDevice"])}; list.AddRange(devices);
            // A stored device that is no longer present is kept as an extra entry labelled as
            // missing, so its Id stays selected; for example, a current value of "X" that is not
            // listed adds ("X", missing label). An empty current value adds nothing.
            if(current.Length>0&&!list.Any(d=>d.Id==current))list.Add(new(current,l["AudioDeviceMissing"]));
            // SelectedValue is matched against Device.Id through SelectedValuePath.
            box.ItemsSource=list;box.SelectedValue=current;
        }
    }
    sealed record Device(string Id,string Name);
}

/// <summary>
/// Works on a copy of one profile's settings at a time and owns a media player and at most one test
/// session, which it releases when it is disposed.
/// </summary>
sealed class RecordingTestDialog :ContentDialog,IDisposable
{
    readonly Localizer l;
    readonly string dataRoot;
    readonly StackPanel audioHost,input;
    readonly ContentControl inputHost;
    readonly TextBlock status;
    readonly MediaPlayerElement preview;
    readonly MediaPlayer player=new();
    readonly ComboBox profile,display,duration;
    readonly Button start,stop;
    /// <summary>
    /// A non-null value marks a running test; RecordAsync returns early while it is set.
    /// </summary>
    CancellationTokenSource? cancellation;
    RecordingTestSession? session;
    bool disposed;
    internal LiveAudioMeters Levels{get;}
    internal Expander RecordingOptions{get;}
    internal Task? Running{get;private set;}
    internal RecordingSettings Options{get;private set;}=new();
    internal string ProfileId=>((RecordingProfile)profile.SelectedItem).Id;
    internal RecordingAudioControls Audio{get;private set;}=null!;
    internal MediaInfo? Result{get;private set;}
    internal string? TestFile=>session?.FilePath;
    internal MediaPlayer Player=>player;
    /// <summary>
    /// Tests the audio of one recording profile: the live meters follow the audio controls, and a
    /// short test recording of the chosen display plays back below. Nothing is saved; the caller
    /// reads Options and ProfileId when the primary button closes the dialog.
    /// </summary>
    internal RecordingTestDialog(Localizer l,string dataRoot,List<RecordingProfile> profiles,string selected)
    {
        this.l=l;this.dataRoot=dataRoot;
        Title=l["TestRecording"];PrimaryButtonText=l["Save"];CloseButtonText=l["Cancel"];DefaultButton=ContentDialogButton.Primary;
        // Single throws unless exactly one profile has the selected Id.
        profile=new(){Header=l["RecordingProfile"],ItemsSource=profiles,DisplayMemberPath=nameof(RecordingProfile.Name),SelectedItem=profiles.Single(p=>p.Id==selected),HorizontalAlignment=HorizontalAlignment.Stretch};Ui.Name(profile,l["RecordingProfile"]);
        audioHost=Ui.Stack();input=Ui.Stack();input.Children.Add(profile);input.Children.Add(audioHost);inputHost=new(){Content=input,HorizontalContentAlignment=HorizontalAlignment.Stretch};
        Levels=new(l);
        // The Id is the screen's device name and is used to find the screen again when recording
        // starts; the second of two 1920 × 1080 screens is labelled with index 2 and "1920 ×
        // 1080".
        var screens=System.Windows.Forms.Screen.AllScreens.Select((s,i)=>new Display(s.DeviceName,l["CaptureDisplay"]+" "+(i+1)+" · "+s.Bounds.Width+" × "+s.Bounds.Height)).ToList();
        display=new(){Header=l["CaptureDisplay"],ItemsSource=screens,DisplayMemberPath=nameof(Display.Label),SelectedIndex=0,HorizontalAlignment=HorizontalAlignment.Stretch};Ui.Name(display,l["CaptureDisplay"]);
        // Five seconds is preselected from the three allowed lengths.
        duration=new(){Header=l["TestDuration"],ItemsSource=new[]{3,5,10},SelectedItem=5,HorizontalAlignment=HorizontalAlignment.Stretch};Ui.Name(duration,l["TestDuration"]);
        RecordingOptions=new(){Header=l["Video"],Content=RecordingAudioControls.Pair(display,duration),HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Stretch};
        // The task is kept in Running so callers can await the end of the test.
        start=Ui.Button(l["StartRecordingTest"],()=>Running=RecordAsync(),"video",true);
        stop=Ui.Button(l["StopRecording"],CancelTest,"close");stop.IsEnabled=false;stop.Visibility=Visibility.Collapsed;
        var buttons=Ui.Stack(8,Orientation.Horizontal);buttons.Children.Add(start);buttons.Children.Add(stop);
        status=Ui.Text(l["TestReady"],12,"738196");
        preview=new(){AreTransportControlsEnabled=true,Height=240,Visibility=Visibility.Collapsed};preview.SetMediaPlayer(player);
        var page=Ui.Stack(14);foreach(var part in new UIElement[]{inputHost,Levels,RecordingOptions,buttons,status,preview})page.Children.Add(part);
        Content=new ScrollViewer{Content=page,MinWidth=480};
        // Each profile starts from a copy of its settings; the meters reopen on every audio change,
        // and a change makes an earlier test clip stale.
        void Load()
        {
            InvalidateResult();
            // A JSON round trip gives an independent copy, so edits in Audio leave the profile's
            // own settings untouched.
            Options=JsonSerializer.Deserialize<RecordingSettings>(JsonSerializer.Serialize(((RecordingProfile)profile.SelectedItem).Options))!;
            Audio=new(Options,l);Audio.Changed+=()=>{InvalidateResult();Levels.Monitor(Options);};
            audioHost.Children.Clear();audioHost.Children.Add(Audio);Levels.Monitor(Options);
        }
        // Selection can briefly become null, and Load needs a profile.
        profile.SelectionChanged+=delegate{if(profile.SelectedItem!=null)Load();};
        Load();
    }
    internal void CancelTest()=>cancellation?.Cancel();
    void ReleaseResult()
    {
        // After Dispose the player has been disposed, so only the preview and the session are
        // released.
        if(!disposed){player.Pause();
        player.Source=null;}
        preview.Visibility=Visibility.Collapsed;
        session?.Dispose();
        session=null;Result=null;
    }
    void InvalidateResult()
    {
        // The status resets even when no clip exists.
        if(session!=null)ReleaseResult();
        status.Text=l["TestReady"];
    }
    internal async Task RecordAsync()
    {
        // The early return blocks a second concurrent test, and the previous clip is released
        // before the new one starts.
        if(cancellation!=null)return;ReleaseResult();cancellation=new();
        // Inputs are locked so Options, profile and display cannot change during recording, and
        // the primary button is disabled so the dialog cannot be saved mid-test.
        inputHost.IsEnabled=false;display.IsEnabled=false;duration.IsEnabled=false;start.IsEnabled=false;stop.IsEnabled=true;stop.Visibility=Visibility.Visible;IsPrimaryButtonEnabled=false;
        try
        {
            // Screens can change after the dialog opens, so the chosen one is looked up again; the
            // exception message later serves as a localizer key.
            var screen=System.Windows.Forms.Screen.AllScreens.SingleOrDefault(s=>s.DeviceName==((Display)display.SelectedItem).Id)??throw new InvalidOperationException("CaptureDisplayGone");
            status.Text=l["RecordingStarting"];
            session=new(dataRoot);
            // The callback receives the seconds left and shows them in the status line.
            Result=await session.RecordAsync(screen.Bounds,Options,(int)duration.SelectedItem!,cancellation.Token,left=>status.Text=l["TestRecordingNow"]+" · "+left+" s");
            // A cancel that arrives after recording returns normally still discards the clip.
            cancellation.Token.ThrowIfCancellationRequested();
            player.Source=MediaSource.CreateFromUri(new(session.FilePath));
            preview.Visibility=Visibility.Visible;
            status.Text=l["TestPlaybackHint"]+" · "+Result.Width+" × "+Result.Height+" · "+Result.Duration.ToString("0.0")+" s · "+l[Result.HasAudio?"Audio":"RecordingAudioNone"];
            // Enqueued so layout includes the now-visible preview before it is scrolled into view;
            // the check skips this if the dialog was disposed in between.
            DispatcherQueue.TryEnqueue(()=>{if(!disposed){preview.UpdateLayout();preview.StartBringIntoView();}});
        }
        catch(OperationCanceledException){ReleaseResult();status.Text=l["TestCancelled"];}
        catch(Exception exception)
        {
            App.Log(exception);ReleaseResult();status.Text=l["RecordingFailed"]+" · "+l[exception.Message]+"\n"+l["TestAudioTroubleshoot"];
        }
        finally
        {
            // Clearing cancellation allows the next test to start.
            cancellation.Dispose();cancellation=null;
            inputHost.IsEnabled=true;display.IsEnabled=true;duration.IsEnabled=true;start.IsEnabled=true;stop.IsEnabled=false;stop.Visibility=Visibility.Collapsed;IsPrimaryButtonEnabled=true;
        }
    }
    public void Dispose()
    {
        // Repeated calls do nothing.
        if(disposed)return;disposed=true;
        Levels.Dispose();
        // Cancels a running test; RecordAsync's finally block then disposes the token source.
        cancellation?.Cancel();
        player.Pause();player.Source=null;
        // The player is detached from the element before it is disposed.
        preview.SetMediaPlayer(null);
        player.Dispose();
        session?.Dispose();session=null;
    }
    sealed record Display(string Id,string Label);
}
