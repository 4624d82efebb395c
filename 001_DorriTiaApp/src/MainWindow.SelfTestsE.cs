using System.IO;
using DorriTia.Core;
using Microsoft.UI.Xaml;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// State shared by the popup timer checks of MainWindow.15.cs: the window that owns the popups,
    /// the saved sample capture they show, and the folder their screenshots go to.
    /// </summary>
    private sealed partial class fx
    {
        public MainWindow cfm = null!;
        public string capture = "";
        public string output = "";

        /// <summary>
        /// A record of the saved sample capture; inLibrary false stands for a capture that has not
        /// been saved to the library yet.
        /// </summary>
        internal ScreenshotRecord cfn(bool inLibrary)
        {
            using var image = System.Drawing.Image.FromFile(capture);
            return new ScreenshotRecord { FilePath = capture, Title = Path.GetFileName(capture), Width = image.Width, Height = image.Height, InLibrary = inLibrary };
        }
    }
}
