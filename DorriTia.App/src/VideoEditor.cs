/*
 * Runs a desktop window for editing a video project: an ordered clip list with per-clip trims,
 * output size, speed, fade, audio, crop, redaction, a caption, and up to 24 annotation layers.
 * Every edit passes through Change, Edit, LayerEdit or a drag. Each pushes a JSON snapshot of the
 * whole project onto the undo stack and then redraws through Refresh or QueueFrame. QueueFrame
 * shows the overlay at once and, after a short debounce, renders a still PNG through
 * MediaTools.ExportAsync. Rendered previews, frame grabs and exports go through the same call, and
 * while one runs exportCancel is set, which blocks further edits, frame refreshes and new Run
 * actions. The Diagnostic members drive these same paths from outside the window.
 */
using Image = Microsoft.UI.Xaml.Controls.Image;
using Point = Windows.Foundation.Point;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Windows.Foundation;
using Windows.Media.Playback;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using DorriTia.Core;

namespace DorriTia.App;

internal sealed class VideoEditor : Window
{
	/// <summary>
	/// Replaced as a whole by undo, redo, opening a project and a failed Change, so closures built
	/// by the inspectors must not outlive a rebuild that follows such a replacement.
	/// </summary>
	private VideoProject project;
	private readonly Localizer l;
	private readonly Func<string, Task> saveCopy;
	private readonly string outputDirectory;
	private readonly nint hwnd;
	/// <summary>
	/// Probe results keyed by file path, ignoring case. BuildInspector uses them to bound the trim
	/// controls by the source's full length, and falls back to the clip's End when a path was never
	/// probed.
	/// </summary>
	private readonly Dictionary<string, MediaInfo> sourceInfo = new(StringComparer.OrdinalIgnoreCase);
	private readonly Grid root = new(), workspace = new();
	private readonly MediaPlayerElement player = new()
	{
		AreTransportControlsEnabled = false,
		AutoPlay = false,
		Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform
	};
	private readonly ListView clips = new()
	{
		SelectionMode = ListViewSelectionMode.Single,
		MaxHeight = 88
	};
	private readonly Border inspector = new();
	private readonly TextBlock status = Ui.Text(""), time = Ui.Text("");
	private readonly ProgressBar progress = new()
	{
		Minimum = 0,
		Maximum = 100,
		Width = 180,
		Height = 5
	};
	private readonly DispatcherTimer timer = new()
	{
		Interval = TimeSpan.FromMilliseconds(200)
	};
	/// <summary>
	/// Both stacks hold serialized copies of the whole project rather than individual operations;
	/// every path that records a new edit clears redo.
	/// </summary>
	private readonly Stack<string> undo = new(), redo = new();
	/// <summary>
	/// Temporary files made by PreviewPath. Still-frame PNGs are removed as soon as they are read,
	/// and whatever remains is deleted when the window closes.
	/// </summary>
	private readonly List<string> previews = [];
	/// <summary>
	/// Non-null exactly while a render started by RenderAsync or PreviewEffectsAsync is running. It
	/// acts as the busy flag checked by Run, Change, Edit, LayerEdit, QueueFrame and the pointer
	/// handlers.
	/// </summary>
	private CancellationTokenSource exportCancel;
	/// <summary>
	/// loading mutes control event handlers while controls are filled in by code, dirty marks
	/// unsaved changes, allowClose skips the discard prompt, and closeAfterExport asks the render's
	/// finally block to close the window.
	/// </summary>
	private bool loading, dirty, allowClose, closeAfterExport, editorClosed;
	/// <summary>
	/// isPreview is true while the player shows a rendered preview instead of the still image;
	/// seeking stops the timer's own writes to playPosition from being read back as a user seek.
	/// </summary>
	private bool isPreview, seeking;
	private bool dragging, resizingLayer;
	private int selectedIndex;
	private NumberBox trimIn, trimOut;
	private readonly Grid stage = new();
	private readonly Image still = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
	private readonly Canvas overlay = new()
	{
		Background = new SolidColorBrush(Colors.Transparent)
	};
	private readonly Canvas timelineTrack = new()
	{
		Height = 26,
		Background = Ui.Brush("EFF4FA")
	};
	private readonly Border timelineCursor = new()
	{
		Width = 2,
		Height = 26,
		Background = Ui.RawBrush("278DBC"),
		IsHitTestVisible = false
	};
	private readonly Slider playPosition = new()
	{
		Minimum = 0,
		StepFrequency = .01,
		HorizontalAlignment = HorizontalAlignment.Stretch
	};
	private ComboBox layerSelector = new()
	{
		HorizontalAlignment = HorizontalAlignment.Stretch
	};
	private readonly TextBlock dimensions = Ui.Text("", 11, "738196", false);
	private readonly List<SolidColorBrush> shellBrushes = [], inspectorBrushes = [];
	private Button undoButton, redoButton, playButton, cancelButton;
	private bool showingPause;
	/// <summary>
	/// Token of the pending debounced still-frame render; it stays non-null until that render
	/// finishes or is superseded, which DiagnosticReady relies on.
	/// </summary>
	private CancellationTokenSource frameCancel;
	private VideoAnnotation selectedAnnotation;
	/// <summary>
	/// playhead is in output seconds, after speed and clip concatenation, not source seconds.
	/// previewOffset is the output time at which the current rendered preview begins.
	/// </summary>
	private double playhead, previewOffset;
	/// <summary>
	/// On-screen rectangle of the project frame inside the stage, set by DrawLayers and used to
	/// turn pointer positions into 0–1 layer coordinates.
	/// </summary>
	private double frameWidth, frameHeight, frameX, frameY;
	private Point dragStart;
	/// <summary>
	/// Layer geometry and the project snapshot taken when a drag begins; the drag is measured from
	/// these values and the snapshot becomes the single undo entry for the whole drag.
	/// </summary>
	private double originalX, originalY, originalW, originalH;
	private string dragSnapshot = "";
	/// <summary>
	/// Rendered layer bitmaps keyed by their appearance; layerCachedPixels totals their pixel
	/// counts so DrawLayers can cap the cache size.
	/// </summary>
	private readonly Dictionary<string, BitmapImage> layerImages = [];
	private long layerCachedPixels;

