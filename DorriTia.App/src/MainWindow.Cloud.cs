/*
 * Signs in to a website account, registers new accounts, requests password resets, disconnects,
 * and moves settings between this profile and the cloud, and runs the support ticket page. The
 * public entry points wrap their cores in the cloudBusy flag, so only one cloud operation runs at
 * a time and a second attempt throws "CloudSyncing". Login builds a fresh connection against the
 * identity origin, signs in (with an optional MFA step), picks a workspace and a matching or new
 * local account, then saves the connection into that account's folder. The support page keeps the
 * selected ticket in supportTicket and its message panel in supportMessages, which is replaced on
 * every rebuild.
 */
using DorriTia.Core;
using System.Net.Http;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DorriTia.App;

/// Website account, cloud settings and support ticket operations.
public sealed partial class MainWindow
{
    /// <summary>
    /// Runs with cloudBusy already raised by the caller; see the switch step further down, which
    /// lowers and restores it.
    /// </summary>
    private async Task CloudLoginCoreAsync()
    {
        var currentConnection = Cloud;
        var form = Ui.Stack(14);
        var email = Ui.Field(l["CloudEmail"], currentConnection.Email);
        var password = new PasswordBox { Header = l["CloudPassword"] };
        form.Children.Add(email);
        form.Children.Add(password);
        if (await AccountPromptAsync(l["CloudLogin"], form, l["CloudLogin"]) != ContentDialogResult.Primary) return;

        // A separate connection holding only the identity origin is used, so the current profile's
        // connection stays untouched until the result is saved into the chosen account.
        var loginConnection = new CloudConnection { Server = CloudRouting.IdentityOrigin(currentConnection) };
        JsonNode result;
        using (CloudClient loginClient = new(loginConnection))
        {
            result = await loginClient.SendAsync(HttpMethod.Post, "auth/login", new
            {
                email = email.Text.Trim(),
                password = password.Password,
                client = "desktop",
                device_name = "DorriTia · " + Environment.MachineName
            });
            // The password box is cleared as soon as the first request returns, before any MFA
            // prompt is shown.
            password.Password = "";
            // When MFA is needed, the first reply carries a challenge, and the second reply
            // replaces result, so token, user and workspaces are read from the MFA answer.
            if (result["mfa_required"]?.GetValue<bool>() == true)
            {
                var code = Ui.Field(l["CloudMfaCode"], "");
                if (await AccountPromptAsync(l["CloudMfa"], code, l["CloudLogin"]) != ContentDialogResult.Primary) return;
                result = await loginClient.SendAsync(HttpMethod.Post, "auth/mfa-challenge", new
                {
                    challenge = CloudClient.Text(result, "challenge"),
                    code = code.Text.Trim()
                });
            }
        }
        loginConnection.ProtectedToken = SettingsStore.Protect(CloudClient.Text(result, "token"));
        // While this stays true, the finally block logs the new session out. Every early return
        // (cancelled workspace or scope prompt, failed account switch) and every exception,
        // including an empty workspace list, therefore ends the fresh server session.
        var signedIn = true;
        try
        {
            var workspaces = result!["workspaces"]!.AsArray();
            if (workspaces.Count == 0) throw new InvalidOperationException("CloudAccessDenied");
            var selected = 0;
            // The picker lists workspace names in server order, so its SelectedIndex indexes
            // straight into workspaces.
            if (workspaces.Count > 1)
            {
                var picker = new ComboBox { Header = l["CloudWorkspace"], ItemsSource = workspaces.Select(w => CloudClient.Text(w, "name")).ToList(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
                if (await AccountPromptAsync(l["CloudWorkspace"], picker, l["CloudLogin"]) != ContentDialogResult.Primary) return;
                selected = picker.SelectedIndex;
            }
            loginConnection.ProtectedToken = SettingsStore.Protect(CloudClient.Text(result, "token"));
            loginConnection.UserId = CloudClient.Text(result["user"], "id");
            loginConnection.WorkspaceId = CloudClient.Text(workspaces[selected], "id");
            loginConnection.Email = CloudClient.Text(result["user"], "email");
            loginConnection.UsedBytes = CloudClient.Number(result["user"]?["storage"], "used_bytes");
            loginConnection.LimitBytes = CloudClient.Number(result["user"]?["storage"], "limit_bytes", 2147483648);
            CloudRouting.Apply(loginConnection, result, workspaces[selected]);

            // Reuses the local account whose saved connection has the same identity origin, user
            // id and workspace id, so signing in again to the same workspace never creates a
            // duplicate account.
            var matching = accountIndex.Accounts.FirstOrDefault(a =>
            {
                var existing = CloudConnection.Load(accountStore.AccountRoot(a.Id));
                return CloudRouting.IdentityOrigin(existing) == CloudRouting.IdentityOrigin(loginConnection) &&
                       existing.UserId == loginConnection.UserId && existing.WorkspaceId == loginConnection.WorkspaceId;
            });
            // If the current profile has never been signed in (empty UserId), the active account
            // is adopted instead of creating a new one.
            if (matching is null && currentConnection.UserId.Length == 0) matching = accountIndex.Accounts.Single(a => a.Id == accountIndex.ActiveId);
            if (matching is null)
            {
                var suggested = loginConnection.Email + " · " + CloudClient.Text(workspaces[selected], "name");
                suggested = suggested[..Math.Min(65, suggested.Length)];
                var name = suggested;
                for (var number = 2; accountIndex.Accounts.Any(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); number++) name = suggested + " " + number;
                matching = accountStore.Create(accountIndex, name, "personal", null, false, settings.Language, settings.StartWithWindows);
            }
            var targetRoot = accountStore.AccountRoot(matching.Id);
            var targetLibrary = new LibraryStore(targetRoot);
            // The scope choice writes upload state into the target account's folder and sets flags
            // on loginConnection that the save below persists.
            if (!await ChooseCloudScopeAsync(loginConnection, targetRoot, targetLibrary)) return;
            if (matching.Id != accountIndex.ActiveId)
            {
                // cloudBusy is lowered only while the switch runs and raised again in finally, so
                // this method's busy state holds afterwards even when the switch throws or returns
                // false.
                cloudBusy = false;
                try { if (!await SwitchAccountAsync(matching.Id)) return; }
                finally { cloudBusy = true; }
            }
            loginConnection.Save(targetRoot);
            // Once the connection is saved, the session belongs to the account, so the logout in
            // finally is skipped.
            signedIn = false;
            BuildNav();
            BuildAccounts();
            // An unverified address gets the "verify email" notice instead of the connected
            // notice.
            ShowNotice(l[result["user"]?["email_verified"]?.GetValue<bool>() == true ? "CloudConnected" : "CloudVerifyEmail"]);
        }
        finally
        {
            if (signedIn)
            {
                using CloudClient cleanup = new(loginConnection);
                // Any failure of this cleanup logout is swallowed so it cannot hide the error that
                // led here.
                try { await cleanup.SendAsync(HttpMethod.Post, "auth/logout"); } catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Returns false when the dialog is cancelled, which leaves the upload state and the connection
    /// flags unchanged.
    /// </summary>
    private async Task<bool> ChooseCloudScopeAsync(CloudConnection connection, string root, LibraryStore targetLibrary)
    {
        var panel = Ui.Stack(14);
        panel.Children.Add(Ui.Text(l["CloudScopeHint"], 14, "738196"));
        var choices = new ComboBox { Header = l["CloudChooseScope"], ItemsSource = new[] { l["CloudNewOnly"], l["CloudAllLocal"] }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(choices);
        if (await AccountPromptAsync(l["CloudChooseScope"], panel, l["CloudContinue"]) != ContentDialogResult.Primary) return false;
        // Index 1 is the "all local" choice; index 0 uploads only new captures.
        var include = choices.SelectedIndex == 1;
        // ConfigureUploads runs on a worker thread, and the flags are set only after it completes,
        // so a throw leaves them unset.
        await Task.Run(() => new CloudStateStore(root, connection).ConfigureUploads(targetLibrary, include));
        connection.IncludeExistingCaptures = include;
        connection.SyncSelectionConfirmed = true;
        return true;
    }

    private async Task CloudRegisterAsync()
    {
        if (cloudBusy) throw new InvalidOperationException("CloudSyncing");
        cloudBusy = true;
        try { await CloudRegisterAsyncCore(); }
        finally { cloudBusy = false; }
    }

    /// <summary>
    /// Runs under the cloudBusy flag raised by CloudRegisterAsync.
    /// </summary>
    private async Task CloudRegisterAsyncCore()
    {
        var currentConnection = Cloud;
        var form = Ui.Stack(12);
        var name = Ui.Field(l["Name"], "");
        var email = Ui.Field(l["CloudEmail"], "");
        var password = new PasswordBox { Header = l["CloudPassword"] };
        var confirm = new PasswordBox { Header = l["CloudConfirmPassword"] };
        form.Children.Add(name); form.Children.Add(email); form.Children.Add(password); form.Children.Add(confirm);
        form.Children.Add(Ui.Text(l["CloudPasswordHint"], 12, "738196"));
        using var api = new CloudClient(new CloudConnection { Server = CloudRouting.IdentityOrigin(currentConnection) });
        // The legal texts are fetched before the dialog is shown, so an unreachable server or a
        // bad reply fails without any form appearing.
        var legal = await api.SendAsync(HttpMethod.Get, "legal/registration?locale=" + Uri.EscapeDataString(CloudClient.ServerLocale(settings.Language)));
        var version = CloudClient.Text(legal, "version");
        var language = CloudClient.Text(legal, "locale");
        var hash = CloudClient.Text(legal, "sha256");
        var terms = CloudClient.Text(legal, "terms_url");
        var privacy = CloudClient.Text(legal, "privacy_url");
        // The reply is rejected unless the version has the form digits-digits-digits followed by a
        // dot and a number, the locale is "en" or "nl", the hash is 64 lowercase hex characters,
        // and both links are exactly the expected URLs built from that locale and version.
        if (!System.Text.RegularExpressions.Regex.IsMatch(version, "^[0-9]{4}-[0-9]{2}-[0-9]{2}\\.[0-9]+$") ||
            language is not ("en" or "nl") || !System.Text.RegularExpressions.Regex.IsMatch(hash, "^[a-f0-9]{64}$") ||
            terms != $"https://vendor.example/{language}/terms/{version}" ||
            privacy != $"https://vendor.example/{language}/privacy/{version}")
            throw new InvalidOperationException("CloudInvalidInput");
        var accepted = new CheckBox { IsChecked = false, Content = Ui.Text(CloudClient.Text(legal, "acceptance_label"), 14, "172033") };
        // These labels follow the locale of the legal texts, not the app language, so they match
        // the documents that are linked.
        form.Children.Add(Ui.Text((language == "nl" ? "Voorwaardenversie " : "Terms version ") + version, 12, "738196"));
        form.Children.Add(accepted);
        form.Children.Add(new HyperlinkButton { Content = language == "nl" ? "Voorwaarden lezen" : "Read terms", NavigateUri = new Uri(terms) });
        form.Children.Add(new HyperlinkButton { Content = language == "nl" ? "Privacyverklaring lezen" : "Read privacy notice", NavigateUri = new Uri(privacy) });
        // The validator returns the acceptance label as the error while the box is unchecked,
        // which keeps the dialog from confirming until the terms are accepted.
        if (await AccountPromptAsync(l["CloudRegister"], form, l["CloudRegister"], "", () => accepted.IsChecked == true ? null : CloudClient.Text(legal, "acceptance_label")) != ContentDialogResult.Primary) return;
        // The version, hash and locale are sent back as they were received, binding the acceptance
        // to the exact texts shown.
        var result = await api.SendAsync(HttpMethod.Post, "auth/register", new
        {
            name = name.Text.Trim(),
            email = email.Text.Trim(),
            password = password.Password,
            password_confirmation = confirm.Password,
            locale = CloudClient.ServerLocale(settings.Language),
            client = "desktop",
            accept_terms = true,
            terms_version = version,
            terms_hash = hash,
            legal_locale = language
        });
        password.Password = "";
        confirm.Password = "";
        // A connected profile keeps its email and routing; only an unconnected profile takes the
        // new address and the routing from the reply.
        if (!currentConnection.Connected)
        {
            currentConnection.Email = email.Text.Trim();
            CloudRouting.Apply(currentConnection, result, null);
            currentConnection.Save(settingsStore.Root);
        }
        ShowNotice(l["CloudVerifyEmail"]);
    }

    private async Task CloudForgotAsync()
    {
        if (cloudBusy) throw new InvalidOperationException("CloudSyncing");
        cloudBusy = true;
        try { await CloudForgotAsyncCore(); }
        finally { cloudBusy = false; }
    }

    /// <summary>
    /// Runs under the cloudBusy flag raised by CloudForgotAsync; the request goes to the identity
    /// origin, not a workspace server.
    /// </summary>
    private async Task CloudForgotAsyncCore()
    {
        var currentConnection = Cloud;
        var form = Ui.Stack(12);
        var email = Ui.Field(l["CloudEmail"], currentConnection.Email);
        form.Children.Add(email);
        if (await AccountPromptAsync(l["CloudForgot"], form, l["Send"]) != ContentDialogResult.Primary) return;
        using var api = new CloudClient(new CloudConnection { Server = CloudRouting.IdentityOrigin(currentConnection) });
        await api.SendAsync(HttpMethod.Post, "auth/forgot-password", new { email = email.Text.Trim() });
        ShowNotice(l["CloudResetSent"]);
    }

    private async Task DisconnectCloudAsync()
    {
        if (cloudBusy) throw new InvalidOperationException("CloudSyncing");
        cloudBusy = true;
        try { await DisconnectCloudAsyncCore(); }
        finally { cloudBusy = false; }
    }

    /// <summary>
    /// Ends the session on the server, then forgets the token and turns automatic sync off. The
    /// server logout is best effort, so an unreachable server still lets the profile disconnect.
    /// </summary>
    private async Task DisconnectCloudAsyncCore()
    {
        var connection = Cloud;
        if (connection.ProtectedToken.Length > 0)
        {
            using CloudClient api = new(connection);
            // Only network, cloud and cancellation errors are ignored; any other exception
            // propagates and leaves the token and AutoSync as they were.
            try { await api.SendAsync(HttpMethod.Post, "auth/logout"); } catch (Exception error) when (error is HttpRequestException or CloudException or TaskCanceledException) { }
        }
        connection.ProtectedToken = "";
        connection.AutoSync = false;
        connection.Save(settingsStore.Root);
        BuildNav();
        BuildAccounts();
    }

    /// <summary>
    /// Applies the cloud card's preferences: turning automatic sync on syncs at once instead of
    /// waiting for the timer.
    /// </summary>
    private async Task ApplyCloudPreferencesAsync()
    {
        if (Cloud.AutoSync) await SyncCloudAsync(true);
    }

    /// <summary>
    /// Loads the open ticket's messages into the support page, in the server's order. A reply that
    /// arrives after the page was rebuilt is dropped.
    /// </summary>
    private async Task RefreshSupportMessagesAsync()
    {
        if (supportTicket is null || supportMessages is null) return;
        var target = supportMessages;
        using var api = new CloudClient(Cloud);
        var thread = await api.SendAsync(HttpMethod.Get, "support/tickets/" + CloudClient.Id(supportTicket) + "/messages");
        if (!ReferenceEquals(target, supportMessages)) return;
        target.Children.Clear();
        // A reply without "data" clears the panel and leaves it empty.
        foreach (var message in thread["data"]?.AsArray() ?? [])
        {
            var item = Ui.Stack(4);
            item.Children.Add(Ui.Text(CloudClient.Text(message, "message"), 14, "172033"));
            item.Children.Add(Ui.Text(CloudClient.Text(message, "created_at"), 11, "738196"));
            target.Children.Add(Ui.Card(item, new Thickness(14)));
        }
    }

    private async Task CloudSettingsAsync(bool download)
    {
        if (cloudBusy) throw new InvalidOperationException("CloudSyncing");
        cloudBusy = true;
        try { await CloudSettingsCoreAsync(download); }
        finally { cloudBusy = false; }
    }

    private async Task CloudSettingsCoreAsync(bool download)
    {
        var current = Cloud;
        using var api = new CloudClient(current);
        // Remote settings are fetched in both directions: downloading needs the preferences,
        // uploading needs the current revision.
        var remote = await api.SendAsync(HttpMethod.Get, CloudClient.Workspace(current, "/settings"));
        if (download)
        {
            // Confirmation is asked only after the fetch, so a cancel here changes nothing
            // locally.
            if (await AccountPromptAsync(l["CloudLoadSettings"], Ui.Text(l["CloudReplaceSettings"], 14, "172033"), l["CloudLoadSettings"]) != ContentDialogResult.Primary) return;
            CloudSync.ApplySafePreferences(settings, remote["preferences"]);
            settingsStore.Save(settings);
            // Any unsaved draft is dropped, and the language is set before BuildShell, so the
            // rebuilt shell shows the loaded settings in the new language.
            settingsDraft = null;
            l.Language = settings.Language;
            BuildShell();
        }
        else
        {
            // The revision read a moment ago is sent with the preferences.
            await api.SendAsync(HttpMethod.Put, CloudClient.Workspace(current, "/settings"), new { revision = CloudClient.Number(remote, "revision"), preferences = CloudSync.SafePreferences(settings) });
        }
        ShowNotice(l["Saved"]);
    }

    private void BuildCloudSupport()
    {
        var panel = Ui.Stack(20);
        panel.Padding = new Microsoft.UI.Xaml.Thickness(32);
        panel.Children.Add(Ui.Text(l["CloudSupport"], 30, "172033", true));
        panel.Children.Add(Ui.Text(l["CloudSupportHint"], 14, "738196"));
        // Without a connection the page shows only a login button and none of the ticket controls.
        if (!Cloud.Connected)
        {
            panel.Children.Add(Ui.Button(l["CloudLogin"], () => Run(CloudLoginAsync), "user", true));
            mainHost.Child = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            return;
        }
        var toolbar = new WrapPanel { Gap = 8 };
        toolbar.Children.Add(Ui.Button(l["CloudNewTicket"], () => Run(NewSupportTicketAsync), "plus", true));
        // Refreshing rebuilds the whole page, which reloads the ticket list and, if a ticket is
        // selected, its messages.
        toolbar.Children.Add(Ui.Button(l["CloudRefresh"], () => BuildCloudSupport(), "refresh"));
        panel.Children.Add(toolbar);
        var list = Ui.Stack(10);
        panel.Children.Add(list);
        // A new message panel replaces the previous one on every build, so message loads started
        // for an older page see a different reference and are dropped.
        supportMessages = Ui.Stack(12);
        panel.Children.Add(supportMessages);
        // The ticket list loads in the background, so the page is shown first and the buttons
        // appear once the reply arrives.
        Run(async () =>
        {
            var current = Cloud;
            using var api = new CloudClient(current);
            var data = await api.SendAsync(HttpMethod.Get, "support/tickets");
            foreach (var ticket in data["data"]!.AsArray())
            {
                var id = CloudClient.Text(ticket, "id");
                // Choosing a ticket only records its id and loads its messages; the list itself is
                // not rebuilt.
                var button = Ui.Button(CloudClient.Text(ticket, "subject") + " · " + CloudClient.Text(ticket, "status"), () => { supportTicket = id; Run(RefreshSupportMessagesAsync); }, "help");
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                list.Children.Add(button);
            }
            if (supportTicket is not null) await RefreshSupportMessagesAsync();
        });
        var reply = new TextBox { Header = l["CloudReply"], PlaceholderText = l["CloudSupportReply"], AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MaxLength = 10000 };
        panel.Children.Add(reply);
        panel.Children.Add(Ui.Button(l["Send"], () => Run(async () =>
        {
            // Nothing is sent when no ticket is selected or the reply is blank; the text is sent
            // untrimmed, up to the 10000-character limit of the box.
            if (supportTicket is null || String.IsNullOrWhiteSpace(reply.Text)) return;
            using var api = new CloudClient(Cloud);
            await api.SendAsync(HttpMethod.Post, "support/tickets/" + CloudClient.Id(supportTicket) + "/messages", new { message = reply.Text });
            reply.Text = "";
            await RefreshSupportMessagesAsync();
        }), "share", true));
        mainHost.Child = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    private async Task NewSupportTicketAsync()
    {
        var form = Ui.Stack(14);
        var subject = Ui.Field(l["CloudSubject"], "");
        subject.MaxLength = 160;
        var body = new TextBox { Header = l["CloudMessage"], AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 140, MaxLength = 10000 };
        var category = new ComboBox { Header = l["Category"], ItemsSource = new[] { l["CloudQuestion"], l["CloudBug"], l["CloudFeedback"] }, SelectedIndex = 0 };
        form.Children.Add(subject); form.Children.Add(category); form.Children.Add(body);
        // The dialog stays open until the subject is non-blank and the trimmed body has at least 5
        // characters.
        if (await AccountPromptAsync(l["CloudNewTicket"], form, l["Send"], "", () => subject.Text.Trim().Length == 0 || body.Text.Trim().Length < 5 ? "CloudInvalidInput" : null) != ContentDialogResult.Primary) return;
        using var api = new CloudClient(Cloud);
        // The category array must keep the same order as the combo box items, because
        // SelectedIndex picks the value sent. app_version is null when the assembly has no
        // version.
        var result = await api.SendAsync(HttpMethod.Post, "support/tickets", new { subject = subject.Text.Trim(), body = body.Text.Trim(), category = new[] { "question", "bug", "feedback" }[category.SelectedIndex], app_version = typeof(MainWindow).Assembly.GetName().Version?.ToString() });
        // The new ticket becomes the selected one, so the rebuilt page loads its messages right
        // away.
        supportTicket = CloudClient.Text(result, "id");
        BuildCloudSupport();
    }
}
