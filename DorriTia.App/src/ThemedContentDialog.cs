using Microsoft.UI.Xaml.Controls;

namespace DorriTia.App;

/// <summary>
/// A dialog in the app's theme rather than Windows': it opens in the current light or dark theme
/// and follows a theme switch while it is shown (Ui.SetTheme updates it at once).
/// </summary>
internal sealed class ThemedContentDialog : ContentDialog
{
    public ThemedContentDialog()
    {
        // Without the default style a code-built ContentDialog has no WinUI chrome.
        Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["DefaultContentDialogStyle"];
        Ui.UseTheme(this);
    }
}
