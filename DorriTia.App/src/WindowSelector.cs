/*
 * Shows a full-screen overlay of a dimmed desktop screenshot and lets the user pick a top-level
 * window or, unless wholeOnly is set, an accessibility element inside it. Mouse, wheel and key
 * events all end in Highlight, which finds the first listed window under the cursor and chooses
 * among its cached parts by parentLevel. Parts are read in the background by LoadParts through
 * ReadParts and cached per handle. Left click or Enter stores Selected and closes with OK, while
 * right click or Escape cancels.
 */
using System.Windows.Forms;
using Color = System.Drawing.Color;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using DrawingPoint=System.Drawing.Point;
using DrawingRectangle=System.Drawing.Rectangle;
using DorriTia.Core;

namespace DorriTia.App;

/// <summary>
/// Bounds are screen coordinates clipped to the overlay; WholeWindow is true for top-level windows
/// and false for elements found inside them.
/// </summary>
internal sealed record WindowPart(nint Handle, DrawingRectangle Bounds, string Name, string App, string Title, bool WholeWindow, bool Scrollable = false);

internal sealed class WindowSelector:Form
{
 readonly Bitmap screenshot;readonly DrawingRectangle desktop;readonly Localizer l;readonly bool wholeOnly;
 /// <summary>
 /// pending lets each handle start a load at most once, so a load that times out or fails is not
 /// started again for that handle.
 /// </summary>
 readonly List<WindowPart> windows;readonly Dictionary<nint,List<WindowPart>> parts=[];readonly HashSet<nint> pending=[];
 /// <summary>
 /// parentLevel counts steps outward from the smallest part under the cursor.
 /// </summary>
 bool querying;int parentLevel;DrawingPoint lastPoint;WindowPart? highlighted;
 public WindowPart? Selected { get; private set; }
 public WindowSelector(Bitmap image,DrawingRectangle bounds,Localizer localizer,bool wholeOnly=false)
 {screenshot=image;desktop=bounds;l=localizer;
  this.wholeOnly=wholeOnly;
  // Windows lying fully outside the overlay bounds are dropped because their intersection is
  // empty.
  windows=Native.Windows(IntPtr.Zero,false).Select(w=>new WindowPart(w.Item1,DrawingRectangle.Intersect(bounds,Native.Bounds(w.Item1)),w.Item2,Native.ProcessName(w.Item1),w.Item2,true)).Where(w=>w.Bounds.Width>0 && w.Bounds.Height>0).ToList();
  Text="DorriTia — "+l["WindowOverlay"];AutoScaleMode=AutoScaleMode.None;FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.Manual;Bounds=bounds;TopMost=true;ShowInTaskbar=true;DoubleBuffered=true;Cursor=Cursors.Cross;KeyPreview=true;
  // Only a real move resets parentLevel, so repeated events at the same point keep the wheel or
  // Tab choice.
  MouseMove+=(_,e)=>{if(lastPoint!=e.Location) parentLevel=0;lastPoint=e.Location;Highlight();};
  MouseWheel+=(_,e)=>{parentLevel=Math.Max(0,parentLevel+(e.Delta>0?1:-1));Highlight();};
  MouseDown+=(_,e)=>{ if(e.Button==MouseButtons.Left && highlighted is not null){Selected=highlighted;DialogResult=DialogResult.OK;Close();} else if(e.Button==MouseButtons.Right){DialogResult=DialogResult.Cancel;Close();} };
  // Any other key re-highlights, so holding or releasing Alt takes effect without moving the
  // mouse.
  KeyDown+=(_,e)=>{ if(e.KeyCode==Keys.Escape){DialogResult=DialogResult.Cancel;Close();} else if(e.KeyCode==Keys.Tab){parentLevel++;Highlight();e.Handled=true;} else if(e.KeyCode==Keys.Enter && highlighted is not null){Selected=highlighted;DialogResult=DialogResult.OK;Close();} else Highlight(); };
  KeyUp+=(_,_)=>Highlight();Shown+=(_,_)=>{Activate();lastPoint=PointToClient(Cursor.Position);Highlight();};
 }
 /// <summary>
 /// lastPoint is in client coordinates; adding the desktop origin gives the screen coordinates used
 /// by every Bounds.
 /// </summary>
 void Highlight(){var point=new DrawingPoint(lastPoint.X+desktop.X,lastPoint.Y+desktop.Y);
  highlighted=windows.FirstOrDefault(w=>w.Bounds.Contains(point));if(highlighted is not null && !wholeOnly){var window=highlighted;
   if(parts.TryGetValue(window.Handle,out var tree) && !ModifierKeys.HasFlag(Keys.Alt))
   {var chain=tree.Where(c=>c.Bounds.Contains(point)).Append(window).DistinctBy(c=>c.Bounds).OrderBy(c=>(long)c.Bounds.Width*c.Bounds.Height).ToList();
    highlighted=chain[Math.Min(parentLevel,chain.Count-1)];}
   // The querying flag allows only one load at a time.
   if(!querying && !parts.ContainsKey(window.Handle) && pending.Add(window.Handle)) LoadParts(window);
  }
  Invalidate();
 }
 async void LoadParts(WindowPart window)
 {querying=true;
  try
  {var task=Task.Run(()=>ReadParts(window));
   // If reading takes longer than 700 ms, its result is never stored. The IsDisposed check keeps a
   // closed form from being updated.
   if(await Task.WhenAny(task,Task.Delay(700))==task && !IsDisposed) {parts[window.Handle]=await task;Highlight();}
  }
  catch{}
  finally{querying=false;}
 }
 internal static List<WindowPart> ReadParts(WindowPart window)
 {var result=new List<WindowPart>();var timer=Stopwatch.StartNew();
  try
  {var root=AccessibilityApi.AutomationElement.FromHandle(window.Handle);var walker=AccessibilityApi.TreeWalker.ControlViewWalker;
   void Visit(AccessibilityApi.AutomationElement node,int depth)
   {if(depth>7||result.Count>=300||timer.ElapsedMilliseconds>500)return;
    var child=walker.GetFirstChild(node);
    while(child is not null && result.Count<300 && timer.ElapsedMilliseconds<500)
    {var current=child.Current;var r=current.BoundingRectangle;
     // Elements under 32×24 are skipped together with all their descendants, since Visit recurses
     // only inside this block.
     if(!current.IsOffscreen && !r.IsEmpty && r.Width>=32 && r.Height>=24)
     {var b=DrawingRectangle.Intersect(window.Bounds,new DrawingRectangle(r.X,r.Y,r.Width,r.Height));var scrollable=!current.IsPassword && child.TryGetCurrentPattern(AccessibilityApi.ScrollPattern.Pattern,out var p) && p is AccessibilityApi.ScrollPattern scroll && scroll.Current.VerticallyScrollable;
     // Password fields are labelled only by control type, so their Name is not shown.
     if(b.Width>=32 && b.Height>=24) result.Add(window with{Bounds=b,Name=current.IsPassword?current.LocalizedControlType:current.LocalizedControlType+" · "+current.Name,WholeWindow=false,Scrollable=scrollable});
     Visit(child,depth+1);}
     child=walker.GetNextSibling(child);
    }
   }
   Visit(root,0);
  }
  catch{}
  return result;
 }
 protected override void OnPaint(PaintEventArgs e)
 {e.Graphics.DrawImageUnscaled(screenshot,0,0);using var shade=new SolidBrush(Color.FromArgb(140,0,0,0));e.Graphics.FillRectangle(shade,ClientRectangle);
  using var font=new Font("Segoe UI",13,GraphicsUnit.Pixel);var scale=DeviceDpi/96f;e.Graphics.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
  if(highlighted is not null)
  {var r=highlighted.Bounds;r.Offset(-desktop.X,-desktop.Y);e.Graphics.DrawImage(screenshot,r,r,GraphicsUnit.Pixel);using var pen=new Pen(Color.DeepSkyBlue,Math.Max(2,2*scale));e.Graphics.DrawRectangle(pen,r);
    var title=(highlighted.Scrollable?l["ScrollDetectedShort"]+" · ":"")+(highlighted.Name.Length>130?highlighted.Name[..130]+"…":highlighted.Name);
    string text=title+"\n"+highlighted.App+" · "+highlighted.Title+"\n"+$"X {highlighted.Bounds.X}, Y {highlighted.Bounds.Y} · {highlighted.Bounds.Width} × {highlighted.Bounds.Height} px";
    Label(text,lastPoint.X+24,lastPoint.Y+24,(int)(440*scale));
  }
  var monitor=Screen.FromPoint(Cursor.Position).Bounds;
  // The hint is placed at the top-left of the monitor under the cursor, converted to client
  // coordinates.
  Label(l[wholeOnly?"WholeWindowHint":"WindowPickHint"],monitor.X-desktop.X+24,monitor.Y-desktop.Y+24,(int)(850*scale));
  void Label(string text,int x,int y,int maxWidth)
  {using var font=new Font("Segoe UI",12*scale,GraphicsUnit.Pixel);var size=e.Graphics.MeasureString(text,font,maxWidth);
   var box=new DrawingRectangle(x,y,Math.Min(maxWidth+24,(int)Math.Ceiling(size.Width)+28),(int)Math.Ceiling(size.Height)+32);
   // Clamping keeps the label box inside the form even near the right or bottom edge.
   box.X=Math.Clamp(box.X,0,Math.Max(0,Width-box.Width));box.Y=Math.Clamp(box.Y,0,Math.Max(0,Height-box.Height));
   using var brush=new SolidBrush(Color.FromArgb(245,22,32,49));e.Graphics.FillRectangle(brush,box);e.Graphics.DrawString(text,font,Brushes.White,new RectangleF(box.X+12,box.Y+10,box.Width-24,box.Height-20));
  }
 }
 /// <summary>
 /// Tab is declared an input key so it reaches KeyDown instead of moving focus.
 /// </summary>
 protected override bool IsInputKey(Keys keyData) => (keyData&Keys.KeyCode)==Keys.Tab || base.IsInputKey(keyData);
}
