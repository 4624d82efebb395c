/*
 * Describes a chosen capture window and what to capture, and gives WinForms windows a flat theme.
 * A CaptureWindowChoice checks again that its handle still refers to a visible window of the same
 * process before activating it or reading its bounds. All its failures throw the same
 * "CaptureWindowGone" message. FormsTheme.Attach paints a form's control tree now and again on
 * every Ui.ThemeChanged, reading each color through Ui.ThemeColor. Combo boxes and tool strips are
 * switched to owner drawing or a custom renderer so they use the same colors.
 */
using System.Windows.Forms;
using Color = System.Drawing.Color;
using Control = System.Windows.Forms.Control;
using ComboBox = System.Windows.Forms.ComboBox;
using ListBox = System.Windows.Forms.ListBox;
using Button = System.Windows.Forms.Button;
using System.Drawing;

namespace DorriTia.App;

internal sealed record CaptureWindowChoice(nint Handle, uint ProcessId, string Title, string App)
{
	/// <summary>
	/// Checking the process id as well as IsWindow means the check fails if the window closed and
	/// its handle was reused by another process.
	/// </summary>
	internal void Validate()
	{
		if (!Native.IsWindow(Handle) || Native.ProcessId(Handle) != ProcessId || !Native.IsWindowVisible(Handle))
			throw new InvalidOperationException("CaptureWindowGone");
	}

	internal void Activate()
	{
		Validate();
		// A minimized window is shown before SetForegroundWindow is called.
		if (Native.IsIconic(Handle)) Native.ShowWindow(Handle, 9);
		Native.SetForegroundWindow(Handle);
	}

	internal WindowPart Part()
	{
		Validate();
		// Minimized windows are rejected here rather than restored, and so is any window whose
		// bounds are under 2 pixels in either dimension.
		if (Native.IsIconic(Handle)) throw new InvalidOperationException("CaptureWindowGone");
		var bounds = Native.Bounds(Handle);
		if (bounds.Width < 2 || bounds.Height < 2) throw new InvalidOperationException("CaptureWindowGone");
		return new(Handle, bounds, Native.Title(Handle), App, Native.Title(Handle), true, false);
	}
}

internal sealed record CaptureMenuRequest(string Mode, CaptureWindowChoice? Window = null, string? Display = null, bool AllDisplays = false);

internal static class FormsTheme
{
	/// <summary>
	/// The value goes through Ui.ThemeColor, with the foreground flag, before it is parsed. So
	/// "FFFFFF" is only the name looked up, not the final color.
	/// </summary>
	internal static Color Color(string value, bool foreground = false) => ColorTranslator.FromHtml("#" + Ui.ThemeColor(value, foreground));
	internal static Color Surface => Color("FFFFFF");
	internal static Color Ink => Color("172033", true);
	internal static Color Muted => Color("738196", true);
	internal static Color Hover => Color("EFF5FB");

	internal static void Attach(Form form)
	{
		Ui.ThemeChanged += update;
		// Unsubscribing on Disposed keeps the static event from holding the form and calling it
		// after disposal. update also returns early if the form is already disposed.
		form.Disposed += (_, _) => Ui.ThemeChanged -= update;
		update();
		return;
		void update()
		{
			if (form.IsDisposed) return;
			Apply(form);
			form.Invalidate(true);
		}
	}

