/*
 * Writes redacted diagnostics into a Logs folder under the given root. The folder holds a
 * size-rotated app.log, one crash-<id>.log per reported incident, and an active-session.json
 * marker for the running session. Every public call goes through Safely, which takes the single
 * lock, creates the folder and swallows any exception, so logging never throws into callers.
 * BeginSession assigns the session id used in headers and report names. A marker still present at
 * the next BeginSession means the previous run never reached EndSession, and a crash report is
 * written for it unless one already exists.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DorriTia.Core;
public sealed class DiagnosticLog
{
    private readonly object gate = new();
    private readonly string version;
    private readonly int maxBytes;
    private string? sessionId;
    private bool fatal;
    public string Folder { get; }

    public DiagnosticLog(string root, string version, int maxBytes = 1024*1024)
    {
        Folder = Path.Combine(root, "Logs");
        this.version = version;
        // Values under 1024 bytes are raised to 1024.
        this.maxBytes = Math.Max(1024, maxBytes);
    }

    private void Safely(Action action)
    {
        // Monitor locks are re-entrant, so Fatal can call Report and Write, which enter Safely
        // again, on the same thread without deadlocking. Any failure, including a failed folder
        // creation, is dropped silently.
        try { lock (gate) { Directory.CreateDirectory(Folder); action(); } }
        catch { }
    }

    public static string Redact(string text)
    {
        // Replaces a quoted value that follows a secret-like key, keeping the key and separator:
        // "password": "abc" becomes "password": [REDACTED]. An unterminated quoted value is
        // redacted through to the end of the text.
        text = Regex.Replace(
            text,
            """(?i)((?:"|')?(?:api[_-]?key|(?:access[_-]?|refresh[_-]?|protected)?token|password|secret|authorization)(?:"|')?\s*[=:]\s*)(?:"(?:\\.|[^"\\])*(?:"|$)|'(?:\\.|[^'\\])*(?:'|$))""",
            "$1[REDACTED]");
        text = Regex.Replace(text, @"\bsk-[A-Za-z0-9_-]+", "[REDACTED]");
        text = Regex.Replace(text, @"(?i)(\bBearer\s+)\S+", "$1[REDACTED]");
        // The final pass covers unquoted values, stopping at whitespace, &, comma or semicolon:
        // token=abc&x=1 becomes token=[REDACTED]&x=1.
        return Regex.Replace(text, @"(?i)((?:api[_-]?key|password|token|secret)\s*[=:]\s*)[^\s&,;]+", "$1[REDACTED]");
    }

    private string Header(string source) => $"Time (UTC): {DateTimeOffset.UtcNow:O}\nSource: {source}\nApp version: {version}\nOS: {Environment.OSVersion}\n.NET: {Environment.Version}\nProcess: {Environment.ProcessId} ({(Environment.Is64BitProcess ? "x64" : "x86")})\nSession: {sessionId ?? "startup"}\n";
    /// <summary>
    /// Caps an entry at 65,536 characters before redaction and appends a marker after the cut.
    /// </summary>
    private static string Limit(string text) => text.Length <= 64 * 1024 ? text : text[..(64 * 1024)] + "\n[truncated]";

    public void Write(string source, Exception? exception = null)
    {
        Safely(() =>
        {
            var path = Path.Combine(Folder, "app.log");
            // Size is checked before appending, so app.log can exceed maxBytes by one entry.
            // Rotation shifts .4 to .5 down through .1 to .2, overwriting .5, then moves app.log
            // to .1, which keeps at most five older files.
            if (File.Exists(path) && new FileInfo(path).Length >= maxBytes)
            {
                for (var i = 4; i >= 1; i--)
                {
                    var old = path + "." + i;
                    if (File.Exists(old)) File.Move(old, path + "." + (i + 1), true);
                }
                File.Move(path, path + ".1", true);
            }
            // A null exception adds nothing, leaving just the header.
            File.AppendAllText(path, Redact(Limit(Header(source) + exception?.ToString())) + "\n", Encoding.UTF8);
        });
    }

    public void Report(string id, string source, string details, DateTime? occurredUtc = null) => Safely(() =>
    {
        // Characters other than letters, digits, underscore and hyphen become underscores, so the
        // id cannot add path separators: a/b becomes a_b.
        id = Regex.Replace(id, @"[^a-zA-Z0-9_-]", "_");
        // FileMode.Create replaces an earlier report with the same id.
        using (var stream = new FileStream(Path.Combine(Folder, "crash-" + id + ".log"), FileMode.Create, FileAccess.Write, FileShare.Read))
        {
            var bytes = Encoding.UTF8.GetBytes(Redact(Limit(Header(source) + "\n" + details)));
            stream.Write(bytes);
            stream.Flush(true);
        }
        // Backdating the write time lets the pruning below order reports by when they occurred.
        if (occurredUtc is { } date) File.SetLastWriteTimeUtc(Path.Combine(Folder, "crash-" + id + ".log"), date);
        // Keeps the 20 newest reports by last write time and deletes the rest.
        foreach (var file in new DirectoryInfo(Folder).GetFiles("crash-*.log").OrderByDescending(static f => f.LastWriteTimeUtc).Skip(20)) file.Delete();
    });

    public void Fatal(string source, Exception exception)
    {
        Safely(() =>
        {
            // Set first so EndSession leaves the marker in place. The next BeginSession then finds
            // this session's crash report and does not add a second one.
            fatal = true;
            // Without a session, the report id is startup- plus the process id.
            Report(sessionId ?? "startup-" + Environment.ProcessId, source, exception.ToString());
            Write(source, exception);
        });
    }

    public void BeginSession() => Safely(() =>
    {
        var marker = Path.Combine(Folder, "active-session.json");
        if (File.Exists(marker))
        {
            try
            {
                var previous = JsonSerializer.Deserialize<Session>(File.ReadAllText(marker));
                // Nothing is reported when a crash file for the previous id already exists, as
                // after Fatal.
                if (previous is not null && !File.Exists(Path.Combine(Folder, "crash-" + previous.Id + ".log")))
                    Report(previous.Id, "Unexpected termination detected on next startup",
                        $"Previous version: {previous.Version}\nPrevious PID: {previous.Pid}\nStarted (UTC): {previous.Started:O}\nThe previous session did not finish normally. Possible causes include a native crash, forced termination or shutdown. This marker alone cannot identify the cause or provide a stack trace. Check Windows crash reports in this folder.\n");
            }
            catch (Exception ex) { Write("Unreadable previous session marker", ex); }
        }
        // The id is a UTC timestamp plus a GUID without hyphens, which the id sanitizing in Report
        // leaves unchanged.
        sessionId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(marker, JsonSerializer.Serialize(new Session(sessionId, version, Environment.ProcessId, DateTimeOffset.UtcNow)));
        Write("Session started");
    });

    public void EndSession() => Safely(() =>
    {
        if (sessionId is null || fatal) return;
        Write("Session closed normally");
        // Deleting the marker is what tells the next BeginSession that this run ended normally.
        File.Delete(Path.Combine(Folder, "active-session.json"));
        sessionId = null;
    });

    private sealed record Session(string Id, string Version, int Pid, DateTimeOffset Started);
}
