/*
 * Drives the naming settings page through self-test checks. Each Verify method finds controls in
 * mainHost by element name, localized header or automation name, changes them, and waits with
 * Stabilize. It then calls Check against three things: the visible controls, the in-memory
 * settings, and what settingsStore loads back. Screenshots of the scrolled-to naming card go to
 * NamingOutput. After saving rejected input, the invalid-input checks put the text boxes back to
 * the saved values, and the locale/theme matrix ends by rebuilding the shell in Dutch with the
 * light theme.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    /// <summary>Where the naming checks leave their screenshots (the naming self-test's folder).</summary>
    private static readonly string NamingOutput = Path.Combine(AppContext.BaseDirectory, "diagnostics", "naming");

    /// <summary>Lets layout, bindings and expanders settle before a check reads the controls.</summary>
    private async Task Stabilize()
    {
        // Layout runs once before and once after the delay, so content that appears during the
        // wait, such as an expanded Expander, is measured before the next lookup.
        root.UpdateLayout();
        await Task.Delay(150);
        root.UpdateLayout();
    }

    /// <summary>A naming field on the page, by its element name or, failing that, its localized header.</summary>
    private TextBox FindTextBox(string key) =>
        Descendants(mainHost).OfType<TextBox>().Single(t => t.Name == key || (t.Name.Length == 0 && Equals(t.Header, l[key])));

    private async Task VerifyNamingAtCompactSizeAsync()
    {
        // The page scroller is taken as the first ScrollViewer whose content is a StackPanel.
        var scroller = Descendants(mainHost).OfType<ScrollViewer>().First(s => s.Content is StackPanel);
        // Transforming the card's origin into the scroller content's coordinates gives the card's
        // vertical distance from the top of the scrollable content.
        var offset = Descendants(mainHost).OfType<Border>().Single(b => b.Name == "NamingCard").TransformToVisual((UIElement)scroller.Content).TransformPoint(default);
        // Passing true disables the scroll animation, so the offset is applied before Stabilize
        // returns and the screenshot sees it.
        scroller.ChangeView(null, offset.Y, null, true);
        await Stabilize();
    }
    private async Task VerifyAllTokensAndVariablesAsync()
    {
        // The image pattern field must start out showing the default pattern.
        Check(FindTextBox("NamingImage").Text == "YYYYMMdd hhmmss", "Default not shown");
        FindTextBox("NamingImage").Text = "YYYYMMdd hhmmss - {app} - {width}x{height}";
        await Stabilize();
        // The check expects the live preview, filled with its sample values, to end in "msedge -
        // 1920x1080.png".
        Check(Descendants(mainHost).OfType<TextBlock>().Any(t => t.Text.Contains("msedge - 1920x1080.png")), "Live preview missing");
        // The video pattern field is edited only after the separate-video switch is turned on.
        Descendants(mainHost).OfType<ToggleSwitch>().Single(t => Equals(t.Header, l["NamingSeparateVideo"])).IsOn = true;
        FindTextBox("NamingVideo").Text = "{kind} {date} {time} {width}x{height}";
        // Prefix and suffix live in the advanced expander, so it is opened and layout is settled
        // before they are searched for.
        Descendants(mainHost).OfType<Expander>().Single(e => Equals(e.Header, l["NamingAdvanced"])).IsExpanded = true;
        await Stabilize();
        FindTextBox("NamingPrefix").Text = "Test_"; FindTextBox("NamingSuffix").Text = "_done";
        Descendants(mainHost).OfType<ComboBox>().Single(c => Equals(c.Header, l["NamingFolders"])).SelectedIndex = 3;
        Descendants(mainHost).OfType<ToggleSwitch>().Single(t => Equals(t.Header, l["NamingUtc"])).IsOn = true;
        Invoke(Descendants(mainHost).OfType<Button>().Single(b => AutomationProperties.GetName(b) == l["Save"]));
        await Stabilize();
        var saved = settingsStore.Load();
        // The check expects combo index 3 to persist as the "day" date-folder mode.
        Check(saved.FileNaming.Prefix == "Test_" && saved.FileNaming.Suffix == "_done" &&
            saved.FileNaming.Utc && saved.FileNaming.DateFolders == "day" && saved.FileNaming.SeparateVideoPattern &&
            saved.FileNaming.ImagePattern.Contains("{app}"), "Naming preferences not persisted");
        await VerifyNamingAtCompactSizeAsync();
        await CaptureSelfTestWindowAsync(NamingOutput, hwnd, "naming-settings");
    }
    private async Task VerifyNamingHelpAsync()
    {
        Invoke(Descendants(mainHost).OfType<Button>().Single(b => AutomationProperties.GetName(b) == l["NamingHelp"]));
        await Stabilize();
        Check(namingHelpDialog is not null, "Help did not open");
        var labels = Descendants(namingHelpDialog).OfType<TextBlock>().Select(t => t.Text).ToList();
        Check(FileNaming.Variables.All(v => labels.Contains("{" + v + "}")), "Help omits variables");
        await CaptureSelfTestWindowAsync(NamingOutput, hwnd, "naming-help");
        namingHelpDialog!.Hide();
        await Stabilize();
    }
    private async Task VerifyFolderTemplatesAsync()
    {
        Descendants(mainHost).OfType<ComboBox>().Single(c => Equals(c.Header, l["NamingFolders"])).SelectedIndex = 4;
        FindTextBox("NamingFolderPattern").Text = "YYYY/Kwartaal {quarter}/MM/{kind}";
        await SaveSettingsDraftAsync();
        await Stabilize();
        // The check expects combo index 4 to persist as "custom". The pattern is read from disk,
        // and the mode from in-memory settings.
        Check(settingsStore.Load().FileNaming.FolderPattern == "YYYY/Kwartaal {quarter}/MM/{kind}" &&
            settings.FileNaming.DateFolders == "custom", "Custom folders not persisted");
        await VerifyNamingAtCompactSizeAsync();
        await CaptureSelfTestWindowAsync(NamingOutput, hwnd, "nested-folders");
        // A pattern that climbs out of the output folder must be refused, so the in-memory pattern
        // has to stay at the previous value.
        FindTextBox("NamingFolderPattern").Text = "../outside";
        await SaveSettingsDraftAsync();
        Check(settings.FileNaming.FolderPattern == "YYYY/Kwartaal {quarter}/MM/{kind}", "Traversal pattern saved");
        // The field is reset to the stored pattern so the refused text does not linger in the
        // draft.
        FindTextBox("NamingFolderPattern").Text = settings.FileNaming.FolderPattern;
    }
    private async Task VerifyInvalidPatternAsync()
    {
        var before = settings.FileNaming.ImagePattern;
        FindTextBox("NamingImage").Text = "{unknown}";
        await Stabilize();
        // Inline validation must show the localized invalid-variable message before anything is
        // saved.
        Check(Descendants(mainHost).OfType<TextBlock>().Any(t => t.Text == l["NamingInvalidVariable"]), "Inline validation absent");
        await SaveSettingsDraftAsync();
        // Both the in-memory and the stored image pattern must keep their earlier value.
        Check(settings.FileNaming.ImagePattern == before && settingsStore.Load().FileNaming.ImagePattern == before, "Invalid pattern saved");
        FindTextBox("NamingImage").Text = before;
    }
    private async Task VerifyNamingMatrixAsync()
    {
        _ = AppWindow.Position;
        foreach (var locale in new[] { "nl", "de", "fr" })
        {
            foreach (var theme in new[] { "Light", "Dark" })
            {
                // The localizer's language is switched together with the settings, so the l[...]
                // lookups in the checks match the rebuilt labels.
                settings.Language = locale; settings.Theme = theme; this.l.Language = locale;
                // The draft is reset from settings and the shell is rebuilt for each locale and
                // theme pair, at a fixed 1280x900 size.
                settingsDraft = Clone(settings); BuildShell(); AppWindow.Resize(new(1280, 900)); await Stabilize();
                await VerifyNamingAtCompactSizeAsync(); await CaptureSelfTestWindowAsync(NamingOutput, hwnd, $"naming-{locale}-{theme.ToLowerInvariant()}");
                // At this size the image field must stay wider than 300 pixels, and the help
                // button must still be present.
                Check(FindTextBox("NamingImage").ActualWidth > 300 && Descendants(mainHost).OfType<Button>().Any(b => AutomationProperties.GetName(b) == l["NamingHelp"]), "Naming fields missing at compact size");
            }
        }
        // Puts the window back to Dutch and the light theme after the six combinations.
        settings.Language = "nl"; settings.Theme = "Light"; l.Language = "nl"; settingsDraft = Clone(settings); BuildShell();
    }
}
