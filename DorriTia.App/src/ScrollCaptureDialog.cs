/*
 * Shows a small topmost tool window that captures a fixed screen area of a target window and hands
 * each frame to a ScrollStitcher, either one frame per click or automatically by scrolling the
 * target through its accessibility scroll pattern. The working flag keeps adding, automatic
 * scrolling and closing from overlapping. While a capture runs, Save and Close only set stop (and
 * closing), and the running task acts on them when it finishes. Automatic mode records that it
 * scrolled, so RestoreAsync can return the pane to its original position. After Save, the stitched
 * result is exposed through Output.
 */
using System.Windows.Forms;
using Button = System.Windows.Forms.Button;
using Color = System.Drawing.Color;
using DorriTia.Core;

namespace DorriTia.App;

sealed class ScrollCaptureDialog : Form
{
    readonly nint target;
    readonly Rectangle area;
    /// <summary>
    /// Window bounds taken at construction. GrabAsync refuses to capture if the target has since
    /// moved, resized or been minimized, because area would no longer match its content.
    /// </summary>
    readonly Rectangle originalWindow;
    readonly ScrollTarget? scroll;
    readonly AppSettings settings;
    readonly Localizer l;
    readonly ScrollStitcher stitcher = new();
    readonly Label status = new()
    {
        AutoSize = true
    };
    readonly FlowLayoutPanel buttons = new()
    {
        Dock = DockStyle.Bottom,
        AutoSize = true,
        Height = 52,
        Padding = new(8)
    };
    /// <summary>
    /// working blocks overlapping captures. stop asks the automatic loop to end. closing records a
    /// close request made while busy, so the finally blocks close afterwards. scrolled means the
    /// pane position still has to be restored.
    /// </summary>
    bool working, stop, closing, scrolled;
    internal Bitmap? Output { get; private set; }

    internal bool DiagnosticBusy => working;

    internal int DiagnosticFrameCount => stitcher.Count;

    internal ScrollCaptureDialog(
        nint target,
        Rectangle area,
        ScrollTarget? scroll,
        AppSettings settings)
    {
        SuspendLayout();
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new(96, 96);
        this.target = target;
        this.area = area;
        this.scroll = scroll;
        this.settings = settings;
        originalWindow = Native.Bounds(target);
        l = new Localizer(settings.Language);
        Text = "DorriTia · " + l["ScrollingCapture"];
        Font = new("Segoe UI", 10);
        BackColor = Color.White;
        ClientSize = new(620, 230);
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        var work = Screen.FromRectangle(area).WorkingArea;
        var hint = new Label
        {
            Text = l[scroll is null ? "ScrollManualHint" : "ScrollAutoHint"],
            Dock = DockStyle.Top,
            Height = 76,
            Padding = new(14),
            ForeColor = Color.FromArgb(45, 60, 80)
        };
        Controls.Add(hint);
        status.Location = new(14, 85);
        Controls.Add(status);
        Controls.Add(buttons);
        Button("ScrollAddFrame", () => AddAsync());
        Button("ScrollAutomatic", AutoAsync);
        // The automatic button is the second one added (index 1). It is enabled only when a scroll
        // pattern was supplied.
        buttons.Controls[1].Enabled = scroll is not null;
        Button("Undo", () =>
        {
            if (!working)
            {
                stitcher.Undo();
                UpdateStatus();
            }

            return Task.CompletedTask;
        });
        // While a capture runs, Save acts as a stop button. Otherwise it restores the scroll
        // position and then renders and closes, but only if at least one frame exists; with no
        // frames the dialog stays open.
        Button("Save", async () =>
        {
            if (working)
            {
                stop = true;
                return;
            }

            await RestoreAsync();
            if (stitcher.Count > 0)
            {
                Output = stitcher.Render();
                DialogResult = DialogResult.OK;
                Close();
            }
        });
        Button("Cancel", () =>
        {
            Close();
            return Task.CompletedTask;
        });
        // The first frame is taken as soon as the dialog appears. Exception messages are
        // localization keys such as "ScrollSourceMoved", which are translated for the status line.
        Shown += async (_, _) =>
        {
            try
            {
                await AddAsync();
            }
            catch (Exception e)
            {
                status.Text = l[e.Message];
            }
        };
        // A close while busy is cancelled and deferred. stop ends the work, and the finally of
        // AddAsync or AutoAsync calls Close again once working is false.
        FormClosing += (_, e) =>
        {
            if (working)
            {
                stop = true;
                closing = true;
                e.Cancel = true;
            }
        };
        FormClosed += (_, _) => stitcher.Dispose();
        ResumeLayout(true);
        PerformAutoScale();
        // Placed 20 px in from the bottom-right of the working area of the screen holding the
        // capture area. This is set after autoscaling, so Width and Height are already final.
        Location = new(
            work.Right - Width - 20,
            work.Bottom - Height - 20);
    }

    /// <summary>
    /// Adds a localized button whose async handler reports any exception message on the status line
    /// instead of letting it escape.
    /// </summary>
    void Button(string key, Func<Task> action)
    {
        var button = new Button
        {
            Text = l[key],
            AutoSize = true,
            Height = 32,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.AliceBlue
        };
        button.Click += async (_, _) =>
        {
            try
            {
                await action();
            }
            catch (Exception e)
            {
                status.Text = l[e.Message];
            }
        };
        buttons.Controls.Add(button);
    }

