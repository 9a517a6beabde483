using System;
using System.Drawing;
using System.Windows.Forms;

namespace App.Buttons;

/// <summary>
/// RichTextBox that paints a full-width background highlight behind one logical line.
/// </summary>
internal sealed class BandedRichTextBox : RichTextBox
{
    // Line to paint a BandColor background behind. -1 = none.
    public int BandLine = -1;
    public Color BandColor = DarkModeTheme.ThemeColor(Color.FromArgb(232, 242, 254), true);

    private const int WmPaint = 0x000F;
    private const int WmPrint = 0x0317;

    protected override void WndProc(ref Message m)
    {
        // Base painting runs first so the band is drawn on top of it; drawn before, it would be
        // painted over.
        base.WndProc(ref m);

        if (BandLine < 0 || !IsHandleCreated)
            return;

        if (m.Msg == WmPaint)
        {
            using var g = Graphics.FromHwnd(Handle);
            DrawBand(g);
        }
        else if (m.Msg == WmPrint)
        {
            // WM_PRINT carries the target device context in WParam.
            using var g = Graphics.FromHdc(m.WParam);
            DrawBand(g);
        }
    }

    private void DrawBand(Graphics g)
    {
        int lastLine = GetLineFromCharIndex(TextLength);
        if (BandLine > lastLine)
            return;

        int lineStart = GetFirstCharIndexFromLine(BandLine);
        int nextStart = BandLine < lastLine ? GetFirstCharIndexFromLine(BandLine + 1) : -1;

        // Use the last character of the line (or its end) rather than the newline itself,
        // whose position-from-index can be ambiguous at a row boundary.
        Point top = GetPositionFromCharIndex(lineStart);
        Point bottom = GetPositionFromCharIndex(nextStart < 0 ? TextLength : nextStart - 1);
        int height = nextStart >= 0
            ? GetPositionFromCharIndex(nextStart).Y - top.Y
            : (BandLine > 0 ? top.Y - GetPositionFromCharIndex(GetFirstCharIndexFromLine(BandLine - 1)).Y : Font.Height);

        if (height <= 0 || bottom.X >= ClientSize.Width)
            return;

        using var brush = new SolidBrush(BandColor);
        // Fills only from that character's X to the right edge, leaving the text to its left
        // unpainted.
        g.FillRectangle(brush, Math.Max(0, bottom.X), top.Y, ClientSize.Width - Math.Max(0, bottom.X), height);
    }
}
