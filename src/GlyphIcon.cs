/*
 * Paints one named glyph in IconColor over BackColor by handing its whole client rectangle to
 * Glyphs.Draw. Changing Kind or IconColor repaints it.
 */
namespace PresenterWin;

/// <summary>Small drawn glyph, 22 px by default, in one colour.</summary>
internal sealed class GlyphIcon : Control
{
    private string _kind;
    public string Kind { get => _kind; set { _kind = value; Invalidate(); } }
    private Color _color = Ui.Sub;
    public Color IconColor { get => _color; set { _color = value; Invalidate(); } }

    public GlyphIcon(string kind)
    {
        _kind = kind;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(Ui.S(22), Ui.S(22));
        TabStop = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // The rectangle follows the control's Size, so a larger control draws a larger glyph.
        Glyphs.Draw(e.Graphics, _kind, new RectangleF(0, 0, Width, Height), _color, BackColor);
    }
}
