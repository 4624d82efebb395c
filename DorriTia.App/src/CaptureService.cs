/*
 * Captures screenshots of the desktop, a chosen window part, a dragged region or a fixed area, and
 * returns a ScreenshotRecord describing the saved PNG. CaptureAsync branches on the mode string.
 * The scrolling modes hand off to ScrollingCapture, and whole-window captures go through
 * WindowCapture. The other modes freeze the screen with Desktop and crop that bitmap to a
 * selection, picked through WindowSelector or through RegionOverlay, a full-screen form where the
 * user drags or nudges a rectangle. SaveRecord gathers window metadata and copies the temporary
 * file from the "pending" folder to its final name. A cancelled dialog yields null, and on any
 * exception a file at the temporary path is deleted before rethrowing.
 */
using Color = System.Drawing.Color;
using System.Drawing;
using DorriTia.Core;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace DorriTia.App;

internal sealed class CaptureService
{
    /// <summary>
    /// Returns a new bitmap, which the caller must dispose, holding the screen pixels inside
    /// bounds, given in virtual-screen coordinates. The cursor is drawn only when GetCursorInfo
    /// succeeds and Flags is 1. Its position is shifted by the bounds origin, so a cursor at
    /// (2000,300) with bounds starting at (1920,0) is drawn at (80,300).
    /// </summary>
    public static Bitmap Desktop(Rectangle bounds, bool cursor)
    {
        var image=new Bitmap(bounds.Width,bounds.Height,System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        using var g=Graphics.FromImage(image);

        g.CopyFromScreen(bounds.Location,Point.Empty,bounds.Size,CopyPixelOperation.SourceCopy);

        if(cursor)
        {
            // Size is set to the marshalled struct size before the native call reads the struct.
            Native.CursorInfo info=new Native.CursorInfo{Size=Marshal.SizeOf<Native.CursorInfo>()};

            if(Native.GetCursorInfo(ref info)&&info.Flags==1)
            {
                // GetHdc locks the Graphics until ReleaseHdc, so the release sits in finally to
                // keep the Graphics usable and disposable even if drawing throws.
                nint hdc=g.GetHdc();

                try
                {
                    Native.DrawIconEx(hdc,info.Position.X-bounds.X,info.Position.Y-bounds.Y,info.Cursor,0,0,0,IntPtr.Zero,3);
                }
                finally
                {
                    g.ReleaseHdc(hdc);
                }
            }
        }

        return image;
    }

    /// <summary>
    /// Returns null whenever the user cancels a dialog. The target window supplies the title, app
    /// and URL metadata, and it may be replaced by the picked window or by the window under the
    /// region's centre.
    /// </summary>
    public static async Task<ScreenshotRecord> CaptureAsync(string mode,nint target,AppSettings settings,string regionHint,PixelArea?fixedArea=null,WindowPart?chosenPart=null,Rectangle?chosenScreen=null)
    {
        string folder=Path.Combine(SettingsStore.DefaultRoot,"pending");

        Directory.CreateDirectory(folder);

        // The millisecond timestamp plus six hex characters from a new GUID keep two captures in
        // the same millisecond from sharing a temporary name.
        string path=Path.Combine(folder,$"Screenshot_{System.DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}_{Guid.NewGuid().ToString("N")[..6]}.png");

        try
        {
            if(mode=="scroll")
            {
                WindowPart?part=chosenPart;

                // With no part supplied, the user picks one on a frozen, cursor-free image of the
                // whole virtual screen.
                if(part==null)
                {
                    Rectangle bounds=SystemInformation.VirtualScreen;

                    using var image=Desktop(bounds,false);

                    using var selector=new WindowSelector(image,bounds,new Localizer (settings.Language),false);

                    if(selector.ShowDialog()!=DialogResult.OK)return null!;

                    part=selector.Selected;
                }

                if(part==null)return null!;

                return await ScrollingCapture.CaptureAsync(part.Handle,part.Bounds,settings,null);
            }

            if(mode=="scrollRegion")
            {
                Rectangle bounds=SystemInformation.VirtualScreen;

                using var image=Desktop(bounds,false);

                using var selector=new RegionOverlay(image,bounds,regionHint);

                if(selector.ShowDialog()!=DialogResult.OK)return null!;

                Rectangle area=selector.Selection;

                // The overlay reports client coordinates, which start at bounds.Location. A
                // selection at (10,10) with bounds starting at (-1920,0) becomes (-1910,10) on
                // screen.
                area.Offset(bounds.Location);

                target=WindowForRegion(area,target);

                return await ScrollingCapture.CaptureAsync(target,area,settings,null);
            }

            if(mode=="fixedWindow")
            {
                // Creating the file here means that if SaveAsync fails, the catch block finds and
                // removes it.
                File.WriteAllBytes(path,Array.Empty<byte>());

                var size=await WindowCapture.SaveAsync(target,path,settings.IncludeCursor);

                return await SaveRecord(path,target,settings,folder,size.Width,size.Height);
            }

            // An explicit chosenScreen wins. The region, window and fixedRegion modes, or the
            // AllMonitors setting, capture the whole virtual screen. Any other mode captures only
            // the monitor showing target.
            Rectangle virtualBounds=chosenScreen??(mode is "region" or "window" or "fixedRegion"||settings.AllMonitors?SystemInformation.VirtualScreen:Screen.FromHandle(target).Bounds);

            using var desktop=Desktop(virtualBounds,settings.IncludeCursor);

            Rectangle selected=Rectangle.Empty;

            if(mode=="window")
            {
                WindowPart?part=chosenPart;

                if(part==null)
                {
                    using var selector=new WindowSelector(desktop,virtualBounds,new Localizer (settings.Language),false);

                    if(selector.ShowDialog()!=DialogResult.OK)return null!;

                    part=selector.Selected;
                }

                if(part==null)return null!;

                target=part.Handle;

                // Scroll detection runs only when the user picked the part interactively. Yes
                // switches to a scrolling capture, No falls through to a still capture, and Cancel
                // aborts.
                if(chosenPart==null&&settings.Scrolling.DetectAutomatically&&await ScrollingCapture.FindAsync(target,part.Bounds)is{}scroll)
                {
                    var answer=MessageBox.Show(new Localizer (settings.Language)["ScrollDetected"],"DorriTia",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);

                    if(answer==DialogResult.Cancel)return null!;

                    if(answer==DialogResult.Yes)return await ScrollingCapture.CaptureAsync(target,part.Bounds,settings,scroll);
                }

                if(part.WholeWindow)
                {
                    File.WriteAllBytes(path,Array.Empty<byte>());

                    var size=await WindowCapture.SaveAsync(target,path,settings.IncludeCursor);

                    return await SaveRecord(path,target,settings,folder,size.Width,size.Height);
                }

                selected=part.Bounds;

                // Part bounds are screen coordinates, so they are shifted into desktop-bitmap
                // coordinates for the crop below.
                selected.Offset(-virtualBounds.X,-virtualBounds.Y);
            }
            else if(mode=="region")
            {
                using var selector=new RegionOverlay(desktop,virtualBounds,regionHint);

                if(selector.ShowDialog()!=DialogResult.OK)return null!;

                selected=selector.Selection;
            }
            else if(mode=="fixedRegion")
            {
                if(fixedArea==null||!fixedArea.IsValid)throw new InvalidOperationException("ChooseArea");

                selected=new Rectangle(fixedArea.X,fixedArea.Y,fixedArea.Width,fixedArea.Height);

                // Contains requires the whole area to lie inside the captured bounds, not just to
                // overlap them.
                if(!virtualBounds.Contains(selected))throw new InvalidOperationException("AreaOffscreen");
                selected.Offset(-virtualBounds.X,-virtualBounds.Y);
            }

            if(mode is "region"or"fixedRegion")
            {
                // The selection is converted back to screen coordinates so the window under its
                // centre can be looked up.
                Rectangle area=new(selected.X+virtualBounds.X,selected.Y+virtualBounds.Y,selected.Width,selected.Height);

                target=WindowForRegion(area,target);
            }

            // Modes that never set a selection leave it empty and save the whole captured desktop.
            if(selected.Width>0&&selected.Height>0)
            {
                using var cropped=desktop.Clone(selected,desktop.PixelFormat);

                cropped.Save(path,System.Drawing.Imaging.ImageFormat.Png);

                return await SaveRecord(path,target,settings,folder,cropped.Width,cropped.Height);
            }

            desktop.Save(path,System.Drawing.Imaging.ImageFormat.Png);

            return await SaveRecord(path,target,settings,folder,desktop.Width,desktop.Height);
        }
        catch
        {
            if(File.Exists(path))File.Delete(path);

            throw;
        }
    }

    /// <summary>
    /// Reads the title and process name of target. The raw title is passed to the URL reader even
    /// when SaveWindowTitle is off. The record is handed to FileNaming.Copy with a placeholder
    /// title, and the temporary file is deleted afterwards. Without a saved title, the record's
    /// Title becomes the final file name without its extension.
    /// </summary>
    private static async Task<ScreenshotRecord> SaveRecord(string path,nint target,AppSettings settings,string folder,int width,int height)
    {
        string windowTitle=Native.Title(target);

        string title=settings.SaveWindowTitle?windowTitle:"";

        string app=Native.ProcessName(target);

        string url=settings.SaveBrowserUrl?await BrowserUrlReader.ReadAsync(target,windowTitle,app):"";

        var record=new ScreenshotRecord
        {
            FilePath=path,

            Title=title.Length>0?title:"Screenshot",

            WindowTitle=title,

            AppName=app,

            Url=url,

            Width=width,

            Height=height
        };

        string saved=FileNaming.Copy(path,folder,settings.FileNaming,record);

        File.Delete(path);

        record.FilePath=saved;

        if(title.Length==0)record.Title=Path.GetFileNameWithoutExtension(saved);

        return record;
    }

    /// <summary>
    /// The centre uses integer division, so an area at (100,100) sized 51×40 gives (125,120). The
    /// first window in Native.Windows order whose bounds contain that point is chosen. A zero
    /// handle returns fallback.
    /// </summary>
    internal static IntPtr WindowForRegion(Rectangle area,IntPtr fallback)
    {
        Point center=new(area.Left+area.Width/2,area.Top+area.Height/2);

        var candidate=Native.Windows(IntPtr.Zero,false).FirstOrDefault(w=>Native.Bounds(w.Hwnd).Contains(center));

        return candidate.Hwnd==IntPtr.Zero?fallback:candidate.Hwnd;
    }
}

/// <summary>
/// A borderless, topmost form laid exactly over the captured bounds. It paints the frozen
/// screenshot dimmed, with the selection at full brightness, and exposes Selection in client
/// coordinates.
/// </summary>
internal sealed class RegionOverlay:Form
{
    public Rectangle Selection{get;private set;}

