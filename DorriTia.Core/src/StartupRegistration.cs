namespace DorriTia.Core;

/// <summary>
/// Registers autorun, then commits the first-run marker only after registration succeeds.
/// The marker is deliberately separate from the historical StartWithWindows default.
/// </summary>
public static class StartupRegistration
{
    public static bool InitializeFirstRun(SettingsStore store, AppSettings settings, Action<bool> register)
    {
        // An existing settings file means first run is already done.
        if (File.Exists(store.FilePath)) return false;
        register(settings.StartWithWindows);
        try { store.Save(settings); }
        catch { register(false); throw; }
        return true;
    }
}
