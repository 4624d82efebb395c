/*
 * Partial MainWindow code that shows content dialogs for a validated form, adding tags, and AI
 * consent before analysis, plus a scripted walk through nested folder creation. The accountDialog
 * field holds the open form dialog so a second form is refused. The folder walk drives the UI
 * through folderEditDialog, folderRows and the breadcrumbs, with short delays before each
 * assertion.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;
using System.Threading.Tasks;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    async Task<ContentDialogResult> ShowValidatedFormAsync(string title, UIElement form, string primary, string secondary,
        Func<string?> validate)
    {
        // While another form is open, returns None without showing anything, so callers handle it
        // as a cancel.
        if (accountDialog is not null) return ContentDialogResult.None;
        var stack = Ui.Stack(12);
        stack.Children.Add(form);
        var error = Ui.Text("", 13, "C42B1C");
        error.Visibility = Visibility.Collapsed;
        stack.Children.Add(error);
        var dialog = new ThemedContentDialog {
            XamlRoot = root.XamlRoot, Title = title,
            Content = new ScrollViewer { Content = stack,
                MaxHeight = Math.Clamp(root.ActualHeight - 250, 220, 520) },
            PrimaryButtonText = primary, SecondaryButtonText = secondary, CloseButtonText = l["Cancel"]
        };
        accountDialog = dialog;
        // validate returns null to accept; any other string is looked up in l, and cancelling the
        // click keeps the dialog open with that message shown.
        dialog.PrimaryButtonClick += (_, e) => {
            var message = validate?.Invoke();
            if (message is not null) {
                e.Cancel = true;
                error.Text = l[message];
                error.Visibility = Visibility.Visible;
            }
        };
        // finally clears accountDialog even if ShowAsync throws, so later forms are not blocked.
        try { return await dialog.ShowAsync(); }
        finally { accountDialog = null; }
    }

    async Task AddManualSubfolderRuleAsync(ScreenshotRecord r)
    {
        var path = Ui.Field(l["Tags"], "");
        var result = await new ThemedContentDialog {
            XamlRoot = root.XamlRoot, Title = l["AddTag"], Content = path,
            PrimaryButtonText = l["Save"], CloseButtonText = l["Cancel"],
            DefaultButton = ContentDialogButton.Primary
        }.ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        // Tags "a, b" plus input "B, c" gives "a, b, c": Distinct ignores case and keeps the first
        // spelling, and empty pieces such as the one from empty existing tags are dropped.
        r.Tags = string.Join(", ", $"{r.Tags},{path.Text}".Split(',', StringSplitOptions.TrimEntries
            | StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.CurrentCultureIgnoreCase));
        library.Save(r); BuildDetails(); RefreshGallery(true);
    }

    async Task AnalyzeWithRememberedProfileAsync(ScreenshotRecord r)
    {
        // The picker edits a clone, so choices here never change this.settings.
        var settings = Clone(this.settings);
        // The picker callback sets choice, which is then passed as the profile to analyze with.
        string? choice = "";
        var form = Ui.Stack(14);
        form.Children.Add(Ui.Text(l["AiPrivacy"], 14, "172033"));
        form.Children.Add(AiProfilePicker(settings, "", value => choice = value, null));
        // On cancel it returns before footer or the gallery are touched.
        if (await new ThemedContentDialog {
                XamlRoot = root.XamlRoot, Title = l["AiConsent"], Content = form,
                PrimaryButtonText = l["Send"], CloseButtonText = l["Cancel"]
            }.ShowAsync() != ContentDialogResult.Primary) return;
        footer.Text = l["Working"];
        await AnalyzeWithProfileAsync(r, settings, choice);
        RefreshGallery(true);
        BuildDetails();
        ShowNotice(l["AiDone"]);
    }

    /// <summary>
    /// Creates four folders, each inside the last, by clicking through the UI, and fails through
    /// Expect on any wrong state.
    /// </summary>
    async Task CreateNestedFolderTrail(string parent, Func<string, Task> snapshot)
    {
        var top = parent;
        for (int depth = 1; depth <= 4; depth++)
        {
            var owner = library.Folders().Single(f => f.Id == parent);
            // Opens the owner's parent (null for a top-level owner), so the owner's row and its
            // add-subfolder button are listed.
            OpenFolder(owner.ParentId.Length == 0 ? null : owner.ParentId);
            await Task.Delay(200);
            Click(Descendants(folderRows).OfType<Button>().Single(b => Equals(b.Tag, "add-subfolder:" + parent)));
            await Task.Delay(250);
            var dialog = folderEditDialog ?? throw new Exception("Folder plus did not open create dialog");
            var content = (StackPanel)dialog.Content;
            Expect(Descendants(content).OfType<TextBlock>()
                .Any(t => t.Text.Contains(FolderPath(owner, library.Folders()))), "Create dialog lost parent path");
            var name = "Nested UI " + depth;
            Descendants(content).OfType<TextBox>().Single().Text = name;
            Click(Descendants(dialog).OfType<Button>().Single(b => b.Name == "PrimaryButton"));
            await Task.Delay(300);
            Expect(folderEditDialog is null, "Create folder did not close");
            // A new LibraryStore on the same root reads the folder back from storage.
            var created = new LibraryStore(settingsStore.Root).Folders().Single(f => f.ParentId == parent && f.Name == name);
            OpenFolder(parent);
            await Task.Delay(200);
            var card = folderRows.Children.OfType<Border>()
                .Single(b => Descendants(b).OfType<TextBlock>().Any(t => t.Text == name));
            Click((Button)((Grid)card.Child).Children[0]);
            await Task.Delay(200);
            Expect(page == "Folders" && currentFolderId == created.Id, "Subfolder card opened wrong level");
            // At depth 1 this expects 3 breadcrumb buttons, and one more for each level.
            Expect(folderBreadcrumbs.Children.OfType<Button>().Count() == depth + 2, "Breadcrumb omitted ancestor");
            var addSubfolder = Descendants(mainHost).OfType<Button>().Any(b =>
                    Equals(b.Content is StackPanel p ? p.Children.OfType<TextBlock>().FirstOrDefault()?.Text : b.Content, l["AddSubfolder"]))
                || Descendants(mainHost).OfType<TextBlock>().Any(t => t.Text == l["AddSubfolder"]);
            Expect(addSubfolder, "Add subfolder missing at depth");
            await snapshot("folder-create-depth-" + depth);
            // The next pass nests under the folder just created.
            parent = created.Id;
        }
        var crumbs = folderBreadcrumbs.Children.OfType<Button>().ToList();
        // The second-to-last crumb opens the parent of the deepest folder, whose list should show
        // "Nested UI 4".
        Click(crumbs[crumbs.Count - 2]);
        await Task.Delay(200);
        Expect(folderRows.Children.OfType<Border>().Any(b => Descendants(b).OfType<TextBlock>().Any(t => t.Text == "Nested UI 4")),
            "Deep child absent after navigating back");
        await snapshot("folder-deep-child-card");
        // Opening top after another page checks that folder entry works without coming from the
        // Folders page.
        Navigate("Favorites");
        OpenFolder(top);
        Expect(page == "Folders" && currentFolderId == top, "Folder entry depended on previous page");
    }
}
