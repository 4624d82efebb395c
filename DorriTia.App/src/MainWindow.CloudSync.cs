/*
 * Runs one cloud synchronization of the active profile as an explicit async state machine. The
 * machine keeps its progress in resumeState: -1 to start, 0 while the scope picker is awaited, 1
 * while the identity request is awaited, 2 while the sync is awaited, and -2 when finished. A
 * cloudBusy flag on the window keeps runs from overlapping. It is cleared only when a run is not
 * suspended at an await. Along the way, the run may ask the user to choose a sync scope and may
 * check the stored workspace against the account reply. It then runs CloudSync on the thread pool
 * and redraws the visible page. Any failure after the busy flag is set turns off and saves
 * AutoSync, and the exception is passed on through the returned task.
 */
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
    [AsyncStateMachine(typeof(SyncCloudStateMachine))]
    private Task SyncCloudAsync(bool visible)
    {
        // Starting at resumeState -1 makes MoveNext do the setup. Start runs synchronously until
        // the first await that has not already completed.
        SyncCloudStateMachine machine = new SyncCloudStateMachine
        {
            builder = AsyncTaskMethodBuilder.Create(), window = this, visible = visible, resumeState = -1
        };
        machine.builder.Start(ref machine);
        return machine.builder.Task;
    }

    /// <summary>
    /// The sync run's window and the connection it loaded.
    /// </summary>
    private sealed class SyncConnectionScope
    {
        /// <summary>
        /// Being a class, this scope lets its methods act as delegates bound to this run's window
        /// and connection. Examples are the workspace filter and the progress callback.
        /// </summary>
        public MainWindow window = null!;
        public CloudConnection connection = null!;

        /// <summary>
        /// The account reply's entry for the stored workspace.
        /// </summary>
        internal bool IsStoredWorkspace(JsonNode? workspace) => string.Equals(CloudClient.Text(workspace, "id"), connection.WorkspaceId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Shows how many items the running sync has handled.
        /// </summary>
        internal void ShowSyncProgress(string count) => window.ShowNotice(window.l["CloudSyncNow"] + " · " + count, false);
    }

    /// <summary>
    /// The sync client and its progress reporter for one run.
    /// </summary>
    private sealed class SyncRunScope
    {
        public SyncConnectionScope connectionScope = null!;
        public CloudClient api = null!;
        public Progress<string> progress = null!;

        /// <summary>
        /// Builds a new CloudSync for each call from the run's client, connection, settings root
        /// and library.
        /// </summary>
        internal Task SynchronizeAsync() => new CloudSync(api, connectionScope.connection, connectionScope.window.settingsStore.Root, connectionScope.window.library).SynchronizeAsync(progress);
    }

    private partial struct SyncCloudStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// Resume point: -1 start, 0 scope picker, 1 identity request, 2 sync, -2 done. Values
        /// outside 0..2 mean a fresh entry.
        /// </summary>
        public int resumeState;
        public AsyncTaskMethodBuilder builder;
        public MainWindow window;
        public bool visible;
        private SyncRunScope? syncRun;
        private SyncConnectionScope? connectionScope;
        /// <summary>
        /// Awaiters are kept in fields so a resumed MoveNext can read the result of the await it
        /// stopped at.
        /// </summary>
        private TaskAwaiter<bool> scopeAwaiter;
        private CloudClient? identityClient;
        private TaskAwaiter<JsonNode> identityAwaiter;
        private TaskAwaiter syncAwaiter;

        void IAsyncStateMachine.MoveNext()
        {
            var num = resumeState;
            var mainWindow = window;
            var stopped = false;
            try
            {
                // Setup runs only on first entry. If a sync is already running, this call finishes
                // successfully without doing anything.
                if (num < 0 || num > 2)
                {
                    connectionScope = new MainWindow.SyncConnectionScope { window = window };
                    if (mainWindow.cloudBusy)
                    {
                        stopped = true;
                    }
                    else
                    {
                        connectionScope.connection = mainWindow.Cloud;
                        if (!connectionScope.connection.Connected)
                        {
                            // Thrown before cloudBusy is set, so the outer catch faults the task
                            // without changing AutoSync.
                            throw new InvalidOperationException("CloudSignInRequired");
                        }

                        // From here, the finally below clears this flag on completion or failure,
                        // but not while the machine is suspended.
                        mainWindow.cloudBusy = true;
                    }
                }

                if (!stopped)
                {
                    try
                    {
                        try
                        {
                            // Resuming at state 1 skips the scope and setup steps and goes
                            // straight back to the identity check.
                            var verifyIdentity = num == 1;
                            if (num != 1 && num != 2)
                            {
                                var awaiter = default(TaskAwaiter<bool>);
                                var scopeChosen = false;
                                if (num == 0)
                                {
                                    awaiter = scopeAwaiter;
                                    scopeAwaiter = default;
                                    num = -1;
                                    resumeState = -1;
                                    scopeChosen = true;
                                }
                                else
                                {
                                    syncRun = new MainWindow.SyncRunScope { connectionScope = connectionScope };
                                    // The picker is needed when the selection is unconfirmed or no
                                    // upload scope is configured. A sync that is not visible stops
                                    // quietly here instead of showing UI.
                                    if (!syncRun.connectionScope.connection.SyncSelectionConfirmed
                                        || !new CloudStateStore(mainWindow.settingsStore.Root, syncRun.connectionScope.connection).UploadScopeConfigured)
                                    {
                                        if (!visible)
                                        {
                                            stopped = true;
                                        }
                                        else
                                        {
                                            awaiter = mainWindow.ChooseCloudScopeAsync(syncRun.connectionScope.connection, mainWindow.settingsStore.Root, mainWindow.library).GetAwaiter();
                                            if (!awaiter.IsCompleted)
                                            {
                                                num = 0;
                                                resumeState = 0;
                                                scopeAwaiter = awaiter;
                                                // num is now 0, so the finally blocks keep cloudBusy
                                                // set during the picker.
                                                builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                                return;
                                            }

                                            scopeChosen = true;
                                        }
                                    }
                                }

                                if (scopeChosen)
                                {
                                    // A true result saves the confirmed connection. False ends the
                                    // run without syncing or raising an error.
                                    if (awaiter.GetResult())
                                    {
                                        syncRun.connectionScope.connection.Save(mainWindow.settingsStore.Root);
                                    }
                                    else
                                    {
                                        stopped = true;
                                    }
                                }

                                // Only a connection whose identity origin is the fixed hosted
                                // server is checked. A temporary connection with the same
                                // protected token queries the account's "me" endpoint.
                                if (!stopped && CloudRouting.IdentityOrigin(syncRun.connectionScope.connection) == "https://cloud.example")
                                {
                                    var cloudConnection = new CloudConnection { Server = "https://cloud.example", ProtectedToken = syncRun.connectionScope.connection.ProtectedToken };
                                    identityClient = new CloudClient(cloudConnection);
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
                                        awaiter2 = identityClient.SendAsync(HttpMethod.Get, "me").GetAwaiter();
                                        if (!awaiter2.IsCompleted)
                                        {
                                            num = 1;
                                            resumeState = 1;
                                            identityAwaiter = awaiter2;
                                            builder.AwaitUnsafeOnCompleted(ref awaiter2, ref this);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        awaiter2 = identityAwaiter;
                                        identityAwaiter = default;
                                        num = -1;
                                        resumeState = -1;
                                    }

                                    var jsonNode = awaiter2.GetResult();
                                    var workspaces = jsonNode["workspaces"];
                                    // A reply with no workspaces array, or none whose id matches,
                                    // is treated as denied access.
                                    var jsonNode2 = workspaces == null ? null : workspaces.AsArray().FirstOrDefault(syncRun.connectionScope.IsStoredWorkspace);
                                    if (jsonNode2 == null)
                                    {
                                        throw new InvalidOperationException("CloudAccessDenied");
                                    }

                                    // Routing from the account reply is applied to the connection
                                    // and saved before the sync client is built from it.
                                    CloudRouting.Apply(syncRun.connectionScope.connection, jsonNode, jsonNode2);
                                    syncRun.connectionScope.connection.Save(mainWindow.settingsStore.Root);
                                }
                                finally
                                {
                                    // The identity client is disposed only when the machine is not
                                    // suspended. While the request is pending, it must stay alive.
                                    if (num < 0 && identityClient != null)
                                    {
                                        ((IDisposable)identityClient).Dispose();
                                    }
                                }

                                identityClient = null;
                            }

                            // When resuming at state 2, the sync client already exists and must
                            // not be replaced.
                            if (!stopped && num != 2)
                            {
                                syncRun.api = new CloudClient(syncRun.connectionScope.connection);
                            }

                            if (!stopped)
                            {
                                try
                                {
                                    TaskAwaiter awaiter3;
                                    if (num != 2)
                                    {
                                        // Progress is created on the calling thread, so its
                                        // reports go back through that thread's synchronization
                                        // context while the sync runs on the pool.
                                        syncRun.progress = new Progress<string>(syncRun.connectionScope.ShowSyncProgress);
                                        awaiter3 = Task.Run(syncRun.SynchronizeAsync).GetAwaiter();
                                        if (!awaiter3.IsCompleted)
                                        {
                                            num = 2;
                                            resumeState = 2;
                                            syncAwaiter = awaiter3;
                                            builder.AwaitUnsafeOnCompleted(ref awaiter3, ref this);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        awaiter3 = syncAwaiter;
                                        syncAwaiter = default;
                                        num = -1;
                                        resumeState = -1;
                                    }

                                    // Rethrows any failure from the sync, which leads to the
                                    // AutoSync shutdown in the catch below.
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
                                        // Gallery pages reload in place. resetPage false keeps the
                                        // page the user is on.
                                        if (value == "Library" || value == "Videos" || value == "Folders" || value == "Favorites")
                                        {
                                            mainWindow.RefreshGallery(resetPage: false);
                                        }
                                    }

                                    mainWindow.ShowNotice(mainWindow.l["CloudSynced"]);
                                }
                                finally
                                {
                                    // Same rule as the identity client: the sync client is
                                    // disposed only once its await is no longer pending.
                                    if (num < 0 && syncRun.api != null)
                                    {
                                        ((IDisposable)syncRun.api).Dispose();
                                    }
                                }

                                syncRun = null;
                            }
                        }
                        catch
                        {
                            // Any failure from the picker, identity check or sync turns off
                            // automatic sync and saves that setting before rethrowing.
                            connectionScope.connection.AutoSync = false;
                            connectionScope.connection.Save(mainWindow.settingsStore.Root);
                            throw;
                        }
                    }
                    finally
                    {
                        if (num < 0)
                        {
                            mainWindow.cloudBusy = false;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Marks the machine finished and drops the scope before faulting the returned
                // task.
                resumeState = -2;
                connectionScope = null;
                builder.SetException(exception);
                return;
            }

            // Normal end, including early stops such as busy, cancelled or a hidden sync that
            // needs a scope. The task completes without error.
            resumeState = -2;
            connectionScope = null;
            builder.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            // Hands the builder the boxed copy of this struct so later resumptions run on that
            // same instance.
            builder.SetStateMachine(stateMachine);
        }
    }
}