    void UpdateStatus() => status.Text =
        $"{stitcher.Count} {l["Frames"]} · " +
        $"{area.Width} × {stitcher.Height} px";

    /// <summary>
    /// Hides the dialog by setting opacity to 0 so it does not appear in the shot, brings the
    /// target forward and waits 120 ms for it to repaint. expected is a pixel-offset hint for the
    /// stitcher, with 0 meaning unknown. The automatic loop uses the returned bool to decide
    /// whether to continue.
    /// </summary>
    async Task<bool> GrabAsync(int expected = 0)
    {
        if (Native.IsIconic(target) ||
            Native.Bounds(target) != originalWindow)
            throw new InvalidOperationException("ScrollSourceMoved");
        Opacity = 0;
        Native.SetForegroundWindow(target);
        await Task.Delay(120);
        try
        {
            using var bitmap = CaptureService.Desktop(area, false);
            return stitcher.Add(
                bitmap,
                settings.Scrolling.MaxHeight,
                expected);
        }
        finally
        {
            Opacity = 1;
        }
    }

    async Task AddAsync()
    {
        if (working)
            return;
        working = true;
        try
        {
            // Throws before capturing once the configured frame limit is reached, so the status
            // line shows the limit message.
            if (stitcher.Count >= settings.Scrolling.MaxFrames)
                throw new InvalidOperationException("ScrollLimit");
            await GrabAsync();
            UpdateStatus();
        }
        finally
        {
            working = false;
            if (closing)
                Close();
        }
    }

    async Task RestoreAsync()
    {
        if (!scrolled || scroll is null)
            return;
        // Cleared before trying, so a second call does nothing even if this restore fails or times
        // out.
        scrolled = false;
        try
        {
            await Task
                .Run(() => scroll.Pattern.SetScrollPercent(
                    AccessibilityApi.ScrollPattern.NoScroll,
                    scroll.OriginalPosition))
                .WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // The UI may have disappeared or replaced the pane.
        }
    }

    async Task AutoAsync()
    {
        if (working)
        {
            stop = true;
            return;
        }
        if (scroll is null)
            return;
        working = true;
        stop = false;
        // Set before the first scroll so the finally restores the position even if scrolling to
        // the top throws.
        scrolled = true;
        try
        {
            // Scrolls to 0%, waits the configured delay, then discards any manually added frames,
            // so the sequence starts at the top.
            await Task
                .Run(() => scroll.Pattern.SetScrollPercent(
                    AccessibilityApi.ScrollPattern.NoScroll,
                    0))
                .WaitAsync(TimeSpan.FromSeconds(3));
            await Task.Delay(settings.Scrolling.DelayMilliseconds);
            stitcher.Clear();
            await GrabAsync();
            while (!stop &&
                   stitcher.Count < settings.Scrolling.MaxFrames)
            {
                var (before, view) = await Task
                    .Run(() => (
                        scroll.Pattern.Current.VerticalScrollPercent,
                        scroll.Pattern.Current.VerticalViewSize))
                    .WaitAsync(TimeSpan.FromSeconds(2));
                if (before >= 99.99)
                    break;
                // With the viewport being view percent of the content, one page equals
                // 100·view/(100−view) percent of the scroll range, so each step is about 40% of a
                // page and leaves overlap for stitching. For example, view 25 gives 40·25/75 ≈
                // 13.3, the step is never below 0.1, and the target is capped at 100.
                var next = Math.Min(
                    100,
                    before + Math.Max(
                        .1,
                        (40 * view) / Math.Max(1, 100 - view)));
                await Task
                    .Run(() => scroll.Pattern.SetScrollPercent(
                        AccessibilityApi.ScrollPattern.NoScroll,
                        next))
                    .WaitAsync(TimeSpan.FromSeconds(3));
                await Task.Delay(settings.Scrolling.DelayMilliseconds);
                var after = await Task
                    .Run(() =>
                        scroll.Pattern.Current.VerticalScrollPercent)
                    .WaitAsync(TimeSpan.FromSeconds(2));
                // Stops when the position did not advance, meaning the end was reached or the
                // scroll was ignored.
                if (after <= before + .001)
                    break;
                // Scrollable height is area.Height·(100/view − 1), and the fraction moved is
                // (after−before)/100. For example, height 800, view 25 and a move of 13.3 give
                // 800·3·0.133 ≈ 319 px.
                var expected = view > 0
                    ? (int)Math.Round(
                        area.Height *
                        (100 / view - 1) *
                        (after - before) /
                        100)
                    : 0;
                if (!await GrabAsync(expected))
                    break;
                UpdateStatus();
            }
            status.Text = l["ScrollReady"] + " · " +
                          stitcher.Count + " " + l["Frames"];
        }
        finally
        {
            // Runs on every exit, including timeouts and errors, before working is released and
            // any deferred close happens.
            await RestoreAsync();
            working = false;
            if (closing)
                Close();
        }
    }
}
