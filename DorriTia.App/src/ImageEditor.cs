/*
 * A single-image editor window that keeps an ImageProject, which is a source path plus an ordered
 * list of ImageEdit layers, and renders the current bitmap from it with ImageEditing.Render after
 * every change. A left-button drag on the canvas collects image-space points into stroke. On
 * release those points become an ImageEdit styled from the inspector controls and pass through
 * Change. Change saves a JSON snapshot for undo, re-renders, and refreshes the canvas, status text
 * and layer list. Selecting a layer loads its style back into the inspector, and the layer
 * commands rewrite that edit through Change, so every modification can be undone. The saving flag
 * blocks edits, undo and closing while a copy is being written and handed to the saveCopy
 * callback.
 */
using System.Windows.Forms;
using Color = System.Drawing.Color;
using Panel = System.Windows.Forms.Panel;
using ComboBox = System.Windows.Forms.ComboBox;
using CheckBox = System.Windows.Forms.CheckBox;
using ListBox = System.Windows.Forms.ListBox;
using TextBox = System.Windows.Forms.TextBox;
using ToolTip = System.Windows.Forms.ToolTip;
using Control = System.Windows.Forms.Control;
using FlowDirection = System.Windows.Forms.FlowDirection;
using System.Drawing.Drawing2D;
using System.Text.Json;
using DorriTia.Core;
namespace DorriTia.App;
/// <summary>
/// undo and redo hold whole-project JSON snapshots rather than deltas. rendered is always the
/// render of project; it is disposed whenever it is replaced and when the form closes. stroke holds
/// the drag in progress in image pixels. updatingCanvas stops nested UpdateCanvas calls, and
/// loadingStyle stops the tool-change handler from resetting opacity. The null! fields are assigned
/// in BuildWorkspace.
/// </summary>
sealed class ImageEditor:Form{ImageProject project;Bitmap rendered;readonly Localizer l;readonly Func<string,Task> saveCopy;readonly string outputDirectory;readonly Stack<string> undo=new(),redo=new();readonly EditorCanvas canvas=new();readonly ListBox layers=new(){Dock=DockStyle.Fill};readonly NumericUpDown width=new(){Minimum=1,Maximum=100,Value=4,Width=90},size=new(){Minimum=8,Maximum=200,Value=28,Width=90};readonly TextBox text=new(){Multiline=true,Height=70,MaxLength=10000};readonly ComboBox tool=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=220};readonly ToolStripStatusLabel status=new();Color color=Color.FromArgb(0xF5,0x3E,0x3E);float zoom=1;readonly List<EditPoint> stroke=[];bool dirty,dragging,saving,updatingCanvas;readonly ToolTip tips=new(){InitialDelay=350,ReshowDelay=100};readonly Dictionary<string,EditorButton> toolButtons=[];readonly List<ToolStripItem> iconItems=[];readonly List<EditorScrollPanel> scrollPanels=[];ToolStripButton undoButton=null!,redoButton=null!;Label propertiesTitle=null!,layerCount=null!,emptyLayers=null!;Label widthLabel=null!,sizeLabel=null!,drawHint=null!;Panel widthField=null!,sizeField=null!;FlowLayoutPanel options=null!;EditorButton colorButton=null!,applyStyleButton=null!,removeLayerButton=null!,duplicateLayerButton=null!;readonly List<EditorButton> moveButtons=[];ComboBox zooms=null!;readonly NumericUpDown opacity=new(){Name="Opacity",Minimum=0,Maximum=100,Value=100,Width=242};readonly ComboBox fontFamily=new(){Name="FontFamily",Width=242,DropDownStyle=ComboBoxStyle.DropDownList};readonly ComboBox iconChoice=new(){Name="IconChoice",Width=242,DropDownStyle=ComboBoxStyle.DropDownList};readonly CheckBox bold=new(){AutoSize=true,Name="Bold"},italic=new(){AutoSize=true,Name="Italic"},filled=new(){AutoSize=true,Name="Filled"},textBackground=new(){AutoSize=true,Name="TextBackground"};Color backgroundColor=Color.White;bool loadingStyle;
/// <summary>
/// The project starts with no edits and only the full source path, and it is rendered at once so
/// that canvas sizing and the resize dialog have real dimensions. Layout stays suspended until the
/// end of the constructor.
/// </summary>
internal ImageEditor(string path,string outputDirectory,Localizer localizer,Func<string,Task> saveCopy){SuspendLayout();l=localizer;this.saveCopy=saveCopy;this.outputDirectory=outputDirectory;project=new(){Source=Path.GetFullPath(path)};rendered=ImageEditing.Render(project);Text="DorriTia · "+l["ImageEditor"];AutoScaleMode=AutoScaleMode.Dpi;AutoScaleDimensions=new(96,96);Font=new("Segoe UI",10);BackColor=Color.FromArgb(0xF7,0xF9,0xFC);ClientSize=new(1320,840);MinimumSize=new(1040,680);StartPosition=FormStartPosition.CenterParent;KeyPreview=true;Icon=new(Path.Combine(AppContext.BaseDirectory,"Assets","app.ico"));
BuildWorkspace();
    canvas.Paint+=(_,e)=>PaintCanvas(e.Graphics);
    // A drag starts only with the left button, only when no save is running, and only inside the
    // drawn image rectangle. Capturing the mouse keeps MouseMove and MouseUp arriving when the
    // pointer leaves the canvas.
    canvas.MouseDown+=(_,e)=>{if(e.Button!=MouseButtons.Left||saving)return;var o=CanvasOrigin();if(!new RectangleF(o.X,o.Y,rendered.Width*zoom,rendered.Height*zoom).Contains(e.Location))return;stroke.Clear();stroke.Add(ImagePoint(e.Location));dragging=true;canvas.Capture=true;};
    // Pen keeps every point, capped at 20000. The other tools keep only the start point and the
    // latest point: after start s and moves p1 then p2, the list goes [s,p1] and then [s,p2].
    canvas.MouseMove+=(_,e)=>{if(!dragging)return;var p=ImagePoint(e.Location);if(ImageEditing.Tools[tool.SelectedIndex]=="Pen"){if(stroke.Count<20000)stroke.Add(p);}else{if(stroke.Count>1)stroke.RemoveAt(stroke.Count-1);stroke.Add(p);}canvas.Invalidate();};
    // A click without movement leaves one point, so the release position is added to give every
    // drawn edit at least two points. ToList copies the points, so clearing stroke afterwards does
    // not empty the committed edit. Safe turns a render failure into a message box.
    canvas.MouseUp+=(_,e)=>{if(!dragging)return;dragging=false;canvas.Capture=false;Safe(()=>{var name=ImageEditing.Tools[tool.SelectedIndex];if(stroke.Count==1)stroke.Add(ImagePoint(e.Location));Commit(StyledEdit(name,stroke.ToList()));});stroke.Clear();canvas.Invalidate();};
    // KeyPreview lets these shortcuts reach the form before focused controls. Escape cancels a
    // drag without committing anything, because MouseUp returns early once dragging is false.
    KeyDown+=(_,e)=>{if(e.Control&&e.KeyCode==Keys.Z){Undo();e.Handled=true;}else if(e.Control&&e.KeyCode==Keys.Y){Redo();e.Handled=true;}else if(e.Control&&e.KeyCode==Keys.S){_=SaveLibraryAsync();e.Handled=true;}else if(e.KeyCode==Keys.Escape){dragging=false;stroke.Clear();canvas.Capture=false;canvas.Invalidate();}};
    Shown+=(_,_)=>{Native.BlueCaption(Handle);zoom=Math.Min(1,Math.Min((canvas.ClientSize.Width-30f)/rendered.Width,(canvas.ClientSize.Height-30f)/rendered.Height));UpdateCanvas();};
    // Closing is refused outright while a save is in progress. With unsaved changes, closing goes
    // ahead only when the user answers Yes.
    FormClosing+=(_,e)=>{if(saving){e.Cancel=true;return;}if(dirty&&MessageBox.Show(this,l["DiscardEdits"],l["ImageEditor"],MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)e.Cancel=true;};
    FormClosed+=(_,_)=>{rendered.Dispose();};
    UpdateCanvas();
    FormsTheme.Attach(this);
    AttachWorkspaceTheme();
    ResumeLayout(true);PerformAutoScale();
    }
/// <summary>
/// The exception message is used as a localization key, so the
/// InvalidOperationException("KeepOriginal") and ("InvalidProject") thrown here appear as
/// translated text.
/// </summary>
void Safe(Action action){try{action();}catch(Exception error){MessageBox.Show(this,l[error.Message],l["ImageEditor"]);}}
/// <summary>
/// Centers the scaled image with at least a 12 px margin and shifts it by AutoScrollPosition, which
/// is zero or negative while scrolled. With an 800 px wide canvas and a 400 px image at zoom 1, X
/// is 200. With a 2000 px image, the centered value is negative, so X is 12.
/// </summary>
PointF CanvasOrigin()=>new(canvas.AutoScrollPosition.X+Math.Max(12,(canvas.ClientSize.Width-rendered.Width*zoom)/2),canvas.AutoScrollPosition.Y+Math.Max(12,(canvas.ClientSize.Height-rendered.Height*zoom)/2));
/// <summary>
/// Inverse of CanvasOrigin: subtract the origin, divide by zoom (floored at .02 to avoid dividing
/// by zero), then clamp to the image bounds. With origin X 200, zoom 0.5 and mouse X 300, the image
/// X is 200.
/// </summary>
EditPoint ImagePoint(Point point){var origin=CanvasOrigin();return new((float)Math.Clamp((point.X-origin.X)/Math.Max(.02f,zoom),0,rendered.Width),(float)Math.Clamp((point.Y-origin.Y)/Math.Max(.02f,zoom),0,rendered.Height));}
/// <summary>
/// Draws the drop shadow offset by 3,4 and a white backing, then translates and scales so the
/// stroke points, which are in image pixels, can be drawn directly. Nearest-neighbour sampling
/// keeps pixels sharp when enlarging. A pen width of 2/zoom keeps the dashed preview about 2 screen
/// pixels wide. Line-like tools preview as a polyline; every other tool previews as the rectangle
/// spanned by the first and last points.
/// </summary>
void PaintCanvas(Graphics g){var d=CanvasOrigin();using(var shadow=new SolidBrush(Color.FromArgb(25,0,0,0)))g.FillRectangle(shadow,d.X+3,d.Y+4,rendered.Width*zoom,rendered.Height*zoom);using(var bg=new SolidBrush(Color.White))g.FillRectangle(bg,d.X,d.Y,rendered.Width*zoom,rendered.Height*zoom);g.TranslateTransform(d.X,d.Y);g.ScaleTransform(zoom,zoom);g.InterpolationMode=zoom>=1?InterpolationMode.NearestNeighbor:InterpolationMode.HighQualityBicubic;g.DrawImage(rendered,0,0,rendered.Width,rendered.Height);if(stroke.Count>1){using var pen=new Pen(color,Math.Max(1,2/zoom)){DashStyle=DashStyle.Dash};var a=stroke[0];var b=stroke[^1];var name=ImageEditing.Tools[tool.SelectedIndex];if(name is "Pen" or "Arrow" or "Line" or "DoubleArrow")g.DrawLines(pen,stroke.Select(p=>new PointF(p.X,p.Y)).ToArray());else g.DrawRectangle(pen,Math.Min(a.X,b.X),Math.Min(a.Y,b.Y),Math.Abs(a.X-b.X),Math.Abs(a.Y-b.Y));}}
/// <summary>
/// The guard stops nested calls, such as the canvas Resize handler firing when scroll settings
/// change. In Fit mode scrolling is switched off and zoom is recomputed; otherwise the scroll area
/// is the scaled image plus 24 px. Clearing the list drops the selection, so the previous index is
/// restored when it still exists.
/// </summary>
void UpdateCanvas(){if(updatingCanvas)return;updatingCanvas=true;try{if(zooms is not null&&zooms.SelectedIndex==0){canvas.AutoScrollMinSize=Size.Empty;canvas.AutoScroll=false;canvas.AutoScrollPosition=Point.Empty;FitOrZoom();}else{canvas.AutoScroll=true;canvas.AutoScrollMinSize=new((int)(rendered.Width*zoom)+24,(int)(rendered.Height*zoom)+24);}zoom=Math.Max(.02f,zoom);canvas.Invalidate();status.Text=$"{rendered.Width} × {rendered.Height} px · {zoom:P0} · {project.Edits.Count} {l["Edits"]}";var selectedLayer=layers.SelectedIndex;layers.BeginUpdate();layers.Items.Clear();foreach(var edit in project.Edits)layers.Items.Add(l["Tool"+edit.Tool]+(edit.Text.Length>0?" · "+edit.Text:""));if(selectedLayer>=0&&selectedLayer<layers.Items.Count)layers.SelectedIndex=selectedLayer;layers.EndUpdate();UpdateWorkspaceState();}finally{updatingCanvas=false;}}
/// <summary>
/// A JSON round trip serves as the deep copy behind undo, redo and rollback.
/// </summary>
string Snapshot()=>JsonSerializer.Serialize(project);
/// <summary>
/// Commits exactly as a drawn edit would, including the undo snapshot and re-render.
/// </summary>
internal void DiagnosticEdit(ImageEdit edit){Commit(edit);}
/// <summary>
/// Returns a new copy, so the caller owns it and is not affected when the editor disposes rendered.
/// </summary>
internal Bitmap DiagnosticImage()=>new(rendered);
/// <summary>
/// The snapshot is taken before the action runs. Only a successful render replaces and disposes the
/// old bitmap, pushes the snapshot and clears redo, because a new change ends the redo branch. If
/// the render throws, project is restored from the snapshot and the exception is rethrown for Safe
/// to report.
/// </summary>
void Change(Action action){if(saving)return;var before=Snapshot();action();try{var next=ImageEditing.Render(project);rendered.Dispose();rendered=next;undo.Push(before);redo.Clear();dirty=true;UpdateCanvas();}catch{project=JsonSerializer.Deserialize<ImageProject>(before)!;throw;}}
void Commit(ImageEdit edit)=>Change(()=>project.Edits.Add(edit));
/// <summary>
/// The current state goes onto redo before the undo snapshot is restored. RefreshImage does not
/// touch the stacks.
/// </summary>
void Undo(){if(undo.Count==0||saving)return;redo.Push(Snapshot());project=JsonSerializer.Deserialize<ImageProject>(undo.Pop())!;RefreshImage();}
void Redo(){if(redo.Count==0||saving)return;undo.Push(Snapshot());project=JsonSerializer.Deserialize<ImageProject>(redo.Pop())!;RefreshImage();}
/// <summary>
/// Marks the editor dirty after every undo or redo as well.
/// </summary>
void RefreshImage(){var next=ImageEditing.Render(project);rendered.Dispose();rendered=next;dirty=true;UpdateCanvas();}
/// <summary>
/// The updating flag stops the two ValueChanged handlers from feeding each other when keep-aspect
/// is on. For a 1920×1080 image, typing width 960 sets the height to 960*1080/1920 = 540, truncated
/// to an int and clamped to 1..30000. On OK the edit stores the width in Value and the height in
/// Size.
/// </summary>
void ResizeImage(){using var dialog=new Form{Name="EditorResize",Text=l["Resize"],Font=new("Segoe UI",10),AutoScaleMode=AutoScaleMode.Dpi,AutoScaleDimensions=new(96,96),ClientSize=new(420,240),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false};var table=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=4,Padding=new(24)};table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));table.RowStyles.Add(new RowStyle(SizeType.Absolute,30));table.RowStyles.Add(new RowStyle(SizeType.Absolute,44));table.RowStyles.Add(new RowStyle(SizeType.Absolute,52));table.RowStyles.Add(new RowStyle(SizeType.Percent,100));dialog.Controls.Add(table);table.Controls.Add(new Label{Text=l["Width"]+" (px)",AutoSize=true},0,0);table.Controls.Add(new Label{Text=l["Height"]+" (px)",AutoSize=true},1,0);var w=new NumericUpDown{Name="ResizeWidth",Minimum=1,Maximum=30000,Value=rendered.Width,Dock=DockStyle.Top,Margin=new(0,0,12,0)};var h=new NumericUpDown{Name="ResizeHeight",Minimum=1,Maximum=30000,Value=rendered.Height,Dock=DockStyle.Top,Margin=Padding.Empty};var aspect=new CheckBox{Text=l["KeepAspect"],Checked=true,AutoSize=true};table.Controls.Add(w,0,1);table.Controls.Add(h,1,1);table.Controls.Add(aspect,0,2);table.SetColumnSpan(aspect,2);var updating=false;EventHandler sync=(_,_)=>{if(aspect.Checked&&!updating){updating=true;h.Value=Math.Clamp((int)(w.Value*rendered.Height/rendered.Width),1,30000);updating=false;}};w.ValueChanged+=sync;h.ValueChanged+=(_,_)=>{if(aspect.Checked&&!updating){updating=true;w.Value=Math.Clamp((int)(h.Value*rendered.Width/rendered.Height),1,30000);updating=false;}};w.AccessibleName =l["Width"];h.AccessibleName =l["Height"];var cancel=new EditorButton{Text=l["Cancel"],Symbol="left",DialogResult=DialogResult.Cancel,Dock=DockStyle.Fill,Margin=new(0,0,12,0)};var apply=new EditorButton{Name="ResizeApply",Text=l["Apply"],Symbol="check",Selected=true,DialogResult=DialogResult.OK,Dock=DockStyle.Fill,Margin=Padding.Empty};table.Controls.Add(cancel,0,3);table.Controls.Add(apply,1,3);dialog.AcceptButton=apply;dialog.CancelButton=cancel;FormsTheme.Attach(dialog);if(dialog.ShowDialog(this)==DialogResult.OK)Commit(new(){Tool="Resize",Value=(int)w.Value,Size=(int)h.Value});}
/// <summary>
/// Each save gets a fresh name made of 32 hex digits from a GUID, so earlier copies are never
/// overwritten. dirty is cleared only after the saveCopy callback completes. The saving flag is
/// cleared in finally, so a failed save unblocks the editor.
/// </summary>
async Task SaveLibraryAsync(){if(saving)return;saving=true;try{Directory.CreateDirectory(outputDirectory);var output=Path.Combine(outputDirectory,"Edited_"+Guid.NewGuid().ToString("N")+".png");rendered.Save(output,System.Drawing.Imaging.ImageFormat.Png);await saveCopy(output);dirty=false;status.Text=l["Saved"];}catch(Exception error){MessageBox.Show(this,l[error.Message]);}finally{saving=false;}}
/// <summary>
/// Writing over the source file is refused by a case-insensitive full-path comparison. The image
/// goes to a .tmp file first and is then moved over the target, so the target never holds a
/// half-written file; finally deletes the temporary file if the move did not happen. .jpg and .bmp
/// pick their formats, and any other extension gets PNG.
/// </summary>
void Export(){using var dialog=new SaveFileDialog{Filter="PNG|*.png|JPEG|*.jpg|Bitmap|*.bmp",FileName=Path.GetFileNameWithoutExtension(project.Source)+"_edited.png"};if(dialog.ShowDialog(this)!=DialogResult.OK)return;if(Path.GetFullPath(dialog.FileName).Equals(project.Source,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("KeepOriginal");var temporary=dialog.FileName+".tmp";try{rendered.Save(temporary,Path.GetExtension(dialog.FileName).ToLowerInvariant() switch{".jpg"=>System.Drawing.Imaging.ImageFormat.Jpeg,".bmp"=>System.Drawing.Imaging.ImageFormat.Bmp,_=>System.Drawing.Imaging.ImageFormat.Png});File.Move(temporary,dialog.FileName,true);dirty=false;status.Text=l["Exported"];}finally{if(File.Exists(temporary))File.Delete(temporary);}}
/// <summary>
/// Stores the serialized project, which refers to the source image by its path.
/// </summary>
void SaveProject(){using var dialog=new SaveFileDialog{Filter="DorriTia image project|*.seimage",FileName="image.seimage"};if(dialog.ShowDialog(this)==DialogResult.OK){File.WriteAllText(dialog.FileName,JsonSerializer.Serialize(project,new JsonSerializerOptions{WriteIndented=true}));dirty=false;}}
/// <summary>
/// The loaded project is rendered once and discarded first, so a file that cannot render throws
/// before the current project is replaced. Change then renders it again and records undo. A null
/// result from deserialization raises InvalidProject.
/// </summary>
void OpenProject(){using var dialog=new OpenFileDialog{Filter="DorriTia image project|*.seimage"};if(dialog.ShowDialog(this)!=DialogResult.OK)return;var next=JsonSerializer.Deserialize<ImageProject>(File.ReadAllText(dialog.FileName))??throw new InvalidOperationException("InvalidProject");using(ImageEditing.Render(next))Change(()=>project=next);}

void BuildWorkspace(){
    // Three rows: the 64 px toolbar, the workspace filling the rest, and the 42 px footer.
    var shell=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Margin=Padding.Empty};shell.ColumnStyles.Add(new(SizeType.Percent,100));shell.RowStyles.Add(new(SizeType.Absolute,64));shell.RowStyles.Add(new(SizeType.Percent,100));shell.RowStyles.Add(new(SizeType.Absolute,42));Controls.Add(shell);
    var toolbar=new ToolStrip{Name="EditorToolbar",Dock=DockStyle.Fill,GripStyle=ToolStripGripStyle.Hidden,AutoSize=false,Padding=new(18,10,18,10),ImageScalingSize=new(20,20)};shell.Controls.Add(toolbar,0,0);var title=new ToolStripLabel(l["ImageEditor"]){Font=new(Font,FontStyle.Bold),Margin=new(0,0,24,0)};toolbar.Items.Add(title);
    undoButton=Button("Undo","undo",Undo,true);redoButton=Button("Redo","redo",Redo,true);toolbar.Items.Add(new ToolStripSeparator{Margin=new(12,5,12,5)});var image=new ToolStripDropDownButton(l["EditorImage"]){Padding=new(10,5,10,5),Tag="crop"};iconItems.Add(image);toolbar.Items.Add(image);Item(image,"Resize",ResizeImage);Item(image,"Rotate",()=>Commit(new(){Tool="Rotate",Value=1}));Item(image,"RotateLeft",()=>Commit(new(){Tool="Rotate",Value=3}));image.DropDownItems.Add(new ToolStripSeparator());Item(image,"Flip",()=>Commit(new(){Tool="Flip",Value=1}));Item(image,"FlipVertical",()=>Commit(new(){Tool="Flip",Value=0}));
    var adjustments=new ToolStripDropDownButton(l["Filters"]){Padding=new(10,5,10,5),Tag="sliders"};iconItems.Add(adjustments);toolbar.Items.Add(adjustments);
    // The label gets the signed value through "+#;-#", for example " +15" or " -15". Grayscale has
    // value 0 and gets no suffix.
    foreach(var item in new[]{("Grayscale",0),("Brightness",15),("Brightness",-15),("Contrast",20),("Contrast",-20)}){var menuItem=new ToolStripMenuItem(l[item.Item1]+(item.Item2==0?"":$" {item.Item2:+#;-#}")){Padding=new(12,7,12,7)};menuItem.Click+=(_,_)=>Safe(()=>Commit(new(){Tool=item.Item1,Value=item.Item2}));adjustments.DropDownItems.Add(menuItem);}
    // The task is discarded so the click does not wait; SaveLibraryAsync reports its own errors.
    // The SaveCopy name also makes ApplyWorkspaceTheme draw this icon in white.
    var save=Button("SaveCopy","save",()=>_=SaveLibraryAsync());save.Alignment=ToolStripItemAlignment.Right;save.Name="SaveCopy";
    var export=new ToolStripDropDownButton(l["EditorExport"]){Alignment=ToolStripItemAlignment.Right,Padding=new(12,5,12,5),Margin=new(2,0,10,0),Tag="export"};toolbar.Items.Add(export);iconItems.Add(export);Item(export,"Export",Export);Item(export,"Copy",()=>Clipboard.SetImage(rendered));export.DropDownItems.Add(new ToolStripSeparator());Item(export,"SaveProject",SaveProject);Item(export,"OpenProject",OpenProject);
    var workspace=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=Padding.Empty};workspace.ColumnStyles.Add(new(SizeType.Absolute,190));workspace.ColumnStyles.Add(new(SizeType.Percent,100));workspace.ColumnStyles.Add(new(SizeType.Absolute,300));workspace.RowStyles.Add(new(SizeType.Percent,100));shell.Controls.Add(workspace,0,1);
    var toolDock=new EditorScrollPanel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new(12),Margin=Padding.Empty,Name="EditorTools"};scrollPanels.Add(toolDock);workspace.Controls.Add(toolDock,0,0);var palette=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Margin=Padding.Empty};toolDock.Controls.Add(palette);
    // The hidden combo box holds the active tool. Its items are added in ImageEditing.Tools order,
    // so its index doubles as an index into Tools, and the palette buttons set that index.
    foreach(var name in ImageEditing.Tools)tool.Items.Add(l["Tool"+name]);tool.SelectedIndex=0;tool.Visible=false;tool.Name="ActiveTool";toolDock.Controls.Add(tool);
    ToolSection("EditorAnnotate");foreach(var name in new[]{"Pen","Arrow","Line","DoubleArrow","Rectangle","Ellipse","Text","Icon","Number"})Symbol(name);
    ToolSection("EditorFocus");foreach(var name in new[]{"Highlight","Spotlight","Redact","Pixelate","Blur","Crop"})Symbol(name);
    // Attached after the initial selection, so that selection does not fire the handler;
    // UpdateToolSelection is called explicitly at the end.
    tool.SelectedIndexChanged+=(_,_)=>UpdateToolSelection();
    canvas.Name="EditorCanvas";canvas.Dock=DockStyle.Fill;canvas.AutoScroll=true;canvas.Margin=Padding.Empty;canvas.Cursor=Cursors.Cross;workspace.Controls.Add(canvas,1,0);
    var inspector=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Padding=new(16,16,16,10),Margin=Padding.Empty,Name="EditorInspector"};inspector.ColumnStyles.Add(new(SizeType.Percent,100));inspector.RowStyles.Add(new(SizeType.Percent,62));inspector.RowStyles.Add(new(SizeType.Percent,38));workspace.Controls.Add(inspector,2,0);
    var optionsHost=new EditorScrollPanel{Dock=DockStyle.Fill,AutoScroll=true,Margin=Padding.Empty};scrollPanels.Add(optionsHost);inspector.Controls.Add(optionsHost,0,0);options=new(){Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new(0,0,0,12),Margin=Padding.Empty};optionsHost.Controls.Add(options);
    // Picking a color only changes the color for new edits and for Apply style; existing layers
    // keep theirs.
    propertiesTitle=new(){Width=242,Height=32,Font=new(Font.FontFamily,13,FontStyle.Bold),Margin=new(0,0,0,8)};options.Controls.Add(propertiesTitle);colorButton=new EditorButton{Tag="ThemeColorSwatch",Text=l["Color"],Symbol="color",Width=242,Height=38,BackColor=color,Swatch=true,Margin=new(0,0,0,12)};colorButton.Click+=(_,_)=>{using var dialog=new ColorDialog{Color=color,FullOpen=true};if(dialog.ShowDialog(this)==DialogResult.OK){color=dialog.Color;colorButton.BackColor=color;}};options.Controls.Add(colorButton);
    widthField=NumberField(width,"StrokeWidth",out widthLabel);sizeField=NumberField(size,"TextSize",out sizeLabel);options.Controls.Add(widthField);options.Controls.Add(sizeField);text.Width=242;text.Height=76;text.BorderStyle=BorderStyle.FixedSingle;text.Margin=new(0,0,0,10);text.AccessibleName=l["ToolText"];options.Controls.Add(text);
    BuildStyleOptions(options);drawHint=new(){Width=242,Height=64,Margin=new(0,14,0,4)};options.Controls.Add(drawHint);
    var layerHost=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Margin=Padding.Empty,Padding=new(0,12,0,0)};layerHost.ColumnStyles.Add(new(SizeType.Percent,100));layerHost.RowStyles.Add(new(SizeType.Absolute,32));layerHost.RowStyles.Add(new(SizeType.Percent,100));layerHost.RowStyles.Add(new(SizeType.Absolute,42));layerHost.RowStyles.Add(new(SizeType.Absolute,38));inspector.Controls.Add(layerHost,0,1);
    layerCount=new(){Dock=DockStyle.Fill,Font=new(Font,FontStyle.Bold)};layerHost.Controls.Add(layerCount,0,0);var layerStack=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};layerHost.Controls.Add(layerStack,0,1);layers.BorderStyle=BorderStyle.None;layers.DrawMode=DrawMode.OwnerDrawFixed;layers.ItemHeight=36;layers.IntegralHeight=false;layers.AccessibleName=l["EditorLayers"];layers.DrawItem+=DrawLayer;layerStack.Controls.Add(layers);
    emptyLayers=new Label{Text=l["EditorEmptyLayers"],Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Padding=new(18)};layerStack.Controls.Add(emptyLayers);emptyLayers.BringToFront();
    var layerCommands=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=Padding.Empty,Padding=new(0,6,0,0)};layerCommands.ColumnStyles.Add(new(SizeType.Percent,100));layerCommands.ColumnStyles.Add(new(SizeType.Absolute,38));layerCommands.ColumnStyles.Add(new(SizeType.Absolute,38));layerHost.Controls.Add(layerCommands,0,2);
    // Removal goes through Change, so it can be undone and the image re-renders.
    applyStyleButton=Command("ApplyStyle","check",ApplySelectedStyle);applyStyleButton.Caption=l["EditorApplyStyle"];applyStyleButton.Font=new(Font.FontFamily,9);layerCommands.Controls.Add(applyStyleButton,0,0);duplicateLayerButton=Command("DuplicateLayer","copy",DuplicateLayer,true);layerCommands.Controls.Add(duplicateLayerButton,1,0);removeLayerButton=Command("Remove","trash",()=>{var i=layers.SelectedIndex;if(i>=0)Change(()=>project.Edits.RemoveAt(i));},true);layerCommands.Controls.Add(removeLayerButton,2,0);
    var moveGrid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=1,Margin=Padding.Empty};layerHost.Controls.Add(moveGrid,0,3);
    // Each arrow shifts the selected annotation by 10 image pixels.
    foreach(var (key,dx,dy) in new[]{("left",-10,0),("up",0,-10),("down",0,10),("right",10,0)}){moveGrid.ColumnStyles.Add(new(SizeType.Percent,25));var button=Command("MoveAnnotation",key,()=>MoveAnnotation(dx,dy),true);button.AccessibleName=l["MoveAnnotation"]+" "+key;moveButtons.Add(button);moveGrid.Controls.Add(button);}
    // Width and size are clamped to the NumericUpDown ranges before assignment, because values
    // outside those ranges would be rejected. LoadStyle also switches the active tool to the
    // layer's tool.
    layers.SelectedIndexChanged+=(_,_)=>{UpdateWorkspaceState();var i=layers.SelectedIndex;if(i>=0&&i<project.Edits.Count){var edit=project.Edits[i];text.Text=edit.Text;width.Value=(decimal)Math.Clamp(edit.Width,1,100);size.Value=(decimal)Math.Clamp(edit.Size,8,200);color=ColorTranslator.FromHtml(edit.Color);colorButton.BackColor=color;LoadStyle(edit);}};
    var footer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Padding=new(16,3,16,3),Margin=Padding.Empty};footer.ColumnStyles.Add(new(SizeType.Percent,100));footer.ColumnStyles.Add(new(SizeType.Absolute,204));shell.Controls.Add(footer,0,2);var statusStrip=new StatusStrip{Dock=DockStyle.Fill,SizingGrip=false,Padding=Padding.Empty};statusStrip.Items.Add(status);footer.Controls.Add(statusStrip,0,0);
    // Index 0 is Fit; indices 1 to 5 map to the presets in FitOrZoom. A canvas resize refits only
    // in Fit mode.
    zooms=new() {Name="EditorZoom",Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName=l["EditorZoom"]};zooms.Items.AddRange(new object[]{l["Fit"],"25%","50%","100%","200%","400%"});zooms.SelectedIndex=0;zooms.SelectedIndexChanged+=(_,_)=>{FitOrZoom();UpdateCanvas();};footer.Controls.Add(zooms,1,0);canvas.Resize+=(_,_)=>{if(zooms.SelectedIndex==0){FitOrZoom();UpdateCanvas();}};
    UpdateToolSelection();

    // These local helpers route every command through Safe, so failures appear as message boxes
    // instead of escaping the event handler.
    ToolStripButton Button(string key,string icon,Action action,bool iconOnly=false){var item=new ToolStripButton(l[key]){Name=key,Tag=icon,ToolTipText=l[key],AccessibleName=l[key],DisplayStyle=iconOnly?ToolStripItemDisplayStyle.Image:ToolStripItemDisplayStyle.ImageAndText,Padding=new(10,5,10,5),Margin=new(2,0,2,0)};item.Click+=(_,_)=>Safe(action);toolbar.Items.Add(item);iconItems.Add(item);return item;}

    void Item(ToolStripDropDownItem parent,string key,Action run){var item=new ToolStripMenuItem(l[key]){Padding=new(12,7,12,7)};item.Click+=(_,_)=>Safe(run);parent.DropDownItems.Add(item);}

    // Returns the button without placing it; the caller adds it to a layout cell.
    EditorButton Command(string key,string symbol,Action action,bool icon=false){var command=new EditorButton{Text=l[key],Symbol=symbol,IconOnly=icon,Dock=DockStyle.Fill,Margin=new(1),AccessibleName=l[key]};tips.SetToolTip(command,l[key]);command.Click+=(_,_)=>Safe(action);return command;}

    void ToolSection(string key)
    {
        palette.Controls.Add(new Label
        {
            Text = l[key].ToUpperInvariant(),
            UseMnemonic = false,
            AutoSize = true,
            MaximumSize = new(146, 0),
            MinimumSize = new(146, 0),
            Font = new("Segoe UI", 8, FontStyle.Bold),
            Padding = new(7, 8, 0, 0),
            Margin = new(0, 8, 0, 2)
        });
    }

    void Symbol(string name)
    {
        // Number and Redact use dedicated label keys, while the tooltip still uses "Tool"+name.
        var button = new EditorButton{Text = l[name == "Number" ? "EditorNumber" : name == "Redact" ? "EditorRedact" : "Tool" + name], Symbol=name,Width=146,Height=36,Name="Tool"+name,Margin=new(0,1,0,1)};button.Click+=(_,_)=>tool.SelectedIndex=Array.IndexOf(ImageEditing.Tools,name);toolButtons[name]=button;tips.SetToolTip(button,l["Tool"+name]);palette.Controls.Add(button);
    }
}

