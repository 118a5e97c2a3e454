using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// While empty, shows its AccessibleDescription as a grey hint without putting it into Text. The
/// hint is drawn after the box has painted itself, which both WinForms and Mono's TextBox do.
/// </summary>
internal sealed class HeadingTextBox : TextBox
{
    private const int WM_PAINT = 0xF;
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg == WM_PAINT && Text.Length == 0 && !string.IsNullOrEmpty(AccessibleDescription))
            using (var graphics = CreateGraphics()) TextRenderer.DrawText(graphics, AccessibleDescription, Font, ClientRectangle, SystemColors.GrayText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
}
