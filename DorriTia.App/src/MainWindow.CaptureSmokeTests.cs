/*
 * Smoke-test routines on the main window drive the real capture, recording and import paths
 * against a fixture window and check the results against the FileNaming rules. Each routine works
 * through the window's own methods, then inspects file paths, the file system and library queries.
 * They share the window's settings, output folder, fixture and library. The import check takes the
 * first image and the first video record from the library, so it throws unless earlier work left
 * at least one of each.
 */
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Windowing;
using DorriTia.Core;
using Windows.Graphics;

namespace DorriTia.App;

public sealed partial class MainWindow : Window {
    private async Task SmokeCaptureActions() {
        var screenPoint=fixture.PointToScreen(new System.Drawing.Point(20,20));
        // Captures a 240×160 fixed region whose corner is 20 pixels inside the fixture's client
        // origin, converted to screen coordinates.
        var saved=await CaptureService.CaptureAsync("fixedRegion",fixture.Handle,settings,"",new PixelArea(){X=screenPoint.X,Y=screenPoint.Y,Width=240,Height=160},null,null);
        if(saved is null) throw new Exception("Capture missing");
        // The path must already follow the naming stem before SaveCapture runs.
        Assert(Path.GetFileNameWithoutExtension(saved.FilePath)==FileNaming.Stem(settings.FileNaming,saved),"Pending upload/popup name ignores settings");
        SaveCapture(saved);
        var firstSave=saved.FilePath;
        Assert(Path.GetFileNameWithoutExtension(firstSave)==FileNaming.Stem(settings.FileNaming,saved)
            && Path.GetDirectoryName(firstSave)==FileNaming.Folder(settings.StorageFolder,settings.FileNaming,saved.CreatedAt),"Saved name/folder differs from preview rules");
        // A second save of the same record must keep the path it already has.
        SaveCapture(saved);
        Assert(saved.FilePath==firstSave,"Repeated save renamed existing media");
        // The clone keeps CreatedAt but gets a new Id, so its stem collides with the first file's
        // stem and the check expects the numbered " (2)" form.
        var same=Clone(saved);same.Id=Guid.NewGuid().ToString("N");SaveCapture(same);
        Assert(Path.GetFileNameWithoutExtension(same.FilePath)==FileNaming.Stem(settings.FileNaming,same)+" (2)" && File.Exists(firstSave),"Same-second capture overwrote another");
        // A fresh GUID folder starts empty, so exporting the same record twice must leave exactly
        // two files.
        var saveTo=Path.Combine(output,"exports",Guid.NewGuid().ToString("N"));
        await ExecuteCaptureActionAsync(saved,new("SaveTo"){Folder=saveTo},hwnd);
        await ExecuteCaptureActionAsync(saved,new("SaveTo"){Folder=saveTo},hwnd);
        Assert(Directory.GetFiles(saveTo).Length==2,"SaveTo collision lost a file");
        // Overwrite is allowed so the temporary copy can be replaced on a later run.
        var edited=Path.Combine(output,"edited-temp.png");File.Copy(saved.FilePath,edited,true);
        await CommitEditedAsync(saved,edited);
        Assert(File.Exists(firstSave) && File.Exists(same.FilePath),"Editor naming changed a source file");
        // The edited copy must appear as a record whose title ends with the localized "Edited"
        // text and whose file name starts with "Test_".
        var library=this.library.Query(new("",false,false,"",null,null,"","",0,null,0)); Assert(library.Any(x=>x.Title.EndsWith(l["Edited"]) && Path.GetFileName(x.FilePath).StartsWith("Test_")),"Edited library copy ignores naming preferences");
    }
    private async Task SmokeRecordingAction() {
        // Record with timer disabled, then ensure the preview/video pattern naming works.
        var recording=Path.Combine(output,"recording-temp.mp4");var rect=new Rectangle(fixture.PointToScreen(System.Drawing.Point.Empty),fixture.ClientSize);
        var recorder=new VideoRecorder();
        var created=DateTimeOffset.Now.AddMinutes(-2); // The completion clock may advance while encoding finishes.
        await recorder.StartAsync(recording,IntPtr.Zero,rect,new(){CountdownSeconds=0,FramesPerSecond=10,MaxWidth=640,SystemAudio=false,Microphone=false});
        // About 1.4 seconds at 10 frames per second gives a short clip of roughly 14 frames.
        this.recording=recorder;await Task.Delay(1400);recorder.Stop();
        // Passing the earlier start time lets the check below confirm that naming uses it and not
        // the finish time.
        await FinishRecordingAsync(recorder,recording,fixture.Text,"fixture","","",false,true,null,[],Clone(settings),null,created);
        // Single throws unless exactly one video record lies under the storage folder.
        var video=library.Query(new("",false,false,"",null,null,"video","",0,null,0)).Single(v=>v.FilePath.StartsWith(settings.StorageFolder));
        // Comparison is in whole UTC seconds, so offsets and sub-second parts cannot cause a
        // mismatch; the temporary recording must also be gone.
        Assert(video.CreatedAt.ToUniversalTime().ToUnixTimeSeconds()==created.ToUniversalTime().ToUnixTimeSeconds(),"Video name uses finish time");Assert(Path.GetFileNameWithoutExtension(video.FilePath)==FileNaming.Stem(settings.FileNaming,video) && video.Width>0 && video.Height>0 && !File.Exists(recording),"Video pattern or cleanup incorrect");
    }
    private async Task SmokeImportFlow() {
        // Keep this fixture standalone; dependency files are imported, not moved in place.
        var original=new[]{library.Query(new("",false,false,"",null,null,"image","",0,null,0)).First(),library.Query(new("",false,false,"",null,null,"video","",0,null,0)).First()};
        // Ids taken before the import let the query below isolate only the new records.
        var existingImports=library.Query(new("",false,false,"",null,null,"","",0,null,0)).Select(r=>r.Id).ToHashSet();
        await ImportFilesAsync(original.Select(r=>r.FilePath));
        var imported=library.Query(new("",false,false,"",null,null,"","",0,null,0)).Where(r=>!existingImports.Contains(r.Id)).ToList();
        Assert(imported.Count==2 && imported.All(r=>Path.GetDirectoryName(r.FilePath)==FileNaming.Folder(settings.StorageFolder,settings.FileNaming,r))
            && original.All(r=>File.Exists(r.FilePath)),"Imports ignored folders or modified originals");
    }
    /// <summary>
    /// Shows the window, waits two seconds, then saves a capture of it as output/name.png.
    /// </summary>
    private async Task ShowAt(string name){ShowMain();await Task.Delay(2000);await WindowCapture.SaveAsync(hwnd,Path.Combine(output,name+".png"),false);}
    /// <summary>
    /// InLibrary defaults to true; pass false for a record outside the library.
    /// </summary>
    private ScreenshotRecord TimerRecord(bool saved=true)=>new(){FilePath=capture,Title="Timer test",Width=800,Height=600,InLibrary=saved};
}