/// <summary>
/// Builds a fixed 242×54 panel with the label docked at the top and the input docked at the bottom,
/// and returns the label through out so its text can be used later.
/// </summary>
Panel NumberField(NumericUpDown input,string key,out Label label){var field=new Panel{Width=242,Height=54,Margin=new(0,0,0,6)};label=new(){Text=l[key],Dock=DockStyle.Top,Height=25};input.Dock=DockStyle.Bottom;input.Height=30;input.AccessibleName=l[key];input.BorderStyle=BorderStyle.FixedSingle;field.Controls.Add(input);field.Controls.Add(label);return field;}

/// <summary>
/// Fit leaves a 64 px margin and never goes above 100%, so small images are not enlarged. On an
/// 864×664 canvas, a 1600×1200 image gets min(800/1600, 600/1200) = 0.5.
/// </summary>
void FitOrZoom()=>zoom=zooms.SelectedIndex==0?Math.Min(1,Math.Min((canvas.ClientSize.Width-64f)/rendered.Width,(canvas.ClientSize.Height-64f)/rendered.Height)):new[]{.25f,.5f,1,2,4}[zooms.SelectedIndex-1];

void UpdateToolSelection()
{
    // Max(0, …) maps an index of -1, meaning no selection, to the first tool.
    var active=ImageEditing.Tools[Math.Max(0,tool.SelectedIndex)];
    foreach(var (name,button) in toolButtons)
    {
        button.Selected=name==active;
        button.Invalidate();
    }
    // Returns early when called before the inspector controls exist.
    if(propertiesTitle is null)return;
    propertiesTitle.Text=l["Tool"+active];
    // Each field is shown only for the tools whose edits use that value.
    widthField.Visible=active is "Pen" or "Arrow" or "DoubleArrow" or "Line" or "Rectangle" or "Ellipse";
    sizeField.Visible=active is "Text" or "Icon" or "Number" or "Pixelate" or "Blur";
    colorButton.Visible=active is not ("Crop" or "Pixelate" or "Blur" or "Redact");
    drawHint.Text=l[active is "Text" or "Icon" or "Number" ? "EditorClickHint" : active=="Crop" ? "EditorCropHint" : "EditorDragHint"];
}

