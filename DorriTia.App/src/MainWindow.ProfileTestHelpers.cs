using System.IO;
using DorriTia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// State shared by the popup timer checks of MainWindow.PopupAutoCloseChecks.cs: the window that owns the popups,
    /// the saved sample capture they show, and the folder their screenshots go to.
    /// </summary>
    private sealed partial class PopupTimerChecks
    {
        public MainWindow window = null!;
        public string capture = "";
        public string output = "";

        /// <summary>
        /// A record of the saved sample capture; inLibrary false stands for a capture that has not
        /// been saved to the library yet.
        /// </summary>
        internal ScreenshotRecord SampleRecord(bool inLibrary)
        {
            using var image = System.Drawing.Image.FromFile(capture);
            return new ScreenshotRecord { FilePath = capture, Title = Path.GetFileName(capture), Width = image.Width, Height = image.Height, InLibrary = inLibrary };
        }
    }

    /// <summary>
    /// Finds elements of this window for the recording-profile checks of MainWindow.RecordingProfiles.cs.
    /// </summary>
    private UiProbe UiTree => new(this);

    private sealed class UiProbe(MainWindow window)
    {
        /// <summary>The first element under root, in tree order, that matches.</summary>
        internal DependencyObject? Find(DependencyObject root, Func<DependencyObject, bool> match) => Descendants(root).FirstOrDefault(match);

        /// <summary>
        /// The control whose x:Name is key or whose automation name is the text of key; where
        /// several carry it, the first enabled one, else the first.
        /// </summary>
        internal Control? FirstEnabled(string key)
        {
            var matches = Descendants(window.Content).OfType<Control>().Where(c => c.Name == key || AutomationProperties.GetName(c) == window.l[key]).ToList();
            return matches.FirstOrDefault(c => c.IsEnabled) ?? matches.FirstOrDefault();
        }
    }

    private static string automationName(DependencyObject element) => AutomationProperties.GetName(element);

    /// <summary>
    /// Shows the editor of one shortcut in a dialog and returns while it is open; its save button
    /// adds the shortcut to the settings draft.
    /// </summary>
    private void ShowShortcutEditor(ShortcutBinding binding)
    {
        var body = Ui.Stack(12);
        body.Children.Add(ShortcutEditor(binding));
        var dialog = new ThemedContentDialog { XamlRoot = root.XamlRoot, Title = l["Shortcut"], Content = body, CloseButtonText = l["Cancel"] };
        body.Children.Add(Ui.Button(l["SaveShortcutAction"], () =>
        {
            settingsDraft.Shortcuts ??= [];
            if (!settingsDraft.Shortcuts.Contains(binding)) settingsDraft.Shortcuts.Add(binding);
            dialog.Hide();
        }, "check", true));
        Run(async () => await dialog.ShowAsync());
    }

    /// <summary>Opens the settings dialog of one capture method and returns while it is open.</summary>
    private void ShowMethodOptionsDialog(string mode) => Run(() => ShowCaptureMethodSettingsAsync(mode));

    /// <summary>
    /// Shows the settings in another language; the fields on screen are kept in the draft first.
    /// </summary>
    private void SelectLanguage(string language)
    {
        collectSettingsDraft?.Invoke();
        settingsDraft.Language = l.Language = language;
        BuildShell();
    }

    /// <summary>
    /// Starts a screen recording with a recording profile ("$default" follows the default
    /// profile) into the storage folder as id.mp4, without the control bar or the library, and
    /// returns the id; RunRecordingOperationAsync("StopVideo") ends it.
    /// </summary>
    private async Task<string> StartRecordingAsync(AppSettings options, string profileId)
    {
        var id = Guid.NewGuid().ToString("N");
        var session = new VideoRecorder();
        recording = session;
        try
        {
            await session.StartAsync(Path.Combine(options.StorageFolder, id + ".mp4"), 0,
                System.Windows.Forms.Screen.FromHandle(Native.GetForegroundWindow()).Bounds, RecordingProfileStore.Resolve(options, "recordScreen", profileId));
        }
        catch { recording = null; session.Dispose(); throw; }
        return id;
    }

    /// <summary>
    /// Runs a recording operation by name. StopVideo stops the recording and waits until its file
    /// is written.
    /// </summary>
    private async Task RunRecordingOperationAsync(string name)
    {
        switch (name)
        {
            case "StopVideo":
                if (recording is not { } session) return;
                session.Stop();
                try { await session.Completion; }
                finally { session.Dispose(); if (recording == session) recording = null; }
                break;
            default: throw new ArgumentOutOfRangeException(nameof(name), name, null);
        }
    }
}
