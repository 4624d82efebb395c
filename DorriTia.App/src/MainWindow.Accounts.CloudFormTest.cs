using System.Text.Json;
using DorriTia.Core;
using Microsoft.UI.Xaml.Controls;

namespace DorriTia.App;

// Steps of RunAccountDiagnostics (MainWindow.Accounts.cs), moved unchanged as the first commit has
// them and kept out of the build; nothing calls them. They are written against parts the program
// does not have: a sign-in form kept on the window (email and password boxes that outlive a rebuild
// of the shell, a business-flow switch, a server box) with a record of the addresses the account
// pages opened in the browser, a workspace sync that the reload pulls through a hook, a hotkey
// service that can be told to fail its next registration and keeps a pending shortcut, and a
// key-capture lockout of the settings page's shortcut buttons. The program signs in through the
// dialog of CloudLoginAsync (MainWindow.Cloud.cs), whose fields the run's step "Cloud forms expose
// credentials only, without an editable server URL" checks.
public sealed partial class MainWindow
{
    private async Task RunAccountCloudFormSteps(Func<string, Func<Task>, Task> Step)
    {
        await Step("Sidebar card opens account screen with personal and business tabs", async () => {
            // Openers is emptied first, so a non-zero count afterwards means one of these
            // clicks tried to open a browser.
            AuthPersonal.Text = "person@example.test"; AuthPassword.Password = "password"; Openers.Clear();
            ButtonWithText(Tree(Root), l["AccountsBody"]).Click(null!, null!);
            await Flush();
            ButtonWithText(Tree(Root), l["AccountBusinessTab"]).Click(null!, null!);
            await Flush();
            // Switching tabs rebuilds the shell. The typed email and password must survive
            // that rebuild, and nothing may be opened.
            if (AuthPersonal.Text != "person@example.test" || AuthPassword.Password != "password" || Openers.Count != 0) throw new InvalidOperationException("Switching forms cleared data or opened the browser.");
            ButtonWithText(Tree(Root), l["AccountsBody"]).Click(null!, null!); await Flush();
        });
        // From "Dark account welcome uses themed surfaces and visible actions", after the dark
        // personal welcome: the sign-in form keeps its input when it is switched to the business flow.
        L(); AuthPersonal.Text = "person@example.test"; AuthPassword.Password = "password"; BusinessFlow.IsChecked = true; CloudFlowButton();
        if (AuthPersonal.Text != "person@example.test" || AuthPassword.Password != "password") throw new InvalidOperationException("Toggling between personal and business cleared the login form.");
        // From the same step, after the dark connected cloud page: the reload pulls the workspace
        // through the sync hook.
        Cloud.Sync!.PullWorkspace = (_, _, _) => Task.FromResult(JsonSerializer.Deserialize<SyncWorkspaceResponse>(SyncProposal)!);
        ButtonWithContent(Tree(Root), l["CloudReload"]).Click(null!, null!); await Flush();
        await Step("Dark connected cloud page keeps login layout after reload", () => AssertDarkAccount("id=\"cloud-session\"", false));
        await Step("Hotkey registration failure leaves current account and settings active", async () =>
        {
            var indexText = accountIndex.ActiveId + ":" + File.ReadAllText(accountStore.IndexPath);
            // FailNext makes the next hotkey registration fail. Account switching must then
            // roll back without touching the index, settings or library files.
            var settingsBefore = new FileInfo(settingsStore.Path).Length; var recordsBefore = File.ReadAllText(library.Path); hotkeys.FailNext = true; var lockout = new List<object?>();
            ButtonWithText(Tree(Root), l["Business"]).Click(null!, null!); await Flush();
            // KeyCaptureHeld simulates a shortcut being recorded during Save. It must still be
            // held after the failed switch.
            KeyCaptureHeld = true; ((Button)ButtonWithContent(Tree(Root), l["Save"])).Click(null!, null!); await Flush(); KeyCaptureHeld = false;
            lockout.Add(ButtonWithContent(Tree(Root), l["Confirm"]));
            hotkeys.FailNext = true; Settings(); StartCapture(Tree(Root).OfType<Button>().First(button => button.Tag is string v && v.StartsWith(ShortcutIds.Prefix, StringComparison.Ordinal) && Equals(v, DefaultShortcuts.ActiveWindow))); ((Button)lockout[0]).Click(null!, null!); await Flush();
            lockout.Add(ButtonWithContent(Tree(Root), l["Save"]));
            // After the failure, every captured button must be disabled, and no shortcut for
            // the active window may be installed.
            if (indexText != accountIndex.ActiveId + ":" + File.ReadAllText(accountStore.IndexPath) || settingsBefore != new FileInfo(settingsStore.Path).Length || recordsBefore != File.ReadAllText(library.Path) || accountIndex.ActiveId != "local" || settings!.Shortcuts.Count != 0 || !KeyCaptureHeld || hotkeys.Pending != null || hotkeys.GetShortcuts().Any(shortcut => shortcut.Id == DefaultShortcuts.ActiveWindow) || lockout.Any(item => item is Button { IsEnabled: true })) throw new InvalidOperationException("Failed switch activated account services, bindings, or lost the old account.");
        });
    }
}
