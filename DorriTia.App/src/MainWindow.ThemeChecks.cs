/*
 * Runs a self-test inside the main window that is chosen by a mode string, and writes the results
 * as JSON. Each named check runs through a local wrapper that records a pass or a failure with its
 * exception text. The checks cover button contrast across themes and visual states, saving and
 * restoring a theme, the theme after switching accounts, dark styling of the video editor,
 * recording controls and tray menu, and whether the window stays reachable with the tray icon off.
 * Screenshots are taken after short delays so that rendering can settle.
 */
using Brush = Microsoft.UI.Xaml.Media.Brush;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ScreenRecorderLib;
using DorriTia.Core;
using Control = Microsoft.UI.Xaml.Controls.Control;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using Windows.System;
using WinRT.Interop;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Runs the self-test named by mode. Screenshots are written to the folder in
    /// DORRITIA_OUTPUT, or to the fixed default when that variable is unset.
    /// </summary>
    private async Task Harness(string mode)
    {
        var results = new List<object>();
        var output = Environment.GetEnvironmentVariable("DORRITIA_OUTPUT") ?? @"C:\Temp\DorriTiaImages";
        // Catches every exception from the check, records it with the check name and logs it, and
        // never rethrows, so later checks in the same mode still run.
        async Task Test(string name, Func<Task> test)
        {
            try
            {
                await test();
                results.Add(new { name, pass = true });
            }
            catch (Exception exception)
            {
                results.Add(new { name, pass = false, error = exception.ToString() });
                App.Log(exception);
            }
        }
        // The half-second delay lets layout and theme changes render before capture; the file is
        // created or truncated before the capture writes to it.
        async Task Shot(nint window, string name)
        {
            await Task.Delay(500);
            var path = Path.Combine(output, name + ".png");
            File.WriteAllBytes(path, []);
            await WindowCapture.SaveAsync(window, path, false);
        }
        // Applies the theme, then calls the instance method SaveSettingsAsync by reflection with
        // the argument false, searching both public and non-public members. If the lookup finds
        // nothing, Invoke on null throws, and the surrounding Test records that as a failure.
        async Task Save(string theme)
        {
            await ApplyAsync(theme);
            global::System.Reflection.MethodInfo info = typeof(MainWindow)
                .GetMethod("SaveSettingsAsync", global::System
                    .Reflection
                    .BindingFlags
                    .Public | global::System.Reflection.BindingFlags
                    .NonPublic | global::System.Reflection.BindingFlags
                    .Instance)!;
            await (Task)info.Invoke(this, [false])!;
        }
        if (mode == "Settings")
        {
            await Test("Themas op alle instellingen-knoppen en states", async () =>
            {
                // Buttons are rebuilt for each theme so that their templates pick up the brushes
                // of the theme just set.
                var stack = Ui.Stack(12);
                mainHost.Child = stack;
                foreach (var themeName in new[] { "Light", "Dark" })
                {
                    Ui.SetTheme(themeName);
                    stack.Children.Clear();
                    var buttons = new[]
                    {
                        Ui.Button("Opslaan", () => { }, "check", accent: true),
                        Ui.Button("Kopiëren", () => { }, "copy"),
                        Ui.Button("Delen", () => { }, "share", blueText: true),
                        Ui.IconButton("settings", "Instellingen", () => { }),
                    };
                    foreach (var button in buttons) stack.Children.Add(button);
                    await Task.Delay(150);
                    foreach (var state in new[] { "Normal", "PointerOver", "Pressed", "Disabled" })
                    {
                        foreach (var button in buttons)
                        {
                            // Only the Disabled state turns IsEnabled off; the other three states
                            // keep the button enabled so that GoToState is not overridden by the
                            // disabled look.
                            button.IsEnabled = state != "Disabled";
                            Expect(VisualStateManager.GoToState(button, state, false), "Missing state");
                            await Task.Delay(30);
                            // Takes the first ContentPresenter with a solid background as the
                            // surface colour; if there is none, First throws and the check fails.
                            var background = Descendants(button).OfType<ContentPresenter>().Select(p => p.Background).OfType<SolidColorBrush>().First().Color;
                            // Text needs a contrast of at least 4.5 and strokes and icons at least
                            // 3; elements of other kinds map to a null brush and are skipped, as
                            // are brushes that are not solid.
                            foreach (var element in Descendants((DependencyObject)button.Content))
                            {
                                (Brush?, double) pair = element switch
                                {
                                    TextBlock t => (t.Foreground, 4.5),
                                    Microsoft.UI.Xaml.Shapes.Path p => (p.Stroke, 3),
                                    FontIcon i => (i.Foreground, 3),
                                    _ => (null, 0)
                                };
                                if (pair.Item1 is SolidColorBrush foreground)
                                {
                                    Expect(Contrast(foreground.Color, background) >= pair.Item2, $"{themeName} {state}: {element.GetType().Name} contrast too low");
                                }
                            }
                        }
                    }
                }
            });
        }
        if (mode == "SaveThemeLoad")
        {
            // Switches to the already active account first, so the checks start from that
            // account's loaded settings and window state.
            await SwitchAccountAsync(accountIndex.ActiveId);
            await Test("Licht thema opslaan", async () =>
            {
                await Save("Light");
                Expect(root.ActualTheme == ElementTheme.Light && !Ui.Dark, "Light not applied");
                await Shot(hwnd, "settings-light");
            });
            await Test("Donker thema opslaan", async () =>
            {
                await Save("Dark");
                Expect(root.ActualTheme == ElementTheme.Dark && Ui.Dark, "Dark was not applied");
                await Shot(hwnd, "settings-dark");
            });
            await Test("Automatisch thema volgt Windows", async () =>
            {
                await Save("Auto");
                // Auto must resolve to the current Windows mode. Saving Dark afterwards leaves the
                // state that the next check expects.
                Expect(Ui.Dark == Ui.WindowsDark, "Saved auto differs from Windows");
                await Save("Dark");
            });
            await Test("Thema blijft na herstart", async () =>
            {
                await Task.Delay(700);
                // After the pause, the loaded setting, the Ui flag and the root's actual theme
                // must all still say Dark.
                Expect(settings.Theme == "Dark" && Ui.Dark && root.ActualTheme == ElementTheme.Dark, "Theme lost on restart");
            });
        }
        if (mode == "AccountSwitch")
        {
            await Test("Account-wissel volgt de persoonlijke context", async () =>
            {
                await Save("Dark");
                var originalId = accountIndex.ActiveId;
                // Reuses the test account if an account with that name exists, otherwise creates
                // it with Light settings.
                var account = accountIndex.Accounts.FirstOrDefault(a => a.Name == "Theme light account")
                    ?? accountStore.Create(accountIndex, "Theme light account", "personal", new AppSettings
                    {
                        Theme = "Light",
                        Language = "nl",
                        Shortcuts = []
                    }, false, "nl");
                // Forces Theme to Light on disk even for a reused account, in case an earlier run
                // changed it.
                var lightSettings = new SettingsStore(accountStore.AccountRoot(account.Id)).Load();
                lightSettings.Theme = "Light";
                new SettingsStore(accountStore.AccountRoot(account.Id)).Save(lightSettings);
                // Clears the pending settings draft and its collector so that no unsaved draft is
                // carried into the account switch.
                settingsDraft = null;
                collectSettingsDraft = null;
                Exception? switchFailure = null;
                try
                {
                    Expect(await SwitchAccountAsync(account.Id), "Account switch cancelled");
                    await Shot(hwnd, "account-light");
                    Expect(!Ui.Dark && root.ActualTheme == ElementTheme.Light, "Account did not apply light theme");
                }
                catch (Exception exception)
                {
                    // If this best-effort verification fails, still return to the
                    // original account and persist its dark setting before reporting.
                    switchFailure = exception;
                }
                // Runs whether or not the light-account checks failed, so the harness never stays
                // on the test account.
                await SwitchAccountAsync(originalId);
                if (switchFailure is not null)
                {
                    // Rethrows with the original stack trace preserved, so Test logs where the
                    // failure actually happened.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(switchFailure).Throw();
                }
                Expect(Ui.Dark && settings.Theme == "Dark", "Original account lost dark preference");
            });
        }
        if (mode == "Editor")
        {
            await Test("Video-editor volgt donker thema", async () =>
            {
                var probe = Path.Combine(output, "fixture.mp4");
                // Uses ffmpeg to generate a one-second white clip at 640x360 and 15 fps, as a
                // fixture the editor can open.
                await MediaTools.RunAsync("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i", "color=white:size=640x360:rate=15", "-t", "1", "-c:v", "libopenh264", probe]);
                Ui.SetTheme("Dark");
                var editor = new VideoEditor(probe, await MediaTools.ProbeAsync(probe), output, l, _ => Task.CompletedTask);
                editor.Activate();
                try
                {
                    await Task.Delay(500);
                    Expect(((FrameworkElement)editor.Content).ActualTheme == ElementTheme.Dark, "Video editor is light");
                    await Shot(WindowNative.GetWindowHandle(editor), "video-editor-dark");
                    // Single throws if the Caption expander is missing or duplicated; this lookup
                    // and the Color one inside it match headers by their localized text.
                    var caption = Descendants(editor.Content).OfType<Expander>().Single(expander => Equals(expander.Header, l["Caption"]));
                    var wrapper = (StackPanel)caption.Content;
                    var color = wrapper.Children.OfType<Expander>().Single(expander => Equals(expander.Header, l["Color"]));
                    var colorPicker = (ColorPicker)color.Content;
                    // The caption colour is a user choice: it must stay white in Dark, and must
                    // still be white after a live switch to Light.
                    Expect(colorPicker.Color == Colors.White, "Theme recolored caption color");
                    Ui.SetTheme("Light");
                    Expect(colorPicker.Color == Colors.White, "Live theme recolored caption");
                }
                finally
                {
                    // Closes the editor window even when a check throws, so it does not outlive
                    // the test.
                    editor.Close();
                }
            });
        }
        if (mode == "Recording")
        {
            await Test("Opnamebediening volgt thema", async () =>
            {
                Ui.SetTheme("Dark");
                var selection = new RecordingSettings();
                var controls = new RecordingControl(l, selection, () => { }, () => { }, "");
                controls.Activate();
                try
                {
                    await Task.Delay(250);
                    Expect(((FrameworkElement)controls.Content).ActualTheme == ElementTheme.Dark, "Recording controls are light");
                    var nativeWindow = WindowNative.GetWindowHandle(controls);
                    // Turns off capture exclusion for this window, because otherwise the
                    // screenshot would not include it.
                    Recorder.SetExcludeFromCapture(nativeWindow, false);
                    await Shot(nativeWindow, "recording-dark");
                    Ui.SetTheme("Light");
                    // After a live switch this checks RequestedTheme, the value the controls set
                    // on their content, rather than the resolved ActualTheme.
                    Expect(((FrameworkElement)controls.Content).RequestedTheme == ElementTheme.Light, "Recording controls didn't follow live switch");
                }
                finally
                {
                    // Finish runs even on failure so the recording control window is torn down.
                    controls.Finish();
                }
            });
        }
        if (mode == "Tray")
        {
            await Test("Tray-menu donker", () =>
            {
                Ui.SetTheme("Dark");
                using TrayMenu tray = new(96);
                tray.AddHeading("DorriTia", "\uE722");
                tray.AddAction("Library", "Screenshots openen", "\uE8A5", () => { });
                tray.AddAction("Exit", "Afsluiten", "\uE7E8", () => { }, "", true);
                tray.LayoutRows();
                // Renders the menu off screen into a bitmap of its own laid-out size, which
                // LayoutRows has just computed.
                using var img = new System.Drawing.Bitmap(tray.Width, tray.Height);
                tray.DrawToBitmap(img, new(0, 0, img.Width, img.Height));
                img.Save(Path.Combine(output, "tray-dark.png"));
                // Uses the red channel of one pixel near the top-left corner as a proxy for a dark
                // background: below 100 counts as dark.
                Expect(img.GetPixel(15, 15).R < 100, "Tray background is light");
                return Task.CompletedTask;
            });
        }
        // These steps run outside Test, so a failed Require propagates to the caller instead of
        // being recorded, and the results list stays empty for this mode.
        if (mode == "TrayIcon")
        {
            // With the tray icon off but minimize-to-tray on, closing the window must not hide the
            // app. It must leave no tray, the window visible but minimized, and the window still
            // shown in switchers.
            async Task FinishStartupTrayAsync()
            {
                await RequireTaskbarfulSettings();
                settings.ShowTrayIcon = false;
                settings.MinimizeWindowToTray = true;
                SetupTray();
                Native.SendMessage(hwnd, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                await Task.Delay(250);
                Require(tray is null && Native.IsWindowVisible(hwnd) && Native.IsIconic(hwnd) && AppWindow.IsShownInSwitchers, "Tray disabled but app became inaccessible");
            }
            // Puts the taskbar and tray options back to fixed values, rebuilds the tray and shows
            // the main window again.
            async Task RestoreTaskbarOptionAsync()
            {
                settings.ShowTaskbarIcon = true;
                settings.ShowTrayIcon = true;
                settings.KeepTaskbarIconInBackground = false;
                settings.MinimizeWindowToTray = false;
                settings.MinimizeToTray = true;
                SetupTray();
                ShowMain();
                await Task.Delay(250);
            }
            await FinishStartupTrayAsync();
            await RestoreTaskbarOptionAsync();
        }
        // The modes exclude one another, so whichever branch ran, the results are written here once.
        var json = JsonSerializer.Serialize(results);
        // Each mode writes its own file, results-<mode>.json, and replaces any earlier file of
        // that name.
        File.WriteAllText(Path.Combine(output, "results-" + mode + ".json"), json);
    }
}
