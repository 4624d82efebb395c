/*
 * Builds the folder list on the Folders page and runs a layout self-check that renders the window
 * to an image. RenderFolders rebuilds folderRows from library.Folders() on every call. It shows
 * either the children of currentFolderId or, when the search box has text, every folder whose name
 * or path matches. Each row opens its folder on click, and real folders also get add, rename,
 * move, share and delete actions. RunLayoutDiagnostics draws fake screenshots with DrawFixture and
 * ingests them into a "Diagnostics" folder. It then opens that folder with a search term, renders
 * mainHost to a PNG in the temp directory and opens the file.
 */
using Color = System.Drawing.Color;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DorriTia.Core;
using WinForms = System.Windows.Forms;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    private void RenderFolders()
    {
        // Returns early when the row container has not been built yet or another page is showing,
        // so calling this from anywhere does nothing off the Folders page.
        if (folderRows is null || page != "Folders") return;
        // Rows are rebuilt from scratch on each call rather than updated in place.
        folderRows.Children.Clear();
        var all = library.Folders();
        // A null currentFolderId means the top level, which lists folders whose ParentId is the
        // empty string.
        var parent = currentFolderId ?? "";
        var term = search.Text.Trim();
        var folders = all.Where(f => f.ParentId == parent).ToList();
        // A search term replaces the child filter and searches every folder at any depth, by name
        // or by FolderPath text. For example, "shot" finds a nested "Screenshots" folder while the
        // top level is shown.
        if (term.Length > 0) folders = all.Where(f => f.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) || FolderPath(f, all).Contains(term, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // Contains with an empty term is true for any string, so without a search the Unfiled
        // entry always appears at the top level; with a search it appears only if its label
        // matches.
        if (currentFolderId is null && l["Unfiled"].Contains(term, StringComparison.CurrentCultureIgnoreCase))
        {
            var counts = library.Counts(new LibraryFilter("", false, false, "", null, "", "", "", 0, null, 0));
            var unfiledVideos = counts.Videos;
            // The pseudo-folder uses the empty Id, which the Length check below uses to skip the
            // action buttons. Index 0 puts it first in the list.
            folders.Insert(0, new ScreenshotFolder("", l["Unfiled"], counts.Total, "", 0, counts.Total, unfiledVideos, unfiledVideos));
        }
        foreach (var folder in folders)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var stack = new Grid { ColumnSpacing = 14 };
            stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            stack.ColumnDefinitions.Add(new ColumnDefinition());
            stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Ui.Place(stack, new Border { Child = Ui.Icon("folder", 22, "278DBC"), Width = 42, Height = 42, Background = Ui.Brush("E7F2FF"), CornerRadius = new CornerRadius(10) }, 0, 0);
            var details = Ui.Stack(5);
            details.Children.Add(Ui.SingleLine(term.Length > 0 ? FolderPath(folder, all) : folder.Name, 14, "172033", true));
            WrapPanel folderStatsRow()
            {
                var stats = new WrapPanel { Gap = 16 };
                void MediaStat(string icon, string text)
                {
                    var item = Ui.Stack(5, Orientation.Horizontal);
                    item.Children.Add(Ui.Icon(icon, 14, "738196"));
                    item.Children.Add(Ui.Text(text, 12, "738196"));
                    stats.Children.Add(item);
                }
                // The screenshot count is TotalCount minus TotalVideoCount. For example, 10 items
                // that are all videos show only the video stat, while an empty folder (0 and 0)
                // still shows the screenshot stat with 0.
                if (folder.TotalCount > folder.TotalVideoCount || folder.TotalVideoCount == 0) MediaStat("image", FolderCountLabel(folder.TotalCount - folder.TotalVideoCount, "Screenshot", "Screenshots"));
                if (folder.TotalVideoCount > 0) MediaStat("video", FolderCountLabel(folder.TotalVideoCount, "Video", "Videos"));
                var subfolderStat = Ui.Stack(5, Orientation.Horizontal);
                subfolderStat.Children.Add(Ui.Icon("folder", 14, "738196"));
                subfolderStat.Children.Add(Ui.Text(FolderCountLabel(folder.SubfolderCount, "Subfolder", "Subfolders"), 12, "738196"));
                stats.Children.Add(subfolderStat);
                return stats;
            }
            // The top level gets the icon stats panel; inside a folder the same counts appear as
            // one compact text line.
            if (currentFolderId is null) details.Children.Add(folderStatsRow());
            else details.Children.Add(Ui.SingleLine(MediaCountLabel(folder.TotalCount - folder.TotalVideoCount, folder.TotalVideoCount, false) + " · " + FolderCountLabel(folder.SubfolderCount, "Subfolder", "Subfolders"), 12, "738196"));
            Ui.Place(stack, details, 0, 1);
            Ui.Place(stack, Ui.Text("›", 23, "738196"), 0, 2);
            var hex = new Button { Content = stack, MinHeight = 60, Padding = new Thickness(4, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = Ui.Brush("FFFFFF"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8) };
            // Clearing the search before Refresh is needed, because a leftover term would replace
            // the child listing of the folder just opened.
            hex.Click += (_, _) => { currentFolderId = folder.Id; search.Text = ""; Refresh(); };
            // The accessible name combines the folder name, media counts and subfolder count, so
            // screen readers hear what the visual stats show.
            Ui.Name(hex, folder.Name + ", " + MediaCountLabel(folder.TotalCount - folder.TotalVideoCount, folder.TotalVideoCount, false) + ", " + folder.SubfolderCount + " " + l["Subfolders"]);
            ToolTipService.SetToolTip(hex, FolderPath(folder, all) + "\n" + l["FolderCountsHint"]);
            Ui.Place(row, hex, 0, 0);
            // Only real folders get actions; the Unfiled entry has an empty Id.
            if (folder.Id.Length > 0)
            {
                var actions = Ui.Stack(4, Orientation.Horizontal);
                var add = Ui.IconButton("plus", l["AddSubfolder"] + ": " + folder.Name, () => _ = CreateFolderAsync(folder.Id), 32);
                add.Tag = "add-subfolder:" + folder.Id;
                actions.Children.Add(add);
                // This button's own click action is empty; the flyout attached below supplies its
                // commands.
                var menu = Ui.IconButton("more", l["Edit"] + ": " + folder.Name, () => { }, 32);
                var flyout = new MenuFlyout();
                var addItem = new MenuFlyoutItem { Text = l["AddSubfolder"] }; addItem.Click += async (_, _) => await CreateFolderAsync(folder.Id); flyout.Items.Add(addItem);
                var rename = new MenuFlyoutItem { Text = l["Rename"] }; rename.Click += async (_, _) => await EditFolderAsync(folder.ParentId, folder); flyout.Items.Add(rename);
                var move = new MenuFlyoutItem { Text = l["MoveToFolder"] }; move.Click += (_, _) => Run(() => MoveFolderAsync(folder)); flyout.Items.Add(move);
                var share = new MenuFlyoutItem { Text = l["CloudShare"] }; share.Click += async (_, _) => await ShareFolderAsync(folder); flyout.Items.Add(share);
                flyout.Items.Add(new MenuFlyoutSeparator());
                var delete = new MenuFlyoutItem { Text = l["DeleteFolder"] }; delete.Click += async (_, _) => await DeleteFolderAsync(folder); flyout.Items.Add(delete);
                menu.Flyout = flyout; actions.Children.Add(menu);
                Ui.Place(row, actions, 0, 1);
            }
            var rowCard = Ui.Card(row, new Thickness(10, 5, 10, 5));
            // Inside a folder the cards have a fixed width of 380; at the top level they keep
            // their default width.
            if (currentFolderId != null) rowCard.Width = 380;
            folderRows.Children.Add(rowCard);
        }
        // The empty-list message depends on whether a search term is active.
        if (folders.Count == 0) folderRows.Children.Add(Ui.Text(term.Length > 0 ? l["NoResults"] : l["NoSubfolders"], 13, "738196"));
        if (subfolderSection is not null)
        {
            subfolderSection.Header = l["Subfolders"] + " · " + folders.Count;
            // The subfolder section is hidden while the Unfiled entry (Id "") is open.
            subfolderSection.Visibility = currentFolderId == "" ? Visibility.Collapsed : Visibility.Visible;
        }
        // At the top level the count shows every folder in the library, not only the ones listed.
        if (currentFolderId is null) count.Text = FolderCountLabel(all.Count, "Folder", "Folders");
    }
    internal async void RunLayoutDiagnostics()
    {
        var dir = Path.Combine(Path.GetTempPath(), "DorriTiaLayoutDiagnostics");
        Directory.CreateDirectory(dir);
        // Fixture files from earlier runs are deleted so each run starts from a fresh set.
        foreach (var file in Directory.EnumerateFiles(dir, "diagnostic-shot*.png")) File.Delete(file);
        string firstPath = Path.Combine(dir, "diagnostic-shot.png"); DrawFixture(firstPath, "Home", 0);
        var ingest = new CoreIngestService(library);
        // The folder is found or created first, so the list read after it holds it.
        var folderId = library.ResolveAiFolderPath("", ["Diagnostics"], true, 1);
        var folder = library.Folders().Single(f => f.Id == folderId);
        var firstShot = ingest.IngestImage(firstPath, folder.Id, new[] { "diagnostic", "first" });
        // The same file is ingested a second time with a "duplicate" tag, so the folder holds two
        // shots from one source.
        var duplicateShot = ingest.IngestImage(firstPath, folder.Id, new[] { "diagnostic", "duplicate" });
        // Runs for i = 2 to 48 and adds 47 fixtures: even numbers get "Analytics", odd numbers
        // "Projects". For example, i = 2 writes diagnostic-shot-02.png with the Analytics title.
        for (int i = 2; i <= 48; i++)
        {
            var path = Path.Combine(dir, $"diagnostic-shot-{i:00}.png");
            DrawFixture(path, i % 2 == 0 ? "Analytics" : "Projects", i);
            ingest.IngestImage(path, folder.Id, new[] { "diagnostic", i % 2 == 0 ? "analytics" : "projects" });
        }
        // Uses the same path as the first shot, so the file is overwritten with new content
        // (variant 99) and ingested again.
        var modified = Path.Combine(dir, "diagnostic-shot.png");
        DrawFixture(modified, "Modified duplicate source", 99);
        var modifiedShot = ingest.IngestImage(modified, folder.Id, new[] { "diagnostic", "modified-duplicate" });
        // The annotations are drawn into the modified shot: a shadowless text label and a redaction box.
        using (var annotated = ImageEditing.Render(new ImageProject { Source = modified, Edits = [new() { Tool = "Text", Points = [new(120, 430)], Text = "Verify layout after annotation update", Size = 28, Color = "#D70000" }, new() { Tool = "Redact", Points = [new(260, 630), new(480, 665)] }] })) annotated.Save(modified, ImageFormat.Png);
        // Enrichment for the three tracked shots and the folder finishes before the view switches
        // to them.
        await ingest.EnrichIdsAsync(new[] { firstShot.Id, duplicateShot.Id, modifiedShot.Id, folder.Id });
        var outPath = Path.Combine(dir, "DorriTia-layout.png");
        // The one-second wait gives the rebuilt page time to settle before it is captured.
        currentFolderId = folder.Id; this.page = "Folders"; BuildLibrary(); search.Text = "diagnostic"; await Task.Delay(1000);
        var page = mainHost;
        // The page is measured and arranged by hand at the render size before RenderAsync.
        page.Measure(new Windows.Foundation.Size(1000, 800)); page.Arrange(new Windows.Foundation.Rect(0,0,1000,800)); page.UpdateLayout();
        var target = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        // RenderTargetBitmap returns premultiplied BGRA bytes, which match the byte layout of
        // Format32bppPArgb, so the buffer can be copied without conversion.
        await target.RenderAsync(page, 1000, 800); var px = (await target.GetPixelsAsync()).ToArray();
        using var bmp = new Bitmap(1000, 800, PixelFormat.Format32bppPArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, 1000, 800), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        // The copy length is the smaller of the rendered buffer and the bitmap's locked area, so
        // the copy never writes past the locked buffer if the render comes back at another size.
        // At 1000×800 both are 3,200,000 bytes.
        Marshal.Copy(px, 0, data.Scan0, Math.Min(px.Length, Math.Abs(data.Stride) * 800)); bmp.UnlockBits(data); bmp.Save(outPath, ImageFormat.Png);
        // Any failure to open the image is ignored; the PNG stays saved on disk either way.
        try { Process.Start(new ProcessStartInfo(outPath) { UseShellExecute = true }); } catch { }
    }
    /// <summary>
    /// Draws a 1200×800 dashboard-style picture. Only the title and the line chart change between
    /// calls; the chart shifts down 2 px per variant, so variant 99 moves it 198 px.
    /// </summary>
    private static void DrawFixture(string path, string title, int variant)
    {
        using var bmp = new Bitmap(1200, 800); using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Color.FromArgb(246, 248, 252));
        using var title38 = new Font("Segoe UI", 22, FontStyle.Regular, GraphicsUnit.Pixel);
        using var headline = new Font("Segoe UI", 36, FontStyle.Bold, GraphicsUnit.Pixel);
        using var small = new Font("Segoe UI", 15, FontStyle.Regular, GraphicsUnit.Pixel);
        using var ink = new SolidBrush(Color.FromArgb(30, 42, 62));
        using var blue = new SolidBrush(Color.FromArgb(0, 120, 212));
        using var muted = new SolidBrush(Color.FromArgb(122, 139, 158));
        g.FillRectangle(Brushes.White, 0, 0, 1200, 60); g.DrawString("●  ●  ●     example.com / " + title, small, muted, 20, 18);
        g.FillRectangle(Brushes.White, 0, 62, 220, 738); g.DrawString("Acme", headline, ink, 25, 90);
        // The first menu item is drawn in blue and the rest in muted grey, 75 px apart starting at
        // y 180.
        foreach (var (item,i) in new[]{"Dashboard","Analytics","Projects","Team","Settings"}.Select((x,i)=>(x,i))) g.DrawString(item, title38, i == 0 ? blue : muted, 26, 180 + i * 75);
        g.DrawString(title, headline, ink, 260, 105);
        // Draws three stat cards 300 px apart, each with a large value and a small caption below
        // it.
        for (int i = 0; i < 3; i++) { g.FillRectangle(Brushes.White, 260 + i * 300, 205, 270, 130); g.DrawString(new[]{"12.480","328","€ 4.830"}[i], headline, ink, 280 + i * 300, 225); g.DrawString(new[]{"Visitors","Conversions","Revenue"}[i], small, muted, 282 + i * 300, 286); }
        g.FillRectangle(Brushes.White, 260, 365, 570, 360); g.DrawString("Visitors", title38, ink, 285, 390);
        using var chart = new Pen(Color.FromArgb(0,120,212), 5);
        // Builds twelve chart points 45 px apart. With variant 0, i = 0 gives (290, 650) and i = 1
        // gives (335, 612), from 650 - 13 - 25.
        var pointsChart = Enumerable.Range(0, 12).Select(i => new PointF(290 + i * 45, 650 - i * 13 - (i % 3) * 25 + variant * 2)).ToArray();
        g.DrawLines(chart, pointsChart);
        // All five bars end at y 680 and grow by 38 px each: bar 0 is 100 px tall starting at y
        // 580, and bar 4 is 252 px tall starting at y 428.
        for (int i = 0; i < 5; i++) { using var barBrush = new SolidBrush(Color.FromArgb(40 + i * 25, 132 + i * 14, 210)); g.FillRectangle(barBrush, 860 + i * 57, 680 - (100 + i * 38), 35, 100 + i * 38); }
        bmp.Save(path, ImageFormat.Png);
    }
}
