/*
 * Registers global hotkeys on a window and reports each press by its index. The constructor
 * subclasses the window so WndProc receives WM_HOTKEY messages. Apply parses strings such as
 * "Ctrl+Shift+K" into modifier and key codes and registers them under ids starting at 100. If any
 * registration fails, Apply restores the previous set. Dispose unregisters the ids and removes the
 * subclass.
 */
using System.Windows.Forms;

namespace DorriTia.App;

sealed class HotkeyService : IDisposable
{
    private readonly nint hwnd;
    /// <summary>
    /// Kept in a field so the delegate handed to native code is not garbage-collected while the
    /// subclass is installed.
    /// </summary>
    private readonly Native.SubclassProc callback;
    private readonly Action<int> action;
    /// <summary>
    /// Counts the ids actually passed to RegisterHotKey, which Clear unregisters; it is tracked
    /// separately from current during a failed Apply.
    /// </summary>
    private int registeredCount;
    private string[] current = [];
    public HotkeyService(nint hwnd, Action<int> action)
    {
        this.hwnd = hwnd;
        this.action = action;
        callback = WndProc;
        Native.SetWindowSubclass(hwnd, callback, 42, UIntPtr.Zero);
    }
    public static bool TryParse(string text, out uint mods, out uint key)
    {
        mods = 0;
        key = 0;
        foreach (var part in text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            switch (part.ToLowerInvariant())
            {
                // Modifier bits match RegisterHotKey's: Alt 1, Ctrl 2, Shift 4, Win 8.
                case "ctrl" or "control": mods |= 2; break;
                case "shift": mods |= 4; break;
                case "alt": mods |= 1; break;
                case "win": mods |= 8; break;
                default:
                    // A second non-modifier part, as in "Ctrl+A+B", is rejected.
                    if (key != 0) return false;
                    if (part.Length == 1 && char.IsLetterOrDigit(part[0])) key = char.ToUpperInvariant(part[0]);
                    else if (Enum.TryParse<Keys>(part, true, out var parsed) && (int)parsed is > 0 and < 256) key = (uint)parsed;
                    else return false;
                    break;
            }
        // Needs one key and at least one modifier, so "A" alone or "Ctrl" alone fails.
        return key > 0 && mods > 0;
    }
    public bool Apply(string[] keys)
    {
        var parsed = new List<(uint, uint)>();
        foreach (var key in keys) { if (!TryParse(key, out var mods, out var vk)) return false; parsed.Add((mods, vk)); }
        // Duplicate combinations are refused; "ctrl+k" and "Control+K" parse to the same pair.
        if (parsed.Distinct().Count() != keys.Length) return false;
        Clear();
        registeredCount = parsed.Count;
        var ok = true;
        // 0x4000 adds MOD_NOREPEAT, so holding the keys fires once.
        for (var i = 0; i < parsed.Count; i++) if (!Native.RegisterHotKey(hwnd, 100 + i, parsed[i].Item1 | 0x4000, parsed[i].Item2)) ok = false;
        if (ok) { current = keys.ToArray(); return true; }
        // After a partial failure, all new ids are released and the previous strings are
        // registered again as a best effort, ignoring their results.
        Clear(); registeredCount = current.Length;
        for (var i = 0; i < current.Length; i++) if (TryParse(current[i], out var m, out var v)) Native.RegisterHotKey(hwnd, 100 + i, m | 0x4000, v);
        return false;
    }
    private nint WndProc(nint h, uint msg, nint w, nint l, nuint id, nuint data)
    {
        // WPARAM carries the hotkey id; subtracting 100 gives the index into the applied key list.
        if (msg == 0x0312 && w.ToInt32() >= 100 && w.ToInt32() < 100 + current.Length) { action(w.ToInt32() - 100); return 0; }
        return Native.DefSubclassProc(h, msg, w, l);
    }
    private void Clear() { for (var i = 0; i < registeredCount; i++) Native.UnregisterHotKey(hwnd, 100 + i); registeredCount = 0; }
    public void Dispose() { Clear(); Native.RemoveWindowSubclass(hwnd, callback, 42); }
}
