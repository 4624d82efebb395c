/*
 * Shows a window after a screenshot with the capture's size and title, an optional preview image,
 * a grid of action buttons, a read-only result panel, and a footer with a status line and an
 * auto-close countdown. Each button passes its action and this window's handle to the injected
 * execute delegate, and RunActionAsync shows the returned text or error. While an action runs, the
 * acting flag disables the buttons and defers any close request until it finishes. A 100 ms timer
 * spends measured time from the countdown unless something pauses it. FitToContent re-measures the
 * content and docks the window near the bottom-right of the work area after status and pin
 * changes.
 */
using Image = Microsoft.UI.Xaml.Controls.Image;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using DorriTia.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;
using D = System.Drawing;
using WF = System.Windows.Forms;

namespace DorriTia.App;

internal sealed class CapturePopup : Window
{
    private readonly Localizer l;
    /// <summary>
    /// Gets the action and this window's handle and returns text. RunActionAsync shows that text as
    /// a result or a status, and turns any exception into an error status.
    /// </summary>
    private readonly Func<CaptureAction, nint, Task<string>> execute;
    private readonly Grid layout = new();
    private readonly Border footer;
    /// <summary>
    /// The countdown subtracts stopwatch time between ticks rather than counting ticks, so a late
    /// tick does not slow it down.
    /// </summary>
    private readonly DispatcherTimer closeTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly StackPanel body = Ui.Stack(12);
    private readonly TextBlock status;
    private readonly Border resultPanel;
    private readonly TextBox result;
    private readonly List<CaptureAction> actions;
    private readonly List<Button> buttons = [];
    private readonly ScreenshotRecord record;
    /// <summary>
    /// Completes when the preview image opens, fails with an IOException if it cannot load, and
    /// completes at once when no preview is requested.
    /// </summary>
    private readonly TaskCompletionSource previewReady = new();
    private readonly TextBlock countdown;
    private readonly Button keepOpenButton;
    private readonly int autoCloseSeconds;
    private readonly bool pauseOnHover;
    private readonly Func<bool> pointerInside;
    private double remainingSeconds;
    private long lastTick;
    private bool pinned;
    /// <summary>
    /// Set when an error status is shown and cleared by the next normal status; while set, the
    /// window does not close by itself.
    /// </summary>
    private bool autoCloseBlocked;
    /// <summary>
    /// True only while an action awaits execute; it blocks a second action and turns close requests
    /// into closeAfter.
    /// </summary>
    private bool acting;
    /// <summary>
    /// Records a close asked for during an action, so RunActionAsync closes the window in its
    /// finally block.
    /// </summary>
    private bool closeAfter;
    /// <summary>
    /// Set by the Closed event; later timer ticks, label updates, resizes and actions then return
    /// early.
    /// </summary>
    private bool closed;
    internal nint Handle { get; }
    internal string RecordId { get; }
    internal IReadOnlyList<Button> ActionButtons => buttons;
    /// <summary>
    /// Whether the action buttons take clicks; setting it switches all of them.
    /// </summary>
    internal bool Enabled { get => buttons.All(b => b.IsEnabled); set { foreach (var button in buttons) button.IsEnabled = value; } }
    internal bool ResultVisible => resultPanel.Visibility == Visibility.Visible;
    internal Button KeepOpenButton => keepOpenButton;
    internal Task PreviewReady => previewReady.Task;

