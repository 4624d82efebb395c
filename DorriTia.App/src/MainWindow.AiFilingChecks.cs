/*
 * Self-checks for the AI filing feature. Each check either drives the window or calls the filing
 * routines, and raises AiAssert with a message when an expectation fails. The settings checks edit
 * controls found in the visual tree, switch sections, and confirm the draft survives navigation
 * and a save/load round trip with the key stored protected. The filing checks build a fixture with
 * AiRecord, run it through ApplyAutomaticAiAsync or OpenAiAnalyzer.AnalyzeAsync against the shared
 * handler, library and options, and then inspect the folder, category, request body and files.
 * Some checks change handler.Path or handler.Status, and later checks see those values as they
 * were left.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using DorriTia.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using ZXing;
using ZXing.Common;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Sets model and key, waits one second before checking that the picker choice reached
    /// settingsDraft, then edits the folder-context box found by its localized header.
    /// </summary>
    private async Task TestAiSettingsCoreAsync()
    {
        aiModelPicker.SelectedValue = "gpt-6-astra";
        key.Password = "third-key";
        await Task.Delay(1000);
        AiAssert(settingsDraft.AiModel == "gpt-6-astra", "Selection lost on reload");
        Descendants(mainHost).OfType<TextBox>().Single(t => Equals(t.Header, l["AiFolderContext"])).Text = "Group by customer, then invoice year.";
        await NavigateAsync("General");
        AiAssert(settingsDraft.AiFolderContext.Contains("customer"), "Context lost switching tabs");
        // Saving and reloading checks the persisted form, not just the draft: the key must come
        // back only through SettingsStore.Unprotect and must not appear as text in settings.json.
        settingsStore.Save(settingsDraft);
        var reloaded = settingsStore.Load();
        AiAssert(reloaded.AiModel == "gpt-6-astra" && reloaded.AiFolderContext == settingsDraft.AiFolderContext && SettingsStore.Unprotect(reloaded.ProtectedApiKey) == "third-key", "Preferences did not persist");
        AiAssert(!File.ReadAllText(Path.Combine(settingsStore.Root, "settings.json")).Contains("third-key"), "Plaintext API key stored");
        // Returns to the AI settings section so the next check starts there.
        await NavigateAsync("AiSettings");
    }
    private async Task TestAiConnectionWorkflowAsync()
    {
        // Rebinds key to the single PasswordBox now in the tree before clearing it.
        key = Descendants(mainHost).OfType<PasswordBox>().Single();
        key.Password = ""; await Task.Delay(100);
        // With an empty key the picker must hold exactly two choices; any other count is reported
        // as a loaded list that was not cleared.
        AiAssert(((IEnumerable<ModelChoice>)aiModelPicker.ItemsSource).Count() == 2, "Loaded list not cleared (saved choice should remain)");
        key.Password = "provider-key";
        // Selects index 1 of the provider ComboBox, identified as the one whose string array
        // contains "OpenAI". The switch must clear the key and keep the model picker editable.
        Descendants(mainHost).OfType<ComboBox>().Single(c => c.ItemsSource as string[] is { } s && s.Contains("OpenAI")).SelectedIndex = 1;
        await Task.Delay(150); AiAssert(key.Password == "" && aiModelPicker.IsEditable, "Provider change retained credentials or forbids custom model");
    }
    private async Task TestAiAutoModelAsync()
    {
        await NavigateAsync("AiSettings");
        AiAssert(aiModelPicker?.SelectedValue?.ToString() == "auto", "Auto not selected");
        // loads must still be zero because no key is set.
        AiAssert(loads == 0, "Requested models without a key");
        await ShowSectionAsync("ai-connection");
    }
    /// <summary>
    /// Fresh fixture pointing at image with original category and tags; an empty folder id is what
    /// these checks treat as unfiled, and passing an id simulates a manual assignment.
    /// </summary>
    private ScreenshotRecord AiRecord(string folder = "") => new() { FilePath = image, FolderId = folder, Title = "AI fixture", Width = 400, Height = 250, Category = "Original", Tags = "original" };
    private async Task TestAiAutomaticFilingAsync()
    {
        var r = AiRecord();
        await ApplyAutomaticAiAsync(r, options, handler);
        // The record must be in the library and point at an existing file other than image.
        AiAssert(r.InLibrary && File.Exists(r.FilePath) && r.FilePath != image, "AI filing did not persist image");
        var folders = library.Folders(); var assigned = folders.Single(f => f.Id == r.FolderId);
        // The assigned folder must be Invoices, and its parent must sit directly under rootId.
        AiAssert(assigned.Name == "Invoices" && folders.Single(f => f.Id == assigned.ParentId).ParentId == rootId, "Wrong folder ancestry");
        AiAssert(r.Category == "Administration" && library.Query(new LibraryFilter("invoice-tag")).Any(s => s.Id == r.Id), "Categorization not searchable");
        // The request body must carry the image as a PNG data URL, the folder-context text and the
        // gpt-6-astra model.
        AiAssert(handler.LastBody.Contains("data:image/png;base64,") && handler.LastBody.Contains("Group by customer") && handler.LastBody.Contains("gpt-6-astra"), "Prompt/image/Auto model missing");
    }
    private async Task TestAiCreateFoldersDisabledAsync()
    {
        // Clones options so turning off AiCreateFolders does not leak into later checks, and makes
        // handler return a path named "Not created".
        var off = Clone(options); off.AiCreateFolders = false; handler.Path = ["Not created"]; var count = library.Folders().Count; var r = AiRecord();
        // The analyzer is called directly. The record must stay unfiled and the folder count must
        // not change.
        await OpenAiAnalyzer.AnalyzeAsync(r, off, handler, library, true); AiAssert(r.FolderId == "" && library.Folders().Count == count, "Unexpected folder creation");
    }
    private async Task TestAiManualFolderProtectedAsync()
    {
        var r = AiRecord(manualId); library.Save(r);
        // A record saved with manualId must keep it, and the request must not ask for folder_path.
        await ApplyAutomaticAiAsync(r, options, handler); AiAssert(r.FolderId == manualId && !handler.LastBody.Contains("folder_path"), "Manual folder not protected");
    }
    private async Task TestAiFolderOnlyModeAsync()
    {
        // With AutoCategorize off, only the folder may change: category and tags stay original
        // while a folder id is set and the record is saved.
        var off = Clone(options); off.AutoCategorize = false; var r = AiRecord(""); await ApplyAutomaticAiAsync(r, off, handler);
        AiAssert(r.InLibrary && r.Category == "Original" && r.Tags == "original" && r.FolderId.Length > 0, "Folder-only changed metadata or did not save");
    }
    private async Task TestAiProtectedFolderSkipsRequestAsync()
    {
        // In folder-only mode, a manually filed record leaves nothing to ask, so RequestCount must
        // not grow.
        var off = Clone(options); off.AutoCategorize = false; var r = AiRecord(manualId); var count = handler.RequestCount;
        await ApplyAutomaticAiAsync(r, off, handler); AiAssert(handler.RequestCount == count && r.FolderId == manualId, "Unnecessary API request for protected folder");
    }
    private async Task TestAiInvalidResultAsync()
    {
        // The returned path ends in "..", which must make filing throw InvalidOperationException.
        handler.Path = ["New customer", ".."]; var count = library.Folders().Count; var r = AiRecord(); var invalid = false;
        try { await ApplyAutomaticAiAsync(r, options, handler); } catch (InvalidOperationException) { invalid = true; }
        // Rejection must be all-or-nothing: no category, no folder, no new folders, and image
        // still present.
        AiAssert(invalid && r.Category == "Original" && r.FolderId == "" && library.Folders().Count == count && File.Exists(image), "Invalid result partially applied");
    }
    private async Task TestAiApiErrorAsync()
    {
        // Makes handler answer 401 Unauthorized; the status stays set for any later check.
        handler.Status = HttpStatusCode.Unauthorized;
        var r = AiRecord(manualId); library.Save(r);
        var failure = false;
        try { await ApplyAutomaticAiAsync(r, options, handler); }
        catch (InvalidOperationException) { failure = true; }
        // Reads stored records back through an empty filter to confirm the folder and category
        // were not overwritten.
        AiAssert(failure && library.Query(new LibraryFilter("")).Any(s => s.Id == r.Id && s.FolderId == manualId && s.Category == "Original") && File.Exists(image), "API error lost original");
    }
}
