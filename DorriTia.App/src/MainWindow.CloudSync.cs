using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DorriTia.Core;

namespace DorriTia.App;
public sealed partial class MainWindow
{
    [StructLayout(LayoutKind.Auto)]
    private struct WindowChoicesScope
    {
        public List<CaptureWindowChoice> windows;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct BrowserScope
    {
        public string browser;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct OutputScope
    {
        public string output;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct AccessibilityDumpScope
    {
        public List<string> lines;
        public AccessibilityApi.TreeWalker walker;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct BitmapScope
    {
        public Bitmap source;
    }

    /// <summary>
    /// Synchronizes the active profile with its cloud workspace; visible is false for the
    /// automatic sync of the cloud timer, which never opens the scope picker.
    /// </summary>
    [AsyncStateMachine(typeof(ox))]
    private Task SyncCloudAsync(bool visible)
    {
        ox machine = new ox
        {
            ekp = AsyncTaskMethodBuilder.Create(), ekq = this, visible = visible, eko = -1
        };
        machine.ekp.Start(ref machine);
        return machine.ekp.Task;
    }

    /// <summary>
    /// The sync run's window and the connection it loaded.
    /// </summary>
    private sealed class kk
    {
        public MainWindow ddn = null!;
        public CloudConnection c = null!;

        /// <summary>
        /// The account reply's entry for the stored workspace.
        /// </summary>
        internal bool ddo(JsonNode? workspace) => string.Equals(CloudClient.Text(workspace, "id"), c.WorkspaceId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Shows how many items the running sync has handled.
        /// </summary>
        internal void ddp(string count) => ddn.ShowNotice(ddn.l["CloudSyncNow"] + " · " + count, false);
    }

    /// <summary>
    /// The sync client and its progress reporter for one run.
    /// </summary>
    private sealed class kl
    {
        public kk ddq = null!;
        public CloudClient api = null!;
        public Progress<string> progress = null!;

        internal Task ddr() => new CloudSync(api, ddq.c, ddq.ddn.settingsStore.Root, ddq.ddn.library).SynchronizeAsync(progress);
    }

    private partial struct ox : IAsyncStateMachine
    {
        public int eko;
        public AsyncTaskMethodBuilder ekp;
        public MainWindow ekq;
        public bool visible;
        private kl? ekr;
        private kk? eks;
        private TaskAwaiter<bool> ekt;
        private CloudClient? eku;
        private TaskAwaiter<JsonNode> ekv;
        private TaskAwaiter ekw;

        /// <summary>
        /// Resumes the cloud sync at the await it stopped on: state 0 is the scope picker, 1 the
        /// identity check, 2 the background sync; any other state is a fresh start.
        /// </summary>
        void IAsyncStateMachine.MoveNext()
        {
            var num = eko;
            var mainWindow = ekq;
            var stopped = false;
            try
            {
                // Only a fresh start checks the busy flag and the connection, so a resumed run
                // never re-enters this guard.
                if (num < 0 || num > 2)
                {
                    eks = new MainWindow.kk { ddn = ekq };
                    // A sync already in flight makes this call finish at once as a success,
                    // without touching cloudBusy, which still belongs to the running sync.
                    if (mainWindow.cloudBusy)
                    {
                        stopped = true;
                    }
                    else
                    {
                        eks.c = mainWindow.Cloud;
                        if (!eks.c.Connected)
                        {
                            // Thrown before cloudBusy is set, so the outer finally does not clear
                            // a flag this run never took.
                            throw new InvalidOperationException("CloudSignInRequired");
                        }

                        mainWindow.cloudBusy = true;
                    }
                }

                if (!stopped)
                {
                    try
                    {
                        try
                        {
                            var verifyIdentity = num == 1;
                            if (num != 1 && num != 2)
                            {
                                var awaiter = default(TaskAwaiter<bool>);
                                var scopeChosen = false;
                                if (num == 0)
                                {
                                    awaiter = ekt;
                                    ekt = default;
                                    num = -1;
                                    eko = -1;
                                    scopeChosen = true;
                                }
                                else
                                {
                                    ekr = new MainWindow.kl { ddq = eks };
                                    // The picker opens when the user has not confirmed a
                                    // selection, or when the stored cloud state has no upload
                                    // scope.
                                    if (!ekr.ddq.c.SyncSelectionConfirmed
                                        || !new CloudStateStore(mainWindow.settingsStore.Root, ekr.ddq.c).UploadScopeConfigured)
                                    {
                                        // With no visible window there is nobody to ask, so the
                                        // sync is skipped quietly instead of failing.
                                        if (!visible)
                                        {
                                            stopped = true;
                                        }
                                        else
                                        {
                                            awaiter = mainWindow.ChooseCloudScopeAsync(ekr.ddq.c, mainWindow.settingsStore.Root, mainWindow.library).GetAwaiter();
                                            if (!awaiter.IsCompleted)
                                            {
                                                num = 0;
                                                eko = 0;
                                                ekt = awaiter;
                                                ekp.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                                return;
                                            }

                                            scopeChosen = true;
                                        }
                                    }
                                }

                                if (scopeChosen)
                                {
                                    // A false result means the picker was dismissed; the run stops
                                    // without saving and without turning auto-sync off.
                                    if (awaiter.GetResult())
                                    {
                                        ekr.ddq.c.Save(mainWindow.settingsStore.Root);
                                    }
                                    else
                                    {
                                        stopped = true;
                                    }
                                }

                                // Only this identity origin gets a live check of the account
                                // against the server before syncing.
                                if (!stopped && CloudRouting.IdentityOrigin(ekr.ddq.c) == "https://cloud.example")
                                {
                                    var cloudConnection = new CloudConnection { Server = "https://cloud.example", ProtectedToken = ekr.ddq.c.ProtectedToken };
                                    eku = new CloudClient(cloudConnection);
                                    verifyIdentity = true;
                                }
                            }

                            if (!stopped && verifyIdentity)
                            {
                                try
                                {
                                    TaskAwaiter<JsonNode> awaiter2;
                                    if (num != 1)
                                    {
                                        awaiter2 = eku.SendAsync(HttpMethod.Get, "me").GetAwaiter();
                                        if (!awaiter2.IsCompleted)
                                        {
                                            num = 1;
                                            eko = 1;
                                            ekv = awaiter2;
                                            ekp.AwaitUnsafeOnCompleted(ref awaiter2, ref this);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        awaiter2 = ekv;
                                        ekv = default;
                                        num = -1;
                                        eko = -1;
                                    }

                                    var jsonNode = awaiter2.GetResult();
                                    var workspaces = jsonNode["workspaces"];
                                    // The workspace list may be absent; that case counts as access
                                    // denied, the same as no entry matching the stored connection.
                                    var jsonNode2 = workspaces == null ? null : workspaces.AsArray().FirstOrDefault(ekr.ddq.ddo);
                                    if (jsonNode2 == null)
                                    {
                                        throw new InvalidOperationException("CloudAccessDenied");
                                    }

                                    // Routing data from the account reply is written into the
                                    // connection and saved before the sync client is built from
                                    // it.
                                    CloudRouting.Apply(ekr.ddq.c, jsonNode, jsonNode2);
                                    ekr.ddq.c.Save(mainWindow.settingsStore.Root);
                                }
                                finally
                                {
                                    // num below zero means the method is finishing rather than
                                    // suspending at an await, so the temporary client is disposed
                                    // only once, after the reply.
                                    if (num < 0 && eku != null)
                                    {
                                        ((IDisposable)eku).Dispose();
                                    }
                                }

                                eku = null;
                            }

                            // On resume at state 2 the sync client already exists, so it is not
                            // built a second time.
                            if (!stopped && num != 2)
                            {
                                ekr.api = new CloudClient(ekr.ddq.c);
                            }

                            if (!stopped)
                            {
                                try
                                {
                                    TaskAwaiter awaiter3;
                                    if (num != 2)
                                    {
                                        ekr.progress = new Progress<string>(ekr.ddq.ddp);
                                        // The sync runs on a worker thread; progress text returns
                                        // through Progress<string>, which posts to the context it
                                        // was created on.
                                        awaiter3 = Task.Run(ekr.ddr).GetAwaiter();
                                        if (!awaiter3.IsCompleted)
                                        {
                                            num = 2;
                                            eko = 2;
                                            ekw = awaiter3;
                                            ekp.AwaitUnsafeOnCompleted(ref awaiter3, ref this);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        awaiter3 = ekw;
                                        ekw = default;
                                        num = -1;
                                        eko = -1;
                                    }

                                    awaiter3.GetResult();
                                    // Only the page on screen is redrawn: the Accounts page when
                                    // the window is visible, otherwise the gallery pages,
                                    // reloaded on the page they show.
                                    if (visible && mainWindow.page == "Accounts")
                                    {
                                        mainWindow.BuildAccounts();
                                    }
                                    else
                                    {
                                        var value = mainWindow.page;
                                        if (value == "Library" || value == "Videos" || value == "Folders" || value == "Favorites")
                                        {
                                            mainWindow.RefreshGallery(resetPage: false);
                                        }
                                    }

                                    mainWindow.ShowNotice(mainWindow.l["CloudSynced"]);
                                }
                                finally
                                {
                                    // As with the identity client, disposal waits until the run
                                    // truly ends, not merely suspends.
                                    if (num < 0 && ekr.api != null)
                                    {
                                        ((IDisposable)ekr.api).Dispose();
                                    }
                                }

                                ekr = null;
                            }
                        }
                        catch
                        {
                            // Any failure after the busy flag is taken turns auto-sync off and
                            // saves that, so a broken account does not retry on its own; the error
                            // is still rethrown.
                            eks.c.AutoSync = false;
                            eks.c.Save(mainWindow.settingsStore.Root);
                            throw;
                        }
                    }
                    finally
                    {
                        // cloudBusy is cleared only on the way out, never while the sync is
                        // suspended at an await.
                        if (num < 0)
                        {
                            mainWindow.cloudBusy = false;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // State -2 marks the machine finished; dropping the captured scope releases the
                // window reference.
                eko = -2;
                eks = null;
                ekp.SetException(exception);
                return;
            }

            eko = -2;
            eks = null;
            ekp.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            ekp.SetStateMachine(stateMachine);
        }
    }
}
