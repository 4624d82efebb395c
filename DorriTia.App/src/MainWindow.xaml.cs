/*
 * Manages the window's local account profiles: creating, renaming, copying preferences between
 * them and switching the active one. Each dialog is built from Ui helpers and shown through
 * AccountPromptAsync, whose validator returns null to accept or a localization key that keeps the
 * dialog open. Switching and copying set accountTransition while they run, refuse to start during
 * another transition or active account work, and first call ResolveAccountDraftAsync so unsaved
 * settings edits are saved or discarded. A switch loads and validates the target's settings and
 * applies its hotkeys and startup option, rolling both back if activation fails. Only then does it
 * replace the per-account window state and rebuild the shell.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinForms = System.Windows.Forms;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Windows.Media.Ocr;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Microsoft.Windows.System;
using Microsoft.Win32;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.ViewManagement;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using DorriTia.Core;

namespace DorriTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The account and cloud forms' dialog: validation runs only on the primary button, and a
    /// non-null result is a localization key shown in the dialog, which stays open.
    /// </summary>
    private Task<ContentDialogResult> AccountPromptAsync(
        string title, UIElement form, string primary, string secondary = "",
        Func<string?>? validate = null) =>
        ShowValidatedFormAsync(title, form, primary, secondary, validate!);

    private async Task CreateAccountDialogAsync(string kind)
    {
        StackPanel body = Ui.Stack();
        body.Children.Add(Ui.Text(l["AccountServerHint"], 14, "738196"));
        TextBox name = Ui.Field(l["AccountProfileName"], "");
        name.MaxLength = 80;
        body.Children.Add(name);
        // The leading null stands for fresh settings, so the combo box's index maps straight onto
        // this list, with index 0 meaning no source account.
        var sources = new List<LocalAccount?> { null };
        sources.AddRange(accountIndex.Accounts);
        ComboBox source = new()
        {
            Header = l["AccountInitialSettings"],
            ItemsSource = sources.Select(a => a is null
                ? l["AccountFreshSettings"] : AccountName(a)).ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        body.Children.Add(source);
        CheckBox credentials = new()
        {
            Content = l["AccountCopyCredentials"], IsChecked = false, IsEnabled = false
        };
        // Copying credentials is only offered once a real account (index above 0) is chosen.
        source.SelectionChanged += (_, _) =>
            credentials.IsEnabled = source.SelectedIndex > 0;
        body.Children.Add(credentials);
        body.Children.Add(Ui.Text(l["AccountCopyHint"], 12, "738196"));
        // The name must pass ValidName and must not match, after trimming and ignoring case, the
        // name of any other account apart from the local one.
        if (await AccountPromptAsync(l[kind == "business" ? "AddBusinessProfile" :
                "AddPersonalProfile"], body, l["AccountCreateLocal"], "", () =>
                AccountStore.ValidName(name.Text) && !accountIndex.Accounts.Any(a =>
                    a.Id != AccountStore.LocalId && a.Name.Equals(name.Text.Trim(),
                        StringComparison.OrdinalIgnoreCase)) ? null : "InvalidAccountName") !=
            ContentDialogResult.Primary)
            return;
        LocalAccount? sourceAccount = sources[source.SelectedIndex];
        // A null sameDevice asks Create for fresh settings; otherwise the chosen account's saved
        // settings are loaded from its own root.
        AppSettings? sameDevice = sourceAccount is null ? null :
            new SettingsStore(accountStore.AccountRoot(sourceAccount.Id)).Load();
        // The current language and StartWithWindows value go to Create along with the copied
        // settings.
        LocalAccount account = accountStore.Create(accountIndex, name.Text, kind,
            sameDevice, credentials.IsChecked == true, settings.Language, settings.StartWithWindows);
        BuildAccounts();
        // The new profile becomes active at once, and the switch can still stop at the
        // unsaved-draft prompt.
        await SwitchAccountAsync(account.Id);
    }

    private async Task RenameAccountDialogAsync(LocalAccount account)
    {
        TextBox name = Ui.Field(l["AccountProfileName"], account.Name);
        name.MaxLength = 80;
        // The account being renamed is left out of the duplicate check, so saving its own name,
        // even with a change of case only, is accepted.
        if (await AccountPromptAsync(l["RenameAccount"], name, l["Save"], "", () =>
                AccountStore.ValidName(name.Text) && !accountIndex.Accounts.Any(a =>
                    a.Id != account.Id && a.Id != AccountStore.LocalId &&
                    a.Name.Equals(name.Text.Trim(), StringComparison.OrdinalIgnoreCase)) ?
                    null : "InvalidAccountName") != ContentDialogResult.Primary)
            return;
        accountStore.Rename(accountIndex, account.Id, name.Text);
        // Both the navigation and the account list are rebuilt after a rename.
        BuildNav();
        BuildAccounts();
    }

    private async Task CopyAccountDialogAsync(LocalAccount target)
    {
        // The target is never its own source, and with no other account the method returns without
        // showing a dialog.
        List<LocalAccount> sources = accountIndex.Accounts.Where(a => a.Id != target.Id).ToList();
        if (sources.Count == 0)
            return;
        StackPanel body = Ui.Stack();
        body.Children.Add(Ui.Text(l["AccountCopyTo"] + ": " + AccountName(target), 17, "172033", true));
        ComboBox source = new()
        {
            Header = l["AccountCopyFrom"],
            ItemsSource = sources.Select(AccountName).ToList(), SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        body.Children.Add(source);
        CheckBox credentials = new() { Content = l["AccountCopyCredentials"], IsChecked = false };
        body.Children.Add(credentials);
        body.Children.Add(Ui.Text(l["AccountCopyHint"], 13, "738196"));
        body.Children.Add(Ui.Text(l["AccountCopyOverwrite"], 13, "172033"));
        // No validator is passed, so the primary button closes the dialog straight away.
        if (await AccountPromptAsync(l["CopyAccountSettings"], body, l["CopyAccountSettings"]) ==
            ContentDialogResult.Primary)
            await CopyAccountPreferencesAsync(sources[source.SelectedIndex].Id,
                target.Id, credentials.IsChecked == true);
    }

    /// <summary>
    /// Returns true when there is nothing unsaved or the user discards it, and false when the
    /// prompt is cancelled or the save does not leave the draft equal to the settings.
    /// collectSettingsDraft first copies the open form into settingsDraft, and the two are compared
    /// by their JSON.
    /// </summary>
    private async Task<bool> ResolveAccountDraftAsync()
    {
        collectSettingsDraft?.Invoke();
        if (settingsDraft is null ||
            JsonSerializer.Serialize(settingsDraft) == JsonSerializer.Serialize(settings))
            return true;
        ContentDialogResult choice = await AccountPromptAsync(l["AccountUnsavedTitle"],
            Ui.Text(l["AccountUnsavedBody"], 14, "172033"), l["Save"], l["AccountDiscard"]);
        // None means the dialog was dismissed without choosing Save or Discard, which cancels the
        // caller's action.
        if (choice == ContentDialogResult.None)
            return false;
        if (choice == ContentDialogResult.Primary)
        {
            await SaveSettingsDraftAsync();
            // The draft is compared again after saving, so a save that left it different, or
            // cleared it, counts as unresolved.
            return settingsDraft is not null &&
                JsonSerializer.Serialize(settingsDraft) == JsonSerializer.Serialize(settings);
        }
        // Discard drops the draft and its collector so the edits are not picked up later.
        settingsDraft = null;
        collectSettingsDraft = null;
        return true;
    }

    /// <summary>
    /// Returns true when the account is already active or the switch completes, and false when the
    /// user cancels at the unsaved-draft prompt. Other failures throw.
    /// </summary>
    private async Task<bool> SwitchAccountAsync(string id)
    {
        if (id == accountIndex.ActiveId)
            return true;
        if (accountTransition || AccountWorkActive)
            throw new InvalidOperationException("AccountFinishWork");
        accountTransition = true;
        try
        {
            if (!accountIndex.Accounts.Any(a => a.Id == id))
                throw new InvalidOperationException("InvalidAccount");
            if (!await ResolveAccountDraftAsync())
                return false;
            // Up to the hotkey step nothing in the window has changed, so a throw here leaves the
            // current account fully in place.
            SettingsStore store = new(accountStore.AccountRoot(id));
            AppSettings next = store.Load();
            string? error = Workflow.Validate(next);
            if (error is not null)
                throw new InvalidOperationException(error);
            next.Language = Localizer.NormalizeLanguage(next.Language);
            LibraryStore nextLibrary = new(store.Root);
            Directory.CreateDirectory(next.StorageFolder);
            // Hotkeys are applied before activation because a failure must stop the switch.
            if (!hotkeys.Apply(ShortcutValues(next)))
                throw new InvalidOperationException("ShortcutError");
            try
            {
                if (next.StartWithWindows != settings.StartWithWindows)
                    SetStartup(next.StartWithWindows);
                accountStore.Activate(accountIndex, id);
            }
            catch
            {
                hotkeys.Apply(ShortcutValues(settings));
                if (next.StartWithWindows != settings.StartWithWindows)
                    SetStartup(settings.StartWithWindows);
                throw;
            }
            // Any pending AI model request is cancelled and the version counter is bumped before
            // the stores change.
            aiModelsCancellation?.Cancel();
            aiModelsVersion++;
            searchTimer.Stop();
            // From here on every per-account field is replaced or cleared, so nothing from the
            // previous profile remains in the rebuilt shell.
            settingsStore = store;
            library = nextLibrary;
            settings = next;
            settingsDraft = null;
            collectSettingsDraft = null;
            focusedShortcutId = null;
            editingRecordingProfileId = null;
            editingAiProfileId = null;
            supportTicket = null;
            supportMessages = null;
            selected = null;
            currentFolderId = null;
            galleryCards.Clear();
            l.Language = settings.Language;
            // Culture follows the new language so formatting matches the localized text.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(settings.Language);
            // The rebuilt shell opens on the Accounts page.
            page = "Accounts";
            BuildShell();
            SetupTray();
            ShowMain();
            ShowNotice(l["AccountSwitched"], false);
            return true;
        }
        finally
        {
            // The flag is cleared on every exit, including a cancel or a throw.
            accountTransition = false;
        }
    }

    /// <summary>
    /// Account checks happen before the flag is set, so invalid input throws without touching
    /// transition state.
    /// </summary>
    private async Task CopyAccountPreferencesAsync(string source, string target, bool credentials)
    {
        if (accountTransition || AccountWorkActive)
            throw new InvalidOperationException("AccountFinishWork");
        if (!accountIndex.Accounts.Any(a => a.Id == source) ||
            !accountIndex.Accounts.Any(a => a.Id == target) || source == target)
            throw new InvalidOperationException("InvalidAccount");
        accountTransition = true;
        try
        {
            if (!await ResolveAccountDraftAsync())
                return;
            SettingsStore sourceStore = new(accountStore.AccountRoot(source));
            SettingsStore targetStore = new(accountStore.AccountRoot(target));
            // The source's preferences are merged into the target's loaded settings, with
            // credentials included only when asked.
            AppSettings copied = AccountStore.CopyPreferences(sourceStore.Load(),
                targetStore.Load(), credentials);
            string? error = Workflow.Validate(copied);
            if (error is not null)
                throw new InvalidOperationException(error);
            // For the active account the copy goes through the normal draft save, so live settings
            // and the UI update. The collector is cleared so the open form cannot overwrite the
            // copied draft.
            if (target == accountIndex.ActiveId)
            {
                settingsDraft = copied;
                collectSettingsDraft = null;
                await SaveSettingsDraftAsync();
                return;
            }
            // An inactive target is written straight to its own store.
            targetStore.Save(copied);
            BuildAccounts();
            ShowNotice(l["AccountSettingsCopied"], false);
        }
        finally
        {
            accountTransition = false;
        }
    }
}
