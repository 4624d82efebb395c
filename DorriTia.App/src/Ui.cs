/*
 * Builds the application's styled WinUI controls from hex palette colors. Colors meant to follow
 * the appearance go through Brush or Foreground from the theme partial, so they are remapped in
 * dark and, when mapped, updated in place later. RawBrush skips that and yields a fixed color.
 * Icons are drawn from path data on a 24-unit canvas, and buttons get per-state resource overrides
 * through ButtonStates. InstallBrandResources replaces the system accent resources with the
 * palette accent.
 */
using Color = Windows.UI.Color;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace DorriTia.App;

internal static partial class Ui
{
    /// <summary>
    /// Palette colors are six hex digits without '#', the form RawBrush and the dark tables expect.
    /// </summary>
    public const string Accent = "278DBC", AccentDark = "207499", AccentHover = "1B6585", AccentPressed = "175773", OnAccent = "FFFFFF";
    public const string Ink = "172033", Muted = "738196", Line = "E2E8F0", Surface = "F7F9FC";
    /// <summary>
    /// Path geometry in a 24 by 24 coordinate space, matching the Canvas that Icon wraps each path
    /// in.
    /// </summary>
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["help"] = "M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 M8.5,8 Q9,5 12,5 Q16,5 16,9 Q16,11 12,13 L12,14 M12,17 L12,18",
        ["image"] = "M5,3 L19,3 Q21,3 21,5 L21,19 Q21,21 19,21 L5,21 Q3,21 3,19 L3,5 Q3,3 5,3 M3,16 L8,11 L13,16 L16,13 L21,18 M16,7 A1,1 0 1 0 16,9 A1,1 0 1 0 16,7",
        ["camera"] = "M8,5 L10,2 L16,2 L18,5 L21,5 Q23,5 23,7 L23,20 Q23,22 21,22 L3,22 Q1,22 1,20 L1,7 Q1,5 3,5 Z M12,8 A5,5 0 1 0 12,18 A5,5 0 1 0 12,8",
        ["monitor"] = "M3,3 L21,3 Q23,3 23,5 L23,17 Q23,19 21,19 L3,19 Q1,19 1,17 L1,5 Q1,3 3,3 M8,23 L16,23 M12,19 L12,23",
        ["window"] = "M4,3 L20,3 Q22,3 22,5 L22,19 Q22,21 20,21 L4,21 Q2,21 2,19 L2,5 Q2,3 4,3 M2,8 L22,8",
        ["region"] = "M8,2 L2,2 L2,8 M16,2 L22,2 L22,8 M22,16 L22,22 L16,22 M8,22 L2,22 L2,16 M11,2 L13,2 M22,11 L22,13 M11,22 L13,22 M2,11 L2,13",
        ["star"] = "M12,2 L15.1,8.3 L22,9.3 L17,14.2 L18.2,21.1 L12,17.8 L5.8,21.1 L7,14.2 L2,9.3 L8.9,8.3 Z",
        ["tag"] = "M3,3 L11,3 L22,14 L14,22 L3,11 Z M7,6 A1,1 0 1 0 7,8 A1,1 0 1 0 7,6",
        ["trash"] = "M3,6 L21,6 M9,6 L9,3 L15,3 L15,6 M5,6 L6,21 L18,21 L19,6 M10,10 L10,17 M14,10 L14,17",
        ["settings"] = "M9,2 L15,2 L16,5 L19,7 L22,7 L23,12 L20,14 L19,18 L20,20 L15,23 L12,21 L9,21 L6,23 L2,19 L4,16 L3,12 L1,10 L3,5 L7,5 Z M12,8 A4,4 0 1 0 12,16 A4,4 0 1 0 12,8",
        ["user"] = "M12,3 A4,4 0 1 0 12,11 A4,4 0 1 0 12,3 M4,22 L4,19 Q4,14 12,14 Q20,14 20,19 L20,22 Z",
        ["search"] = "M10,2 A8,8 0 1 0 10,18 A8,8 0 1 0 10,2 M16,16 L23,23",
        ["share"] = "M9,15 Q12,7 19,7 L19,3 L24,9 L19,15 L19,11 Q13,11 9,15 M5,6 L2,6 L2,22 L19,22 L19,18",
        ["more"] = "M4,11 A1,1 0 1 0 4,13 A1,1 0 1 0 4,11 M12,11 A1,1 0 1 0 12,13 A1,1 0 1 0 12,11 M20,11 A1,1 0 1 0 20,13 A1,1 0 1 0 20,11",
        ["link"] = "M9,15 L15,9 M8,17 L6,19 Q2,23 0,19 Q-1,17 2,14 L7,9 Q10,6 13,9 M11,15 Q14,18 17,15 L22,10 Q25,6 22,3 Q19,0 16,3 L14,5",
        ["lock"] = "M6,10 L6,7 A6,6 0 0 1 18,7 L18,10 M4,10 L20,10 L20,23 L4,23 Z M12,15 L12,18",
        ["check"] = "M4,12 L9,17 L21,5",
        ["grid"] = "M2,2 L9,2 L9,9 L2,9 Z M15,2 L22,2 L22,9 L15,9 Z M2,15 L9,15 L9,22 L2,22 Z M15,15 L22,15 L22,22 L15,22 Z",
        ["list"] = "M3,5 L4,5 M9,5 L22,5 M3,12 L4,12 M9,12 L22,12 M3,19 L4,19 M9,19 L22,19",
        ["chevron"] = "M6,9 L12,15 L18,9",
        ["keyboard"] = "M3,5 L21,5 Q23,5 23,7 L23,19 Q23,21 21,21 L3,21 Q1,21 1,19 L1,7 Q1,5 3,5 M5,10 L6,10 M10,10 L11,10 M16,10 L17,10 M5,14 L6,14 M10,14 L11,14 M16,14 L17,14 M6,18 L18,18",
        ["sparkles"] = "M12,1 L15,9 L23,12 L15,15 L12,23 L9,15 L1,12 L9,9 Z M21,0 L21,5 M19,2 L24,2",
        ["folder"] = "M2,5 L9,5 L12,8 L22,8 L22,21 L2,21 Z",
        ["plus"] = "M12,4 L12,20 M4,12 L20,12",
        ["close"] = "M6,6 L18,18 M18,6 L6,18",
        ["pin"] = "M8,2 L16,2 L15,9 L19,13 L19,15 L5,15 L5,13 L9,9 Z M12,15 L12,23",
        ["video"] = "M3,4 L17,4 L17,20 L3,20 Z M17,9 L23,5 L23,19 L17,15 M7,8 L13,12 L7,16 Z",
        ["up"] = "M6,14 L12,8 L18,14",
        ["down"] = "M6,10 L12,16 L18,10",
        ["edit"] = "M3,17 L17,3 L22,8 L8,22 L2,23 Z M14,6 L19,11",
        ["external"] = "M14,2 L22,2 L22,10 M22,2 L10,14 M10,4 L3,4 L3,22 L21,22 L21,15",
        ["copy"] = "M8,8 L22,8 L22,22 L8,22 Z M16,8 L16,2 L2,2 L2,16 L8,16",
        ["download"] = "M12,1 L12,16 M6,10 L12,16 L18,10 M2,16 L2,22 L22,22 L22,16",
        ["upload"] = "M12,17 L12,2 M6,8 L12,2 L18,8 M2,16 L2,22 L22,22 L22,16",
        ["refresh"] = "M21,9 A9,9 0 0 0 5,5 L2,8 M2,2 L2,8 L8,8 M3,15 A9,9 0 0 0 19,19 L22,16 M16,16 L22,16 L22,22",
        ["open"] = "M14,2 L22,2 L22,10 M22,2 L10,14 M10,4 L3,4 L3,22 L21,22 L21,15",
    };

    /// <summary>
    /// Uses RawBrush, so these colors stay fixed in both appearances and each key gets its own
    /// brush. Order matters: AccentButtonBackground and ToggleButtonBackgroundChecked get Accent
    /// from the first key loop, then the last loop overwrites them with AccentDark, AccentHover and
    /// AccentPressed.
    /// </summary>
    internal static void InstallBrandResources(ResourceDictionary resources)
    {
        // SystemAccentColor entries take a Color, not a brush.
        foreach (var suffix in new[] { "", "Light1", "Light2", "Light3" })
            resources[$"SystemAccentColor{suffix}"] = RawBrush(Accent).Color;
        foreach (var suffix in new[] { "Dark1", "Dark2", "Dark3" })
            resources[$"SystemAccentColor{suffix}"] = RawBrush(AccentDark).Color;
        foreach (var key in new[] { "AccentFillColorDefaultBrush", "SliderThumbBackground", "SliderTrackValueFill", "ToggleSwitchFillOn", "ToggleSwitchStrokeOn", "ToggleButtonBackgroundChecked", "AccentButtonBackground", "RadioButtonOuterEllipseCheckedStroke", "RadioButtonOuterEllipseCheckedFill", "CheckBoxCheckBackgroundStrokeChecked", "CheckBoxCheckBackgroundStrokeIndeterminate", "CheckBoxCheckBackgroundFillChecked", "CheckBoxCheckBackgroundFillIndeterminate" })
        {
            resources[key] = RawBrush(Accent);
            resources[key + "PointerOver"] = RawBrush(AccentDark);
            resources[key + "Pressed"] = RawBrush(AccentDark);
        }
        resources["AccentFillColorSecondaryBrush"] = RawBrush(AccentDark);
        resources["AccentFillColorTertiaryBrush"] = RawBrush(AccentDark);
        foreach (var key in new[] { "AccentButtonForeground", "ToggleButtonForegroundChecked" })
        {
            resources[key] = RawBrush(OnAccent);
            resources[key + "PointerOver"] = RawBrush(OnAccent);
            resources[key + "Pressed"] = RawBrush(OnAccent);
        }
        foreach (var key in new[] { "AccentButtonBackground", "ToggleButtonBackgroundChecked" })
        {
            resources[key] = RawBrush(AccentDark);
            resources[key + "PointerOver"] = RawBrush(AccentHover);
            resources[key + "Pressed"] = RawBrush(AccentPressed);
        }
    }

    public static SolidColorBrush RawBrush(string hex)
    {
        hex = hex.TrimStart('#');
        // Reads exactly the first six hex digits after any leading '#', with alpha fixed at 255;
        // for example, 278DBC gives R 39, G 141, B 188. Fewer than six characters or a non-hex
        // digit makes the conversion throw.
        return new(Color.FromArgb(255, Convert.ToByte(hex[..2], 16), Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16)));
    }

    /// <summary>
    /// Wrapping text whose color is resolved through Foreground, so it is remapped in dark and
    /// tracked for later theme changes.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, string color = Ink, bool bold = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Foreground(color),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Same as Text but kept to one line, with overflow cut by an ellipsis.
    /// </summary>
    public static TextBlock SingleLine(string text, double size = 14, string color = Ink, bool bold = false)
    {
        var block = Text(text, size, color, bold);
        block.TextWrapping = TextWrapping.NoWrap;
        block.TextTrimming = TextTrimming.CharacterEllipsis;
        return block;
    }

    public static FrameworkElement Icon(string name, double size = 20, string color = Accent)
    {
        // Kept only for callers that still name glyphs.
        name = name switch
        {
            "\uE722" => "camera",
            "\uE8A5" => "image",
            "\uE734" or "\uE735" => "star",
            "\uE8EC" => "tag",
            "\uE74D" => "trash",
            "\uE713" => "settings",
            "\uE765" => "keyboard",
            "\uE99A" => "sparkles",
            "\uE72D" => "share",
            "\uE72E" => "lock",
            "\uE838" or "\uE8B7" => "folder",
            "\uE74E" => "check",
            "\uE8B5" => "download",
            _ => name
        };
        // Names with no path data, including unmapped glyph characters, fall back to a font glyph
        // drawn with the same themed color.
        if (!Paths.TryGetValue(name, out var data))
            return new FontIcon { Glyph = name, FontSize = size, Foreground = Foreground(color) };
        // XamlReader parses the Data string as path markup, so color must be bare hex digits for
        // this markup to load. The stroke written into the XAML is then replaced by
        // Foreground(color) so the icon follows theme changes.
        var path = (Path)XamlReader.Load($"<Path xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Data='{data}' Stroke='#{color}' StrokeThickness='1.65' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round'/>");
        path.Stroke = Foreground(color);
        // The 24 by 24 canvas matches the path coordinates, and the Viewbox scales it uniformly to
        // size. Hit testing is off so pointer input reaches the surrounding control.
        var panel = new Canvas { Width = 24, Height = 24 };
        panel.Children.Add(path);
        return new Viewbox { Width = size, Height = size, Child = panel, Stretch = Stretch.Uniform, IsHitTestVisible = false };
    }

    public static StackPanel Stack(double spacing = 12, Orientation orientation = Orientation.Vertical) => new()
    {
        Spacing = spacing,
        Orientation = orientation
    };

    /// <summary>
    /// The text also becomes the automation name and tooltip.
    /// </summary>
    public static Button Button(string text, Action action, string glyph = "", bool accent = false, bool blueText = false)
    {
        var grid = new Grid { ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // With a glyph, the icon sits in an auto-width column and the label fills column 1;
        // without one, the label takes the single column.
        if (glyph.Length > 0)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Place(grid, Icon(glyph, 17, accent ? OnAccent : Accent), 0);
        }
        else grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Label color is OnAccent on accent buttons, AccentDark for blueText, otherwise Ink, all
        // resolved through Foreground.
        Place(grid, SingleLine(text, 14, accent ? OnAccent : blueText ? AccentDark : Ink), 0, glyph.Length > 0 ? 1 : 0, 1);
        var button = new Button
        {
            Content = grid,
            Height = 40,
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = Brush(accent ? Accent : OnAccent),
            BorderBrush = Brush(accent ? Accent : Line),
            BorderThickness = new Thickness(1)
        };
        // Runs after the initializer, so for accent buttons its fixed AccentDark background and
        // border replace the themed Accent values set above.
        ButtonStates(button, accent);
        // A command rather than a Click handler, so self-tests can run the button without a click.
        var command = new Microsoft.UI.Xaml.Input.XamlUICommand();
        command.ExecuteRequested += (_, _) => action();
        button.Command = command;
        Name(button, text);
        ToolTipService.SetToolTip(button, text);
        return button;
    }

    /// <summary>
    /// Square button of the given size holding a muted icon. The label is used only for the
    /// automation name and tooltip, and the action runs from a Click handler rather than a command.
    /// </summary>
    public static Button IconButton(string name, string label, Action action, int size = 32)
    {
        var button = new Button
        {
            Content = Icon(name, 17, Muted),
            Width = size,
            Height = size,
            Padding = new Thickness(5),
            Background = Brush(OnAccent),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(5)
        };
        ButtonStates(button);
        button.Click += (_, _) => action();
        Name(button, label);
        ToolTipService.SetToolTip(button, label);
        return button;
    }

    /// <summary>
    /// Sets the per-button resources the default Button template reads for its pointer-over,
    /// pressed and disabled states.
    /// </summary>
    public static void ButtonStates(Button button, bool accent = false)
    {
        if (accent)
        {
            // Raw brushes keep accent buttons identical in light and dark.
            button.Background = RawBrush(AccentDark);
            button.BorderBrush = RawBrush(AccentDark);
            button.Foreground = RawBrush(OnAccent);
            foreach (var state in new[] { "PointerOver", "Pressed", "Disabled" })
                button.Resources[$"ButtonForeground{state}"] = RawBrush(OnAccent);
            // Once the template exists, binds the foreground or stroke of each text, font icon and
            // path inside the content to the ContentPresenter's Foreground. State changes to the
            // presenter then reach content that was given its own color. Returns without binding
            // if no matching presenter is found or the content is not a DependencyObject.
            button.Loaded += (_, _) =>
            {
                var presenter = Descendants(button).OfType<ContentPresenter>().FirstOrDefault(p => p.Content == button.Content);
                if (presenter is null || button.Content is not DependencyObject content) return;
                foreach (var child in Descendants(content))
                {
                    DependencyProperty? property = child switch
                    {
                        TextBlock => TextBlock.ForegroundProperty,
                        FontIcon => IconElement.ForegroundProperty,
                        Path => Shape.StrokeProperty,
                        _ => null
                    };
                    if (property is not null)
                        BindingOperations.SetBinding(child, property, new Binding { Source = presenter, Path = new PropertyPath("Foreground") });
                }
            };
        }
        // Non-accent colors go through Brush, so in light the Pressed background DFEAF5 resolves
        // to E8F3F8. All six non-accent tints have dark mappings and are tracked. Accent state
        // colors have no mapping and stay as given.
        foreach (var (state, background, border) in new[]
        {
            ("PointerOver", accent ? AccentHover : "EFF5FB", accent ? AccentHover : "C8D8E8"),
            ("Pressed", accent ? AccentPressed : "DFEAF5", accent ? AccentPressed : "B8CCE0"),
            ("Disabled", accent ? "566B80" : "F1F3F6", accent ? "566B80" : Line)
        })
        {
            button.Resources[$"ButtonBackground{state}"] = Brush(background);
            button.Resources[$"ButtonBorderBrush{state}"] = Brush(border);
        }
    }

    public static void Name(DependencyObject element, string text) => AutomationProperties.SetName(element, text);

    /// <summary>
    /// Padding defaults to 24 on every side. The OnAccent background is white in light and becomes
    /// 202833 in dark through Brush.
    /// </summary>
    public static Border Card(UIElement child, Thickness? padding = null) => new()
    {
        Child = child,
        Padding = padding ?? new Thickness(24),
        Background = Brush(OnAccent),
        BorderBrush = Brush(Line),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12)
    };

    /// <summary>
    /// An empty or null header becomes null so no header is shown. Multiline fields accept Return
    /// and have a minimum height of 90 instead of 36.
    /// </summary>
    public static TextBox Field(string header, string text, bool multiline = false) => new()
    {
        Header = string.IsNullOrEmpty(header) ? null : header,
        Text = text,
        TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        AcceptsReturn = multiline,
        MinHeight = multiline ? 90 : 36,
        Padding = new Thickness(11, 7, 11, 7),
        BorderThickness = new Thickness(1),
        BorderBrush = Brush(Line),
        CornerRadius = new CornerRadius(5),
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    /// <summary>
    /// One-pixel rule in the Line color, tracked for theme changes.
    /// </summary>
    public static Border Divider() => new()
    {
        Height = 1,
        Background = Brush(Line),
        Margin = new Thickness(0, 4, 0, 4)
    };

    /// <summary>
    /// With the default Accent foreground, Foreground renders the text as AccentDark in light.
    /// </summary>
    public static Border Badge(string text, string foreground = Accent, string background = "E7F3FF") => new()
    {
        Child = SingleLine(text, 12, foreground),
        Background = Brush(background),
        Padding = new Thickness(10, 5, 10, 5),
        CornerRadius = new CornerRadius(8),
        HorizontalAlignment = HorizontalAlignment.Left
    };

    public static StackPanel Keycaps(string shortcut, int height = 32)
    {
        var panel = Stack(5, Orientation.Horizontal);
        // Splits on '+' with whitespace trimmed, so "Ctrl + Shift + S" gives three caps, Ctrl,
        // Shift and S, with a muted '+' between each pair. Empty entries are kept.
        var parts = shortcut.Split('+', StringSplitOptions.TrimEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            if (i > 0) panel.Children.Add(Text("+", 12, Muted));
            // Multi-character keys get a wider minimum width, 43 against 30.
            panel.Children.Add(new Border
            {
                Child = Text(parts[i], 12, Ink),
                MinWidth = parts[i].Length > 1 ? 43 : 30,
                Height = height,
                Padding = new Thickness(8, 0, 8, 0),
                Background = Brush("F2F5F9"),
                BorderBrush = Brush(Line),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5)
            });
        }
        return panel;
    }

    /// <summary>
    /// Sets row, column and column span before adding the element; span defaults to 1.
    /// </summary>
    public static void Place(Grid grid, FrameworkElement element, int row = 0, int column = 0, int span = 1)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        Grid.SetColumnSpan(element, span);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Depth-first pre-order walk of the visual tree that yields node itself first. It is lazy and
    /// recursive, so each level of depth adds a nested iterator.
    /// </summary>
    internal static IEnumerable<DependencyObject> Descendants(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in Descendants(VisualTreeHelper.GetChild(node, i))) yield return child;
    }
}
