using System.Diagnostics;
using Microsoft.UI.Xaml.Controls;

namespace DorriTia.App;

/// <summary>
/// Members the capture-menu, browser, button and AI diagnostic runs call that no other file
/// provides.
/// </summary>
public sealed partial class MainWindow
{
    // The AI diagnostics' fixture: key box, fake endpoint, analysis options, model-list request
    // count, the two test folders and the source image (read by the checks in MainWindow.AiFilingChecks.cs).
    private PasswordBox key = null!;
    private AiFixtureHandler handler = null!;
    private AppSettings options = null!;
    private int loads;
    private string rootId = "", manualId = "", image = "";

    // The self-test run's output folder, its Windows Forms fixture window and a sample capture
    // file (read by the smoke checks in MainWindow.CaptureSmokeTests.cs and the diagnostics of MainWindow.VideoDiagnostics.cs).
    private string output = "", capture = "";
    private System.Windows.Forms.Form fixture = null!;

    /// <summary>
    /// Runs one named check and records it in results as passed, or as failed with the exception,
    /// so a failing check does not stop the checks after it.
    /// </summary>
    private static async Task Check(List<object> results, string name, Func<Task> check)
    {
        try { await check(); results.Add(new { Name = name, Passed = true }); }
        catch (Exception exception) { App.Log(exception); results.Add(new { Name = name, Passed = false, Details = exception.ToString() }); }
    }

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Starts the browser on url in its own profile folder, so the run never touches the user's
    /// browser profile and skips first-run pages. Chromium browsers hand a second start with the
    /// same profile to the running process, which opens the address in a new window.
    /// </summary>
    private static ProcessStartInfo CreateBrowserStart(string browser, string profile, string url)
    {
        var start = new ProcessStartInfo(browser) { UseShellExecute = false };
        var arguments = Path.GetFileNameWithoutExtension(browser).Equals("firefox", StringComparison.OrdinalIgnoreCase)
            ? new[] { "-no-remote", "-profile", profile, "-new-window", url }
            : new[] { "--user-data-dir=" + profile, "--no-first-run", "--no-default-browser-check", "--new-window", url };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>
    /// Keeps a copy of a pending capture's image in the output folder, because the pending file
    /// is deleted right after the check.
    /// </summary>
    private static void CopyVisualDiagnostics(ScreenshotRecord record, string output)
    {
        if (!File.Exists(record.FilePath)) return;
        File.Copy(record.FilePath, Path.Combine(output, "capture-" + record.AppName + "-" + Path.GetFileName(record.FilePath)), true);
    }

    /// <summary>
    /// The text in the current language of the translation whose English text is english; the
    /// English text itself when no translation has it.
    /// </summary>
    private string Tr(string english)
    {
        var en = new Localizer("en");
        var key = l.Keys.FirstOrDefault(k => en[k] == english);
        return key is null ? english : l[key];
    }

    /// <summary>
    /// The pointer-over background Ui.Button gives a button with this background: the accent
    /// (also the darker accent of accent buttons) turns to its hover shade, any other surface to the light hover surface.
    /// </summary>
    private static Windows.UI.Color Hover(Windows.UI.Color background) =>
        Ui.RawBrush(background == Ui.RawBrush(Ui.Accent).Color || background == Ui.RawBrush(Ui.AccentDark).Color ? Ui.AccentHover : "EFF5FB").Color;

    /// <summary>
    /// Lower-case file name from a check name: letters and digits kept, every other run of
    /// characters becomes one hyphen ("Screenshot toolbar: Normal" gives "screenshot-toolbar-normal").
    /// </summary>
    private static string Slug(string name) => Regex.Replace(name.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+", "-").Trim('-');

    /// <summary>
    /// Where the capture of one button state goes: the states folder, apart from the overview
    /// panels.
    /// </summary>
    private static string Other(string slug) => Path.Combine("states", slug);

    /// <summary>
    /// Saves the window as name.png in the button diagnostics folder.
    /// </summary>
    private static async Task SavePanel(nint window, string name)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "diagnostics", "buttons", name + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await WindowCapture.SaveAsync(window, file, false);
    }

    /// <summary>
    /// Opens a settings tab and waits for its page to be laid out.
    /// </summary>
    private async Task NavigateAsync(string tab)
    {
        SwitchSettingsTab(tab);
        await WaitLayoutAsync();
    }

    /// <summary>
    /// Scrolls the settings element tagged section into view; throws when the page has none.
    /// </summary>
    private async Task ShowSectionAsync(string section)
    {
        Descendants(mainHost).OfType<FrameworkElement>().First(e => Equals(e.Tag, section)).StartBringIntoView();
        await WaitLayoutAsync();
    }

    /// <summary>
    /// Clicks the button, toggle or expander that shows text, through its automation peer, and
    /// waits for the layout; throws when no such control is under host.
    /// </summary>
    private async Task ClickTextAsync(DependencyObject host, string text)
    {
        var label = Descendants(host).OfType<TextBlock>().First(t => t.Text == text);
        DependencyObject? control = label;
        while (control is not null && control is not ButtonBase && control is not Expander) control = VisualTreeHelper.GetParent(control);
        switch (control)
        {
            case Button button: ClickButton(button); break;
            case ToggleButton toggle: toggle.IsChecked = toggle.IsChecked != true; break;
            case ButtonBase other: ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.CreatePeerForElement(other).GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke(); break;
            case Expander expander: expander.IsExpanded = !expander.IsExpanded; break;
            default: throw new Exception("No control shows " + text);
        }
        await WaitLayoutAsync();
    }

    /// <summary>
    /// The combo boxes on the open settings page.
    /// </summary>
    private IEnumerable<ComboBox> GetBodyComboBoxes() => Descendants(mainHost).OfType<ComboBox>();

    /// <summary>
    /// The settings navigation offers General and Storage as two tabs of their own, and the
    /// General page shows its options directly, not folded into an expander.
    /// </summary>
    private async Task AssertSettingsTabsAsync()
    {
        await NavigateAsync("General");
        var tabs = Descendants(root).OfType<Button>().Select(b => Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(b)).ToList();
        Require(tabs.Contains(l["General"]) && tabs.Contains(l["Storage"]), "General and Storage are not separate tabs");
        Require(!Descendants(mainHost).OfType<Expander>().Any(), "General settings still fold options into an expander");
    }

    /// <summary>
    /// Typing an API key starts no model request at once, but one after the debounce, and the
    /// models it finds fill the model picker.
    /// </summary>
    private async Task AssertAiEntryModelAsync()
    {
        var before = loads;
        key.Password = "entry-test-key";
        await Task.Delay(50);
        Require(loads == before, "Models requested before the key entry settled");
        await WaitForUiAsync(() => loads > before, 5000);
        await WaitForUiAsync(() => aiModelPicker.ItemsSource is IEnumerable<ModelChoice> choices && choices.Any(c => c.Id == "gemini-2.5-pro"), 5000);
    }

    /// <summary>
    /// At a compact window width the AI folder context field is still laid out inside the
    /// window; the window size is restored afterwards.
    /// </summary>
    private async Task AssertAiFolderMobileAsync()
    {
        var size = AppWindow.Size;
        try
        {
            Resize(560, 800);
            await NavigateAsync("AiSettings");
            var context = Descendants(mainHost).OfType<TextBox>().Single(t => Equals(t.Header, l["AiFolderContext"]));
            context.StartBringIntoView();
            await WaitLayoutAsync();
            var left = context.TransformToVisual(root).TransformPoint(default).X;
            Require(context.ActualWidth > 0 && left >= 0 && left + context.ActualWidth <= root.ActualWidth, "AI folder options leave the compact window");
        }
        finally { AppWindow.Resize(size); }
    }
}
