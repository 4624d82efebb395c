/*
 * Tests check that the crash log reports a session that never ended when the next session begins,
 * that a clean close leaves no report, and that a fatal error's message is reported without a
 * secret value it carried. Each test creates DiagnosticLog instances on one temporary folder and
 * calls BeginSession; a clean run calls EndSession before another instance begins.
 */
namespace DorriTia.Core.Tests;

/// <summary>
/// The crash log the crash switches of the program write (--diagnostic-test-managed, -thread,
/// -abrupt) and the General settings page points to.
/// </summary>
public class DiagnosticLogTests
{
    /// <summary>
    /// Reports are read from the log's own Folder, not from the folder passed to the constructor.
    /// </summary>
    static string[] Reports(DiagnosticLog log) => Directory.GetFiles(log.Folder, "crash-*.log");

    [Fact]
    public void ASessionThatNeverClosedIsReportedOnTheNextStart()
    {
        using var dir = new TempDir();
        // This instance never calls EndSession, so its session is still open when the next
        // instance, with another version string, begins.
        new DiagnosticLog(dir.Path, "1.0").BeginSession();

        var next = new DiagnosticLog(dir.Path, "1.1");
        next.BeginSession();

        Assert.Contains("Unexpected termination", File.ReadAllText(Assert.Single(Reports(next))));
    }

    [Fact]
    public void ANormalCloseLeavesNothingToReport()
    {
        using var dir = new TempDir();
        var first = new DiagnosticLog(dir.Path, "1.0");
        first.BeginSession();
        first.EndSession();

        var next = new DiagnosticLog(dir.Path, "1.0");
        next.BeginSession();

        Assert.Empty(Reports(next));
    }

    [Fact]
    public void AFatalErrorIsReportedOnceWithoutItsSecrets()
    {
        using var dir = new TempDir();
        var log = new DiagnosticLog(dir.Path, "1.0");
        log.BeginSession();
        log.Fatal("Application entry point", new InvalidOperationException("Deliberate crash with api_key=\"sk-secret123\""));
        log.EndSession();

        // A new instance begins after the clean EndSession; Assert.Single then shows that only the
        // Fatal call produced a report.
        new DiagnosticLog(dir.Path, "1.0").BeginSession();

        var report = File.ReadAllText(Assert.Single(Reports(log)));
        Assert.Contains("Deliberate crash", report);
        // The message text must survive while the value given after api_key= must not.
        Assert.DoesNotContain("sk-secret123", report);
    }
}
