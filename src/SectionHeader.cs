/*
 * Paints a section heading: a small rounded azure bar at the left with bold azure text beside it,
 * both centred vertically in the control's scaled 18 px height. The text is fixed at construction,
 * and the font and brushes are created and disposed on each paint.
 */
using System.Drawing.Drawing2D;

namespace PresenterWin;

/// <summary>Section ornament: a small blue vertical bar + Gothic Bold label.</summary>
internal sealed class SectionHeader : Control
{
    private readonly string _text;

    public SectionHeader(string text)
    {
        _text = text;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        Height = Ui.S(18);
        TabStop = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The bar is 4 by 13 px with radius 2; with Height 18 its top is (18-13)/2 = 2.
        using (var bar = new SolidBrush(Ui.Azure))
        using (var p = Ui.Round(new Rectangle(0, (Height - Ui.S(13)) / 2, Ui.S(4), Ui.S(13)), Ui.S(2)))
            g.FillPath(bar, p);
        using var font = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold);
        using var br = new SolidBrush(Ui.Azure);
        var sz = g.MeasureString(_text, font);
        // The text starts 9 px in, leaving a gap after the bar, and its measured height centres it
        // vertically.
        g.DrawString(_text, font, br, Ui.Sf(9), (Height - sz.Height) / 2);
    }
}
