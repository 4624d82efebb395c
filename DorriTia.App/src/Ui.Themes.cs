/*
 * Maps palette hex colors to dark-mode equivalents and keeps issued brushes and root elements in
 * step with the current appearance. Brush and Foreground resolve a color through ThemeColor.
 * Brushes whose requested color has a dark mapping are recorded by weak reference together with
 * their original hex. RefreshSystemTheme then recomputes each live brush's color in place, sets
 * RequestedTheme on registered roots and raises ThemeChanged. InitializeTheme hooks Windows color
 * changes, SetTheme applies a stored preference, and RetainThemeBrushes holds brushes strongly
 * during synchronous page construction.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using Windows.UI;
using Windows.UI.ViewManagement;
using DorriTia.Core;

namespace DorriTia.App;

internal static partial class Ui
{
    /// <summary>
    /// Weak entries keep the requested hex and the surface/foreground role, so a live brush can be
    /// recomputed on each theme switch without being kept alive. Dead entries are pruned on refresh
    /// and periodically while adding.
    /// </summary>
    private static readonly List<(WeakReference<SolidColorBrush> Brush, string Hex, bool Foreground)> themedBrushes = [];
    private static readonly List<WeakReference<FrameworkElement>> themeRoots = [];
    private static UISettings? windowsSettings;
    /// <summary>
    /// Non-null only inside a BrushScope; every brush built through Brush or Foreground meanwhile
    /// is added to it.
    /// </summary>
    private static List<SolidColorBrush>? brushRetention;
    private static string themePreference = "Auto";

    internal static bool Dark { get; private set; }
    internal static ElementTheme Theme => Dark ? ElementTheme.Dark : ElementTheme.Light;

    /// <summary>
    /// Light surface color to dark surface color, keyed case-insensitively by six hex digits
    /// without '#'. The keys also decide which surface brushes are tracked for live updates.
    /// </summary>
    private static readonly Dictionary<string, string> darkSurfaces = new(StringComparer.OrdinalIgnoreCase)
    {
        ["FFFFFF"] = "202833", ["FAFBFD"] = "141A23", ["F7F9FC"] = "141A23", ["EFF4FA"] = "19222E",
        ["F7FAFE"] = "1C2531", ["F2F5F9"] = "26313F", ["F5F7FA"] = "242E3B", ["F5F8FC"] = "26313F",
        ["EDF2F8"] = "151D27", ["EAF0F6"] = "303D4D", ["EAF0F7"] = "18212B", ["E2E8F0"] = "3C4B5D",
        ["DEEDF9"] = "193E5C", ["E1F0FF"] = "194569", ["E7F2FF"] = "1B3A55", ["E7F3FF"] = "1B3A55",
        ["EDF6FF"] = "1B3045", ["C5D5E7"] = "48627D", ["EFF5FB"] = "2B3A4C", ["DFEAF5"] = "34485E",
        ["F1F3F6"] = "252D38", ["C8D8E8"] = "526A84", ["B8CCE0"] = "607D99", ["EEE8FC"] = "382C50",
        ["E0F4E9"] = "1D3D32", ["E0F5EA"] = "1D3D32", ["E1F2FC"] = "183B51", ["FFF0DE"] = "483524",
        ["FBE8F4"] = "472C41"
    };

    /// <summary>
    /// Same mapping for text and icon colors, consulted when foreground is true.
    /// </summary>
    private static readonly Dictionary<string, string> darkForegrounds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["172033"] = "F0F4FA", ["738196"] = "B3C0D2", ["278DBC"] = "76C5E8", ["207499"] = "76C5E8",
        ["7357C8"] = "CFB4FF", ["188253"] = "80DDB0", ["087EBA"] = "81CFFF", ["BF6B22"] = "FFC58C",
        ["BB4F91"] = "F6ABD9", ["248647"] = "84DCA0", ["996315"] = "FFD08A", ["B42318"] = "FFAAA3",
        ["C42B1C"] = "FFAAA3", ["D59412"] = "FFD56C", ["364357"] = "C4D0E0", ["536177"] = "BFCDE0"
    };

    internal static event Action? ThemeChanged;

    /// <summary>
    /// Returns the hex without '#'. In dark, surface FFFFFF gives 202833; in light, foreground
    /// Accent gives AccentDark; a color with no mapping comes back as given.
    /// </summary>
    internal static string ThemeColor(string hex, bool foreground = false)
    {
        hex = hex.TrimStart('#');
        // The accent is a constant control color in both appearances. Use its
        // darker variant for text/icons so small controls remain legible.
        if (!Dark && foreground && hex.Equals(Accent, StringComparison.OrdinalIgnoreCase)) return AccentDark;
        // Layout panels should label light tints of the accent, not fill large
        // page regions with the same hue. These tints remain meaningful in dark.
        if (!Dark && !foreground && hex is "DEEDF9" or "DFEAF5" or "E1F0FF") return "E8F3F8";
        // Colors absent from the chosen table pass through unchanged in dark as well.
        return Dark && (foreground ? darkForegrounds : darkSurfaces).TryGetValue(hex, out var themed) ? themed : hex;
    }

    public static SolidColorBrush Brush(string hex) => ThemedBrush(hex, foreground: false);

    public static SolidColorBrush Foreground(string hex) => ThemedBrush(hex, foreground: true);

    private static SolidColorBrush ThemedBrush(string hex, bool foreground)
    {
        var brush = RawBrush(ThemeColor(hex, foreground));
        // A brush not attached to an element remains alive only while the code
        // holding the reference is executing. Retain brushes for long enough to
        // survive this synchronous page construction, then release them.
        brushRetention?.Add(brush);
        // Tracking is decided by the requested hex, not the resolved one. Foreground(Accent) is
        // tracked because 278DBC is a dark foreground key, so the same brush switches between
        // AccentDark in light and 76C5E8 in dark.
        if (((foreground ? darkForegrounds : darkSurfaces).TryGetValue(hex.TrimStart('#'), out _)))
        {
            // Prunes collected brushes once every 512 additions, e.g. when the list holds 511
            // entries before this add, so it does not grow without bound between theme switches.
            if (themedBrushes.Count % 512 == 511) themedBrushes.RemoveAll(b => !b.Brush.TryGetTarget(out _));
            themedBrushes.Add((new(brush), hex, foreground));
        }
        return brush;
    }

    private sealed class BrushScope : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the outer scope's
        /// list before it is replaced. Dispose restores it, which lets scopes nest.
        /// </summary>
        private readonly List<SolidColorBrush>? previous = brushRetention;

        internal BrushScope(List<SolidColorBrush> target) => brushRetention = target;

        public void Dispose() => brushRetention = previous;
    }

    internal static IDisposable RetainThemeBrushes(List<SolidColorBrush> target) => new BrushScope(target);

    internal static void InitializeTheme(DispatcherQueue dispatcher)
    {
        // Repeat calls do nothing, so only one ColorValuesChanged handler is ever attached.
        if (windowsSettings is not null) return;
        windowsSettings = new();
        // The refresh is queued on the given dispatcher, so brushes and elements are updated from
        // that queue's thread.
        windowsSettings.ColorValuesChanged += (_, _) => dispatcher.TryEnqueue(() => RefreshSystemTheme());
    }

    /// <summary>
    /// Treats a Windows background whose red channel is below 128 as dark. Before InitializeTheme,
    /// the fallback 255 means light.
    /// </summary>
    internal static bool WindowsDark =>
        (windowsSettings?.GetColorValue(UIColorType.Background).R ?? 255) < 128;

    internal static void SetTheme(string preference)
    {
        themePreference = ThemePreference.Normalize(preference);
        RefreshSystemTheme();
    }

    internal static void RefreshSystemTheme(bool? simulatedWindowsDark = null)
    {
        var dark = ThemePreference.IsDark(themePreference, simulatedWindowsDark ?? WindowsDark);
        // Nothing is updated and ThemeChanged is not raised unless the resolved appearance
        // actually flips.
        if (dark == Dark) return;
        Dark = dark;
        // Theme changes can add and remove many generated page brushes. Those
        // transient grid/list brushes have no stable owner, so only palette
        // brushes are updated in place.
        themedBrushes.RemoveAll(b => !b.Brush.TryGetTarget(out _));
        foreach (var entry in themedBrushes)
            if (entry.Brush.TryGetTarget(out var brush)) brush.Color = RawBrush(ThemeColor(entry.Hex, entry.Foreground)).Color;
        themeRoots.RemoveAll(r => !r.TryGetTarget(out _));
        foreach (var root in themeRoots)
            if (root.TryGetTarget(out var element)) element.RequestedTheme = Theme;
        ThemeChanged?.Invoke();
    }

    internal static void UseTheme(FrameworkElement root)
    {
        // Applies the current theme at once and registers the root weakly, so later refreshes
        // reach it without keeping it alive.
        root.RequestedTheme = Theme;
        themeRoots.RemoveAll(r => !r.TryGetTarget(out _));
        themeRoots.Add(new(root));
    }
}
