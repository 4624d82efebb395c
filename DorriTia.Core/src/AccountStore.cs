using System.Text.Json;

namespace DorriTia.Core;

/// <summary>
/// A local profile. Kind is "local" (the built-in profile without login), "personal" or
/// "business".
/// </summary>
public sealed class LocalAccount
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "local";
}

/// <summary>
/// The list of profiles and the active one. A new index holds only the built-in "local" profile.
/// </summary>
public sealed class AccountIndex
{
    public string ActiveId { get; set; } = AccountStore.LocalId;
    public List<LocalAccount> Accounts { get; set; } = [new LocalAccount { Id = AccountStore.LocalId }];
}

/// <summary>
/// Keeps accounts.json in the data root. The built-in profile uses the data root itself, every
/// other profile its own folder under accounts\, with its own settings, library and cloud
/// connection.
/// </summary>
public sealed class AccountStore(string root)
{
    public const string LocalId = "local";
    public string Root { get; } = root;
    public string IndexPath => Path.Combine(Root, "accounts.json");

    public string AccountRoot(string id) => id == LocalId ? Root : Path.Combine(Root, "accounts", id);

    /// <summary>
    /// A missing file gives the single built-in profile. An index that lost the built-in profile
    /// or names an unknown active profile is repaired, so the window always has a profile to open.
    /// </summary>
    public AccountIndex Load()
    {
        var index = File.Exists(IndexPath) ? JsonSerializer.Deserialize<AccountIndex>(File.ReadAllText(IndexPath)) ?? new() : new();
        index.Accounts ??= [];
        if (index.Accounts.All(a => a.Id != LocalId)) index.Accounts.Insert(0, new LocalAccount { Id = LocalId });
        if (index.Accounts.All(a => a.Id != index.ActiveId)) index.ActiveId = LocalId;
        return index;
    }

    public void Save(AccountIndex index)
    {
        Directory.CreateDirectory(Root);
        // Written to a .tmp file first, so a failed write leaves the previous index in place.
        File.WriteAllText(IndexPath + ".tmp", JsonSerializer.Serialize(index, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(IndexPath + ".tmp", IndexPath, true);
    }

    /// <summary>
    /// Names are trimmed, 1 to 80 characters, with no control or path-reserved characters.
    /// </summary>
    public static bool ValidName(string? name)
    {
        var trimmed = (name ?? "").Trim();
        return trimmed.Length is > 0 and <= 80 && !trimmed.Any(c => char.IsControl(c) || @"/\:*?""<>|".Contains(c));
    }

    /// <summary>
    /// Creates the profile's folder and settings, then adds it to the index. The settings start
    /// fresh, or as a copy of sameDevice's preferences; the profile keeps its own capture folder.
    /// The new profile is not activated.
    /// </summary>
    public LocalAccount Create(AccountIndex index, string name, string kind, AppSettings? sameDevice, bool credentials, string language, bool startWithWindows = false)
    {
        name = name.Trim();
        if (!ValidName(name) || index.Accounts.Any(a => a.Id != LocalId && a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("InvalidAccountName");
        var account = new LocalAccount { Id = Guid.NewGuid().ToString("N"), Name = name, Kind = kind };
        var store = new SettingsStore(AccountRoot(account.Id));
        var fresh = new AppSettings { Language = Localizer.NormalizeLanguage(language), StartWithWindows = startWithWindows, StorageFolder = Path.Combine(store.Root, "Captures") };
        Workflow.Migrate(fresh);
        store.Save(sameDevice is null ? fresh : CopyPreferences(sameDevice, fresh, credentials));
        index.Accounts.Add(account);
        Save(index);
        return account;
    }

    public void Rename(AccountIndex index, string id, string name)
    {
        var account = index.Accounts.SingleOrDefault(a => a.Id == id) ?? throw new InvalidOperationException("InvalidAccount");
        if (!ValidName(name)) throw new InvalidOperationException("InvalidAccountName");
        account.Name = name.Trim();
        Save(index);
    }

    public void Activate(AccountIndex index, string id)
    {
        if (index.Accounts.All(a => a.Id != id)) throw new InvalidOperationException("InvalidAccount");
        index.ActiveId = id;
        Save(index);
    }

    /// <summary>
    /// Returns the source's preferences for the target profile. The target keeps its own media
    /// (capture and export folders) and its start-with-Windows choice; without credentials it
    /// also keeps its own API and upload keys, and AI profiles it does not have come without a key.
    /// </summary>
    public static AppSettings CopyPreferences(AppSettings source, AppSettings target, bool credentials)
    {
        var copy = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(source))!;
        Workflow.Migrate(copy);
        copy.StorageFolder = target.StorageFolder;
        copy.ExportFolder = target.ExportFolder;
        copy.StartWithWindows = target.StartWithWindows;
        if (!credentials)
        {
            copy.ProtectedApiKey = target.ProtectedApiKey;
            foreach (var profile in copy.AiProfiles)
                profile.Options.ProtectedApiKey = target.AiProfiles?.FirstOrDefault(p => p.Id == profile.Id)?.Options.ProtectedApiKey ?? "";
            copy.Upload.ProtectedToken = target.Upload?.ProtectedToken ?? "";
        }
        return copy;
    }
}
