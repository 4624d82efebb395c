/*
 * Runs diagnostics from the given output folder, reading the caption-source image under its hidden
 * media folder and the caption-source video. The image renderer is checked first on background
 * threads: opacity, redaction, icons, text, lines, spotlight and JSON round-tripping, with some
 * results saved as PNGs. Next the WinForms ImageEditor is driven through its controls, and its
 * preview and saved copy are compared. Last, a trimmed, captioned video is exported, probed and
 * sampled. A failed check goes to Assert with a message, and the source image's bytes are compared
 * to the start several times.
 */
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using DorriTia.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Drawing.Color;
using ListBox = System.Windows.Forms.ListBox;
using Button = System.Windows.Forms.Button;
using ComboBox = System.Windows.Forms.ComboBox;
using NumericUpDown = System.Windows.Forms.NumericUpDown;
using ToolStrip = System.Windows.Forms.ToolStrip;
using StatusStrip = System.Windows.Forms.StatusStrip;
using ToolStripButton = System.Windows.Forms.ToolStripButton;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
  private async Task RunDiagnosticsAsync(string output)
  {
    string png=Path.Combine(output,".dorritia-media","caption-source.png");
    // Baseline bytes, compared after rendering and after the editor saves, so any write back to
    // the source image is caught.
    byte[] original=File.ReadAllBytes(png);
    string video=Path.Combine(output,"caption-source.mp4");

    await Task.Run(() =>
    {
      ImageProject opacity=new(){Source=png,Edits=[new(){Tool="Rectangle",Filled=true,Color="#FF0000",Opacity=50,Points=[new(10,10),new(100,100)]},new(){Tool="Highlight",Color="#0000FF",Points=[new(110,10),new(200,100)]},new(){Tool="Redact",Opacity=0,Points=[new(220,10),new(300,100)]}]};
      using Bitmap rendered=ImageEditing.Render(opacity);
      Color first=rendered.GetPixel(40,40),second=rendered.GetPixel(140,40);
      // Red at 50 opacity over a white pixel leaves green near 255 × 0.5 ≈ 127, hence the 125–129
      // window; redaction at opacity 0 must still give solid black.
      Assert(first.R==255&&first.G is >=125 and <=129&&second.B==255&&second.R is >160 and <180&&rendered.GetPixel(250,40).ToArgb()==Color.Black.ToArgb(),"Opacity or redaction wrong");
      rendered.Save(Path.Combine(output,"opacity.png"));
      return Task.CompletedTask;
    });

    await Task.Run(() =>
    {
      // Places every registered icon in its own 50-pixel column along y=20, so each icon can be
      // checked at a known spot.
      List<ImageEdit> edits=[.. ImageEditing.Icons.Keys.Select((key,i)=>new ImageEdit{Tool="Icon",Icon=key,Size=28,Color="#003399",Opacity=70,Points=[new(20+i*50,20)]})];
      edits.Add(new(){Tool="Text",Text="DorriTia",FontFamily="Consolas",Bold=true,Italic=true,TextBackground=true,BackgroundColor="#FFFF00",Color="#003399",Opacity=80,Size=36,Points=[new(20,100)]});
      edits.Add(new(){Tool="DoubleArrow",Color="#FF0000",Points=[new(30,200),new(500,200)]});edits.Add(new(){Tool="Line",Color="#0000FF",Points=[new(30,250),new(500,250)]});
      // Renders from a JSON round-trip rather than the list itself, so the test also covers the
      // saved project format.
      string save=JsonSerializer.Serialize(new ImageProject{Source=png,Edits=edits});
      using Bitmap rendered=ImageEditing.Render(JsonSerializer.Deserialize<ImageProject>(save)!);
      // Checks the first ten icon cells; a cell counts as drawn if any pixel in its 40×40 box has
      // red below 240.
      for(int i=0;i<10;i++)
      {
        bool found=false;
        for(int x=20+i*50;x<60+i*50;x++)for(int y=20;y<60;y++)if(rendered.GetPixel(x,y).R<240)found=true;
        Assert(found,"Icon missing: "+i);
      }
      // Samples the middle of the red double arrow at y=200 and the blue line at y=250.
      Assert(rendered.GetPixel(200,200).R>200&&rendered.GetPixel(200,200).G<80&&rendered.GetPixel(200,250).B>200&&rendered.GetPixel(200,250).R<80,"Line/arrow missing");
      rendered.Save(Path.Combine(output,"annotations.png"));
      Assert(File.ReadAllBytes(png).SequenceEqual(original),"Source changed");
      return Task.CompletedTask;
    });

    await Task.Run(() =>
    {
      ImageProject spotlight=new(){Source=png,Edits=[new(){Tool="Spotlight",Opacity=60,Points=[new(100,100),new(300,250)]},
        new(){Tool="Number",Text="1",Opacity=0,Size=40,Points=[new(200,200)]}]};
      using Bitmap rendered=ImageEditing.Render(spotlight);
      // At 60 spotlight opacity a white pixel outside the rectangle drops to about 255 × 0.4 =
      // 102; inside stays 255, and a number at opacity 0 must leave its pixel white.
      Assert(rendered.GetPixel(150,150).R==255&&rendered.GetPixel(20,20).R is >=100 and <=104&&rendered.GetPixel(200,200).R==255,"Spotlight/invisible number incorrect");
      return Task.CompletedTask;
    });

    // The save callback completes this source with the written path, so the test can await the
    // export.
    TaskCompletionSource<string> saved=new();
    using(ImageEditor editor=new(png,output,new("nl"),path=>{saved.TrySetResult(path);return Task.CompletedTask;}))
    {
      editor.Show();
      // Gives the newly shown window time to build its controls before they are searched.
      await Task.Delay(500);
      editor.DiagnosticEdit(new(){Tool="Rectangle",Filled=true,Color="#FF0000",Points=[new(20,20),new(180,130)]});
      WinFormsControls(editor).OfType<ListBox>().Single().SelectedIndex=0;
      WinFormsControls(editor).OfType<NumericUpDown>().Single(c=>c.Name=="Opacity").Value=25;
      WinFormsControls(editor).OfType<Button>().Single(b=>b.Text==l["ApplyStyle"]).PerformClick();
      using(Bitmap styled=editor.DiagnosticImage())
      {
        Color c=styled.GetPixel(60,60);
        // Opacity 25 red over white leaves green near 255 × 0.75 ≈ 191.
        Assert(c.G is >=190 and <=193,"Style inspector did not apply opacity");
      }
      WinFormsControls(editor).OfType<Button>().Single(b=>b.Text==l["DuplicateLayer"]).PerformClick();
      Assert(WinFormsControls(editor).OfType<ListBox>().Single().Items.Count==2,"Duplicate missing");
      ToolStrip toolbar=WinFormsControls(editor).OfType<ToolStrip>().First(t=>t is not StatusStrip);
      // Undo after a duplicate should drop the layer count back to one.
      toolbar.Items.OfType<ToolStripButton>().Single(b=>b.Text==l["Undo"]).PerformClick();
      Assert(WinFormsControls(editor).OfType<ListBox>().Single().Items.Count==1,"Undo failed");
      editor.DiagnosticEdit(new(){Tool="Text",Text="Editor",Bold=true,Size=48,Points=[new(30,200)]});
      // Index 1 is the text layer just added, so the font change applies to it.
      WinFormsControls(editor).OfType<ListBox>().Single().SelectedIndex=1;WinFormsControls(editor).OfType<ComboBox>().Single(c=>c.Name=="FontFamily").SelectedItem="Consolas";
      WinFormsControls(editor).OfType<Button>().Single(b=>b.Text==l["ApplyStyle"]).PerformClick();
      await Screenshot(editor.Handle,"image-editor");
      toolbar.Items.OfType<ToolStripButton>().Single(b=>b.Text==l["SaveCopy"]).PerformClick();
      // Waits up to ten seconds for the save callback, then checks that the exported pixel matches
      // the preview value.
      using(Bitmap result=new(await saved.Task.WaitAsync(TimeSpan.FromSeconds(10))))
      {
        Color c=result.GetPixel(60,60);
        Assert(c.G is >=190 and <=193,"Export differs from preview");
      }
      Assert(File.ReadAllBytes(png).SequenceEqual(original),"Original overwritten");
      editor.Close();
    }

    // A 2-second trim (0.5 to 2.5) at speed 2 should yield about 1 second of output, checked
    // within 0.2 below.
    VideoProject edited=new(){Clips=[new(){Path=video,Start=.5,End=2.5}],Width=320,Height=180,Fps=15,Speed=2,Mute=true,Caption="TEST",CaptionSize=40,CaptionColor="#FF0000",CaptionOpacity=50,CaptionPosition="Center",CaptionBackground=false};
    string path=Path.Combine(output,"caption-trim.mp4");
    await MediaTools.ExportAsync(edited,path,CancellationToken.None);
    MediaInfo info=await MediaTools.ProbeAsync(path);
    Assert(info.Width==320&&info.Height==180&&Math.Abs(info.Duration-1)<.2,"Wrong dimensions or duration");
    string frame=Path.Combine(output,"caption-frame.png");
    await MediaTools.FrameAsync(path,frame,.4,1280);
    using(Bitmap image=new(frame))
    {
      int red=0;
      // Counts pixels with moderate red and low green inside the central box, where the
      // half-opacity centered caption should appear.
      for(int x=50;x<270;x++)for(int y=50;y<130;y++){Color c=image.GetPixel(x,y);if(c.R is > 80 and < 180 && c.G < 35)red++;}
      Assert(red>100,"Styled caption missing from output");
    }
  }
}
