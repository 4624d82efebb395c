/*
 * Builds a time-ordered log of the app, window title and web address seen during a recording.
 * Callers feed samples to Observe: a sample matching the open entry extends it, and any other
 * sample closes it through Break and opens a new entry. Finish closes the last entry and returns
 * copies clipped to the recording length. SearchText flattens entries into lookup text.
 */
namespace DorriTia.Core;

public sealed class RecordingActivityEntry
{
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public string AppName { get; set; } = "";
    public string WindowTitle { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class RecordingActivityTimeline
{
    public const int MaximumEntries = 15_000;
    private readonly List<RecordingActivityEntry> entries = [];
    private RecordingActivityEntry? current;
    public IReadOnlyList<RecordingActivityEntry> Entries => entries;

    public void Observe(double seconds, string? app, string? title, string? url)
    {
        if (!double.IsFinite(seconds) || seconds < 0) return;
        // Samples that arrive late are moved forward to the end of the last entry. For example, a
        // sample at 10.5 after an entry ending at 12.0 is treated as 12.0, so entries never go
        // backwards in time.
        seconds = Math.Max(seconds, entries.Count == 0 ? 0 : entries[^1].EndSeconds);
        app = Limit(app, 256);
        title = Limit(title, 1_024);
        // Only absolute http or https addresses of up to 4,096 characters are kept. Any other
        // address becomes empty.
        url = Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" && url!.Length <= 4_096 ? url : "";
        if (current is not null && current.AppName == app && current.WindowTitle == title && current.Url == url)
        {
            current.EndSeconds = seconds;
            return;
        }
        Break(seconds);
        // The previous entry is closed even when this sample is blank or the 15,000-entry cap is
        // reached. No new entry opens in either case.
        if (app.Length + title.Length + url.Length == 0 || entries.Count >= MaximumEntries) return;
        current = new RecordingActivityEntry { StartSeconds = seconds, EndSeconds = seconds, AppName = app, WindowTitle = title, Url = url ?? "" };
        entries.Add(current);
    }

    public void Break(double seconds)
    {
        // A non-finite time or an earlier time only closes the entry and never shortens it.
        if (current is not null && double.IsFinite(seconds)) current.EndSeconds = Math.Max(current.EndSeconds, seconds);
        current = null;
    }

    public List<RecordingActivityEntry> Finish(double duration)
    {
        duration = double.IsFinite(duration) ? Math.Max(0, duration) : 0;
        Break(duration);
        // Times are clipped to the duration. With a duration of 30, an entry from 28 to 35 becomes
        // 28 to 30, and one from 40 to 45 becomes 30 to 30.
        return entries.Select(e => new RecordingActivityEntry { StartSeconds = Math.Min(e.StartSeconds, duration), EndSeconds = Math.Min(e.EndSeconds, duration), AppName = e.AppName, WindowTitle = e.WindowTitle, Url = e.Url }).Where(e => e.StartSeconds <= e.EndSeconds).ToList();
    }

    /// <summary>
    /// Non-blank names, titles and addresses are joined by newlines, with duplicates listed once.
    /// </summary>
    public static string SearchText(IEnumerable<RecordingActivityEntry> entries) => string.Join('\n', entries.SelectMany(e => new[] { e.AppName, e.WindowTitle, e.Url }).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
    private static string Limit(string? text, int maximum) => text is null ? "" : text.Length <= maximum ? text : text[..maximum];
}

public sealed class RecordingProfile
{
    /// <summary>
    /// Defaults to a new GUID written as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public RecordingSettings Options { get; set; } = new();
}