void UpdateWorkspaceState()
{
    // Returns early when called before the toolbar and layer panel are built.
    if(undoButton is null||emptyLayers is null)return;
    undoButton.Enabled=undo.Count>0&&!saving;redoButton.Enabled=redo.Count>0&&!saving;
    emptyLayers.Visible=layers.Items.Count==0;
    layerCount.Text=l["EditorLayers"]+"  ·  "+project.Edits.Count;
    var selected=layers.SelectedIndex;
    var hasLayer=selected>=0&&selected<project.Edits.Count;
    var selectedTool=hasLayer?project.Edits[selected].Tool:"";
    removeLayerButton.Enabled=hasLayer;
    // Geometry edits cannot be duplicated. Apply style needs a known tool other than Crop or
    // Redact, matching the checks in ApplySelectedStyle and DuplicateLayer.
    duplicateLayerButton.Enabled=hasLayer&&selectedTool is not ("Crop"or"Resize"or"Rotate"or"Flip");
    applyStyleButton.Enabled=hasLayer&&ImageEditing.Tools.Contains(selectedTool)&&selectedTool is not ("Crop"or"Redact");
    // Short-circuit evaluation means project.Edits[selected] is read only when a valid layer is
    // selected.
    foreach(var button in moveButtons)button.Enabled=hasLayer&&project.Edits[selected].Points.Count>0&&selectedTool!="Crop";
}

