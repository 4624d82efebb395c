using Microsoft.UI.Xaml;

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
}
