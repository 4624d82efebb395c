using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace DorriTia.App;

/// <summary>
/// Helpers the recording, profile and menu self-tests call on the window itself.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// The button under parent whose automation name is the translation of key; Single throws when
    /// it is missing or appears twice.
    /// </summary>
    private Button FindButton(DependencyObject parent, string key) => Descendants(parent).OfType<Button>().Single(b => AutomationProperties.GetName(b) == l[key]);

    /// <summary>
    /// Opens the optional video controls of the test dialog and picks the test length in seconds.
    /// </summary>
    private async Task SettleDialogAsync(RecordingTestDialog dialog, int seconds)
    {
        dialog.RecordingOptions.IsExpanded = true;
        await Task.Delay(200);
        Descendants(dialog).OfType<ComboBox>().Single(c => AutomationProperties.GetName(c) == l["TestDuration"]).SelectedItem = seconds;
    }

    /// <summary>
    /// Saves a screenshot of the window as name.png in the run's output folder. The self-tests only
    /// run with the settings store in the "profile" folder under that output folder.
    /// </summary>
    private async Task Shot(string name)
    {
        await Task.Delay(300);
        var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsStore.Root))!, name + ".png");
        // Empties the file first, so an earlier shot with the same name is never judged again.
        File.WriteAllBytes(path, []);
        await WindowCapture.SaveAsync(hwnd, path, false);
    }

    /// <summary>
    /// Closes the recording test dialog and waits until TestRecordingAsync has released it.
    /// </summary>
    private async Task RecordingTestDialogCloseAsync()
    {
        recordingTestDialog?.Hide();
        await WaitForAsync(() => recordingTestDialog is null, 15000);
        await Task.Delay(200);
    }
}