/// <summary>
/// Owner-draws each row: the background reflects the selection, then the tool glyph, then the layer
/// text clipped with an ellipsis.
/// </summary>
void DrawLayer(object?sender,DrawItemEventArgs e){if(e.Index<0||e.Index>=layers.Items.Count)return;bool selected=(e.State&DrawItemState.Selected)!=0;
    using var background=new SolidBrush(selected?FormsTheme.Hover:FormsTheme.Surface);e.Graphics.FillRectangle(background,e.Bounds);
    var name=project.Edits[e.Index].Tool;EditorGlyph.Draw(e.Graphics,name,new(e.Bounds.X+10,e.Bounds.Y+9,18,18),selected?FormsTheme.Color("278DBC",true):FormsTheme.Muted);
    TextRenderer.DrawText(e.Graphics,layers.Items[e.Index].ToString(),Font,new Rectangle(e.Bounds.X+38,e.Bounds.Y,e.Bounds.Width-44,e.Bounds.Height),FormsTheme.Ink,TextFormatFlags.Left|TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);e.DrawFocusRectangle();}

void AttachWorkspaceTheme(){
    Ui.ThemeChanged+=ApplyWorkspaceTheme;
    // Unsubscribing from the static Ui.ThemeChanged event stops theme changes from reaching a
    // disposed form. The generated icon images are disposed along with the tooltip.
    Disposed+=(_,_)=>{Ui.ThemeChanged-=ApplyWorkspaceTheme;tips.Dispose();foreach(var item in iconItems)item.Image?.Dispose();};
    ApplyWorkspaceTheme();
}

