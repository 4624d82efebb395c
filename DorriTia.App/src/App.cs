/*
 * Starts the desktop app as a single instance per sign-in session and runs either a diagnostics
 * routine or normal argument handling. OnLaunched builds a named mutex. For the localization and
 * cloud test modes, the mutex name is made unique to the test profile folder. If another process
 * already owns the name, that instance is brought forward and this one exits. Otherwise
 * diagnostics, brand resources and background crash-report import are set up before the main
 * window opens. At most one command-line switch decides what that window runs.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Navigation;
using System.Diagnostics;
using DorriTia.Core;
using System.Windows.Forms;

namespace DorriTia.App;
public partial class App : Microsoft.UI.Xaml.Application
{
    /// <summary>
    /// The single main window, created only after this process wins the instance mutex.
    /// </summary>
    private MainWindow? window;
    /// <summary>
    /// Kept in a field so this process keeps holding the instance mutex while the app runs.
    /// </summary>
    private Mutex? mutex;

    public App()
    {
        // Unhandled WinUI exceptions are written as fatal. Handled errors go through Log instead.
        UnhandledException += (_, e) => Program.Diagnostics.Fatal("WinUI unhandled exception", e.Exception);
        InitializeComponent();
        // App.xaml declares no resources, so the WinUI control styles and theme resources are
        // merged here; code-built controls and dialogs have no templates without them.
        Resources.MergedDictionaries.Add(new Microsoft.UI.Xaml.Controls.XamlControlsResources());
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Turns on visual styles for any Windows Forms UI this process shows.
        System.Windows.Forms.Application.EnableVisualStyles();
        // The Local\ prefix scopes the mutex to the current Windows session, so each signed-in
        // user can run one instance.
        var namespaceValue = "Local\\DorriTia.Desktop";
        var dataPath = Environment.GetEnvironmentVariable("DORRITIA_DATA_DIR");
        // Set by the Mutex constructor: true only when this process created the name and so owns
        // it.
        bool numExtension;
        if (Environment.GetCommandLineArgs().Contains("--localization-test"))
        {
            var value2 = System.IO.Path.Combine(AppContext.BaseDirectory, "diagnostics", "localization", "profile");
            // Localization test mode runs only when the data directory is exactly the
            // diagnostics/localization/profile folder under the app directory, compared
            // case-insensitively. Any other or missing path exits at once.
            if (string.IsNullOrEmpty(dataPath) || !System.IO.Path.GetFullPath(dataPath).Equals(value2, StringComparison.OrdinalIgnoreCase))
            {
                Exit();
                return;
            }

            // Upper-casing before hashing makes paths that differ only in case give the same mutex
            // name, matching the case-insensitive check. The suffix is the first 16 hex
            // characters, which is 8 bytes of the SHA-256 digest.
            namespaceValue += ".LocalizationTest." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(dataPath).ToUpperInvariant()))).Substring(0, 16);
        }
        // Unlike localization mode, a cloud test with a wrong or missing profile path does not
        // exit. It keeps the plain mutex name and continues.
        if (Environment.GetCommandLineArgs().Contains("--cloud-test") && !string.IsNullOrEmpty(dataPath)
            && System.IO.Path.GetFullPath(dataPath).Equals(System.IO.Path.Combine(AppContext.BaseDirectory, "diagnostics", "cloud", "profile"), StringComparison.OrdinalIgnoreCase))
        {
            var fullPath2 = System.IO.Path.GetFullPath(dataPath);
            namespaceValue += ".CloudTest." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(fullPath2.ToUpperInvariant()))).Substring(0, 16);
        }

        // Requests initial ownership, so the first process holds the mutex from here on.
        mutex = new Mutex(true, namespaceValue, out numExtension);
        if (!numExtension)
        {
            // Every other process named DorriTia is asked to restore its window before this
            // duplicate exits.
            foreach (var process in System.Diagnostics.Process.GetProcessesByName("DorriTia"))
            {
                if (process.Id != Environment.ProcessId)
                {
                    Native.RestoreExistingApp(process.Id);
                }
            }

            Exit();
            return;
        }

        Program.Diagnostics.BeginSession();
        Ui.InstallBrandResources(this.Resources);
        // Crash-report import runs on the thread pool so it does not delay opening the window.
        Task.Run(Program.ImportWindowsCrashReports);
        window = new MainWindow();
        window.Activate();
        // Only the first matching switch in this chain runs. For example, with both --self-test
        // and --media-test, only RunDiagnostics runs.
        if (Environment.GetCommandLineArgs().Contains("--localization-test"))
        {
            window.RunLocalizationDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--cloud-test"))
        {
            window.RunCloudDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--crash-log-ui-test"))
        {
            window.RunCrashLogDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--settings-design-test"))
        {
            window.RunSettingsDesignDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--browser-storage-test"))
        {
            window.RunBrowserDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--scale-test"))
        {
            window.RunScaleDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--recording-test-test"))
        {
            window.RunRecordingTestDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--capture-menu-test"))
        {
            window.RunCaptureMenuDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--naming-test"))
        {
            window.RunNamingDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--ai-profiles-test"))
        {
            window.RunAiProfileDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Any((string a) => a == "--theme-test" || a == "--theme-restart-test"))
        {
            window.RunThemeDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--buttons-test"))
        {
            window.RunButtonDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--layout-test"))
        {
            // The layout check runs asynchronously and is not awaited, so launch returns while it
            // is still running.
            _ = window.RunLayoutChecksAsync();
        }
        else if (Environment.GetCommandLineArgs().Contains("--ai-test"))
        {
            window.RunAiDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--profiles-test"))
        {
            window.RunRecordingProfileDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--accounts-test"))
        {
            window.RunAccountDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--editors-test"))
        {
            window.RunEditorDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Any((string a) => a == "--files-test" || a == "--files-ui-test"))
        {
            window.RunMediaFileDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--self-test"))
        {
            window.RunDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--taskbar-test"))
        {
            window.RunTaskbarDiagnostics();
        }
        else if (Environment.GetCommandLineArgs().Contains("--media-test"))
        {
            window.RunMediaDiagnostics();
        }
        else
        {
            // Skip(1) drops the executable path, which GetCommandLineArgs places first.
            window.HandleArguments(Environment.GetCommandLineArgs().Skip(1).ToArray());
        }
    }

    /// <summary>
    /// Records an error that was caught and handled, as opposed to the fatal path wired in the
    /// constructor.
    /// </summary>
    public static void Log(Exception ex)
    {
        Program.Diagnostics.Write("Handled application error", ex);
    }
}
