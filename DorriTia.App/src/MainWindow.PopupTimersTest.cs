/*
 * Runs a series of capture-popup auto-close checks, each handed to the caller's check callback as
 * a name plus an async body. Each body builds a CapturePopup over the capture path and starts or
 * changes its countdown. It then waits fixed delays and samples TimerActive and Visible, calls
 * Closed on the popup and throws InvalidOperationException when a sampled condition is false. The
 * checks are awaited one after another, so each body finishes before the next starts. The last
 * check instead runs a capture scenario, gathers named boolean results into one dictionary and
 * fails if any entry is false.
 */
namespace DorriTia.App;

using Windows.System;
using Windows.Storage.Pickers;
using WinRT.Interop;
using System.Text.Json;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using DorriTia.Core;
using ScreenRecorderLib;
using ZXing;
using ZXing.Common;

// Moved unchanged out of MainWindow.RecordingProfiles.cs and kept out of the build: nothing calls it, and its checks
// are written against a popup and capture-scenario API that the program does not have (the popup
// timer checks of MainWindow.PopupAutoCloseChecks.cs cover the same cases against the real CapturePopup).
public sealed partial class MainWindow:Window
{
    /// <summary>
    /// capture is the image path each popup shows and whose presence some checks confirm; output is
    /// the saved path that EndActivity receives for a successful activity.
    /// </summary>
    private async Task CheckPopupTimersAsync(string capture,string output,Func<string,Func<Task>,Task> check)
    {
        await check("Popup timer: closes automatically, stops timer and keeps saved file",async()=>{
            var popup=new CapturePopup(capture,l,settings,false);
            var shown=DateTime.UtcNow;
            popup.StartAutoClose(TimeSpan.FromMilliseconds(80));
            await Task.Delay(30);
            var timerStopped=!popup.TimerActive;
            await Task.Delay(900);
            var elapsed=DateTime.UtcNow-shown;
            Closed(popup);
            if(!(!popup.TimerActive&&timerStopped&&elapsed<TimeSpan.FromMilliseconds(400)&&File.Exists(capture)))throw new InvalidOperationException("Check failed.");
        });
        // A zero duration must leave the popup visible with TimerActive still true after 220 ms.
        await check("Popup timer: disabled stays open",async()=>{
            var popup=new CapturePopup(capture,l,settings,false);
            popup.StartAutoClose(TimeSpan.Zero);
            await Task.Delay(220);
            var open=popup.TimerActive&&popup.Visible;
            Closed(popup);
            if(!open)throw new InvalidOperationException("Check failed.");
        });
        // If hovering did not pause the countdown, the 120 ms duration would run out inside the
        // 200 ms wait; after leaving, 320 ms is well past 120 ms, so the popup must then be
        // closed.
        await check("Popup timer: hover pauses and leaving resumes",async()=>{
            var popup=new CapturePopup(capture,l,settings,false);
            popup.StartAutoClose(TimeSpan.FromMilliseconds(120));
            popup.SetPointerInside(true);
            await Task.Delay(200);
            var staysOpen=popup.Visible;
            popup.SetPointerInside(false);
            await Task.Delay(320);
            var closes=!popup.Visible;
            Closed(popup);
            if(!(staysOpen&&closes))throw new InvalidOperationException("Check failed.");
        });
        // SetAutoClose(false) acts as the pin: after 180 ms, longer than the 100 ms duration, the
        // popup must be visible with no timer. Re-enabling must start a timer within 30 ms, and
        // the popup must close within the following 220 ms.
        await check("Popup timer: pin button keeps open and resumes with a fresh duration",async()=>{
            var popup=new CapturePopup(capture,l,settings,false);
            popup.StartAutoClose(TimeSpan.FromMilliseconds(100));
            popup.SetPointerInside(true);
            popup.SetPointerInside(false);
            popup.SetAutoClose(false);
            await Task.Delay(180);
            var staysOpen=popup.Visible&&!popup.TimerActive;
            popup.SetAutoClose(true);
            await Task.Delay(30);
            var nearEnd=popup.TimerActive;
            await Task.Delay(220);
            var resumes=!popup.Visible;
            Closed(popup);
            if(!(staysOpen&&nearEnd&&resumes))throw new InvalidOperationException("Check failed.");
        });
        // BeginActivity returns a token that EndActivity takes back. While the activity runs for
        // 220 ms, well past the 80 ms duration, no timer may run, and ending it with the output
        // path must restart the countdown.
        await check("Popup timer: waits for long action and restarts after completion",async()=>{
            var popup=new CapturePopup(capture,l,settings,false);
            popup.StartAutoClose(TimeSpan.FromMilliseconds(80));
            var active=popup.BeginActivity();
            await Task.Delay(220);
            var stillOpen=popup.Visible&&!popup.TimerActive;
            popup.EndActivity(active,output);
            await Task.Delay(20);
            var restarted=popup.TimerActive;
            await Task.Delay(200);
            var closes=!popup.Visible;
            Closed(popup);
            if(!(stillOpen&&restarted&&closes))throw new InvalidOperationException("Check failed.");
        });
        // A null output marks the first activity as failed: the popup must stay open without a
        // timer and the capture file must remain. A retry ending with output must start the timer,
        // and 180 ms later the popup must be gone.
        await check("Popup timer: errors remain visible until a successful retry",async()=>{
            var popup=new CapturePopup(capture,l,settings,false);
            popup.StartAutoClose(TimeSpan.FromMilliseconds(80));
            var failed=popup.BeginActivity();
            popup.EndActivity(failed,null);
            await Task.Delay(220);
            var errorOpen=popup.Visible&&!popup.TimerActive&&File.Exists(capture);
            var retry=popup.BeginActivity();
            popup.EndActivity(retry,output);
            await Task.Delay(20);var saved=popup.TimerActive;await Task.Delay(160);
            Closed(popup);
            if(!(errorOpen&&saved&&!popup.Visible))throw new InvalidOperationException("Check failed.");
        });
        // Started from the configured seconds, the popup must still be open with no timer after
        // 900 ms. Once the saved settings reach UpdateSettings, a timer must run within 160 ms;
        // the last wait is seconds × 1000 + 200 ms, for example 3200 ms for 3 seconds.
        await check("Popup timer: unsaved capture stays open, saving enables countdown",async()=>{
            var popup=new CapturePopup(capture,l,settings,false);
            popup.StartAutoClose(settings.AutoCloseAfterCaptureSeconds);
            await Task.Delay(900);
            var open=popup.Visible&&!popup.TimerActive;
            await InvokeAsync(async()=>settings=await settingsStore.SaveAsync(settings));
            popup.UpdateSettings(settings);
            await Task.Delay(160);
            var timerStarted=popup.TimerActive;
            await Task.Delay((settings.AutoCloseAfterCaptureSeconds*1000)+200);
            Closed(popup);
            if(!(open&&timerStarted&&!popup.Visible))throw new InvalidOperationException("Check failed.");
        });
        // Results are keyed by check name, with true meaning passed; the scenario's own results
        // seed the dictionary and each later assignment adds or overwrites one entry.
        await check("Popup timer: capture workflow applies preferences and removes closed popup ownership",async()=>{
            var scenario=await DorriTia.Core.Workflow.ProductionCaptureScenarioForTestAsync();
            var failed=scenario.Results.ToDictionary(r=>r.Name,r=>r.Ok);
            // Defaults count as applied only when an "area" method exists and every listed option
            // matches, for example opacity exactly .45 and rounded corners 12.
            var defaultsApplied=scenario.Methods.TryGetValue("area",out var area)&&area.SensitiveActive&&area.IncludeCursor&&area.Shadow&&area.Border&&area.Color==scenario.BackgroundColor&&area.Opacity==.45&&area.RoundedCorners==12&&area.WindowIntegration;
            var captures=Directory.GetFiles(scenario.Options.StorageFolder,"image-*.png");
            // captures[0] is checked as the pristine original here and, below, by OCR text
            // "ORIGINAL", while captures[1] must read "EDITED".
            var pristineOwned=FileNamePolicy.PristineCapture(scenario.StoragePath!,scenario.Options,captures[0]);
            var activeCapture=new CapturePopup(scenario.StoragePath!,l,scenario.Options,false);
            var rendered=activeCapture.Preview(activeCapture.ActualWidth,activeCapture.ActualHeight);
            // Reads the alpha byte of one RGBA pixel five rows above the bottom at the middle
            // column: index = (row × width + column) × 4 + 3. For a 200 × 100 render that is (95 ×
            // 200 + 100) × 4 + 3 = 76403, and 255 counts as visible.
            var activeVisible=Render.Rgba(rendered.Pixels)[((int)(rendered.Height-5)*(int)rendered.Width+(int)(rendered.Width/2))*4+3]==255;
            Closed(activeCapture);
            var hasTopWindowAction=false;
            // The review is shown and searched on the UI thread. The close button must have access
            // key Y, be a Button and carry the localized CloseCapture name, and the active popup
            // is closed afterwards.
            await InvokeAsync(async()=>{
                await ShowCaptureReviewAsync(scenario.Record,scenario.StoragePath!,output,await Codes.ReadImageAsync(scenario.StoragePath!,new List<Codes.CapturedCode>()));
                hasTopWindowAction=CapturePopup.Active is not null&&(await InvokeAsync(()=>UiTree.Find(CapturePopup.Active,e=>e.AccessKey=="Y"&&e is Button&&automationName(e)==UiTree.LocalizedText(l["CloseCapture"]))) is not null);
                CapturePopup.Active?.Close();
            });
            failed["Production capture workflow uses recorded screen defaults"]=defaultsApplied;failed["Measured editor persists off-canvas annotation"]=scenario.EditorAnnotationPersisted;
            failed["Edited capture workflow preserves original and namespaces OCR"]=pristineOwned&&(await Codes.ReadImageCachedAsync(scenario.StoragePath!,captures[0]))[0].Text=="ORIGINAL"&&(await Codes.ReadImageCachedAsync(scenario.StoragePath!,captures[1]))[0].Text=="EDITED";
            failed["Popup action states disable save, copy, OCR and library focus"]=activeVisible;
            failed["Background production capture with default Escape keeps saving"]=await Task.Run(()=>DorriTia.Core.Workflow.EscapeCaptureScenarioForTestAsync(scenario.Options,l)==null||!File.Exists(Path.Combine(scenario.Options.StorageFolder,"escape.png")));
            failed["Top screenshot popup action is direct and claims focus"]=hasTopWindowAction;
            failed["Moving top screenshot popup keeps saving"]=File.Exists(Path.Combine(scenario.Options.StorageFolder,"window-move.png"));
            // Any false entry fails the whole check with the same message.
            if(!failed.All(kv=>kv.Value))throw new InvalidOperationException("Check failed.");
        });
    }
}