/// <summary>
/// Icon images are regenerated in the current theme colors, and each old image is disposed only
/// after its replacement is in place.
/// </summary>
void ApplyWorkspaceTheme(){if(IsDisposed)return;foreach(var item in iconItems){var old=item.Image;item.Image=EditorGlyph.Image(item.Tag?.ToString()??"",item.Name=="SaveCopy"?Color.White:FormsTheme.Ink);old?.Dispose();}
    // Only tool strips sitting directly in a top-level TableLayoutPanel get the editor renderer.
    foreach(var tools in Controls.OfType<TableLayoutPanel>().SelectMany(p=>p.Controls.OfType<ToolStrip>()))tools.Renderer=new EditorToolbarRenderer();
    foreach(var host in scrollPanels)host.UpdateScrollTheme();drawHint.ForeColor=FormsTheme.Muted;emptyLayers.ForeColor=FormsTheme.Muted;
    Invalidate(true);}

void BuildStyleOptions(FlowLayoutPanel panel)
{
    // Sets accessible names according to each control's Name.
    foreach(var control in new Control[]{opacity,fontFamily,iconChoice}){control.Margin=new(0,0,0,8);control.AccessibleName=l[control.Name=="Opacity"?"OpacityPercent":control.Name=="IconChoice"?"ToolIcon":"FontFamily"];}
    var opacityLabel=TextLabel("OpacityPercent");opacity.AccessibleName=l["OpacityPercent"];panel.Controls.Add(opacity);
    var fontLabel=TextLabel("FontFamily");fontFamily.Items.AddRange(new object[]{"Segoe UI","Arial","Calibri","Consolas","Times New Roman"});fontFamily.SelectedIndex=0;panel.Controls.Add(fontFamily);
    foreach(var item in new[]{(bold,"Bold"),(italic,"Italic"),(filled,"FilledShape"),(textBackground,"TextBackground")}){item.Item1.Text=l[item.Item2];panel.Controls.Add(item.Item1);}
    var background=new EditorButton{Text=l["BackgroundColor"],Symbol="color",Width=242,Height=36};background.Click+=(_,_)=>{using var dialog=new ColorDialog{Color=backgroundColor};if(dialog.ShowDialog(this)==DialogResult.OK)backgroundColor=dialog.Color;};panel.Controls.Add(background);
    var iconLabel=TextLabel("ToolIcon");foreach(var item in ImageEditing.Icons)iconChoice.Items.Add(item.Value+"  "+l["Icon"+item.Key]);iconChoice.SelectedIndex=0;panel.Controls.Add(iconChoice);
    Label TextLabel(string key){var label=new Label{Text=l[key],AutoSize=true,Margin=new(0,9,0,6)};panel.Controls.Add(label);return label;}
    // Text styling controls appear only for Text, the icon picker only for Icon, and Filled only
    // for Rectangle and Ellipse. Opacity is hidden for Crop, Redact, Pixelate and Blur.
    void Refresh(){var name=ImageEditing.Tools[tool.SelectedIndex];foreach(var control in new Control[]{text,fontLabel,fontFamily,bold,italic,textBackground,background})control.Visible=name=="Text";iconLabel.Visible=iconChoice.Visible=name=="Icon";filled.Visible=name is "Rectangle"or"Ellipse";opacity.Visible=opacityLabel.Visible=name is not ("Crop"or"Redact"or"Pixelate"or"Blur");}
    // Switching tools resets opacity to 35 for Highlight and Spotlight and to 100 otherwise,
    // except while LoadStyle runs, so a loaded layer's opacity is not replaced by the default.
    tool.SelectedIndexChanged+=(_,_)=>{if(!loadingStyle)opacity.Value=ImageEditing.Tools[tool.SelectedIndex] is "Highlight" or "Spotlight" ? 35 : 100;Refresh();};Refresh();
}