    public CapturePopup(ScreenshotRecord record, List<CaptureAction> configuredActions, bool preview,
        Localizer localizer, nint owner, Func<CaptureAction, nint, Task<string>> execute, int autoCloseSeconds = 0,
        bool pauseOnHover = true, Func<bool>? pointerInside = null)
    {
        l = localizer;
        this.execute = execute;
        this.record = record;
        RecordId = record.Id;
        // Zero disables auto-close, and other values are clamped to 1–300, so -5 becomes 1 and
        // 1000 becomes 300.
        this.autoCloseSeconds = autoCloseSeconds is 0 ? 0 : Math.Clamp(autoCloseSeconds, 1, 300);
        this.pauseOnHover = pauseOnHover;
        remainingSeconds = this.autoCloseSeconds;
        // The default hover test checks the cursor's screen position against this window's bounds.
        // Handle is read when the lambda runs, not here.
        this.pointerInside = pointerInside ?? (() => Native.Bounds(Handle).Contains(WF.Cursor.Position));
        // Drops disabled actions and the "Popup" kind; button indexes refer to this filtered list.
        actions = configuredActions.Where(a => a.Enabled && a.Kind != "Popup").ToList();
        Title = "DorriTia — " + l["CaptureDone"];
        Handle = WindowNative.GetWindowHandle(this);
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico"));
        if (AppWindow.Presenter is OverlappedPresenter popupPresenter)
        {
            popupPresenter.IsResizable = false;
            popupPresenter.IsMaximizable = false;
            popupPresenter.IsMinimizable = false;
        }
        layout.Background = Ui.Brush("FFFFFF");
        Ui.UseTheme(layout);
        // Header, body, footer.
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(42) });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = Ui.Stack(9, Orientation.Horizontal);
        header.Padding = new(16, 0, 52, 0);
        header.Children.Add(Ui.Icon("camera", 17, "FFFFFF"));
        header.Children.Add(Ui.Text("DorriTia", 13, "FFFFFF", true));
        var headerBar = new Border { Background = Ui.Brush("278DBC"), Child = header };
        Ui.Place(layout, headerBar, 0, 0, 1);
        Content = layout;
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(headerBar);
        var titleBar = AppWindow.TitleBar;
        // The caption buttons get the header colour 278DBC as RGB, so they blend into the custom
        // title bar.
        titleBar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(255, 39, 141, 188);
        titleBar.ButtonForegroundColor = Microsoft.UI.Colors.White;
        titleBar.ButtonInactiveBackgroundColor = titleBar.ButtonBackgroundColor;
        titleBar.ButtonInactiveForegroundColor = Microsoft.UI.Colors.White;
        body.Padding = new(16, 14, 16, 14);
        var info = Ui.Stack(4, Orientation.Vertical);
        var titleRow = new Grid { ColumnSpacing = 8 };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition());
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Ui.Place(titleRow, Ui.SingleLine(l["CaptureDone"], 16, "172033", true), 0, 0);
        Ui.Place(titleRow, Ui.Text($"{record.Width} × {record.Height}", 11, "738196"), 0, 1);
        info.Children.Add(titleRow);
        var filename = Ui.SingleLine(record.Title, 12, "738196");
        ToolTipService.SetToolTip(filename, record.Title);
        info.Children.Add(filename);
        body.Children.Add(info);
        if (preview)
        {
            var image = new Image { Height = 124, Stretch = Stretch.Uniform };
            // TrySet calls keep a second open or fail event from throwing on the already-finished
            // task.
            image.ImageOpened += (_, _) => previewReady.TrySetResult();
            image.ImageFailed += (_, e) => previewReady.TrySetException(new IOException(e.ErrorMessage));
            // Decoding at 760 pixels wide keeps a large capture from being decoded at full size
            // for a 124-pixel-high preview.
            image.Source = new BitmapImage { DecodePixelWidth = 760, UriSource = new Uri(record.PreviewPath) };
            body.Children.Add(new Border
            {
                Child = image, Background = Ui.Brush("F2F5F9"), BorderBrush = Ui.Brush("E2E8F0"), BorderThickness = new(1), CornerRadius = new(8)
            });
        }
        else
            previewReady.TrySetResult();
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var index = 0; index < actions.Count; index++)
        {
            // Buttons fill two columns, so a new row starts at each even index.
            if (index % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The loop variable is shared by all iterations, so each click handler needs its own
            // copy to run its own action.
            var capturedIndex = index;
            var action = actions[index];
            // Without a custom label, the visible text uses the "Popup" + Kind key, while the
            // accessible name and tooltip use "Action" + Kind.
            var label = action.Label.Length > 0 ? action.Label : l["Popup" + action.Kind];
            var primary = index == 0;
            var content = new Grid { ColumnSpacing = 8 };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(17) });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            Ui.Place(content, Ui.Icon(ActionIcon(action.Kind), 16, primary ? "FFFFFF" : "278DBC"), 0, 0);
            Ui.Place(content, Ui.SingleLine(label, 12, primary ? "FFFFFF" : "172033"), 0, 1);
            var button = new Button
            {
                Content = content, Height = 36, Padding = new(10, 0, 10, 0), HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = Ui.Brush(primary ? "278DBC" : "F7FAFE"),
                BorderBrush = Ui.Brush(primary ? "278DBC" : "E2E8F0"), BorderThickness = new(1), CornerRadius = new(6)
            };
            Ui.ButtonStates(button, primary);
            Ui.Name(button, action.Label.Length > 0 ? action.Label : l["Action" + action.Kind]);
            ToolTipService.SetToolTip(button, action.Label.Length > 0 ? action.Label : l["Action" + action.Kind]);
            button.Click += async (_, _) => await RunActionAsync(capturedIndex);
            buttons.Add(button);
            // An odd last button spans both columns: with 3 actions, index 2 goes to row 1, column
            // 0, span 2.
            Ui.Place(grid, button, index / 2, index % 2, actions.Count % 2 == 1 && index == actions.Count - 1 ? 2 : 1);
        }
        if (actions.Count > 0) body.Children.Add(grid);
        result = new TextBox
        {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 44, MaxHeight = 112,
            FontSize = 12, Padding = new(10), BorderThickness = new(0), Background = Ui.Brush("F2F5F9")
        };
        Ui.Name(result, l["Text"]);
        var resultStack = Ui.Stack(4, Orientation.Vertical);
        var resultHeader = new Grid();
        resultHeader.ColumnDefinitions.Add(new ColumnDefinition());
        resultHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Ui.Place(resultHeader, Ui.Text(l["PopupResult"], 11, "738196"), 0, 0);
        // Flush keeps the text on the clipboard after the app exits. A failure is logged and shown
        // as an error status, which also stops auto-close.
        var copyResult = Ui.IconButton("copy", l["PopupCopyText"], () =>
        {
            try
            {
                var data = new DataPackage();
                data.SetText(result.Text);
                Clipboard.SetContent(data);
                Clipboard.Flush();
                SetStatus(l["Copied"]);
            }
            catch (Exception e)
            {
                App.Log(e);
                SetStatus(l[e.Message], true);
            }
        });
        copyResult.Background = Ui.Brush("F2F5F9");
        Ui.Place(resultHeader, copyResult, 0, 1);
        resultStack.Children.Add(resultHeader);
        resultStack.Children.Add(result);
        resultPanel = new Border
        {
            Child = resultStack, Padding = new(8, 4, 8, 8), Background = Ui.Brush("F2F5F9"), CornerRadius = new(8), Visibility = Visibility.Collapsed
        };
        body.Children.Add(resultPanel);
        Ui.Place(layout, new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 1, 0);
        // A capture not yet in the library starts with an amber pending status.
        // UpdateCountdownLabel and TickAutoClose keep such a window open until the record is in
        // the library.
        status = Ui.Text(record.InLibrary ? l["CaptureSaved"] : l["PopupPending"], 11,
            record.InLibrary ? "248647" : "996315");
        status.MaxLines = 3;
        ToolTipService.SetToolTip(status, record.InLibrary ? l["CaptureSaved"] : l["PendingCapture"]);
        var footerGrid = new Grid { ColumnSpacing = 8 };
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition());
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Ui.Place(footerGrid, status, 0, 0);
        countdown = Ui.SingleLine("", 11, "738196");
        Ui.Place(footerGrid, countdown, 0, 1);
        keepOpenButton = Ui.IconButton("pin", l["PopupKeepOpen"], ToggleKeepOpen);
        keepOpenButton.Background = Ui.Brush("F7FAFE");
        Ui.Place(footerGrid, keepOpenButton, 0, 2);
        // Without auto-close, the countdown and pin button are hidden.
        countdown.Visibility = keepOpenButton.Visibility = this.autoCloseSeconds > 0 ? Visibility.Visible : Visibility.Collapsed;
        footer = new Border
        {
            Child = footerGrid, Padding = new(16, 8, 16, 8), Background = Ui.Brush("F7FAFE"),
            BorderBrush = Ui.Brush("E2E8F0"), BorderThickness = new(0, 1, 0, 0)
        };
        Ui.Place(layout, footer, 2, 0);
        // Closing the window during an action is cancelled; the window closes when the action
        // finishes, through closeAfter.
        AppWindow.Closing += (_, e) =>
        {
            if (!acting) return;
            e.Cancel = true;
            closeAfter = true;
            SetStatus(l["Working"]);
        };
        Closed += (_, _) =>
        {
            closed = true;
            closeTimer.Stop();
        };
        // Any key restarts the full countdown, and Escape also closes the window, deferred if an
        // action is running.
        layout.KeyDown += (_, e) =>
        {
            ResetCountdown();
            if (e.Key != VirtualKey.Escape) return;
            e.Handled = true;
            RequestClose();
        };
        // The third argument set to true makes pointer presses that the buttons already handled
        // still restart the countdown.
        layout.AddHandler(UIElement.PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => ResetCountdown()), true);
        layout.AddHandler(UIElement.PointerWheelChangedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => ResetCountdown()), true);
        closeTimer.Tick += (_, _) => TickAutoClose();
        layout.Loaded += (_, _) =>
        {
            // The reset starts timing from load, and the second fit uses the real layout size to
            // work out frame margins.
            ResetCountdown();
            FitToContent();
            buttons.FirstOrDefault()?.Focus(FocusState.Programmatic);
            if (this.autoCloseSeconds > 0) closeTimer.Start();
        };
        // This first placement near the owner's screen corner is replaced by FitToContent's
        // docking.
        var frame = WF.Screen.FromHandle(owner).WorkingArea;
        AppWindow.Move(new(frame.Right - 400, frame.Bottom - 400));
        FitToContent();
    }
    internal void ToggleKeepOpen()
    {
        // Keep and timer resume share the same pause state.
        pinned = !pinned;
        // A pinned window shows a blue pin and offers to resume the timer; unpinning restarts the
        // countdown in full.
        keepOpenButton.Content = Ui.Icon("pin", 17, pinned ? "278DBC" : "738196");
        var label = l[pinned ? "PopupResumeTimer" : "PopupKeepOpen"];
        Ui.Name(keepOpenButton, label);
        ToolTipService.SetToolTip(keepOpenButton, label);
        ResetCountdown();
        FitToContent();
    }
    private void ResetCountdown()
    {
        remainingSeconds = autoCloseSeconds;
        lastTick = Stopwatch.GetTimestamp();
        UpdateCountdownLabel();
    }
    private void UpdateCountdownLabel()
    {
        if (autoCloseSeconds is 0 || closed) return;
        // Keep-open is shown first (pinned, error, or not in library), then paused (acting or
        // hovering), else whole seconds rounded up with a floor of 1: 2.3 shows 3, 0.2 shows 1.
        countdown.Text = pinned || autoCloseBlocked || !record.InLibrary ? l["PopupKeepOpen"]
            : acting || (pauseOnHover && pointerInside()) ? l["PopupTimerPaused"]
            : string.Format(l["PopupClosesIn"], Math.Max(1, (int)Math.Ceiling(remainingSeconds)));
    }
    private void TickAutoClose()
    {
        if (closed) return;
        var now = Stopwatch.GetTimestamp();
        var elapsed = Stopwatch.GetElapsedTime(lastTick, now).TotalSeconds;
        // lastTick advances on every tick, even while paused, so paused time is never subtracted
        // later.
        lastTick = now;
        // Short-circuiting subtracts elapsed time only when nothing pauses the countdown; hovering
        // leaves remainingSeconds unchanged.
        if (!acting && !pinned && !autoCloseBlocked && record.InLibrary && !(pauseOnHover && pointerInside()) &&
            (remainingSeconds -= elapsed) <= 0)
        {
            closeTimer.Stop();
            RequestClose();
            return;
        }
        UpdateCountdownLabel();
    }
    internal void RequestClose()
    {
        // Let an app/OCR process finish before allowing the user to close.
        if (acting)
        {
            // Closes the window at the end of RunActionAsync instead of cutting the action off.
            closeAfter = true;
            SetStatus(l["Working"]);
            return;
        }
        Close();
    }
    private void SetStatus(string text, bool error = false)
    {
        // Every status call resets the error flag, so a normal status lifts the hold on
        // auto-close.
        autoCloseBlocked = error;
        status.Text = text;
        status.Foreground = Ui.Foreground(error ? "B42318" : "738196");
        ToolTipService.SetToolTip(status, text);
        UpdateCountdownLabel();
        FitToContent();
    }
    internal async Task RunActionAsync(int index)
    {
        if (acting || closed) return;
        acting = true;
        // The buttons are disabled directly, and the finally block enables them again even if
        // execute throws.
        foreach (var button in buttons) button.IsEnabled = false;
        resultPanel.Visibility = Visibility.Collapsed;
        SetStatus(l["Working"]);
        try
        {
            var action = actions[index];
            var value = await execute(action, Handle);
            // Only text-producing kinds show the result panel, and only for text other than the
            // "NoText" string.
            var hasResult = action.Kind is "Ocr" or "CopyText" or "Barcode" or "Upload" && value.Length > 0 && value != l["NoText"];
            result.Text = hasResult ? value : "";
            resultPanel.Visibility = hasResult ? Visibility.Visible : Visibility.Collapsed;
            // An empty barcode result shows "NoBarcode". Shown results get "Done". Other non-empty
            // text, such as a save message, becomes the status, and an empty value gets "Done".
            SetStatus(action.Kind is "Barcode" && value.Length == 0 ? l["NoBarcode"] : hasResult ? l["Done"] : value.Length > 0 ? value : l["Done"]);
        }
        catch (Exception e)
        {
            App.Log(e);
            // One exception message is mapped to the "OcrUnavailable" key; any other message is
            // used as a localizer key.
            SetStatus(e.Message is "OCR_LANGUAGE_UNAVAILABLE" ? l["OcrUnavailable"] : l[e.Message], true);
        }
        finally
        {
            acting = false;
            foreach (var button in buttons) button.IsEnabled = true;
            // Without a pending close, the countdown restarts in full after each action.
            if (closeAfter) Close();
            else ResetCountdown();
        }
    }
    private void FitToContent()
    {
        // Popup size follows its text without covering the taskbar.
        if (closed) return;
        // Scale factor from 96 DPI; for example, 144 DPI gives 1.5.
        var dpi = Native.GetDpiForWindow(Handle) / 96.0;
        var work = WF.Screen.FromHandle(Handle).WorkingArea;
        // Width in device-independent units, at most 380; at 1.5 scale a 1920-pixel work area
        // allows 1253, so 380 is used.
        var width = Math.Min(380, (work.Width - 40) / dpi);
        body.Measure(new(width, double.PositiveInfinity));
        footer.Measure(new(width, double.PositiveInfinity));
        // Height is the 42 header plus body and footer, capped at 620 or the work-area height less
        // 40, both in scaled units.
        var height = Math.Min(42 + body.DesiredSize.Height + footer.DesiredSize.Height, Math.Min(620, (work.Height - 40) / dpi));
        // Frame margins are the window size minus the layout's pixel size; before the first
        // layout, ActualWidth and ActualHeight are 0, so the margins are 0.
        var widthMargin = layout.ActualWidth > 0 ? Math.Max(0, AppWindow.Size.Width - (int)Math.Round(layout.ActualWidth * dpi)) : 0;
        var heightMargin = layout.ActualHeight > 0 ? Math.Max(0, AppWindow.Size.Height - (int)Math.Round(layout.ActualHeight * dpi)) : 0;
        AppWindow.Resize(new((int)Math.Ceiling(width * dpi) + widthMargin, (int)Math.Ceiling(height * dpi) + heightMargin));
        var size = AppWindow.Size;
        // Docks the window 16 pixels from the bottom-right of the work area after each resize.
        AppWindow.Move(new(work.Right - size.Width - 16, work.Bottom - size.Height - 16));
    }
    /// <summary>
    /// Unknown kinds, including custom ones, fall back to the "sparkles" icon.
    /// </summary>
    private static string ActionIcon(string kind) => kind switch
    {
        "Copy" or "CopyText" or "CopyUploadUrl" => "copy",
        "Save" or "SaveAs" or "SaveTo" => "download",
        "Upload" or "Share" => "share",
        "OpenLibrary" => "image",
        "OpenFile" => "external",
        "Favorite" => "star",
        "Barcode" => "region",
        _ => "sparkles"
    };
}