    private readonly Bitmap screenshot;

    /// <summary>
    /// origin is the fixed corner of the drag. offset adds up arrow-key nudges made mid-drag, so
    /// later mouse positions move by the same amount.
    /// </summary>
    private Point origin,offset;

    private readonly Rectangle desktop;

    private bool drawing;

    private readonly string hint;

    public RegionOverlay(Bitmap image,Rectangle bounds,string hint)
    {
        screenshot=image;

        desktop=bounds;
        
        this.hint=hint;

        Text=$"DorriTia — {hint}";

        // Without auto-scaling, the form keeps the exact pixel bounds of the capture, and client
        // pixels map one-to-one onto screenshot pixels.
        AutoScaleMode=AutoScaleMode.None;

        FormBorderStyle=FormBorderStyle.None;

        StartPosition=FormStartPosition.Manual;

        Bounds=bounds;

        TopMost=true;

        ShowInTaskbar=true;

        DoubleBuffered=true;

        Cursor=Cursors.Cross;

        KeyPreview=true;

        // Escape cancels. Enter accepts only a non-empty selection. Each arrow key moves the
        // selection by one pixel.
        KeyDown+=(_,e)=>
        {
            if(e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;

                Close ();
            }

            if(e.KeyCode == Keys.Enter && Selection.Width > 0 && Selection.Height > 0)
            {
                DialogResult = DialogResult.OK;

                Close ();
            }

            int x = e.KeyCode == Keys.Left ? -1 : e.KeyCode == Keys.Right ? 1 : 0;

            int y = e.KeyCode == Keys.Up ? -1 : e.KeyCode == Keys.Down ? 1 : 0;

            if(x!=0||y!=0)
            {
                Nudge(x,y);

                e.Handled=e.SuppressKeyPress=true;
            }
        };

        MouseDown += (_, e) =>
        {
            if(e.Button==MouseButtons.Right)
            {
                DialogResult=DialogResult.Cancel;
                Close();

                return;
            }

            if(e.Button!=MouseButtons.Left)return;

            BeginSelection(e.Location);

            // Mouse capture keeps move and up events coming to this form for the rest of the drag.
            Capture=true;
        };

        MouseMove += (_,e)=>UpdateSelection(e.Location);

        MouseUp += (_,e)=>
        {
            if(e.Button!=MouseButtons.Left)return;

            Capture=false;

            if(drawing&&Selection.Width>0&&Selection.Height>0)
            {
                // Trims the selection to the client area before it is returned to the caller.
                Selection=Rectangle.Intersect(Selection,ClientRectangle);
                
                DialogResult=DialogResult.OK;

                Close();
            }

            // Clearing drawing stops later mouse moves from changing the selection.
            drawing=false;
        };

        Shown+=(_,_)=>Activate();
    }

