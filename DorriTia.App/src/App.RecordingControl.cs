/*
 * A small always-on-top window that runs the recording countdown, then shows elapsed time and the
 * pause and stop controls. The caller awaits CountdownAsync, calls Starting, hands over the
 * recorder with Attach, and calls Finish when the recording is done. Until Finish runs, closing
 * the window only cancels the countdown or calls stop. A 250 ms timer refreshes the label and
 * calls stop once MaxMinutes is reached.
 */
namespace DorriTia.App;
using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using DorriTia.Core;
sealed class RecordingControl:Window
{
 /// <summary>
 /// finished controls whether the window may close, and countdownCancelled is set by Stop or by
 /// closing the window before a recorder is attached.
 /// </summary>
 readonly Localizer l;readonly RecordingSettings options;readonly Action stop,pause;readonly TextBlock label;readonly Button pauseButton;readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(250)};VideoRecorder? recording;bool finished,countdownCancelled;
 internal RecordingControl(Localizer l,RecordingSettings options,Action stop,Action pause,string profileName="") {this.l=l;this.options=options;this.stop=stop;this.pause=pause;Title="DorriTia · "+l["Recording"];var p=Ui.Stack(10);Ui.UseTheme(p);p.Padding=new(16);p.Background=Ui.Brush("F7F9FC");p.Children.Add(Ui.Text(l["Recording"],19,"172033",true));if(profileName.Length>0)p.Children.Add(Ui.SingleLine(l["RecordingProfile"]+": "+profileName,12,"738196"));
 label=Ui.Text(l["RecordingCountdown"]);p.Children.Add(label);p.Children.Add(Ui.Text(l["SystemAudio"]+": "+(options.SystemAudio?"✓":"—")+" · "+l["Microphone"]+": "+(options.Microphone?"✓":"—"),11,"738196"));
 // Docks the window 20 px inside the top-right corner of the working area, with its logical size
 // scaled by the window DPI. At 144 DPI the scale is 1.5, so the window is 525 px wide. Exclusion
 // from capture keeps it out of the recorded video.
 var row=Ui.Stack(8,Orientation.Horizontal);pauseButton=Ui.Button(l["Pause"],()=>pause());pauseButton.IsEnabled=false;row.Children.Add(pauseButton);row.Children.Add(Ui.Button(l["StopRecording"],()=> {if(recording==null)countdownCancelled=true;stop();Refresh();},"close",true));p.Children.Add(row);Content=p;var hwnd=WinRT.Interop.WindowNative.GetWindowHandle(this);double scale=Native.GetDpiForWindow(hwnd)/96.0;var area=System.Windows.Forms.Screen.FromHandle(hwnd).WorkingArea;AppWindow.MoveAndResize(new(area.Right-(int)(350*scale)-20,area.Top+20,(int)(350*scale),(int)((profileName.Length>0?250:220)*scale)));if(AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter o){o.IsAlwaysOnTop=true;o.IsResizable=false;o.IsMaximizable=false;}ScreenRecorderLib.Recorder.SetExcludeFromCapture(hwnd,true);
 AppWindow.Closing+=(_,e)=>{if(!finished){e.Cancel=true;if(recording==null){countdownCancelled=true;return;}stop();}};Closed+=(_,_)=>timer.Stop();timer.Tick+=(_,_)=> {Refresh();if(recording!=null&&recording.Elapsed.TotalMinutes>=options.MaxMinutes)stop();};
 }
 internal async Task<bool> CountdownAsync(int seconds)
 {
 // Cancellation is checked once per second, so a cancel can take up to one second to take effect.
 // A count of zero or less returns at once.
 for(int i=seconds;i>0&&!countdownCancelled;i--) {label.Text=l["RecordingCountdown"]+" "+i;await Task.Delay(1000);}
 // finished is set only when the countdown is cancelled, so the window can then close without a
 // recorder attached.
 if(countdownCancelled)finished=true;return !countdownCancelled;
 }
 internal void Starting()=>label.Text=l["RecordingStarting"];
 internal void Attach(VideoRecorder recorder){recording=recorder;pauseButton.IsEnabled=true;timer.Start();Refresh();}
 internal void Refresh()
 {
 if(recording==null)return;
 label.Text=recording.Stopping?l["Finalizing"]:recording.Elapsed.ToString(@"hh\:mm\:ss")+(recording.Paused?" · "+l["Paused"]:"");
 // Replaces the button content with a new TextBlock on each refresh, so the caption follows the
 // paused state.
 pauseButton.Content=Ui.Text(l[recording.Paused?"Resume":"Pause"],14);
 pauseButton.IsEnabled=!recording.Stopping;
 }
 /// <summary>
 /// finished must be set before Close, or the Closing handler would cancel the close and call stop
 /// again.
 /// </summary>
 internal void Finish(){finished=true;timer.Stop();Close();}
}
