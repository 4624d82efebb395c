/*
 * Samples the foreground window about once a second during a recording and feeds the results into
 * a RecordingActivityTimeline. A DispatcherTimer drives SampleAsync, which reads the window's
 * handle, process name and title, optionally reads a browser URL, and then either calls
 * timeline.Observe or calls timeline.Break. PauseChanged and Stop increment a generation counter
 * so that a sample still awaiting its URL read discards its result. Call Start to begin sampling,
 * and call Stop to get the final entries from timeline.Finish.
 */
using Microsoft.UI.Xaml;
using DorriTia.Core;

namespace DorriTia.App;

/// <summary>
/// Samples the active application during a recording.
/// </summary>
internal sealed class RecordingActivityTracker
{
    private readonly Func<double> elapsed;
    private readonly Func<bool> paused;
    private readonly Func<Source> foreground;
    private readonly Func<Source, Task<string>> readUrl;
    private readonly bool saveTitle;
    private readonly bool saveUrl;
    private readonly RecordingActivityTimeline timeline = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool reading;
    private bool stopped;
    private int generation;

    /// <summary>
    /// Initializes a new tracker.
    /// </summary>
    internal RecordingActivityTracker(
        Func<double> elapsed,
        Func<bool> paused,
        bool saveTitle,
        bool saveUrl,
        Func<Source>? foreground = null,
        Func<Source, Task<string>>? readUrl = null)
    {
        this.elapsed = elapsed;
        this.paused = paused;
        this.saveTitle = saveTitle;
        this.saveUrl = saveUrl;
        // By default this reads the window handle, process name and title through Native.
        this.foreground = foreground ?? (Func<Source>)(() =>
        {
            var handle = Native.GetForegroundWindow();
            return new Source(handle, Native.ProcessName(handle), Native.Title(handle));
        });
        this.readUrl = readUrl ?? (Func<Source, Task<string>>)(source => BrowserUrlReader.ReadAsync(source.Handle, source.Title, source.App));
        // The tick handler does not wait for the previous sample to finish, so SampleAsync uses
        // the reading flag to reject overlapping ticks.
        timer.Tick += async (_, _) => await SampleAsync();
    }

    /// <summary>
    /// Immutable foreground source snapshot.
    /// </summary>
    internal sealed record Source(nint Handle, string App, string Title);

    /// <summary>
    /// Starts sampling.
    /// </summary>
    internal void Start()
    {
        timer.Start();
        // Takes an immediate sample instead of waiting for the first tick, and discards the
        // returned task.
        _ = SampleAsync();
    }

    /// <summary>
    /// Reads one foreground sample.
    /// </summary>
    internal async Task SampleAsync()
    {
        // The reading flag keeps at most one sample in flight while an earlier sample is still
        // awaiting its URL.
        if (stopped || reading || paused())
            return;
        reading = true;
        // Snapshots the generation so that a pause change or a stop during the await below
        // invalidates this sample.
        int version = generation;
        // The time is taken before the URL read, so the entry keeps the sample's start time. If
        // the read starts at 10.0 s and takes 0.8 s, the entry is still stamped at 10.0.
        double at = elapsed();
        try
        {
            Source source = foreground();
            if (source.Handle == nint.Zero || source.App.Equals("DorriTia", StringComparison.OrdinalIgnoreCase))
            {
                timeline.Break(at);
                return;
            }
            // When saveUrl is false, no read happens and the URL is empty.
            string url = saveUrl ? await readUrl(source) : "";
            if (stopped || paused() || version != generation)
                return;
            // A second foreground read confirms that the window and title did not change during
            // the URL read. If they did, the URL may belong to another page.
            Source latest = foreground();
            if (latest.Handle != source.Handle || latest.Title != source.Title)
            {
                timeline.Break(at);
                return;
            }
            // The title is stored as empty when saveTitle is false.
            timeline.Observe(at, source.App, saveTitle ? source.Title : "", url);
        }
        catch
        {
            // Any exception from foreground or readUrl ends as a break at the sample time and does
            // not escape to the timer handler.
            timeline.Break(at);
        }
        finally
        {
            // Runs on every early return too, so later ticks can sample again.
            reading = false;
        }
    }

    /// <summary>
    /// Breaks continuity at a pause boundary.
    /// </summary>
    internal void PauseChanged()
    {
        generation++;
        timeline.Break(elapsed());
    }

    /// <summary>
    /// Stops sampling and closes the final interval.
    /// </summary>
    internal List<RecordingActivityEntry> Stop(double? duration = null)
    {
        // Setting stopped before the timer stops makes any sample still pending return without
        // observing.
        stopped = true;
        generation++;
        timer.Stop();
        return timeline.Finish(duration ?? elapsed());
    }
}
