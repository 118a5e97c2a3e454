using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

/// <summary>
/// A flat button that paints its own text: ForeColor while enabled and DisabledTextColor while
/// disabled, instead of the grey of a disabled button. The text is drawn without anti-aliasing, so
/// its pixels have exactly those colours.
/// </summary>
internal sealed class ReadingArrowButton : Button
{
    public Color DisabledTextColor { get; set; }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        using (var border = new Pen(FlatAppearance.BorderColor)) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        e.Graphics.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
        using (var brush = new SolidBrush(Enabled ? ForeColor : DisabledTextColor)) using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            e.Graphics.DrawString(Text, Font, brush, ClientRectangle, format);
    }
    protected override void OnClick(EventArgs e) { if (Enabled) base.OnClick(e); }
}