	internal VideoEditor(string path, MediaInfo info, string outputDirectory, Localizer localizer, Func<string, Task> saveCopy, double? seekTo = null)
	{
		// The brushes created by field initializers exist before this scope opens, so the four of
		// them are added to shellBrushes by hand.
		using var _ = Ui.RetainThemeBrushes(shellBrushes);
		shellBrushes.Add((SolidColorBrush)timelineTrack.Background);
		shellBrushes.Add((SolidColorBrush)status.Foreground);
		shellBrushes.Add((SolidColorBrush)time.Foreground);
		shellBrushes.Add((SolidColorBrush)dimensions.Foreground);
		l = localizer;
		this.outputDirectory = outputDirectory;
		this.saveCopy = saveCopy;
		hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
		sourceInfo[path] = info;
		// Caps the working width at 1920 and rounds both sides down to even numbers, with a floor
		// of 64. A 3840×2160 source gets scale 0.5 and becomes 1920×1080; a 1281×721 source keeps
		// scale 1 and becomes 1280×720.
		var workingScale = Math.Min(1, 1920.0 / info.Width);
		project = new()
		{
			Width = Math.Max(64, (int)(info.Width * workingScale) / 2 * 2),
			Height = Math.Max(64, (int)(info.Height * workingScale) / 2 * 2),
			Clips = [new VideoClip { Path = path, End = info.Duration }]
		};
		Title = "DorriTia · " + l["VideoEditor"];
		AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));
		// Sizes the window at 1280×900 logical pixels scaled by DPI, limited to the working area
		// minus 40. At 144 DPI the scale is 1.5, so on a 1920×1040 work area the result is
		// 1880×1000.
		var scale = Native.GetDpiForWindow(hwnd) / 96.0;
		var screen = System.Windows.Forms.Screen.FromHandle(hwnd).WorkingArea;
		AppWindow.Resize(new(
			Math.Min((int)(1280 * scale), screen.Width - 40),
			Math.Min((int)(900 * scale), screen.Height - 40)));
		if (AppWindow.Presenter is OverlappedPresenter presenter)
		{
			presenter.PreferredMinimumWidth = (int)(940 * scale);
			presenter.PreferredMinimumHeight = (int)(700 * scale);
		}
		root.Background = Ui.Brush("F7F9FC");
		Ui.UseTheme(root);
		// The five rows are, in order, the title bar, the header buttons, the workspace, the
		// timeline card and the status bar; the Ui.Place calls below and in BuildWorkspace use
		// these row indices.
		foreach (var height in new GridLength[] { new(44), GridLength.Auto, new(1, GridUnitType.Star), new(154), GridLength.Auto })
			root.RowDefinitions.Add(new RowDefinition { Height = height });
		Content = root;
		var titleBar = new Border
		{
			Background = Ui.Brush("278DBC"),
			Padding = new(18, 0, 120, 0),
			Child = Ui.Text("DorriTia · " + l["VideoEditor"], 15, "FFFFFF", true)
		};
		Ui.Place(root, titleBar);
		ExtendsContentIntoTitleBar = true;
		SetTitleBar(titleBar);
		AppWindow.TitleBar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(255, 39, 141, 188);
		AppWindow.TitleBar.ButtonForegroundColor = Colors.White;
		BuildWorkspace();
		var bottom = Ui.Stack(8);
		bottom.Margin = new(16, 0, 16, 8);
		var tools = new WrapPanel { Gap = 8 };
		// Splits at the source time under the playhead. A cut within 0.05 s of either edge throws
		// a message key, which Change shows after rolling back. For a clip from 10 to 30 with the
		// cut at 18, the clip becomes 10–18 and a new 18–30 clip is inserted right after it.
		tools.Children.Add(Ui.Button(l["SplitAtPlayhead"], () => Change(() =>
		{
			var clip = CurrentClip;
			var cut = SourcePlayhead;
			if (cut <= clip.Start + .05 || cut >= clip.End - .05) throw new InvalidOperationException("InvalidSplit");
			project.Clips.Insert(selectedIndex + 1, new VideoClip { Path = clip.Path, Start = cut, End = clip.End });
			clip.End = cut;
		})));
		tools.Children.Add(Ui.IconButton("up", l["MoveUp"], () => MoveClip(-1), 32));
		tools.Children.Add(Ui.IconButton("down", l["MoveDown"], () => MoveClip(1), 32));
		// Removing the only clip is refused, so the project never ends up with an empty clip list.
		// The selection is then pulled back if it pointed past the new end.
		tools.Children.Add(Ui.Button(l["Remove"], () => Change(() =>
		{
			if (project.Clips.Count == 1) throw new InvalidOperationException("InvalidClips");
			project.Clips.RemoveAt(selectedIndex);
			selectedIndex = Math.Min(selectedIndex, project.Clips.Count - 1);
		}), "trash"));
		tools.Children.Add(Ui.Button(l["AddClip"], () => Run(AddClipsAsync), "plus"));
		tools.Children.Add(time);
		bottom.Children.Add(tools);
		bottom.Children.Add(timelineTrack);
		bottom.Children.Add(clips);
		Ui.Place(root, Ui.Card(bottom, new(8)), 3);
		// Refresh and UpdateClipLabel set SelectedIndex themselves while loading is true, so those
		// changes do not move the playhead or rebuild the inspector a second time.
		clips.SelectionChanged += (_, _) =>
		{
			if (loading || clips.SelectedIndex < 0)
				return;
			selectedIndex = clips.SelectedIndex;
			LoadClip();
			BuildInspector();
		};
		var statusBar = new Grid { Padding = new(18, 10, 18, 10), ColumnSpacing = 12 };
		statusBar.ColumnDefinitions.Add(new());
		statusBar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		statusBar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		Ui.Place(statusBar, status);
		Ui.Place(statusBar, progress, 0, 1);
		cancelButton = Ui.Button(l["Cancel"], () => exportCancel?.Cancel());
		cancelButton.Visibility = progress.Visibility = Visibility.Collapsed;
		Ui.Place(statusBar, cancelButton, 0, 2);
		Ui.Place(root, statusBar, 4);
		timer.Tick += (_, _) => TickPlayback();
		// Closing during a render does not close at once. It cancels the render, and the finally
		// block of RenderAsync or PreviewEffectsAsync closes the window. Unsaved changes instead
		// open a confirmation dialog, which closes the window itself if the user agrees.
		AppWindow.Closing += (_, args) =>
		{
			if (exportCancel != null)
			{
				args.Cancel = true;
				closeAfterExport = true;
				exportCancel.Cancel();
				return;
			}
			if (dirty && !allowClose)
			{
				args.Cancel = true;
				Run(ConfirmCloseAsync);
			}
		};
		// The player is detached from the element before it is disposed. Leftover preview files
		// are deleted one by one, and a failed delete is skipped so that the remaining files are
		// still tried.
		Closed += (_, _) =>
		{
			editorClosed = true;
			frameCancel?.Cancel();
			timer.Stop();
			var oldPlayer = player.MediaPlayer;
			player.Source = null;
			player.SetMediaPlayer(null);
			oldPlayer?.Dispose();
			foreach (var file in previews)
				try { File.Delete(file); } catch { }
		};
		player.SetMediaPlayer(new());
		// MediaPlayer raises its events away from the UI thread, so the handler hops to the
		// dispatcher. It autoplays only a rendered preview, and never after the window has closed.
		player.MediaPlayer.MediaOpened += (_, _) =>
		{
			DispatcherQueue.TryEnqueue(() =>
			{
				if (isPreview && !editorClosed)
					player.MediaPlayer.Play();
			});
		};
		// A negative seek time becomes 0; QueueFrame, reached through Refresh, clamps the upper
		// end to the project duration.
		playhead = Math.Max(0, seekTo ?? 0);
		Refresh();
		timer.Start();
	}

	/// <summary>
	/// Formats seconds as hh:mm:ss.ff, treating NaN and infinities as 0 and clamping to between 0
	/// and ten days. For example, 75.5 becomes 00:01:15.50.
	/// </summary>
	private static string Clock(double seconds)
	{
		if (!double.IsFinite(seconds))
			seconds = 0;
		return TimeSpan.FromSeconds(Math.Clamp(seconds, 0, 864_000)).ToString(@"hh\:mm\:ss\.ff");
	}

	/// <summary>
	/// Clamps the index so that a stale selectedIndex still yields a clip, as long as the list is
	/// not empty.
	/// </summary>
	private VideoClip CurrentClip => project.Clips[Math.Clamp(selectedIndex, 0, project.Clips.Count - 1)];

	/// <summary>
	/// Entry point for async UI actions. Actions are dropped while a render is busy. Errors are
	/// logged and their Message is looked up in the localizer, which is why the code throws
	/// InvalidOperationException with message keys.
	/// </summary>
	private async void Run(Func<Task> action)
	{
		if (exportCancel != null)
			return;
		try { await action(); }
		catch (OperationCanceledException) { status.Text = l["Cancelled"]; }
		catch (Exception error) { App.Log(error); status.Text = l[error.Message]; }
	}

	/// <summary>
	/// Moving past either end is a no-op and records no undo entry; the selection follows the moved
	/// clip.
	/// </summary>
	private void MoveClip(int delta)
	{
		var to = selectedIndex + delta;
		if (to < 0 || to >= project.Clips.Count)
			return;
		Change(() =>
		{
			var clip = project.Clips[selectedIndex];
			project.Clips.RemoveAt(selectedIndex);
			project.Clips.Insert(to, clip);
			selectedIndex = to;
		});
	}

	/// <summary>
	/// Serializes the whole project. The result is used as an undo entry, as a before/after
	/// comparison for change detection, and, once deserialized again, as a deep copy handed to
	/// renders so that later edits cannot reach a render already running.
	/// </summary>
	private string Snapshot() => JsonSerializer.Serialize(project);

	/// <summary>
	/// Used for structural edits. The snapshot is pushed only if the change succeeds, and Refresh
	/// then rebuilds the list, inspector and frame. On any exception the project is restored from
	/// the snapshot and the exception's message key is shown.
	/// </summary>
	private void Change(Action change)
	{
		if (exportCancel != null)
			return;
		var old = Snapshot();
		try
		{
			change();
			undo.Push(old);
			redo.Clear();
			dirty = true;
			Refresh();
		}
		catch (Exception error)
		{
			project = JsonSerializer.Deserialize<VideoProject>(old)!;
			BuildInspector();
			status.Text = l[error.Message];
		}
	}

	/// <summary>
	/// Used for field edits from inspector controls. It records an undo entry only when the
	/// serialized project actually changed, and it updates just the clip label and frame, leaving
	/// the inspector alone so the control being typed into is not destroyed.
	/// </summary>
	private void Edit(Action change)
	{
		if (loading || exportCancel != null)
			return;
		var old = Snapshot();
		change();
		if (old != Snapshot())
		{
			undo.Push(old);
			redo.Clear();
			dirty = true;
			UpdateClipLabel();
			QueueFrame();
		}
	}

	/// <summary>
	/// Builds the same label text as Refresh. Replacing a ListView item can disturb the selection,
	/// so the item is swapped under the loading guard and then reselected.
	/// </summary>
	private void UpdateClipLabel()
	{
		if (selectedIndex < 0 || selectedIndex >= clips.Items.Count)
			return;
		var clip = CurrentClip;
		var value = $"{selectedIndex + 1:00}   {Path.GetFileName(clip.Path)}     {Clock(clip.Start)} → {Clock(clip.End)}     ({clip.End - clip.Start:0.00}s)";
		if (Equals(clips.Items[selectedIndex], value))
			return;
		loading = true;
		try
		{
			clips.Items[selectedIndex] = value;
			clips.SelectedIndex = selectedIndex;
		}
		finally { loading = false; }
	}

	/// <summary>
	/// The current state moves to redo and the selection goes back to the first clip. Any selected
	/// annotation is found again by Id when the inspector is rebuilt.
	/// </summary>
	private void Undo()
	{
		if (undo.Count == 0)
			return;
		redo.Push(Snapshot());
		project = JsonSerializer.Deserialize<VideoProject>(undo.Pop())!;
		selectedIndex = 0;
		dirty = true;
		Refresh();
	}

	private void Redo()
	{
		if (redo.Count == 0)
			return;
		undo.Push(Snapshot());
		project = JsonSerializer.Deserialize<VideoProject>(redo.Pop())!;
		selectedIndex = 0;
		dirty = true;
		Refresh();
	}

	/// <summary>
	/// Rebuilds the clip list from scratch and clamps selectedIndex into range before the inspector
	/// and frame are rebuilt from it.
	/// </summary>
	private void Refresh()
	{
		loading = true;
		clips.Items.Clear();
		for (var i = 0; i < project.Clips.Count; i++)
		{
			var clip = project.Clips[i];
			clips.Items.Add($"{i + 1:00}   {Path.GetFileName(clip.Path)}     {Clock(clip.Start)} → {Clock(clip.End)}     ({clip.End - clip.Start:0.00}s)");
		}
		clips.SelectedIndex = selectedIndex = Math.Clamp(selectedIndex, 0, project.Clips.Count - 1);
		loading = false;
		BuildInspector();
		QueueFrame();
	}

	/// <summary>
	/// Moves the playhead to where the newly selected clip begins in output time.
	/// </summary>
	private void LoadClip()
	{
		playhead = ClipOffset;
		QueueFrame();
	}

	/// <summary>
	/// Rebuilds the right-hand panel from the current project. loading stays true while controls
	/// are created and given their starting values, so those assignments do not record edits. When
	/// an annotation is selected, the layer inspector is built instead.
	/// </summary>
	private void BuildInspector()
	{
		inspectorBrushes.Clear();
		using var _ = Ui.RetainThemeBrushes(inspectorBrushes);
		if (selectedAnnotation != null)
		{
			BuildAnnotationInspector();
			return;
		}
		loading = true;
		var panel = Ui.Stack(12);
		panel.Padding = new(12);
		panel.Children.Add(Ui.Text(l["ClipProperties"], 18, "172033", true));
		if (project.Annotations.Count > 0)
		{
			var layers = new ComboBox
			{
				Header = l["VideoLayers"],
				PlaceholderText = l["VideoSelectLayer"],
				ItemsSource = project.Annotations.Select(AnnotationName).ToArray(),
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			layers.SelectionChanged += (_, _) =>
			{
				if (!loading && layers.SelectedIndex >= 0)
				{
					selectedAnnotation = project.Annotations[layers.SelectedIndex];
					BuildInspector();
					DrawLayers();
				}
			};
			panel.Children.Add(layers);
		}
		// The trim controls are bounded by the source file's full length when it was probed, so a
		// trimmed clip can be lengthened again.
		var duration = sourceInfo.GetValueOrDefault(CurrentClip.Path)?.Duration ?? CurrentClip.End;
		var times = Ui.Stack(8);
		times.Children.Add(Ui.Text(l["TrimRangeHint"], 12, "738196", false));
		// IntField adds each box to times; they are taken back out at once and placed side by side
		// in a two-column grid.
		trimIn = IntField(times, "TrimStart", CurrentClip.Start, 0, duration, value => CurrentClip.Start = value, .01);
		trimOut = IntField(times, "TrimEnd", CurrentClip.End, 0, duration, value => CurrentClip.End = value, .01);
		times.Children.Remove(trimIn);
		times.Children.Remove(trimOut);
		var fields = new Grid { ColumnSpacing = 8 };
		fields.ColumnDefinitions.Add(new());
		fields.ColumnDefinitions.Add(new());
		Ui.Place(fields, trimIn);
		Ui.Place(fields, trimOut, 0, 1);
		times.Children.Add(fields);
		var startSlider = new Slider { Minimum = 0, Maximum = duration, StepFrequency = .01, Value = CurrentClip.Start, Tag = "trim-start" };
		var endSlider = new Slider { Minimum = 0, Maximum = duration, StepFrequency = .01, Value = CurrentClip.End, Tag = "trim-end" };
		Ui.Name(startSlider, l["TrimStart"]);
		Ui.Name(endSlider, l["TrimEnd"]);
		// Each slider writes into its number box, which then records the edit and feeds the value
		// back to the slider. The start slider stays 0.01 s below the end: with the end at 12,
		// dragging the start to 15 gives 11.99.
		startSlider.ValueChanged += (_, _) => trimIn.Value = Math.Min(startSlider.Value, Math.Max(0, trimOut.Value - .01));
		endSlider.ValueChanged += (_, _) => trimOut.Value = Math.Max(endSlider.Value, Math.Min(duration, trimIn.Value + .01));
		trimIn.ValueChanged += (_, _) => { if (double.IsFinite(trimIn.Value)) startSlider.Value = trimIn.Value; };
		trimOut.ValueChanged += (_, _) => { if (double.IsFinite(trimOut.Value)) endSlider.Value = trimOut.Value; };
		times.Children.Add(startSlider);
		times.Children.Add(endSlider);
		var timeButtons = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
		timeButtons.ColumnDefinitions.Add(new());
		timeButtons.ColumnDefinitions.Add(new());
		timeButtons.RowDefinitions.Add(new());
		timeButtons.RowDefinitions.Add(new());
		// Both buttons convert the playhead to source time within the selected clip before writing
		// it into the number box.
		Ui.Place(timeButtons, Ui.Button(l["SetStartHere"], () => trimIn.Value = SourcePlayhead), 0, 0);
		Ui.Place(timeButtons, Ui.Button(l["SetEndHere"], () => trimOut.Value = SourcePlayhead), 0, 1);
		Ui.Place(timeButtons, Ui.Button(l["ResetTrim"], () => Change(() =>
		{
			CurrentClip.Start = 0;
			CurrentClip.End = duration;
		})), 1, 0);
		// Field edits only refresh the label and frame. Apply first checks that End is after
		// Start, then runs Refresh so the list, timeline and inspector all show the new trim. If
		// the order is wrong, only a message is shown.
		var applyTrim = Ui.Button(l["Apply"], () =>
		{
			if (CurrentClip.End <= CurrentClip.Start)
			{
				status.Text = l["InvalidClips"];
				return;
			}
			Refresh();
		});
		ToolTipService.SetToolTip(applyTrim, l["ApplyTrim"]);
		Ui.Place(timeButtons, applyTrim, 1, 1);
		times.Children.Add(timeButtons);
		panel.Children.Add(Ui.Card(times, new(12)));
		// Wraps a settings stack in a stretched Expander and appends it to the panel.
		void title(string key, Microsoft.UI.Xaml.Controls.StackPanel content)
		{
			var section = new Expander { Header = l[key], Content = content };
			section.HorizontalAlignment = HorizontalAlignment.Stretch;
			section.HorizontalContentAlignment = HorizontalAlignment.Stretch;
			panel.Children.Add(section);
		}
		// Creates a number box whose changes go through Edit. A cleared box reports NaN, which is
		// ignored instead of being written into the project.
		NumberBox IntField(StackPanel parent, string key, double value, double min, double max, Action<double> change, double step = 1)
		{
			var field = new NumberBox
			{
				Header = l[key],
				Value = value,
				Minimum = min,
				Maximum = max,
				SmallChange = step,
				SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
			};
			field.ValueChanged += (_, _) =>
			{
				if (double.IsFinite(field.Value))
					Edit(() => change(field.Value));
			};
			parent.Children.Add(field);
			return field;
		}
		void Toggle(StackPanel parent, string key, bool value, Action<bool> change)
		{
			var box = new CheckBox { Content = l[key], IsChecked = value };
			box.Checked += (_, _) => Edit(() => change(true));
			box.Unchecked += (_, _) => Edit(() => change(false));
			parent.Children.Add(box);
		}
		// The closures keep a reference to the given area object of the current project and
		// truncate each value to a whole pixel.
		void AreaFields(StackPanel parent, PixelArea area)
		{
			IntField(parent, "X", area.X, 0, 30_000, v => area.X = (int)v);
			IntField(parent, "Y", area.Y, 0, 30_000, v => area.Y = (int)v);
			IntField(parent, "Width", area.Width, 0, 30_000, v => area.Width = (int)v);
			IntField(parent, "Height", area.Height, 0, 30_000, v => area.Height = (int)v);
		}
		var video = Ui.Stack(10);
		// Aspect ratio captured when the inspector is built; it is recomputed only when Keep
		// aspect is toggled or a preset is chosen.
		var ratio = (double)project.Width / project.Height;
		var resizing = false;
		NumberBox heightField = null;
		ComboBox presets = null;
		// Width is rounded down to an even value. A manual change switches the preset back to
		// Custom, and with Keep aspect on it derives the height. The resizing flag stops the
		// height handler from deriving the width back. At 16:9, a width of 1000 gives (int)562.5 =
		// 562 for the height.
		var widthField = IntField(video, "Width", project.Width, 64, 3840, value =>
		{
			project.Width = (int)value / 2 * 2;
			if (!resizing && presets is not null)
				presets.SelectedIndex = 0;
			if (project.KeepAspect && !resizing && heightField is not null)
			{
				resizing = true;
				heightField.Value = Math.Clamp((int)(value / ratio) / 2 * 2, 64, 2160);
				resizing = false;
			}
		}, 2);
		// Mirror of the width handler: with Keep aspect, a height of 720 at 16:9 gives a width of
		// 1280, clamped to 64–3840.
		heightField = IntField(video, "Height", project.Height, 64, 2160, value =>
		{
			project.Height = (int)value / 2 * 2;
			if (!resizing && presets is not null)
				presets.SelectedIndex = 0;
			if (project.KeepAspect && !resizing)
			{
				resizing = true;
				widthField.Value = Math.Clamp((int)(value * ratio) / 2 * 2, 64, 3840);
				resizing = false;
			}
		}, 2);
		Toggle(video, "KeepAspect", project.KeepAspect, value =>
		{
			project.KeepAspect = value;
			ratio = (double)project.Width / project.Height;
		});
		presets = new() { Header = l["ResizePreset"], HorizontalAlignment = HorizontalAlignment.Stretch };
		foreach (var item in new[] { l["Custom"], "1920 × 1080", "1280 × 720", "854 × 480", "1080 × 1920", "1080 × 1080" })
			presets.Items.Add(item);
		presets.SelectedIndex = 0;
		// Index 0 is Custom and is ignored; the other indices map into the size table shifted by
		// one, so index 2 sets 1280×720. The ratio is then taken from the values stored in the
		// project.
		presets.SelectionChanged += (_, _) =>
		{
			if (loading || presets.SelectedIndex < 1)
				return;
			var size = new[] { (1920, 1080), (1280, 720), (854, 480), (1080, 1920), (1080, 1080) }[presets.SelectedIndex - 1];
			resizing = true;
			widthField.Value = size.Item1;
			heightField.Value = size.Item2;
			resizing = false;
			ratio = (double)project.Width / project.Height;
		};
		video.Children.Add(presets);
		video.Children.Add(Ui.Text(l["VideoResizeHint"], 12, "738196", false));
		IntField(video, "FramesPerSecond", project.Fps, 5, 60, value => project.Fps = (int)value);
		// Speed is also applied to the live player so that its rate follows the setting;
		// PreviewEffectsAsync resets the rate to 1 for rendered previews.
		IntField(video, "Speed", project.Speed, .25, 4, value =>
		{
			project.Speed = value;
			if (player.MediaPlayer != null)
				player.MediaPlayer.PlaybackSession.PlaybackRate = value;
		}, .25);
		IntField(video, "Rotation", project.Rotation, 0, 3, value => project.Rotation = (int)value);
		video.Children.Add(Ui.Text(l["RotationHint"], 11, "738196", false));
		Toggle(video, "Flip", project.FlipHorizontal, value => project.FlipHorizontal = value);
		IntField(video, "FadeSeconds", project.FadeSeconds, 0, 10, value => project.FadeSeconds = value, .25);
		title("VideoFormat", video);
		var audio = Ui.Stack(10);
		Toggle(audio, "Mute", project.Mute, value =>
		{
			project.Mute = value;
			player.MediaPlayer.IsMuted = value;
		});
		// Shown as a percentage from 0 to 300. The project stores a factor while the player's
		// volume is clamped to 1, so 150 gives 1.5 in the project and 1.0 in the player.
		IntField(audio, "Volume", project.Volume * 100, 0, 300, value =>
		{
			project.Volume = value / 100;
			player.MediaPlayer.Volume = Math.Clamp(value / 100, 0, 1);
		}, 10);
		title("Audio", audio);
		var crop = Ui.Stack(10);
		crop.Children.Add(Ui.Text(l["VideoCropHint"], 12, "738196", false));
		AreaFields(crop, project.Crop);
		title("ToolCrop", crop);
		var redaction = Ui.Stack(10);
		redaction.Children.Add(Ui.Text(l["VideoRedactHint"], 12, "738196", false));
		AreaFields(redaction, project.Redaction);
		IntField(redaction, "TrimStart", project.RedactionStart, 0, 36_000, value => project.RedactionStart = value, .1);
		IntField(redaction, "TrimEnd", project.RedactionEnd, 0, 36_000, value => project.RedactionEnd = value, .1);
		title("ToolRedact", redaction);
		var caption = Ui.Stack(10);
		var text = Ui.Field(l["Text"], project.Caption, true);
		text.TextChanged += (_, _) => Edit(() => project.Caption = text.Text);
		caption.Children.Add(text);
		IntField(caption, "TextSize", project.CaptionSize, 8, 160, value => project.CaptionSize = (int)value);
		IntField(caption, "TrimStart", project.CaptionStart, 0, 36_000, value => project.CaptionStart = value, .1);
		IntField(caption, "TrimEnd", project.CaptionEnd, 0, 36_000, value => project.CaptionEnd = value, .1);
		title("Caption", caption);
		// CaptionColor is stored as #RRGGBB; the hash is stripped before it is parsed here, and
		// the handler writes it back in the same form.
		var color = new ColorPicker
		{
			Color = Ui.RawBrush(project.CaptionColor.TrimStart('#')).Color,
			IsAlphaEnabled = false,
			IsColorSpectrumVisible = true,
			IsColorSliderVisible = false,
			IsColorChannelTextInputVisible = false,
			IsHexInputVisible = true
		};
		color.ColorChanged += (_, _) => Edit(() => project.CaptionColor = $"#{color.Color.R:X2}{color.Color.G:X2}{color.Color.B:X2}");
		caption.Children.Add(new Expander { Header = l["Color"], Content = color });
		IntField(caption, "OpacityPercent", project.CaptionOpacity, 0, 100, value => project.CaptionOpacity = (int)value);
		Toggle(caption, "TextBackground", project.CaptionBackground, value => project.CaptionBackground = value);
		// Positions are stored as fixed English names. An unknown stored name gives index -1 and
		// no selection, and the handler maps -1 to Top.
		ComboBox position = new()
		{
			Header = l["CaptionPosition"],
			ItemsSource = new[] { l["PositionTop"], l["PositionCenter"], l["PositionBottom"] },
			SelectedIndex = Array.IndexOf(new[] { "Top", "Center", "Bottom" }, project.CaptionPosition)
		};
		position.SelectionChanged += (_, _) => Edit(() =>
			project.CaptionPosition = new[] { "Top", "Center", "Bottom" }[Math.Max(0, position.SelectedIndex)]);
		caption.Children.Add(position);
		inspector.Child = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
		loading = false;
	}

	/// <summary>
	/// Every picked file is probed before the project is touched, so a failed probe adds nothing.
	/// All new clips are added in one Change, which makes a single undo step. A cancelled picker
	/// returns no files and leaves everything as it was.
	/// </summary>
	private async Task AddClipsAsync()
	{
		var pick = new Windows.Storage.Pickers.FileOpenPicker();
		foreach (var item in new[] { ".mp4", ".webm", ".mkv", ".mov", ".avi" }) pick.FileTypeFilter.Add(item);
		WinRT.Interop.InitializeWithWindow.Initialize(pick, hwnd);
		var files = await pick.PickMultipleFilesAsync();
		var added = new List<VideoClip>();
		foreach (var file in files)
		{
			var info = sourceInfo[file.Path] = await MediaTools.ProbeAsync(file.Path);
			added.Add(new VideoClip { Path = file.Path, End = info.Duration });
		}
		if (added.Count > 0)
			Change(() => project.Clips.AddRange(added));
	}

	/// <summary>
	/// Writes indented JSON and clears dirty only after a file was chosen and written.
	/// </summary>
	private async Task SaveProjectAsync()
	{
		var pick = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = "video-project" };
		pick.FileTypeChoices.Add("DorriTia video project", new List<string> { ".sevideo" });
		WinRT.Interop.InitializeWithWindow.Initialize(pick, hwnd);
		if (await pick.PickSaveFileAsync() is { } file)
		{
			await File.WriteAllTextAsync(file.Path, JsonSerializer.Serialize(project, new JsonSerializerOptions { WriteIndented = true }));
			dirty = false;
			status.Text = l["Saved"];
		}
	}

	/// <summary>
	/// The file must parse, have Version 1 and pass Validate, and every clip must probe, before the
	/// project is replaced. The swap happens inside Change, so opening a project can itself be
	/// undone.
	/// </summary>
	private async Task OpenProjectAsync()
	{
		var pick = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".sevideo" } };
		WinRT.Interop.InitializeWithWindow.Initialize(pick, hwnd);
		if (await pick.PickSingleFileAsync() is { } file)
		{
			var next = JsonSerializer.Deserialize<VideoProject>(await File.ReadAllTextAsync(file.Path)) ?? throw new InvalidOperationException("InvalidProject");
			if (next.Version != 1 || next.Validate() != null)
				throw new InvalidOperationException("InvalidProject");
			foreach (var clip in next.Clips)
				sourceInfo[clip.Path] = await MediaTools.ProbeAsync(clip.Path);
			Change(() =>
			{
				project = next;
				selectedIndex = 0;
			});
		}
	}

	/// <summary>
	/// Validation errors are message keys. A library export gets a unique name in the output folder
	/// and is passed to the saveCopy callback afterwards; a cancelled file picker returns without
	/// rendering or clearing dirty.
	/// </summary>
	private async Task ExportAsync(bool library)
	{
		var error = project.Validate();
		if (error != null)
			throw new InvalidOperationException(error);
		string path;
		if (library)
		{
			Directory.CreateDirectory(outputDirectory);
			path = Path.Combine(outputDirectory, "Edited_video_" + Guid.NewGuid().ToString("N") + ".mp4");
		}
		else
		{
			var pick = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = "Edited_video" };
			foreach (var choice in new[] { ".mp4", ".webm", ".gif", ".wav", ".mp3" })
				pick.FileTypeChoices.Add(choice[1..].ToUpperInvariant(), [choice]);
			WinRT.Interop.InitializeWithWindow.Initialize(pick, hwnd);
			var file = await pick.PickSaveFileAsync();
			if (file == null)
				return;
			path = file.Path;
		}
		await RenderAsync(JsonSerializer.Deserialize<VideoProject>(Snapshot())!, path);
		if (library)
			await saveCopy(path);
		dirty = false;
		if (!closeAfterExport)
			status.Text = l["Exported"] + " · " + path;
	}

	/// <summary>
	/// Cancels any pending still frame and pauses the player, then marks the editor busy. Progress
	/// is reported from the render and posted to the UI thread. When frameAt is given, the same
	/// call is made with that time and a true final flag, the shape UpdateFrameAsync uses for still
	/// PNGs. The finally block always clears the busy state and performs a close requested during
	/// the render.
	/// </summary>
	private async Task RenderAsync(VideoProject data, string path, double? frameAt = null)
	{
		frameCancel?.Cancel();
		player.MediaPlayer?.Pause();
		using var cancel = new CancellationTokenSource();
		exportCancel = cancel;
		SetBusy(true);
		try
		{
			await MediaTools.ExportAsync(data, path, cancel.Token, value => DispatcherQueue.TryEnqueue(() =>
			{
				progress.Value = value * 100;
				status.Text = l["Exporting"] + " " + (int)(value * 100) + "%";
			}), frameAt.GetValueOrDefault(), null, frameAt.HasValue);
		}
		finally
		{
			exportCancel = null;
			SetBusy(false);
			if (closeAfterExport)
			{
				allowClose = true;
				Close();
			}
		}
	}

	/// <summary>
	/// Acts as a toggle. If a rendered preview is playing, it pauses and returns to the still
	/// frame. Otherwise it renders up to 15 s starting at the playhead, with the start capped 0.1 s
	/// before the end: a 40 s project with the playhead at 30 renders 10 s.
	/// </summary>
	private async Task PreviewEffectsAsync()
	{
		if (isPreview && player.MediaPlayer.PlaybackSession.PlaybackState == MediaPlaybackState.Playing)
		{
			player.MediaPlayer.Pause();
			QueueFrame();
			return;
		}
		var error = project.Validate();
		if (error != null)
			throw new InvalidOperationException(error);
		frameCancel?.Cancel();
		var offset = Math.Clamp(playhead, 0, Math.Max(0, project.Duration - .1));
		previewOffset = offset;
		var path = PreviewPath(".mp4");
		var data = JsonSerializer.Deserialize<VideoProject>(Snapshot())!;
		using var cancel = new CancellationTokenSource();
		exportCancel = cancel;
		SetBusy(true);
		status.Text = l["PreparingVideoPreview"];
		try
		{
			await MediaTools.ExportAsync(data, path, cancel.Token, value => DispatcherQueue.TryEnqueue(() =>
				progress.Value = value * 100), offset, Math.Min(15, data.Duration - offset), false);
			// The window may have closed during the render; the result is then dropped and the
			// finally block still runs.
			if (editorClosed)
				return;
			isPreview = true;
			still.Visibility = overlay.Visibility = Visibility.Collapsed;
			player.Visibility = Visibility.Visible;
			player.Source = Windows.Media.Core.MediaSource.CreateFromUri(new(path));
			// The rendered file already has the project speed applied, so playback runs at normal
			// rate; the MediaOpened handler starts it once the source opens.
			player.MediaPlayer.PlaybackSession.PlaybackRate = 1;
			status.Text = l["RenderedPreviewHint"];
		}
		finally
		{
			exportCancel = null;
			SetBusy(false);
			if (closeAfterExport)
			{
				allowClose = true;
				Close();
			}
		}
	}

	/// <summary>
	/// Unlike the debounced still frame, this grab keeps the annotations, because it renders an
	/// unmodified copy of the project.
	/// </summary>
	private async Task ExtractFrameAsync()
	{
		Directory.CreateDirectory(outputDirectory);
		var path = Path.Combine(outputDirectory, "Frame_" + Guid.NewGuid().ToString("N") + ".png");
		await RenderAsync(JsonSerializer.Deserialize<VideoProject>(Snapshot())!, path, FrameTime);
		await saveCopy(path);
		status.Text = l["Saved"];
	}

	/// <summary>
	/// Closes only on the primary button. allowClose must be set first, or the Closing handler
	/// would open this dialog again.
	/// </summary>
	private async Task ConfirmCloseAsync()
	{
		var result = await new ThemedContentDialog
		{
			XamlRoot = root.XamlRoot,
			Title = l["VideoEditor"],
			Content = l["DiscardEdits"],
			PrimaryButtonText = l["Close"],
			CloseButtonText = l["Cancel"]
		}.ShowAsync();
		if (result == ContentDialogResult.Primary)
		{
			allowClose = true;
			Close();
		}
	}

	/// <summary>
	/// Output time at which the selected clip starts: the trimmed lengths of all earlier clips
	/// divided by speed. With clips of 10 s and 6 s at speed 2, the third clip starts at 16 / 2 =
	/// 8.
	/// </summary>
	private double ClipOffset => project.Clips.Take(selectedIndex).Sum(c => c.End - c.Start) / project.Speed;
	/// <summary>
	/// Maps the output playhead back to source time within the selected clip. With Start 4, End 20,
	/// an offset of 8 and speed 2, a playhead of 11 gives 4 + 3 × 2 = 10. A playhead inside another
	/// clip clamps to this clip's edge.
	/// </summary>
	private double SourcePlayhead => Math.Clamp(CurrentClip.Start + (playhead - ClipOffset) * project.Speed, CurrentClip.Start, CurrentClip.End);
	/// <summary>
	/// Keeps the frame time at least one frame before the end: a 10 s project at 25 fps clamps to
	/// 9.96.
	/// </summary>
	private double FrameTime => Math.Clamp(playhead, 0, Math.Max(0, project.Duration - 1.0 / project.Fps));
	/// <summary>
	/// Creates a unique file under the settings root and registers it so the Closed handler can
	/// delete it.
	/// </summary>
	private string PreviewPath(string extension)
	{
		var folder = Path.Combine(SettingsStore.DefaultRoot, "editor-previews");
		Directory.CreateDirectory(folder);
		var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + extension);
		previews.Add(path);
		return path;
	}

	/// <summary>
	/// Builds the localizer key for an annotation's display name; watermarks use their own key
	/// instead of the Tool prefix.
	/// </summary>
	private string AnnotationName(VideoAnnotation a) => l[a.Kind == "Watermark" ? "VideoWatermark" : "Tool" + a.Kind];

	/// <summary>
	/// Blocks input to the workspace and clip list during a render and resets the progress bar at
	/// its start. The Cancel button stays usable because it sits in the status bar.
	/// </summary>
	private void SetBusy(bool busy)
	{
		workspace.IsHitTestVisible = clips.IsEnabled = !busy;
		cancelButton.Visibility = progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
		if (busy)
			progress.Value = 0;
	}

	/// <summary>
	/// Builds the header buttons and the three-column workspace: tool buttons, the stage with the
	/// playback row, and the inspector. On the stage, the player, still image and overlay share one
	/// grid cell, and the overlay is added last so it lies on top and receives pointer input.
	/// </summary>
	private void BuildWorkspace()
	{
		var header = new Grid { Margin = new(16, 10, 16, 10), ColumnSpacing = 10 };
		header.ColumnDefinitions.Add(new());
		header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		var projectButtons = Ui.Stack(6, Orientation.Horizontal);
		var projectMenu = new MenuFlyout();
		foreach (var (key, action) in new[] {
			("OpenProject", (Func<Task>)OpenProjectAsync),
			("SaveProject", SaveProjectAsync),
			("ExtractFrame", ExtractFrameAsync)})
		{
			var item = new MenuFlyoutItem { Text = l[key] };
			item.Click += (_, _) => Run(action);
			projectMenu.Items.Add(item);
		}
		var projectMenuButton = Ui.Button(l["VideoProjectMenu"], () => { }, "folder");
		projectMenuButton.Flyout = projectMenu;
		projectButtons.Children.Add(projectMenuButton);
		undoButton = Ui.IconButton("\uE7A7", l["Undo"], Undo);
		redoButton = Ui.IconButton("\uE7A6", l["Redo"], Redo);
		projectButtons.Children.Add(undoButton);
		projectButtons.Children.Add(redoButton);
		Ui.Place(header, projectButtons);
		var exports = Ui.Stack(8, Orientation.Horizontal);
		exports.Children.Add(Ui.Button(l["ExportMedia"], () => Run(() => ExportAsync(false)), "external"));
		var saveCopy = Ui.Button(l["SaveCopy"], () => Run(() => ExportAsync(true)), "download", true);
		saveCopy.Tag = "video-save-copy";
		exports.Children.Add(saveCopy);
		Ui.Place(header, exports, 0, 1);
		Ui.Place(root, header, 1);
		workspace.ColumnDefinitions.Add(new() { Width = new(62) });
		workspace.ColumnDefinitions.Add(new());
		workspace.ColumnDefinitions.Add(new() { Width = new(320) });
		workspace.ColumnSpacing = 10;
		workspace.Margin = new(16, 0, 16, 10);
		var tools = Ui.Stack(6);
		tools.Padding = new(6);
		// Each tool adds one annotation of its kind at the current frame; the Tag values give each
		// button a stable name.
		foreach (var (kind, glyph) in new[] {
			("Arrow", "\uE72A"), ("Text", "\uE8D2"), ("Icon", "star"), ("Highlight", "\uE7E6"),
			("Rectangle", "\uE739"), ("Ellipse", "\uEA3A"), ("Watermark", "image"), ("Redact", "\uE72E")})
		{
			var tool = Ui.IconButton(glyph, l[kind == "Watermark" ? "VideoWatermark" : "Tool" + kind], () => AddAnnotation(kind), 42);
			tool.Tag = "video-tool-" + kind;
			tools.Children.Add(tool);
		}
		Ui.Place(workspace, Ui.Card(new ScrollViewer { Content = tools }, new(0)));
		var center = new Grid { RowSpacing = 8 };
		center.RowDefinitions.Add(new() { Height = GridLength.Auto });
		center.RowDefinitions.Add(new());
		center.RowDefinitions.Add(new() { Height = GridLength.Auto });
		var stageHeader = new Grid();
		stageHeader.ColumnDefinitions.Add(new());
		stageHeader.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		Ui.Place(stageHeader, Ui.Text(l["VideoCanvas"], 13, "172033", true));
		Ui.Place(stageHeader, dimensions, 0, 1);
		Ui.Place(center, stageHeader);
		stage.Background = Ui.RawBrush("101827");
		stage.Children.Add(player);
		stage.Children.Add(still);
		stage.Children.Add(overlay);
		stage.SizeChanged += (_, _) => DrawLayers();
		overlay.PointerPressed += LayerPressed;
		overlay.PointerMoved += LayerMoved;
		overlay.PointerReleased += LayerReleased;
		overlay.PointerCaptureLost += (_, _) => FinishDrag();
		Ui.Place(center, new Border { Child = stage, CornerRadius = new(10) }, 1);
		var playback = new Grid { ColumnSpacing = 10 };
		playback.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		playback.ColumnDefinitions.Add(new());
		playback.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		playButton = Ui.IconButton("\uE768", l["PreviewEffects"], () => Run(PreviewEffectsAsync), 40);
		playButton.Tag = "video-play";
		Ui.Place(playback, playButton);
		Ui.Place(playback, playPosition, 0, 1);
		var frameButton = Ui.IconButton("camera", l["ExtractFrame"], () => Run(ExtractFrameAsync));
		Ui.Place(playback, frameButton, 0, 2);
		// Only user moves of the slider seek. Writes made by TickPlayback under seeking, and any
		// made while loading, are ignored.
		playPosition.ValueChanged += (_, _) =>
		{
			if (!seeking && !loading)
			{
				playhead = playPosition.Value;
				QueueFrame();
			}
		};
		Ui.Name(playPosition, l["Timeline"]);
		Ui.Place(center, playback, 2);
		Ui.Place(workspace, center, 0, 1);
		inspector.Background = Ui.Brush("FFFFFF");
		inspector.BorderBrush = Ui.Brush("E2E8F0");
		inspector.BorderThickness = new(1);
		inspector.CornerRadius = new(12);
		Ui.Place(workspace, inspector, 0, 2);
		Ui.Place(root, workspace, 2);
		timelineTrack.SizeChanged += (_, _) => DrawTimeline();
		// Maps the click's horizontal fraction to output time: on a 500 px track with a 40 s
		// project, clicking at 125 px seeks to 10 s.
		timelineTrack.PointerPressed += (_, e) =>
		{
			if (exportCancel != null || timelineTrack.ActualWidth <= 0)
				return;
			playhead = Math.Clamp(e.GetCurrentPoint(timelineTrack).Position.X / timelineTrack.ActualWidth, 0, 1) * project.Duration;
			QueueFrame();
		};
	}

	/// <summary>
	/// Runs every 200 ms. During a preview it derives the playhead from the preview's start offset
	/// plus the player's position. It then syncs the slider, labels and undo buttons, and swaps the
	/// play icon only when the playing state changes.
	/// </summary>
	private void TickPlayback()
	{
		if (editorClosed)
			return;
		if (isPreview && player.MediaPlayer != null)
			playhead = Math.Min(project.Duration, previewOffset + player.MediaPlayer.PlaybackSession.Position.TotalSeconds);
		seeking = true;
		playPosition.Maximum = Math.Max(.01, project.Duration);
		playPosition.Value = Math.Clamp(playhead, 0, playPosition.Maximum);
		seeking = false;
		time.Text = Clock(playhead) + " / " + Clock(project.Duration);
		dimensions.Text = $"{project.Width} × {project.Height} · {project.Fps} fps";
		undoButton.IsEnabled = undo.Count > 0 && exportCancel == null;
		redoButton.IsEnabled = redo.Count > 0 && exportCancel == null;
		var playing = isPreview && player.MediaPlayer?.PlaybackSession.PlaybackState == MediaPlaybackState.Playing;
		if (playing != showingPause)
		{
			showingPause = playing;
			playButton.Content = Ui.Icon(playing ? "\uE769" : "\uE768", 17, "738196");
			Ui.Name(playButton, l[playing ? "Pause" : "PreviewEffects"]);
		}
		// The cursor is 2 px wide, so its travel is the track width minus 2; the Max keeps a
		// zero-length project from dividing by zero.
		Canvas.SetLeft(timelineCursor, Math.Clamp(playhead / Math.Max(.01, project.Duration), 0, 1) * Math.Max(0, timelineTrack.ActualWidth - 2));
	}

	/// <summary>
	/// Draws one block per clip, sized by its output length with a 2 px gap, and one thin colored
	/// bar per visible annotation, with its end cut at the project end. Clear also removed the
	/// cursor, so it is added back last and sits on top.
	/// </summary>
	private void DrawTimeline()
	{
		timelineTrack.Children.Clear();
		var width = timelineTrack.ActualWidth;
		var total = project.Duration;
		if (width <= 0 || total <= 0)
			return;
		double offset = 0;
		foreach (var clip in project.Clips)
		{
			var clipDuration = (clip.End - clip.Start) / project.Speed;
			var block = new Border
			{
				Width = Math.Max(1, clipDuration / total * width - 2),
				Height = 14,
				CornerRadius = new(3),
				Background = Ui.RawBrush("258DBF"),
				IsHitTestVisible = false
			};
			Canvas.SetLeft(block, offset / total * width);
			Canvas.SetTop(block, 2);
			timelineTrack.Children.Add(block);
			offset += clipDuration;
		}
		foreach (var a in project.Annotations.Where(a => a.Visible && a.Start < total))
		{
			var block = new Border
			{
				Width = Math.Max(1, (Math.Min(a.End, total) - a.Start) / total * width),
				Height = 4,
				Background = Ui.RawBrush(a.Color),
				IsHitTestVisible = false
			};
			Canvas.SetLeft(block, a.Start / total * width);
			Canvas.SetTop(block, 20);
			timelineTrack.Children.Add(block);
		}
		timelineTrack.Children.Add(timelineCursor);
	}

	/// <summary>
	/// Central redraw after any change. It leaves preview mode, shows the still image and overlay,
	/// clamps the playhead, and redraws the overlay, timeline and labels at once. It then starts a
	/// new debounced frame render, cancelling the one before it.
	/// </summary>
	private void QueueFrame()
	{
		if (editorClosed || exportCancel != null)
			return;
		frameCancel?.Cancel();
		isPreview = false;
		player.MediaPlayer?.Pause();
		player.Visibility = Visibility.Collapsed;
		still.Visibility = overlay.Visibility = Visibility.Visible;
		playhead = Math.Clamp(playhead, 0, Math.Max(0, project.Duration));
		DrawLayers();
		DrawTimeline();
		TickPlayback();
		var cancel = new CancellationTokenSource();
		frameCancel = cancel;
		_ = UpdateFrameAsync(cancel);
	}

	/// <summary>
	/// Waits 350 ms so that rapid edits render once, and snapshots the project only after the wait.
	/// Annotations are removed from the copy because the overlay draws them live. Errors are shown
	/// only if this request is still the current one. The PNG is deleted whatever happens, and
	/// frameCancel is cleared only if no newer request has replaced it.
	/// </summary>
	private async Task UpdateFrameAsync(CancellationTokenSource cancel)
	{
		string path = null;
		try
		{
			await Task.Delay(350, cancel.Token);
			var data = JsonSerializer.Deserialize<VideoProject>(Snapshot())!;
			data.Annotations.Clear();
			var validation = data.Validate();
			if (validation != null)
			{
				status.Text = l[validation];
				return;
			}
			status.Text = l["PreparingVideoPreview"];
			path = PreviewPath(".png");
			await MediaTools.ExportAsync(data, path, cancel.Token, null, FrameTime, null, true);
			cancel.Token.ThrowIfCancellationRequested();
			if (editorClosed)
				return;
			// Reads the whole file into memory first so the PNG can be deleted in the finally
			// block while the bitmap still holds its data.
			var stream = new MemoryStream(await File.ReadAllBytesAsync(path, cancel.Token));
			using (stream)
			{
				var image = new BitmapImage();
				image.SetSource(stream.AsRandomAccessStream());
				still.Source = image;
				DrawLayers();
				status.Text = l["VideoCanvasHint"];
			}
		}
		catch (OperationCanceledException) { }
		catch (Exception error)
		{
			if (!editorClosed && frameCancel == cancel)
			{
				App.Log(error);
				status.Text = l[error.Message];
			}
		}
		finally
		{
			if (path != null)
				try
				{
					File.Delete(path);
					previews.Remove(path);
				}
				catch { }
			if (frameCancel == cancel)
				frameCancel = null;
			cancel.Dispose();
		}
	}

	/// <summary>
	/// Refused at 24 layers. The new layer starts at the current frame, but no later than 0.1 s
	/// before the end, and lasts to the end of the project. Creating it inside Change makes it one
	/// undo step, and because it is selected, the following Refresh opens the layer inspector.
	/// </summary>
	private void AddAnnotation(string kind)
	{
		if (project.Annotations.Count >= 24)
		{
			status.Text = l["VideoLayerLimit"];
			return;
		}
		Change(() =>
		{
			selectedAnnotation = new VideoAnnotation
			{
				Kind = kind,
				Start = Math.Min(FrameTime, Math.Max(0, project.Duration - .1)),
				End = project.Duration,
				Text = kind == "Watermark" ? "DorriTia" : l["Text"],
				Opacity = kind == "Highlight" ? 35 : 100,
				Color = kind == "Highlight" ? "#FFD448" : "#FF4545"
			};
			if (kind == "Watermark")
			{
				selectedAnnotation.X = .68;
				selectedAnnotation.Y = .82;
				selectedAnnotation.Width = .28;
				selectedAnnotation.Height = .13;
				selectedAnnotation.Color = "#FFFFFF";
				selectedAnnotation.Opacity = 70;
			}
			if (kind == "Icon")
			{
				selectedAnnotation.Width = .12;
				selectedAnnotation.Height = .2;
			}
			project.Annotations.Add(selectedAnnotation);
		});
	}

	/// <summary>
	/// Fits the project frame inside the stage: at 800×500 with a 1920×1080 project the scale is
	/// 0.4167, giving 800×450 at an offset of (0, 25). The fade ramps opacity up over the first
	/// FadeSeconds and down over the last: with a 2 s fade in a 10 s project, times 1 and 9 both
	/// give 0.5.
	/// </summary>
	private void DrawLayers()
	{
		if (editorClosed)
			return;
		overlay.Children.Clear();
		var scale = Math.Min(stage.ActualWidth / project.Width, stage.ActualHeight / project.Height);
		if (scale <= 0 || !double.IsFinite(scale))
			return;
		frameWidth = project.Width * scale;
		frameHeight = project.Height * scale;
		frameX = (stage.ActualWidth - frameWidth) / 2;
		frameY = (stage.ActualHeight - frameHeight) / 2;
		var fade = project.FadeSeconds <= 0 ? 1 : Math.Clamp(Math.Min(FrameTime / project.FadeSeconds, (project.Duration - FrameTime) / project.FadeSeconds), 0, 1);
		foreach (var annotation in project.Annotations.Where(a => a.ActiveAt(FrameTime) && a.IsValid))
		{
			// The cache key holds appearance fields and the project size but not position or
			// timing, so moving a layer or changing its timing reuses the cached bitmap instead of
			// rendering it again.
			var key = JsonSerializer.Serialize(new
			{
				annotation.Kind,
				annotation.Text,
				annotation.Icon,
				annotation.ImagePath,
				annotation.Color,
				annotation.Width,
				annotation.Height,
				annotation.Opacity,
				annotation.Thickness,
				annotation.FontSize,
				annotation.Direction,
				annotation.Bold,
				annotation.Background,
				FrameWidth = project.Width,
				FrameHeight = project.Height
			});
			if (!layerImages.TryGetValue(key, out var image))
			{
				using var rendered = VideoAnnotationRenderer.Render(annotation, project.Width, project.Height);
				using var memory = new MemoryStream();
				rendered.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
				memory.Position = 0;
				image = new BitmapImage();
				image.SetSource(memory.AsRandomAccessStream());
				var pixels = (long)rendered.Width * rendered.Height;
				// Once 48 bitmaps or 8,000,000 pixels would be exceeded, the whole cache is
				// dropped before the new bitmap is stored.
				if (layerImages.Count >= 48 || layerCachedPixels + pixels > 8_000_000)
				{
					layerImages.Clear();
					layerCachedPixels = 0;
				}
				layerImages[key] = image;
				layerCachedPixels += pixels;
			}
			var layer = new Image
			{
				Source = image,
				Width = annotation.Width * frameWidth,
				Height = annotation.Height * frameHeight,
				Opacity = fade,
				Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
				IsHitTestVisible = false
			};
			Canvas.SetLeft(layer, frameX + annotation.X * frameWidth);
			Canvas.SetTop(layer, frameY + annotation.Y * frameHeight);
			overlay.Children.Add(layer);
			// The selected layer gets an outline and a 10 px square handle centred on its
			// bottom-right corner, which BeginLayerDrag treats as the resize grip.
			if (annotation == selectedAnnotation)
			{
				var frame = new Border
				{
					Width = layer.Width,
					Height = layer.Height,
					BorderBrush = Ui.RawBrush("49ACFF"),
					BorderThickness = new(1.5),
					IsHitTestVisible = false
				};
				Canvas.SetLeft(frame, frameX + annotation.X * frameWidth);
				Canvas.SetTop(frame, frameY + annotation.Y * frameHeight);
				overlay.Children.Add(frame);
				var handle = new Border
				{
					Width = 10,
					Height = 10,
					Background = Ui.RawBrush("FFFFFF"),
					BorderBrush = Ui.RawBrush("278DBC"),
					BorderThickness = new(2),
					IsHitTestVisible = false
				};
				Canvas.SetLeft(handle, frameX + (annotation.X + annotation.Width) * frameWidth - 5);
				Canvas.SetTop(handle, frameY + (annotation.Y + annotation.Height) * frameHeight - 5);
				overlay.Children.Add(handle);
			}
		}
	}

	/// <summary>
	/// Reacts only to the left button, only when no render is busy, and only once DrawLayers has
	/// laid out the frame. Capturing the pointer keeps moves and the release reaching the overlay
	/// even when the pointer leaves it.
	/// </summary>
	private void LayerPressed(object sender, PointerRoutedEventArgs e)
	{
		if (exportCancel != null || frameWidth <= 0 || !e.GetCurrentPoint(overlay).Properties.IsLeftButtonPressed)
			return;
		var point = e.GetCurrentPoint(overlay).Position;
		if (BeginLayerDrag(point))
		{
			overlay.CapturePointer(e.Pointer);
			e.Handled = true;
		}
	}

	/// <summary>
	/// Converts the point to 0–1 frame coordinates and picks the last active layer whose box,
	/// widened slightly, contains it; the last layer is the one drawn on top. Clicking empty space
	/// clears the selection. A press within 16 screen pixels of the bottom-right corner resizes
	/// instead of moving.
	/// </summary>
	private bool BeginLayerDrag(Point point)
	{
		var x = (point.X - frameX) / frameWidth;
		var y = (point.Y - frameY) / frameHeight;
		var annotation = project.Annotations.LastOrDefault(a => a.ActiveAt(FrameTime) &&
			x >= a.X - .005 && y >= a.Y - .005 && x <= a.X + a.Width + .008 && y <= a.Y + a.Height + .008);
		selectedAnnotation = annotation;
		BuildInspector();
		DrawLayers();
		if (annotation == null)
			return false;
		dragStart = point;
		originalX = annotation.X;
		originalY = annotation.Y;
		originalW = annotation.Width;
		originalH = annotation.Height;
		dragSnapshot = Snapshot();
		resizingLayer = Math.Abs(point.X - (frameX + (annotation.X + annotation.Width) * frameWidth)) < 16 &&
			Math.Abs(point.Y - (frameY + (annotation.Y + annotation.Height) * frameHeight)) < 16;
		dragging = true;
		return true;
	}

	private void LayerMoved(object sender, PointerRoutedEventArgs e)
	{
		MoveLayerDrag(e.GetCurrentPoint(overlay).Position);
		if (dragging)
			e.Handled = true;
	}

	/// <summary>
	/// Converts the pointer offset into frame fractions. Resizing keeps the size at least 0.01 and
	/// inside the frame; moving keeps the whole box inside. With an 800 px frame, dragging 80 px
	/// gives dx 0.1, so X 0.5 with Width 0.3 becomes 0.6, below its limit of 0.7.
	/// </summary>
	private void MoveLayerDrag(Point p)
	{
		if (!dragging || selectedAnnotation is not { } annotation)
			return;
		var dx = (p.X - dragStart.X) / frameWidth;
		var dy = (p.Y - dragStart.Y) / frameHeight;
		if (resizingLayer)
		{
			annotation.Width = Math.Clamp(originalW + dx, .01, 1 - annotation.X);
			annotation.Height = Math.Clamp(originalH + dy, .01, 1 - annotation.Y);
		}
		else
		{
			annotation.X = Math.Clamp(originalX + dx, 0, 1 - annotation.Width);
			annotation.Y = Math.Clamp(originalY + dy, 0, 1 - annotation.Height);
		}
		DrawLayers();
	}

	private void LayerReleased(object sender, PointerRoutedEventArgs e)
	{
		FinishDrag();
		overlay.ReleasePointerCapture(e.Pointer);
		e.Handled = true;
	}

	/// <summary>
	/// The drag edits the project directly, so one undo entry is recorded from the snapshot taken
	/// at press, and only if something changed. The inspector is rebuilt so the geometry fields
	/// show the new values.
	/// </summary>
	private void FinishDrag()
	{
		if (!dragging)
			return;
		dragging = false;
		if (dragSnapshot != Snapshot())
		{
			undo.Push(dragSnapshot);
			redo.Clear();
			dirty = true;
		}
		BuildInspector();
	}

	/// <summary>
	/// Layer counterpart of Edit. Annotations are not part of the still render, so the overlay and
	/// timeline are redrawn directly. Only a running preview, which would be out of date, switches
	/// back to the still frame through QueueFrame.
	/// </summary>
	private void LayerEdit(Action action)
	{
		if (loading || exportCancel != null)
			return;
		var old = Snapshot();
		action();
		if (old != Snapshot())
		{
			undo.Push(old);
			redo.Clear();
			dirty = true;
		}
		if (isPreview)
			QueueFrame();
		else
		{
			DrawLayers();
			DrawTimeline();
		}
	}

	/// <summary>
	/// Looks the selected layer up again by Id, because after undo, redo or a rollback the project
	/// holds new objects; if the layer no longer exists, the clip inspector is built instead.
	/// </summary>
	private void BuildAnnotationInspector()
	{
		selectedAnnotation = project.Annotations.FirstOrDefault(a => a.Id == selectedAnnotation?.Id);
		var a = selectedAnnotation;
		if (a == null)
		{
			BuildInspector();
			return;
		}
		loading = true;
		var panel = Ui.Stack(12);
		panel.Padding = new(16);
		void LayerNumber(string key, double value, double min, double max, Action<double> edit, double step = 1)
		{
			var field = new NumberBox
			{
				Header = l[key],
				Value = value,
				Minimum = min,
				Maximum = max,
				SmallChange = step,
				SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
			};
			field.ValueChanged += (_, _) =>
			{
				if (double.IsFinite(field.Value))
					LayerEdit(() => edit(field.Value));
			};
			panel.Children.Add(field);
		}
		void LayerToggle(string key, bool value, Action<bool> edit)
		{
			var box = new CheckBox { Content = l[key], IsChecked = value };
			box.Checked += (_, _) => LayerEdit(() => edit(true));
			box.Unchecked += (_, _) => LayerEdit(() => edit(false));
			panel.Children.Add(box);
		}
		panel.Children.Add(Ui.Button(l["ClipProperties"], () =>
		{
			selectedAnnotation = null;
			BuildInspector();
			DrawLayers();
		}, "settings"));
		panel.Children.Add(Ui.Text(l["VideoLayers"], 18, "172033", true));
		// A new box is built on every rebuild and stored in the field so SelectLayer reads the
		// current one. Its index is set before the handler is attached, so that assignment does
		// not count as a selection.
		var layers = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
		layers.ItemsSource = project.Annotations.Select((item, i) => $"{i + 1:00} · {AnnotationName(item)}").ToArray();
		layers.SelectedIndex = project.Annotations.IndexOf(a);
		layerSelector = layers;
		layerSelector.SelectionChanged += SelectLayer;
		panel.Children.Add(layerSelector);
		panel.Children.Add(Ui.Text(l["VideoLayerHint"], 12, "738196", false));
		LayerToggle("VideoLayerVisible", a.Visible, value => a.Visible = value);
		if (a.Kind is "Text" or "Watermark")
		{
			var text = Ui.Field(l["Text"], a.Text, true);
			text.TextChanged += (_, _) => LayerEdit(() => a.Text = text.Text);
			panel.Children.Add(text);
			LayerNumber("TextSize", a.FontSize, 8, 240, value => a.FontSize = (int)value);
			LayerToggle("Bold", a.Bold, value => a.Bold = value);
			LayerToggle("TextBackground", a.Background, value => a.Background = value);
		}
		if (a.Kind == "Watermark")
		{
			// After a logo is picked the inspector is rebuilt so the file name and the Remove
			// button appear.
			panel.Children.Add(Ui.Button(l["VideoLogo"], () => Run(async () =>
			{
				var pick = new Windows.Storage.Pickers.FileOpenPicker();
				foreach (var item in new[] { ".png", ".jpg", ".jpeg", ".bmp" })
					pick.FileTypeFilter.Add(item);
				WinRT.Interop.InitializeWithWindow.Initialize(pick, hwnd);
				if (await pick.PickSingleFileAsync() is { } file)
				{
					LayerEdit(() => a.ImagePath = file.Path);
					BuildInspector();
				}
			}), "image"));
			if (a.ImagePath.Length > 0)
			{
				panel.Children.Add(Ui.Text(Path.GetFileName(a.ImagePath), 12, "738196", false));
				panel.Children.Add(Ui.Button(l["Remove"], () =>
				{
					LayerEdit(() => a.ImagePath = "");
					BuildInspector();
				}, "trash"));
			}
		}
		if (a.Kind == "Icon")
		{
			// Entries show each icon's value next to its key, and the key itself is what is stored
			// on the layer.
			var icons = ImageEditing.Icons.Keys.ToArray();
			var select = new ComboBox
			{
				Header = l["ToolIcon"],
				ItemsSource = icons.Select(k => ImageEditing.Icons[k] + "  " + k).ToArray(),
				SelectedIndex = Array.IndexOf(icons, a.Icon),
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			select.SelectionChanged += (_, _) =>
			{
				if (select.SelectedIndex >= 0)
					LayerEdit(() => a.Icon = icons[select.SelectedIndex]);
			};
			panel.Children.Add(select);
		}
		// Color and opacity controls are built for every kind except Redact.
		if (a.Kind != "Redact")
		{
			var swatches = Ui.Stack(6, Orientation.Horizontal);
			foreach (var hex in new[] { "#FF4545", "#FFD448", "#22C55E", "#008DFF", "#FFFFFF", "#111827" })
			{
				var swatch = Ui.IconButton("", hex, () => LayerEdit(() => a.Color = hex), 32);
				swatch.Padding = new(0);
				swatch.VerticalContentAlignment = VerticalAlignment.Center;
				swatch.HorizontalContentAlignment = HorizontalAlignment.Center;
				swatch.Content = new Border
				{
					Width = 22,
					Height = 22,
					CornerRadius = new(6),
					Background = Ui.RawBrush(hex),
					BorderBrush = Ui.RawBrush("94A3B8"),
					BorderThickness = new(1)
				};
				swatches.Children.Add(swatch);
			}
			panel.Children.Add(swatches);
			var colorPicker = new ColorPicker
			{
				Color = Ui.RawBrush(a.Color).Color,
				IsAlphaEnabled = false,
				IsColorSliderVisible = false,
				IsColorChannelTextInputVisible = false
			};
			colorPicker.ColorChanged += (_, _) => LayerEdit(() => a.Color = $"#{colorPicker.Color.R:X2}{colorPicker.Color.G:X2}{colorPicker.Color.B:X2}");
			panel.Children.Add(new Expander { Header = l["Color"], Content = colorPicker });
			LayerNumber("OpacityPercent", a.Opacity, 0, 100, value => a.Opacity = (int)value);
		}
		if (a.Kind is "Arrow" or "Rectangle" or "Ellipse")
			LayerNumber("VideoStroke", a.Thickness, 1, 40, value => a.Thickness = (int)value);
		if (a.Kind == "Arrow")
		{
			var direction = new ComboBox
			{
				Header = l["VideoArrowDirection"],
				ItemsSource = new[] { "↗", "↘", "↙", "↖" },
				SelectedIndex = a.Direction,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			direction.SelectionChanged += (_, _) => LayerEdit(() => a.Direction = Math.Max(0, direction.SelectedIndex));
			panel.Children.Add(direction);
		}
		panel.Children.Add(Ui.Text(l["VideoLayerTiming"], 14, "172033", true));
		// Start is kept at least 0.01 s before End, and End at least 0.01 s after Start. Both the
		// box limits and the setter enforce this. The End limit may run past the project duration
		// if the layer already does.
		LayerNumber("TrimStart", a.Start, 0, Math.Max(0, a.End - .01), value => a.Start = Math.Min(value, a.End - .01), .1);
		LayerNumber("TrimEnd", a.End, a.Start + .01, Math.Max(project.Duration, a.End), value => a.End = Math.Max(value, a.Start + .01), .1);
		var geometry = Ui.Stack(8);
		var geometryExpander = new Expander { Header = l["VideoLayerPosition"], Content = geometry };
		geometryExpander.HorizontalAlignment = HorizontalAlignment.Stretch;
		// Geometry is shown as percentages and clamped so the box stays inside the frame. With
		// Width 0.4, entering X 70 gives Min(0.7, 0.6) = 0.6. Width and height cannot go below 1
		// %.
		foreach (var (key, value, max, apply) in new (string, double, double, Action<double>)[]
		{
			("X", a.X, 1 - a.Width, v => a.X = Math.Min(v, 1 - a.Width)),
			("Y", a.Y, 1 - a.Height, v => a.Y = Math.Min(v, 1 - a.Height)),
			("Width", a.Width, 1 - a.X, v => a.Width = Math.Min(v, 1 - a.X)),
			("Height", a.Height, 1 - a.Y, v => a.Height = Math.Min(v, 1 - a.Y))
		})
		{
			var field = new NumberBox
			{
				Header = l[key] + " (%)",
				Minimum = key is "X" or "Y" ? 0 : 1,
				Maximum = max * 100,
				Value = value * 100,
				SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
			};
			field.ValueChanged += (_, _) =>
			{
				if (double.IsFinite(field.Value))
					LayerEdit(() => apply(field.Value / 100));
			};
			geometry.Children.Add(field);
		}
		panel.Children.Add(geometryExpander);
		var actions = new WrapPanel { Gap = 6 };
		// Deep-copies the layer through JSON with a fresh Id, so the reselect finds the copy and
		// not the original. The copy is offset by 2 % while staying inside the frame. At 24 layers
		// the button does nothing.
		actions.Children.Add(Ui.IconButton("copy", l["DuplicateLayer"], () =>
		{
			if (project.Annotations.Count >= 24)
				return;
			Change(() =>
			{
				var copy = JsonSerializer.Deserialize<VideoAnnotation>(JsonSerializer.Serialize(a))!;
				copy.Id = Guid.NewGuid().ToString("N");
				copy.X = Math.Min(1 - copy.Width, copy.X + .02);
				copy.Y = Math.Min(1 - copy.Height, copy.Y + .02);
				project.Annotations.Add(copy);
				selectedAnnotation = copy;
			});
		}));
		actions.Children.Add(Ui.IconButton("trash", l["Remove"], () => Change(() =>
		{
			project.Annotations.Remove(a);
			selectedAnnotation = null;
		})));
		// Later layers are drawn over earlier ones and win hit tests, so moving up means moving
		// toward the end of the list.
		void move(int delta)
		{
			var index = project.Annotations.IndexOf(a);
			var to = index + delta;
			if (to < 0 || to >= project.Annotations.Count)
				return;
			Change(() =>
			{
				project.Annotations.RemoveAt(index);
				project.Annotations.Insert(to, a);
			});
		}
		actions.Children.Add(Ui.IconButton("up", l["MoveUp"], () => move(1)));
		actions.Children.Add(Ui.IconButton("down", l["MoveDown"], () => move(-1)));
		panel.Children.Add(actions);
		inspector.Child = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
		loading = false;
	}

	/// <summary>
	/// Ignores the selection changes made while an inspector is being built and switches the
	/// inspector to the layer that was picked.
	/// </summary>
	private void SelectLayer(object sender, SelectionChangedEventArgs e)
	{
		if (loading || layerSelector.SelectedIndex < 0)
			return;
		selectedAnnotation = project.Annotations[layerSelector.SelectedIndex];
		BuildInspector();
		DrawLayers();
	}

	/// <summary>
	/// Returns a deep copy, so callers cannot change the editor's project through it.
	/// </summary>
	internal VideoProject DiagnosticProject => JsonSerializer.Deserialize<VideoProject>(Snapshot())!;

	/// <summary>
	/// Polls for up to 30 s (300 × 100 ms) for the pending still frame, and fails if it is still
	/// pending or no image was ever shown.
	/// </summary>
	internal async Task DiagnosticReady()
	{
		for (var i = 0; i < 300 && frameCancel != null; i++)
			await Task.Delay(100);
		if (frameCancel != null || still.Source == null)
			throw new InvalidOperationException("Preview did not render: " + status.Text);
	}

	internal void DiagnosticSeek(double seconds)
	{
		playhead = seconds;
		QueueFrame();
	}

	/// <summary>
	/// Counts only Image children, which are the layers; the selection outline and handle are
	/// Borders.
	/// </summary>
	internal int DiagnosticVisibleLayers => overlay.Children.OfType<Image>().Count();

	internal double DiagnosticPosition => playhead;

	/// <summary>
	/// Requires a selected layer. It presses at the layer's centre, or at its corner when resizing,
	/// and moves by dx and dy given as fractions of the frame, through the same begin, move and
	/// finish steps as the mouse.
	/// </summary>
	internal void DiagnosticDrag(double dx, double dy, bool resize = false)
	{
		var a = selectedAnnotation;
		var start = new Point(
			frameX + (a.X + a.Width * (resize ? 1 : .5)) * frameWidth,
			frameY + (a.Y + a.Height * (resize ? 1 : .5)) * frameHeight);
		if (!BeginLayerDrag(start))
			throw new InvalidOperationException("Drag did not select layer");
		MoveLayerDrag(new(start.X + dx * frameWidth, start.Y + dy * frameHeight));
		FinishDrag();
	}

	/// <summary>
	/// Starts a rendered preview and waits up to 10 s for it to play. The second call then takes
	/// the toggle's pause branch.
	/// </summary>
	internal async Task DiagnosticPlayback()
	{
		await PreviewEffectsAsync();
		for (var i = 0; i < 100 && player.MediaPlayer.PlaybackSession.PlaybackState != MediaPlaybackState.Playing; i++)
			await Task.Delay(100);
		if (player.MediaPlayer.PlaybackSession.PlaybackState != MediaPlaybackState.Playing)
			throw new InvalidOperationException("Rendered preview failed to play");
		await Task.Delay(200);
		await PreviewEffectsAsync();
	}

	/// <summary>
	/// Sets allowClose first so unsaved changes do not open the discard dialog.
	/// </summary>
	internal void DiagnosticClose()
	{
		allowClose = true;
		Close();
	}
}