	private static void Apply(Control control)
	{
		// Returning before the recursion at the end leaves a tagged swatch and all its children
		// unpainted.
		if (Equals(control.Tag, "ThemeColorSwatch")) return;
		var input = control is TextBoxBase or ListBox or ComboBox or UpDownBase;
		control.BackColor = control.Name == "EditorCanvas" ? Color("EDF2F8") : input ? Surface : Color("F7F9FC");
		control.ForeColor = Ink;
		if (control is ComboBox combo)
		{
			combo.FlatStyle = FlatStyle.Flat;
			combo.DrawMode = DrawMode.OwnerDrawFixed;
			// Apply runs again on every theme change, so the handler is removed before it is added
			// to keep exactly one subscription.
			combo.DrawItem -= DrawComboItem;
			combo.DrawItem += DrawComboItem;
		}
		if (control is Button button)
		{
			button.UseVisualStyleBackColor = false;
			button.FlatStyle = FlatStyle.Flat;
			button.BackColor = Surface;
			button.FlatAppearance.BorderColor = Color("E2E8F0");
			button.FlatAppearance.MouseOverBackColor = Hover;
			button.FlatAppearance.MouseDownBackColor = Color("DFEAF5");
		}
		if (control is ToolStrip strip)
		{
			strip.BackColor = Surface;
			strip.Renderer = new Renderer();
			foreach (ToolStripItem item in strip.Items) ApplyItem(item);
		}
		foreach (Control child in control.Controls) Apply(child);
	}

	private static void DrawComboItem(object? sender, DrawItemEventArgs e)
	{
		if (sender is not ComboBox combo) return;
		using var brush = new SolidBrush(e.State.HasFlag(DrawItemState.Selected) ? Hover : Surface);
		e.Graphics.FillRectangle(brush, e.Bounds);
		// The index is -1 when drawing the closed combo's own box, and the current Text is shown
		// there instead of an item.
		var text = e.Index >= 0 && e.Index < combo.Items.Count ? combo.GetItemText(combo.Items[e.Index]) ?? "" : combo.Text;
		var bounds = e.Bounds;
		// Inflating by -3 horizontally gives the text 3 pixels of padding on each side.
		bounds.Inflate(-3, 0);
		TextRenderer.DrawText(e.Graphics, text, e.Font, bounds, combo.Enabled ? Ink : Muted,
			TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
		e.DrawFocusRectangle();
	}

	private static void ApplyItem(ToolStripItem item)
	{
		item.BackColor = Surface;
		item.ForeColor = Ink;
		if (item is ToolStripDropDownItem dropDown)
		{
			dropDown.DropDown.BackColor = Surface;
			dropDown.DropDown.ForeColor = Ink;
			dropDown.DropDown.Renderer = new Renderer();
			foreach (ToolStripItem child in dropDown.DropDownItems) ApplyItem(child);
		}
	}

	private sealed class Renderer : ToolStripProfessionalRenderer
	{
		/// <summary>
		/// Begin, middle and end of each gradient are the same color, so the strips render flat.
		/// RoundedEdges is turned off to match.
		/// </summary>
		internal Renderer() : base(new Colors()) { RoundedEdges = false; }
		protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
		{
			e.TextColor = e.Item.Enabled ? Ink : Muted;
			base.OnRenderItemText(e);
		}
	}

	private sealed class Colors : ProfessionalColorTable
	{
		public override Color ToolStripGradientBegin => Surface;
		public override Color ToolStripGradientMiddle => Surface;
		public override Color ToolStripGradientEnd => Surface;
		public override Color StatusStripGradientBegin => Surface;
		public override Color StatusStripGradientEnd => Surface;
		public override Color ToolStripDropDownBackground => Surface;
		public override Color ImageMarginGradientBegin => Surface;
		public override Color ImageMarginGradientMiddle => Surface;
		public override Color ImageMarginGradientEnd => Surface;
		public override Color ButtonSelectedGradientBegin => Hover;
		public override Color ButtonSelectedGradientMiddle => Hover;
		public override Color ButtonSelectedGradientEnd => Hover;
		public override Color ButtonPressedGradientBegin => Color("DFEAF5");
		public override Color ButtonPressedGradientMiddle => Color("DFEAF5");
		public override Color ButtonPressedGradientEnd => Color("DFEAF5");
		public override Color MenuItemSelected => Hover;
		public override Color MenuItemSelectedGradientBegin => Hover;
		public override Color MenuItemSelectedGradientEnd => Hover;
		public override Color MenuBorder => Color("E2E8F0");
		public override Color ToolStripBorder => Color("E2E8F0");
		public override Color SeparatorDark => Color("E2E8F0");
		public override Color SeparatorLight => Surface;
	}
}