/// <summary>
/// Captures the current inspector state. A Number edit gets the next sequence label: with two
/// Number edits already present, its text is "3". The icon is picked by position in the Icons key
/// order, and Max(0) falls back to the first icon when nothing is selected.
/// </summary>
ImageEdit StyledEdit(string name,List<EditPoint>points)=>new(){Tool=name,Points=points,Color=ColorTranslator.ToHtml(color),Width=(float)width.Value,Size=(int)size.Value,Text=name=="Number"?(project.Edits.Count(x=>x.Tool=="Number")+1).ToString():text.Text,Opacity=(int)opacity.Value,FontFamily=fontFamily.Text,Bold=bold.Checked,Italic=italic.Checked,Filled=filled.Checked,TextBackground=textBackground.Checked,BackgroundColor=ColorTranslator.ToHtml(backgroundColor),Icon=ImageEditing.Icons.Keys.ElementAt(Math.Max(0,iconChoice.SelectedIndex))};

void LoadStyle(ImageEdit edit)
{
    loadingStyle=true;
    try
    {
        var toolIndex=Array.IndexOf(ImageEditing.Tools,edit.Tool);if(toolIndex>=0)tool.SelectedIndex=toolIndex;
        // A layer without a stored opacity loads 33 for Highlight and 100 for any other tool.
        opacity.Value=edit.Opacity??(edit.Tool=="Highlight" ? 33 : 100);
        // A font missing from the preset list is added so that the selection can show it.
        if(!fontFamily.Items.Contains(edit.FontFamily))fontFamily.Items.Add(edit.FontFamily);
        fontFamily.SelectedItem=edit.FontFamily;
        bold.Checked=edit.Bold;italic.Checked=edit.Italic;filled.Checked=edit.Filled;textBackground.Checked=edit.TextBackground;
        backgroundColor=ColorTranslator.FromHtml(edit.BackgroundColor);
        // An unknown icon key gives index -1, which falls back to the first icon.
        iconChoice.SelectedIndex=Math.Max(0,ImageEditing.Icons.Keys.ToList().IndexOf(edit.Icon));
    }
    finally{loadingStyle=false;}
}

