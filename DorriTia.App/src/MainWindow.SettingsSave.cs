/*
 * Validates and commits the settings editor's draft. The draft is collected and cloned, then
 * checked in order: workflow rules, AI endpoint, upload endpoint, AI folder roots and API keys. An
 * AI privacy consent dialog appears when a request profile is new, newly enabled, changes endpoint
 * or turns on auto-filing. Folders are then normalized, hotkeys applied, startup toggled and the
 * store written, with hotkeys and startup restored if writing fails. Only after success does the
 * draft become the live settings and the shell and tray get rebuilt; any exception is logged and
 * shown as an error notice.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using DorriTia.Core;
using D = System.Drawing;
using Shapes = Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Data.Json;
using Windows.UI;
using WinRT.Interop;

namespace DorriTia.App;
public sealed partial class MainWindow : Window
{
    private async Task SaveSettingsDraftAsync()
    {
        try
        {
            // Pulls the editor controls' values into settingsDraft first, so validation sees the
            // latest input; the clone keeps later path normalization off the draft being edited.
            collectSettingsDraft?.Invoke();
            var draft = Clone(settingsDraft);
            var error = Workflow.Validate(draft);
            if (error != null)
            {
                ShowNotice(l[error], true);
                return;
            }
            if (!AiModels.ValidEndpoint(draft.AiEndpoint))
            {
                ShowNotice(l["InvalidEndpoint"], true);
                return;
            }
            // An empty upload endpoint passes here; the next check rejects it only when an enabled
            // upload action would use it.
            if (draft.Upload.Endpoint.Length > 0 && !UploadClient.ValidUrl(draft.Upload.Endpoint))
            {
                ShowNotice(l["InvalidUploadEndpoint"], true);
                return;
            }
            // Shortcuts that use the default actions are skipped because their own action lists
            // are not used, and a null action list counts as empty.
            if ((draft.AfterCapture.Any(a => a.Enabled && a.Kind == "Upload") ||
                    draft.Shortcuts.Any(b => b.Enabled && !b.UseDefaultActions &&
                        (b.Actions ?? []).Any(a => a.Enabled && a.Kind == "Upload"))) &&
                    !UploadClient.ValidUrl(draft.Upload.Endpoint))
            {
                ShowNotice(l["InvalidUploadEndpoint"], true);
                return;
            }
            var newEnabled = AiProfileStore.RequestProfiles(draft);
            var oldEnabled = AiProfileStore.RequestProfiles(settings);
            var oldProfiles = AiProfileStore.All(settings);
            var folders = library.Folders();
            bool needsConsent = false;
            foreach (var profile in AiProfileStore.All(draft))
            {
                var options = profile.Options;
                if (options.AiAutoFile && options.AiFolderRootId.Length > 0 &&
                    !folders.Any(folder => folder.Id == options.AiFolderRootId))
                {
                    ShowNotice($"{profile.Name} · {l["AiFolderRootMissing"]}", true);
                    return;
                }
                // Folder-root checks run for every profile, but key and consent checks run only
                // for profiles enabled for requests in the draft.
                if (!newEnabled.Contains(profile.Id)) continue;
                if (SettingsStore.Unprotect(options.ProtectedApiKey).Length == 0)
                {
                    ShowNotice($"{profile.Name} · {l["MissingKey"]}", true);
                    return;
                }
                var old = oldProfiles.FirstOrDefault(p => p.Id == profile.Id)?.Options;
                // Example: a profile already enabled with the same endpoint that switches
                // AiAutoFile from false to true still needs consent, while switching it off does
                // not.
                if (old is null || !oldEnabled.Contains(profile.Id) ||
                    old.AiEndpoint != options.AiEndpoint ||
                    options.AiAutoFile && !old.AiAutoFile)
                    needsConsent = true;
            }
            if (needsConsent)
            {
                var consent = new ThemedContentDialog
                {
                    XamlRoot = root.XamlRoot, Title = l["AiConsent"], Content = l["AiPrivacy"],
                    PrimaryButtonText = l["Save"], CloseButtonText = l["Cancel"]
                };
                // Held in a field only while open; the finally clears it on cancel or exception as
                // well.
                aiConsentDialog = consent;
                try
                {
                    if (await consent.ShowAsync() != ContentDialogResult.Primary) return;
                }
                finally { aiConsentDialog = null; }
            }
            // Stored as absolute paths so saved values do not depend on the working directory.
            draft.StorageFolder = Path.GetFullPath(draft.StorageFolder);
            Directory.CreateDirectory(draft.StorageFolder);
            if (draft.ExportFolder.Length > 0)
            {
                draft.ExportFolder = Path.GetFullPath(draft.ExportFolder);
                Directory.CreateDirectory(draft.ExportFolder);
            }
            // Hotkeys are registered before anything is written, so a registration failure stops
            // the save with nothing persisted.
            if (!hotkeys.Apply(ShortcutValues(draft)))
            {
                ShowNotice(l["ShortcutError"], true);
                return;
            }
            try
            {
                if (draft.StartWithWindows != settings.StartWithWindows)
                    SetStartup(draft.StartWithWindows);
                settingsStore.Save(draft);
            }
            catch
            {
                // Puts hotkeys and startup back to match the still-current settings, then rethrows
                // to the outer handler for logging.
                hotkeys.Apply(ShortcutValues(settings));
                if (draft.StartWithWindows != settings.StartWithWindows)
                    SetStartup(settings.StartWithWindows);
                throw;
            }
            settings = draft;
            // A fresh clone, so further edits in the editor do not change the saved settings
            // object.
            settingsDraft = Clone(draft);
            l.Language = settings.Language;
            // settings.Language must be a culture name that GetCultureInfo recognizes.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(settings.Language);
            // Rebuilt after the language switch so labels pick up the new strings.
            BuildShell();
            SetupTray();
            ShowNotice(l["SettingsSaved"]);
        }
        catch (Exception error)
        {
            App.Log(error);
            ShowNotice(error.Message, true);
        }
    }
}
