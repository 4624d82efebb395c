using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using Rect = Windows.Foundation.Rect;
using Size = Windows.Foundation.Size;

namespace DorriTia.App;

/// <summary>
/// Lays children out left to right and starts a new line when the next child does not fit. Gap is
/// the space between children and between lines. With JustifyAfter set to a child index, the
/// children after that index are pushed to the right end of their line when they share it with
/// that child (WinUI 3 ships no wrap panel).
/// </summary>
internal sealed class WrapPanel : Panel
{
    public double Gap { get; set; }
    public int JustifyAfter { get; set; } = -1;

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0, height = 0, lineWidth = 0, lineHeight = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            var size = child.DesiredSize;
            if (size.Width == 0 && size.Height == 0) continue;
            // A child that would cross the available width opens a new line, unless the line is
            // still empty.
            if (lineWidth > 0 && lineWidth + Gap + size.Width > availableSize.Width)
            {
                width = Math.Max(width, lineWidth); height += lineHeight + Gap;
                lineWidth = 0; lineHeight = 0;
            }
            lineWidth += (lineWidth > 0 ? Gap : 0) + size.Width;
            lineHeight = Math.Max(lineHeight, size.Height);
        }
        width = Math.Max(width, lineWidth); height += lineHeight;
        return new Size(double.IsInfinity(availableSize.Width) ? width : Math.Min(width, availableSize.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var lines = new List<List<(UIElement Child, int Index)>> { new() };
        double lineWidth = 0, y = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            var size = Children[i].DesiredSize;
            if (size.Width == 0 && size.Height == 0) { Children[i].Arrange(new Rect(0, 0, 0, 0)); continue; }
            if (lineWidth > 0 && lineWidth + Gap + size.Width > finalSize.Width) { lines.Add(new()); lineWidth = 0; }
            lineWidth += (lineWidth > 0 ? Gap : 0) + size.Width;
            lines[^1].Add((Children[i], i));
        }
        foreach (var line in lines)
        {
            if (line.Count == 0) continue;
            var used = line.Sum(item => item.Child.DesiredSize.Width) + Gap * (line.Count - 1);
            var height = line.Max(item => item.Child.DesiredSize.Height);
            // The free space goes in front of the first child after JustifyAfter, but only when
            // the child at JustifyAfter is on the same line.
            var justify = JustifyAfter >= 0 && line.Any(item => item.Index == JustifyAfter);
            double x = 0;
            foreach (var (child, index) in line)
            {
                if (justify && index == JustifyAfter + 1) x += Math.Max(0, finalSize.Width - used);
                child.Arrange(new Rect(x, y, child.DesiredSize.Width, height));
                x += child.DesiredSize.Width + Gap;
            }
            y += height + Gap;
        }
        return finalSize;
    }
}