void ApplySelectedStyle()
{
    var index=layers.SelectedIndex;
    // Unknown tools and Crop and Redact layers are left unchanged.
    if(index<0||!ImageEditing.Tools.Contains(project.Edits[index].Tool)||project.Edits[index].Tool is "Crop"or"Redact")return;
    if(project.Edits[index].Tool is "Blur"or"Pixelate")
    {
        // Blur and Pixelate layers take only the size value. The layer is reselected after Change
        // rebuilds the list.
        Change(()=>project.Edits[index].Size=(int)size.Value);layers.SelectedIndex=index;return;
    }
    // The layer is rebuilt from the current inspector settings but keeps its own points.
    var old=project.Edits[index];var next=StyledEdit(old.Tool,old.Points.ToList());
    // A Number keeps its original label instead of being renumbered by StyledEdit.
    if(old.Tool=="Number")next.Text=old.Text;
    Change(()=>project.Edits[index]=next);layers.SelectedIndex=index;
}

void DuplicateLayer()
{
    var index=layers.SelectedIndex;
    if(index<0||project.Edits[index].Tool is "Crop"or"Resize"or"Rotate"or"Flip")return;
    // The JSON round trip gives the copy its own point list, so moving one layer later leaves the
    // other alone. The copy is inserted directly after the original and selected.
    var copy=JsonSerializer.Deserialize<ImageEdit>(JsonSerializer.Serialize(project.Edits[index]))!;Change(()=>project.Edits.Insert(index+1,copy));layers.SelectedIndex=index+1;
}

void MoveAnnotation(int dx,int dy)
{
    int index=layers.SelectedIndex;if(index<0||project.Edits[index].Points.Count==0||project.Edits[index].Tool=="Crop")return;
    // A new point list is assigned with every point offset in image pixels, so the previous
    // snapshot stays intact for undo.
    Change(()=>project.Edits[index].Points=project.Edits[index].Points.Select(p=>new EditPoint(p.X+dx,p.Y+dy)).ToList());layers.SelectedIndex=index;
}
/// <summary>
/// Double buffering removes flicker during drag previews. ResizeRedraw repaints the whole panel on
/// resize, which is needed because the image is re-centered.
/// </summary>
sealed class EditorCanvas:Panel{internal EditorCanvas(){DoubleBuffered=true;ResizeRedraw=true;}}
}
