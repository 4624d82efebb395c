using System.Windows.Forms;
using Color = System.Drawing.Color;

namespace DorriTia.App;

/// <summary>
/// Tray context menu (and its submenus) drawn in the app's theme: one row per action with a Segoe
/// MDL2 glyph, its text and its shortcut, without the legacy image and check gutters. Colours are
/// read from FormsTheme at paint time, so an open menu follows a theme switch.
/// </summary>
internal sealed class TrayMenu : ContextMenuStrip
{
    /// <summary>What a row shows besides its text; every row the menu draws carries one as Tag.</summary>
    internal sealed record Entry(string Glyph, string Shortcut, bool Danger);

    private readonly float scale;
    private readonly Font text;
    private readonly Font heading;
    private readonly Font glyphs;

    /// <summary>dpi is the owner window's DPI; 0 (a failed lookup) counts as 96.</summary>
    internal TrayMenu(uint dpi)
    {
        scale = Math.Max(96u, dpi) / 96f;
        text = new Font("Segoe UI", 14 * scale, GraphicsUnit.Pixel);
        heading = new Font("Segoe UI", 14 * scale, FontStyle.Bold, GraphicsUnit.Pixel);
        glyphs = new Font("Segoe MDL2 Assets", 14 * scale, GraphicsUnit.Pixel);
        Font = text;
        ShowImageMargin = false;
        ShowCheckMargin = false;
        Padding = new((int)(4 * scale));
        Renderer = new RowRenderer(this);
    }

    internal void AddHeading(string title, string glyph) =>
        Items.Add(new ToolStripLabel(title) { Name = "Heading", Font = heading, Tag = new Entry(glyph, "", false), AccessibleName = title });

    internal ToolStripMenuItem AddAction(string name, string title, string glyph, Action click, string shortcut = "", bool danger = false)
    {
        var item = new ToolStripMenuItem(title) { Name = name, Tag = new Entry(glyph, shortcut, danger), AccessibleName = title };
        item.Click += (_, _) => click();
        Items.Add(item);
        return item;
    }

    /// <summary>
    /// Gives every row the same width (the widest glyph + text + shortcut) and a fixed height, so
    /// no text or shortcut is clipped. Runs again on every opening because texts change there.
    /// </summary>
    internal void LayoutRows()
    {
        int rowHeight = (int)(36 * scale), separatorHeight = (int)(9 * scale), width = (int)(220 * scale);
        foreach (ToolStripItem item in Items)
        {
            if (item is ToolStripSeparator || item.Tag is not Entry entry) continue;
            var textWidth = TextRenderer.MeasureText(item.Text ?? "", item.Font).Width;
            var shortcutWidth = entry.Shortcut.Length > 0 ? TextRenderer.MeasureText(entry.Shortcut, text).Width + (int)(24 * scale) : 0;
            // Glyph column, text, shortcut, and room for a submenu arrow.
            width = Math.Max(width, (int)(44 * scale) + textWidth + shortcutWidth + (int)(28 * scale));
        }
        SuspendLayout();
        foreach (ToolStripItem item in Items)
        {
            item.AutoSize = false;
            item.Size = new(width, item is ToolStripSeparator ? separatorHeight : rowHeight);
        }
        ResumeLayout(true);
    }

    protected override void OnOpening(System.ComponentModel.CancelEventArgs e)
    {
        // Handlers set texts and visibility first; the rows are sized after them.
        base.OnOpening(e);
        LayoutRows();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing) return;
        text.Dispose();
        heading.Dispose();
        glyphs.Dispose();
    }

    private sealed class RowRenderer(TrayMenu menu) : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var brush = new SolidBrush(FormsTheme.Surface);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var pen = new Pen(FormsTheme.Color("E2E8F0"));
            e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (!e.Item.Selected || !e.Item.Enabled) return;
            using var brush = new SolidBrush(FormsTheme.Hover);
            e.Graphics.FillRectangle(brush, new Rectangle(2, 1, e.Item.Width - 4, e.Item.Height - 2));
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using var pen = new Pen(FormsTheme.Color("E2E8F0"));
            var y = e.Item.Height / 2;
            e.Graphics.DrawLine(pen, (int)(12 * menu.scale), y, e.Item.Width - (int)(12 * menu.scale), y);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = FormsTheme.Muted;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderLabelBackground(ToolStripItemRenderEventArgs e) { }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            if (e.Item.Tag is not Entry entry)
            {
                base.OnRenderItemText(e);
                return;
            }
            var color = !e.Item.Enabled ? FormsTheme.Muted : entry.Danger ? FormsTheme.Color("B42318", true) : FormsTheme.Ink;
            var bounds = new Rectangle(Point.Empty, e.Item.Size);
            var glyphColumn = new Rectangle(0, 0, (int)(40 * menu.scale), bounds.Height);
            const TextFormatFlags middle = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
            if (entry.Glyph.Length > 0)
                TextRenderer.DrawText(e.Graphics, entry.Glyph, menu.glyphs, glyphColumn, entry.Danger || e.Item is ToolStripLabel ? color : FormsTheme.Color("278DBC", true), middle | TextFormatFlags.HorizontalCenter);
            var right = bounds.Width - (int)(28 * menu.scale);
            if (entry.Shortcut.Length > 0)
                TextRenderer.DrawText(e.Graphics, entry.Shortcut, menu.text, new Rectangle(glyphColumn.Right, 0, right - glyphColumn.Right, bounds.Height), FormsTheme.Muted, middle | TextFormatFlags.Right);
            TextRenderer.DrawText(e.Graphics, e.Item.Text, e.Item.Font, new Rectangle(glyphColumn.Right, 0, right - glyphColumn.Right, bounds.Height), color, middle | TextFormatFlags.EndEllipsis);
        }
    }
}
