using System.Diagnostics;
using Microsoft.UI.Xaml.Controls;

namespace DorriTia.App;

/// <summary>
/// The checks of the capture-menu run (RunCaptureMenuDiagnostics): the menu checks are the
/// session closures CaptureMenuRun and WindowMenuChecks (MainWindow.AiProfileForms.cs, MainWindow.CaptureMenuSessionChecks.cs), the direct-source checks are
/// CaptureSourceChecks (MainWindow.CaptureMenuBuilder.cs); here each is handed the run's fixture windows.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// What the direct-source checks work on: this window, the fixture process and the capture
    /// menus built during the run (kept so their items stay alive).
    /// </summary>
    private sealed class CaptureMenuHarness
    {
        public MainWindow window = null!;
        public Process? fixture;
        public List<MenuFlyout> keptMenus = [];

        internal MenuFlyout CreateCaptureFlyout()
        {
            var menu = window.BuildCaptureMenu();
            keptMenus.Add(menu);
            return menu;
        }
    }

    sealed partial class CaptureSourceChecks
    {
        public CaptureMenuHarness harness = null!;
        public (nint, string) target, beta;
        public CaptureWindowChoice choice = null!;
    }

    private static string CaptureMenuOutput => Path.Combine(AppContext.BaseDirectory, "diagnostics", "capture-menu");

    private CaptureMenuRun CaptureMenuSession(List<MenuFlyout> keptMenus) => new() { window = this, keptMenus = keptMenus, results = [], output = CaptureMenuOutput };

    private CaptureSourceChecks SourceChecks((nint, string) target, (nint, string) beta, CaptureWindowChoice choice) => new()
    {
        harness = new CaptureMenuHarness { window = this, fixture = Process.GetProcessById((int)choice.ProcessId) },
        target = target, beta = beta, choice = choice
    };

    private Task CheckCaptureSubmenusAsync((nint, string) target, (nint, string) beta, CaptureWindowChoice choice) =>
        new WindowMenuChecks { target = target, beta = beta, choice = choice, session = CaptureMenuSession([]) }.windowMenu();

    private Task CheckMenuDispatchAsync((nint, string) target, (nint, string) beta, CaptureWindowChoice choice) =>
        new WindowMenuChecks { target = target, beta = beta, choice = choice, session = CaptureMenuSession([]) }.menuRouting();

    private Task CheckManualSelectorsAsync(List<MenuFlyout> keptMenus) => CaptureMenuSession(keptMenus).windowCaptures();

    private Task CheckDirectScreenshotAsync((nint, string) target, (nint, string) beta, CaptureWindowChoice choice) => SourceChecks(target, beta, choice).ModesAsync();

    private Task CheckDirectScrollingAsync((nint, string) target, (nint, string) beta, CaptureWindowChoice choice) => SourceChecks(target, beta, choice).DirectScrollAsync();

    private Task CheckDirectVideoAsync((nint, string) target, (nint, string) beta, CaptureWindowChoice choice) => SourceChecks(target, beta, choice).RecordingAsync();

    private Task CheckStaleSourcesAsync((nint, string) target, (nint, string) beta, CaptureWindowChoice choice) => SourceChecks(target, beta, choice).ClosedWindowAsync();

    private Task CheckTranslatedMenusAsync(List<MenuFlyout> keptMenus) => CaptureMenuSession(keptMenus).darkVideoMenu();
}
