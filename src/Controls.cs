/*
 * Custom-painted controls draw with Theme colours and rounded paths. PaintedControl turns on
 * buffered user painting and repaints on resize and on Enabled or Text changes; DropZone,
 * RoundButton, ToggleSwitch and SlimProgress derive from it. Card and ThemedComboBox derive from
 * WinForms classes directly, and Card sets the same styles itself. Each state change (hot, hover,
 * checked, value) invalidates, so the next OnPaint reads the new state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace StlToStep {
/// <summary>Base of the window's own controls: double-buffered, repainted on resize.</summary>
internal abstract class PaintedControl : Control {
	protected PaintedControl() {
		// UserPaint hands all drawing to OnPaint. AllPaintingInWmPaint with OptimizedDoubleBuffer
		// draws into an off-screen buffer first. ResizeRedraw repaints the whole control, because
		// every layout here is computed from Width and Height.
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		BackColor = Theme.Card;
		ForeColor = Theme.Text;
	}
	/// <summary>
	/// Subclasses draw greyed colours when disabled and paint Text themselves, so both changes must
	/// trigger a repaint.
	/// </summary>
	protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
	protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
}

/// <summary>The field that files are dropped on; a click opens the file dialog.</summary>
internal class DropZone : PaintedControl {
	bool hot;
	public string Hint = "of klik om bestanden te kiezen";
	public DropZone() { BackColor = Theme.Background; Cursor = Cursors.Hand; }
	/// <summary>
	/// Setting the same value again does not repaint.
	/// </summary>
	public bool Hot { get { return hot; } set { if (hot != value) { hot = value; Invalidate(); } } }

	protected override void OnPaint(PaintEventArgs e) {
		var g = e.Graphics;
		Theme.Smooth(g);
		// Inset so the 1.5 px dashed pen stays inside the client area: the right edge sits at
		// Width - 2, and half the pen width is 0.75.
		var box = new RectangleF(1, 1, Width - 3, Height - 3);
		using (var path = Theme.Rounded(box, 12)) {
			using (var fill = new SolidBrush(hot ? Theme.AccentSoft : Theme.Card)) g.FillPath(fill, path);
			using (var pen = new Pen(hot ? Theme.Accent : Theme.Blend(Theme.Muted, Theme.Card, 0.4), 1.5f) { DashStyle = DashStyle.Dash }) g.DrawPath(pen, path);
		}
		// The title band ends at the vertical middle and the hint starts 2 px below it. For
		// example, with Height 120 the title spans y 36 to 60 and the hint spans 62 to 82.
		var top = new Rectangle(0, Height / 2 - 24, Width, 24);
		TextRenderer.DrawText(g, "Sleep STL-bestanden of mappen hierheen", Theme.Bold, top, hot ? Theme.Accent : Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		TextRenderer.DrawText(g, Hint, Theme.Small, new Rectangle(0, Height / 2 + 2, Width, 20), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
	}
}

/// <summary>A rounded card with an optional title at its top.</summary>
internal class Card : Panel {
	readonly string title;
	public Card(string title) {
		this.title = title;
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		BackColor = Theme.Background;
		// With a title, the 40 px top padding keeps child controls below the title drawn at y 12.
		Padding = title == null ? new Padding(12) : new Padding(14, 40, 14, 12);
	}

	protected override void OnPaint(PaintEventArgs e) {
		var g = e.Graphics;
		Theme.Smooth(g);
		// The half-pixel offset puts the 1 px border on pixel centres so it draws crisply.
		using (var path = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), 12)) {
			using (var fill = new SolidBrush(Theme.Card)) g.FillPath(fill, path);
			using (var pen = new Pen(Theme.Blend(Theme.Card, Theme.Muted, 0.25))) g.DrawPath(pen, path);
		}
		if (title != null) TextRenderer.DrawText(g, title, Theme.Bold, new Point(14, 12), Theme.Text);
	}
}

/// <summary>A rounded button; the primary one is filled with the accent colour.</summary>
internal class RoundButton : PaintedControl {
	readonly bool primary;
	bool hover;
	public RoundButton(string text, bool primary) { Text = text; this.primary = primary; Cursor = Cursors.Hand; }
	protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
	protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

	protected override void OnPaint(PaintEventArgs e) {
		var g = e.Graphics;
		Theme.Smooth(g);
		Color fill = primary ? Theme.Accent : Theme.Blend(Theme.Card, Theme.Accent, Theme.IsDark ? 0.18 : 0.08);
		Color text = primary ? Color.White : Theme.Text;
		// Hover lightening applies only while enabled; the disabled blend runs last so it fades
		// whichever fill was chosen.
		if (hover && Enabled) fill = Theme.Blend(fill, primary ? Color.White : Theme.Accent, 0.12);
		if (!Enabled) { fill = Theme.Blend(fill, Theme.Card, 0.6); text = Theme.Blend(text, Theme.Card, 0.5); }
		// The radius is capped at half the height so low buttons become pills; for example, Height
		// 16 gives radius 8.
		using (var path = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), Math.Min(10, Height / 2f)))
		using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
		TextRenderer.DrawText(g, Text, primary ? Theme.Bold : Theme.Body, ClientRectangle, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
	}
}

/// <summary>An on/off switch with its label.</summary>
internal class ToggleSwitch : PaintedControl {
	bool isChecked;
	public event EventHandler CheckedChanged;
	public ToggleSwitch(string text, bool isChecked) { Text = text; this.isChecked = isChecked; Cursor = Cursors.Hand; }
	public bool Checked {
		get { return isChecked; }
		// The early return means CheckedChanged fires only on a real change, whether the change
		// comes from a click or from code.
		set { if (isChecked == value) return; isChecked = value; Invalidate(); if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty); }
	}
	/// <summary>
	/// A disabled switch keeps its state but still passes the click on to base.
	/// </summary>
	protected override void OnClick(EventArgs e) { if (Enabled) Checked = !Checked; base.OnClick(e); }

	protected override void OnPaint(PaintEventArgs e) {
		var g = e.Graphics;
		Theme.Smooth(g);
		// The 36×20 track is centred vertically. The 16 px knob keeps a 2 px margin: when checked
		// it sits at x 19 to 35 inside a track ending at 37, and when unchecked it starts at x 3.
		var track = new RectangleF(1, (Height - 20) / 2f, 36, 20);
		Color on = Enabled ? Theme.Accent : Theme.Blend(Theme.Accent, Theme.Card, 0.55);
		Color off = Theme.Blend(Theme.Muted, Theme.Card, Enabled ? 0.45 : 0.75);
		using (var path = Theme.Rounded(track, 10))
		using (var brush = new SolidBrush(isChecked ? on : off)) g.FillPath(brush, path);
		float knob = isChecked ? track.Right - 18 : track.X + 2;
		using (var brush = new SolidBrush(Color.White)) g.FillEllipse(brush, knob, track.Y + 2, 16, 16);
		// The label starts at x 46, leaving a 9 px gap after the track.
		TextRenderer.DrawText(g, Text, Theme.Body, new Rectangle(46, 0, Width - 46, Height), Enabled ? Theme.Text : Theme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
	}
}

/// <summary>A drop-down list that draws its items in the theme's colours.</summary>
internal class ThemedComboBox : ComboBox {
	/// <summary>
	/// OwnerDrawFixed routes the drawing of every item through OnDrawItem.
	/// </summary>
	public ThemedComboBox() { DrawMode = DrawMode.OwnerDrawFixed; BackColor = Theme.Card; ForeColor = Theme.Text; }
	protected override void OnDrawItem(DrawItemEventArgs e) {
		// The ComboBoxEdit check keeps the closed box's text from being highlighted as selected.
		// An Index of -1 paints only the background.
		bool selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
		using (var brush = new SolidBrush(selected ? Theme.AccentSoft : Theme.Card)) e.Graphics.FillRectangle(brush, e.Bounds);
		if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, Items[e.Index].ToString(), Font, e.Bounds, Enabled ? Theme.Text : Theme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
	}
}

/// <summary>A thin progress bar.</summary>
internal class SlimProgress : PaintedControl {
	int maximum = 100, value;
	/// <summary>
	/// Negative values clamp to zero. Value may exceed Maximum, because OnPaint caps the ratio at
	/// 1.
	/// </summary>
	public int Maximum { get { return maximum; } set { maximum = Math.Max(0, value); Invalidate(); } }
	public int Value { get { return value; } set { this.value = Math.Max(0, value); Invalidate(); } }

	protected override void OnPaint(PaintEventArgs e) {
		var g = e.Graphics;
		Theme.Smooth(g);
		var track = new RectangleF(0, 0, Width - 1, Height - 1);
		using (var path = Theme.Rounded(track, Height / 2f))
		using (var brush = new SolidBrush(Theme.Blend(Theme.Card, Theme.Muted, 0.25))) g.FillPath(brush, path);
		// When Maximum is zero, the return avoids a division by zero; with either value at zero,
		// only the empty track shows.
		if (maximum <= 0 || value <= 0) return;
		// The filled width is at least Height so the rounded ends still form a pill. For example,
		// with Width 201 and Height 6, a value of 50/100 fills 100 px, and a value of 1/100 would
		// give 2 px but is raised to 6.
		var done = new RectangleF(0, 0, Math.Max(Height, track.Width * Math.Min(1f, value / (float)maximum)), Height - 1);
		using (var path = Theme.Rounded(done, Height / 2f))
		using (var brush = new SolidBrush(Theme.Accent)) g.FillPath(brush, path);
	}
}
}
