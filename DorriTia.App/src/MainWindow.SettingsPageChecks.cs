/*
 * Provides settings-page helpers for MainWindow: a card-heading setter, a grid arranger that
 * switches form fields between one and two columns based on width, and self-test checks that drive
 * the settings page. The checks change mainWindow's settings and settingsDraft, switch tabs, edit
 * fields and press buttons. Each UI change is followed by awaiting Settle so layout catches up
 * before the Expect assertions run. CheckTab also saves screenshots into the output folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;

namespace DorriTia.App {
  public sealed partial class MainWindow : Window {
    /// <summary>
    /// Does nothing when index is past the end of cards or when the card's child is not a
    /// StackPanel.
    /// </summary>
    private void SetCardHeading(Border[] cards, int index, string title, string icon) { if (index < cards.Length && cards[index].Child is StackPanel s) CardHeading(s, title, icon); }

    /// <summary>
    /// Holds the layout state for one grid. OnGridSizeChanged is meant for the grid's SizeChanged
    /// event, so the layout is recalculated on each resize.
    /// </summary>
    private sealed class ResponsiveFields {
      public Grid grid;
      /// <summary>
      /// Starts as null, so the first Arrange always lays out the fields. Later calls return early
      /// unless the narrow or wide state has flipped.
      /// </summary>
      public bool? previous;
      public FrameworkElement[] fields;

      internal void Arrange() {
        var narrow = grid.ActualWidth < 580;
        if (previous == narrow) return;
        previous = narrow;
        grid.RowDefinitions.Clear();
        // Wide mode rounds half the field count up: 5 fields give (5+1)/2 = 3 rows.
        for (var row = 0; row < (narrow ? fields.Length : (fields.Length + 1) / 2); row++)
          grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < fields.Length; i++) {
          // Wide example: field 3 goes to row 1, column 1. Narrow puts it in row 3, spanning both
          // columns.
          Grid.SetRow(fields[i], narrow ? i : i / 2);
          Grid.SetColumn(fields[i], narrow ? 0 : i % 2);
          Grid.SetColumnSpan(fields[i], narrow ? 2 : 1);
          fields[i].VerticalAlignment = VerticalAlignment.Top;
        }
      }

      internal void OnGridSizeChanged(object sender, SizeChangedEventArgs e) {
        Arrange();
      }
    }

    private sealed partial class SettingsSelfTest {
      public MainWindow mainWindow;
      public string output;

      /// <summary>
      /// Checks three things: a field edit survives tab switches, the upload endpoint reaches
      /// settingsDraft, and the revert button makes the draft match the saved settings again. The
      /// language is set on both settings and l before BuildShell, so the header lookups below use
      /// the same localized strings as the built page.
      /// </summary>
      private async Task CheckRevert() {
        mainWindow.settings.Theme = "Light";
        mainWindow.settings.Language = "nl";
        mainWindow.l.Language = "nl";
        mainWindow.settingsDraft = null;
        mainWindow.BuildShell();
        mainWindow.SwitchSettingsTab("Storage");
        await mainWindow.Settle();
        // Single throws if no text box, or more than one, has this header, so a duplicated label
        // also fails the check.
        Descendants(mainWindow.mainHost).OfType<TextBox>().Single(c => object.Equals(c.Header, mainWindow.l["StorageFolder"])).Text = Path.Combine(output, "changed");
        mainWindow.SwitchSettingsTab("UploadSettings");
        await mainWindow.Settle();
        Descendants(mainWindow.mainHost).OfType<TextBox>().Single(c => object.Equals(c.Header, mainWindow.l["UploadEndpoint"])).Text = "https://uploads.example.com/api";
        mainWindow.SwitchSettingsTab("Storage");
        await mainWindow.Settle();
        Expect(Descendants(mainWindow.mainHost).OfType<TextBox>().Single(c => object.Equals(c.Header, mainWindow.l["StorageFolder"])).Text.EndsWith("changed"), "Tab switch discarded draft");
        Expect(mainWindow.settingsDraft.Upload.Endpoint == "https://uploads.example.com/api", "Upload collector lost draft");
        Press(Descendants(mainWindow.mainHost).OfType<Button>().Single(b => object.Equals(b.Tag, "settings-revert")));
        await mainWindow.Settle();
        Expect(mainWindow.settingsDraft.StorageFolder == mainWindow.settings.StorageFolder && mainWindow.settingsDraft.Upload.Endpoint == mainWindow.settings.Upload.Endpoint, "Revert failed");
      }

      private async Task CheckScrollPositionKept() {
        mainWindow.SwitchSettingsTab("Storage");
        await mainWindow.Settle();
        // Scrolls to offset 200 with animation disabled (the final true), so the new offset can be
        // read after one Settle.
        mainWindow.settingsScroll.ChangeView(null, 200, null, true);
        await mainWindow.Settle();
        var before = mainWindow.settingsScroll.VerticalOffset;
        // Confirms that the Storage tab is taller than the viewport. Otherwise the restored-offset
        // check below would pass trivially.
        Expect(before > 100, "Fixture not scrollable");
        mainWindow.SwitchSettingsTab("General");
        await mainWindow.Settle();
        mainWindow.SwitchSettingsTab("Storage");
        await mainWindow.Settle();
        // Allows less than 2 pixels of drift.
        Expect(Math.Abs(mainWindow.settingsScroll.VerticalOffset - before) < 2, "Tab scroll position lost");
      }

      private async Task CheckSavePersists() {
        mainWindow.SwitchSettingsTab("ScrollingSettings");
        await mainWindow.Settle();
        Descendants(mainWindow.mainHost).OfType<NumberBox>().Single(n => object.Equals(n.Header, mainWindow.l["ScrollDelay"])).Value = 650;
        Press(Descendants(mainWindow.mainHost).OfType<Button>().Single(b => object.Equals(b.Tag, "settings-save")));
        await mainWindow.Settle();
        // A fresh SettingsStore on the same Root reloads the stored data. This shows that Save
        // wrote the value out, not only kept it in memory.
        Expect(new SettingsStore(mainWindow.settingsStore.Root).Load().Scrolling.DelayMilliseconds == 650, "Save did not persist");
      }

      /// <summary>
      /// theme and language are used only in the screenshot names. They must match what the caller
      /// has already applied.
      /// </summary>
      private async Task CheckTab(string tab, string theme, string language) {
        mainWindow.SwitchSettingsTab(tab);
        await mainWindow.Settle();
        if (tab == "Shortcuts") {
          // Opens the first expander so its contents are included in the layout measurements.
          Descendants(mainWindow.mainHost).OfType<Expander>().First().IsExpanded = true;
          await mainWindow.Settle();
        }
        Expect(mainWindow.settingsScroll.ViewportHeight > 190, "Too little room for settings");
        Expect(mainWindow.settingsScroll.ScrollableWidth < 1, "Horizontal settings overflow");
        var save = Descendants(mainWindow.mainHost).OfType<Button>().Single(b => object.Equals(b.Tag, "settings-save"));
        var position = save.TransformToVisual(mainWindow.mainHost).TransformPoint(default);
        // Allows 1 pixel of rounding tolerance at the bottom edge.
        Expect(position.Y >= 0 && position.Y + save.ActualHeight <= mainWindow.mainHost.ActualHeight + 1, "Save button leaves window");
        Expect(Descendants(mainWindow.mainHost).OfType<Button>().Count(b => b.Tag is string k && k.StartsWith("settings-tab-")) == MainWindow.SettingsTabs.Length, "Navigation missing");
        // Fields with zero width or that are not visible are skipped, so they are not flagged as
        // clipped or narrow.
        var fields = Descendants(mainWindow.mainHost).OfType<Control>().Where(c => c is TextBox or NumberBox or ComboBox or PasswordBox).Where(c => c.ActualWidth > 0 && c.Visibility == Visibility.Visible);
        foreach (var field in fields) {
          var origin = field.TransformToVisual(mainWindow.mainHost).TransformPoint(default);
          Expect(origin.X >= -1 && origin.X + field.ActualWidth <= mainWindow.mainHost.ActualWidth + 1, "Field clipped horizontally: " + field.GetType().Name);
          Expect(field.ActualWidth >= 75, "Field too narrow");
        }
        await mainWindow.Capture(output, tab + "-" + theme + "-" + language);
        // Jumps to the bottom, without animation, for the second capture.
        mainWindow.settingsScroll.ChangeView(null, mainWindow.settingsScroll.ScrollableHeight, null, true);
        await mainWindow.Settle();
        await mainWindow.Capture(output, tab + "-bottom-" + theme + "-" + language);
      }
    }
  }
}
