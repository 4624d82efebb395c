using DorriTia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DorriTia.App;

/// <summary>
/// Members the settings design and account self-tests call that no other file provides.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Calls visit on node and every element below it in the visual tree, parents first.
    /// </summary>
    private static void Walk(DependencyObject node, Action<DependencyObject> visit)
    {
        foreach (var item in Ui.Descendants(node)) visit(item);
    }

    /// <summary>
    /// Measures element at its current width with unlimited height, so DesiredSize holds the
    /// height its content needs.
    /// </summary>
    private static void Measure(FrameworkElement element) => element.Measure(new Windows.Foundation.Size(element.ActualWidth, double.PositiveInfinity));

    /// <summary>
    /// The first element under root (root included) whose Tag is tag, or null when there is none.
    /// </summary>
    private static FrameworkElement? FindByTag(DependencyObject root, string tag) => Ui.Descendants(root).OfType<FrameworkElement>().FirstOrDefault(element => Equals(element.Tag, tag));

    // ---- Account diagnostics (RunAccountDiagnostics in MainWindow.Accounts.cs) ----

    /// <summary>
    /// The first button in tree whose content, automation name or any text inside it is text;
    /// First throws when there is none.
    /// </summary>
    private static Button ButtonWithText(IEnumerable<DependencyObject> tree, string text) =>
        tree.OfType<Button>().First(button => Equals(button.Content, text) || AutomationProperties.GetName(button) == text || Ui.Descendants(button).OfType<TextBlock>().Any(block => block.Text == text));

    /// <summary>The first button in tree whose content is the string content.</summary>
    private static Button ButtonWithContent(IEnumerable<DependencyObject> tree, string content) =>
        tree.OfType<Button>().First(button => Equals(button.Content, content));

    /// <summary>The first text block in tree that shows text.</summary>
    private static TextBlock TextWithText(IEnumerable<DependencyObject> tree, string text) =>
        tree.OfType<TextBlock>().First(block => block.Text == text);

    /// <summary>The first element of type T under node, node included.</summary>
    private static T Visual<T>(DependencyObject node) => Visual(node).OfType<T>().First();

    /// <summary>
    /// Types text into the text box headed header: in the open account dialog when there is one,
    /// otherwise on the window.
    /// </summary>
    private void SetText(string header, string text) =>
        Ui.Descendants(accountDialog?.Content as DependencyObject ?? root).OfType<TextBox>().First(box => Equals(box.Header, header)).Text = text;

    /// <summary>Resizes the window to width × height device-independent pixels.</summary>
    private void Resize(int width, int height)
    {
        var scale = Native.GetDpiForWindow(hwnd) / 96d;
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(width * scale), (int)(height * scale)));
    }

    /// <summary>
    /// Checks the accounts page in the dark theme: the welcome card for the tab marker (welcome) or
    /// a text reading marker is shown, its cards use the theme's surfaces, and every action button
    /// is visible.
    /// </summary>
    private async Task AssertDarkAccount(string marker, bool welcome)
    {
        Ui.SetTheme("Dark"); Ui.UseTheme(root); BuildShell();
        await WaitLayoutAsync();
        var items = Ui.Descendants(mainHost).ToList();
        Require(welcome ? accountTab == marker && items.OfType<Border>().Any(border => Equals(border.Tag, "account-welcome")) : items.OfType<TextBlock>().Any(text => text.Text == marker), "The account page does not show " + marker + ".");
        Require(items.OfType<Border>().Where(border => Equals(border.Tag, "account-welcome")).All(border => border.Background is not SolidColorBrush { Color: { R: > 200, G: > 200, B: > 200 } }), "An account card keeps a light surface in the dark theme.");
        Require(items.OfType<Button>().All(button => button.Visibility == Visibility.Collapsed || button.ActualWidth > 0 && button.Opacity > 0), "An account action is not visible.");
    }

    /// <summary>A copy of source with change applied, leaving source as it is.</summary>
    private static AppSettings With(AppSettings source, Action<AppSettings> change)
    {
        var copy = Clone(source);
        change(copy);
        return copy;
    }
}