    internal void BeginSelection(Point point)
    {
        origin=point;
        
        offset=Point.Empty;

        drawing=true;

        Selection=Rectangle.Empty;
    }

    /// <summary>
    /// The pointer is clamped to 0..Width and 0..Height inclusive, so dragging to an edge takes in
    /// the last column or row. Min and max normalise any drag direction: origin (50,50) with
    /// pointer (20,80) gives X 20, Y 50, size 30×30.
    /// </summary>
    internal void UpdateSelection(Point point)
    {
        if(!drawing)return;

        int x=Math.Clamp(point.X+offset.X,0,Width);

        int y=Math.Clamp(point.Y+offset.Y,0,Height);

        Selection=Rectangle.FromLTRB(Math.Min(origin.X,x),Math.Min(origin.Y,y),Math.Max(origin.X,x),Math.Max(origin.Y,y));

        Invalidate();
    }

    /// <summary>
    /// Arrow keys are treated as input keys so that KeyDown receives them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
    {
        Keys key=keyData&Keys.KeyCode;

        bool arrow=key is Keys.Left || key is Keys.Right || key is Keys.Up || key is Keys.Down;

        return arrow||base.IsInputKey(keyData);
    }

    /// <summary>
    /// Ignores an empty selection. The step is recomputed from the position Workflow.Move returns,
    /// bounded by the form size. origin and offset therefore move only as far as the selection
    /// actually did, and an in-progress drag stays aligned.
    /// </summary>
    internal void Nudge(int dx,int dy)
    {
        if(Selection.Width == 0 || Selection.Height == 0)return;

        PixelArea moved=Workflow.Move(new()
        {
            X=Selection.X,

            Y=Selection.Y,

            Width=Selection.Width,

            Height=Selection.Height,
        },
        dx,dy,new()
        {
            Width=Width,
            
            Height = Height,
        });

        dx = moved.X - Selection.X; 
        
        dy = moved.Y - Selection.Y;

        origin.Offset(dx,dy);
        
        offset.Offset(dx,dy);

        Selection=new(moved.X,moved.Y,moved.Width,moved.Height);

        Invalidate();
    }

