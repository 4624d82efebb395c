/*
 * Reads and writes settings.json under a data folder, which an environment variable can override,
 * and runs Workflow.Migrate on every loaded or fresh settings object. Before an older file is
 * migrated, one-time backup copies are kept, and a file that fails to parse is set aside under a
 * timestamped name. Protect and Unprotect wrap secrets with Windows per-user data protection so
 * they can be stored in settings.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace DorriTia.Core;

public sealed class SettingsStore
{
    public static readonly string DefaultRoot = Environment.GetEnvironmentVariable("DORRITIA_DATA_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorriTia");
    public string Root { get; }
    public string FilePath => Path.Combine(Root, "settings.json");
    public SettingsStore(string? root = null) { Root = root ?? DefaultRoot; Directory.CreateDirectory(Root); }

    public AppSettings Load()
    {
        if (!File.Exists(FilePath)) { AppSettings fresh = new(); Workflow.Migrate(fresh); return fresh; }
        try
        {
            string text = File.ReadAllText(FilePath);
            AppSettings settings = JsonSerializer.Deserialize<AppSettings>(text) ?? new();
            using var document = JsonDocument.Parse(text);
            // Installer-first-run preference cannot be represented by the previous implicit default.
            if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty(nameof(AppSettings.StartWithWindows), out _)) settings.StartWithWindows = false;
            // A missing Shortcuts list or RecordingProfiles property marks a file from before
            // those features. The file is copied once, and an existing backup is kept.
            if (settings.Shortcuts is null && !File.Exists(FilePath + ".pre-workflow")) File.Copy(FilePath, FilePath + ".pre-workflow");
            if (!document.RootElement.TryGetProperty(nameof(AppSettings.RecordingProfiles), out _) && !File.Exists(FilePath + ".pre-recording-profiles"))
                File.Copy(FilePath, FilePath + ".pre-recording-profiles");
            settings.Theme = ThemePreference.Normalize(settings.Theme);
            Workflow.Migrate(settings);
            return settings;
        }
        catch (JsonException)
        {
            // The unreadable file is kept beside the original, named by its timestamp, before
            // defaults replace it.
            File.Copy(FilePath, FilePath + ".invalid-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true);
            // A corrupt settings file must never register autorun with its default settings.
            AppSettings fresh = new() { StartWithWindows = false }; Workflow.Migrate(fresh); return fresh;
        }
    }

    public void Save(AppSettings settings)
    {
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        // Writing a temporary file and then replacing the target means an interrupted write leaves
        // the previous settings.json in place.
        File.Move(temporary, FilePath, true);
    }

    public static string Protect(string value) => string.IsNullOrEmpty(value) ? "" : Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    public static string Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Data that cannot be decoded, such as text protected by another Windows user or text that
        // is not Base64, yields an empty string rather than an error.
        try { return System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return ""; }
    }
}