    /// <summary>
    /// Paints the screenshot, then a translucent black layer. The selected rectangle is then
    /// redrawn from the original pixels and outlined.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.DrawImageUnscaled(screenshot,0,0);
        using SolidBrush shade=new(Color.FromArgb(120,0,0,0));
        e.Graphics.FillRectangle(shade,ClientRectangle);

        if(Selection.Width > 0 && Selection.Height > 0)
        {
            e.Graphics.DrawImage(screenshot,Selection,Selection,GraphicsUnit.Pixel);

            using Pen border=new(Color.DeepSkyBlue,2);

            e.Graphics.DrawRectangle(border,Selection);
        }

        // Sizes are scaled from 96 DPI: at 144 DPI the font is 18 px and the hint wraps at 1200
        // px.
        float scale=DeviceDpi/96f;
        using Font font=new("Segoe UI",12*scale,GraphicsUnit.Pixel);
        // The hint box sits 20 px inside the top-left corner of the monitor under the cursor,
        // converted into form coordinates.
        Rectangle display=Screen.FromPoint(Cursor.Position).Bounds;
        int tipX=display.X-desktop.X+20;

        int tipY=display.Y-desktop.Y+20;

        var size=e.Graphics.MeasureString(hint,font,(int)(800*scale));
        e.Graphics.FillRectangle(Brushes.Black,tipX,tipY,size.Width+24,size.Height+24);
        e.Graphics.DrawString(hint,font,Brushes.White,new RectangleF(tipX+12,tipY+12,size.Width,size.Height));

        if(Selection.Width > 0 && Selection.Height > 0)
        {
            // Adding the desktop origin shows screen coordinates rather than client ones.
            string info=$"X {Selection.X+desktop.X}, Y {Selection.Y+desktop.Y}   |   {Selection.Width} × {Selection.Height} px";
            
            var infoSize=e.Graphics.MeasureString(info,font);

            // The info box goes below the selection, left-aligned but clamped to fit the width. If
            // it would overflow the bottom edge, it is moved above the selection, no higher than
            // the top edge.
            int x=Math.Clamp(Selection.X,0,Math.Max(0,Width-(int)infoSize.Width-24));

            int y=Selection.Bottom+12;

            if(y+infoSize.Height+24>Height)y=Math.Max(0,Selection.Top-(int)infoSize.Height-36);

            using SolidBrush baseBox=new(Color.FromArgb(245,18,32,50));

            e.Graphics.FillRectangle(baseBox,x,y,infoSize.Width+24,infoSize.Height+20);
            e.Graphics.DrawString(info,font,Brushes.White,x+12,y+10);
        }

    }
}
