/*
 * Draws a small rounded status tile: a glyph, a caption centred beneath it, and below that either
 * a filled pill holding the value or a coloured dot followed by the value. Update stores the on
 * flag and the value, and repaints only when either one changes. The flag picks the accent colour
 * shared by the glyph, the pill and the dot. Values longer than 8 characters get a tooltip, so the
 * full text stays readable when the dot layout trims it. The card owns its ToolTip and disposes it
 * with itself.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace PresenterWin;

/// <summary>
/// Status card: a tinted glyph above a caption, with either a pill badge or
/// a dot + value line below. Only the accent colour carries meaning — blue
/// when on, grey when off; the caption stays in the secondary colour.
/// </summary>
internal sealed class StatusCard : Control
{
    private readonly string _glyph;
    private readonly string _caption;
    private readonly bool _badge;
    private bool _on;
    private string _value = "";
    private readonly ToolTip _tip = new();

    public StatusCard(string glyph, string caption, bool badge)
    {
        _glyph = glyph;
        _caption = caption;
        _badge = badge;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = false;
    }

    public void Update(bool on, string value)
    {
        // Repeated calls with the same state cause no repaint and no tooltip reset.
        if (_on == on && _value == value)
            return;
        _on = on; _value = value; Invalidate();
        // "On" gets no tooltip, while a 12-character value does; the empty string clears any
        // earlier tooltip.
        _tip.SetToolTip(this, value.Length > 8 ? value : "");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _tip.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // Painting the parent's colour first makes the corners outside the rounded box match the
        // background.
        g.Clear(Parent?.BackColor ?? Color.White);
        using (var path = Ui.Round(new Rectangle(0, 0, Width - 1, Height - 1), Ui.BoxRadius))
        {
            using (var bg = new SolidBrush(Color.White)) g.FillPath(bg, path);
            using (var pen = new Pen(Ui.Hair)) g.DrawPath(pen, path);
        }

        Color accent = _on ? Ui.Azure : Color.FromArgb(154, 154, 162);
        float cx = Width / 2f;
        // The glyph is a 22 px square centred horizontally with its top 11 px down.
        Glyphs.Draw(g, _glyph, new RectangleF(cx - Ui.Sf(11), Ui.Sf(11), Ui.Sf(22), Ui.Sf(22)), accent, Color.White);

        using (var cap = new Font("Yu Gothic UI", 8f, FontStyle.Bold))
        using (var capBrush = new SolidBrush(Ui.Sub))
        {
            var cs = g.MeasureString(_caption, cap);
            g.DrawString(_caption, cap, capBrush, cx - cs.Width / 2f, Ui.Sf(38));
        }

        // Pill badge with white text; it grows with a wide value.
        if (_badge)
        {
            using var f = new Font("Yu Gothic UI", 9f, FontStyle.Bold);
            var s = g.MeasureString(_value, f);
            // Width is the text plus 14 px, at least 22. Radius h/2 on an 18 px height makes
            // semicircular ends, so a one-character value gives a near-round badge.
            float w = Math.Max(s.Width + Ui.Sf(14), Ui.Sf(22));
            float h = Ui.Sf(18);
            float y = Ui.Sf(55);
            using (var path = Ui.RoundF(new RectangleF(cx - w / 2, y, w, h), h / 2))
            using (var b = new SolidBrush(accent))
                g.FillPath(b, path);
            using var tb = new SolidBrush(Color.White);
            g.DrawString(_value, f, tb, cx - s.Width / 2, y + (h - s.Height) / 2);
        }
        else
        {
            // Accent dot + value in the body's Ink, one line, trimmed with an
            // ellipsis to the card width.
            using var f = new Font("Yu Gothic UI", 9f, FontStyle.Bold);
            var stringFormat = new StringFormat(StringFormatFlags.NoWrap);
            stringFormat.Trimming = StringTrimming.EllipsisCharacter;
            using (stringFormat)
            {
                SizeF s = g.MeasureString(_value, f);
                float dot = Ui.Sf(7), gap = Ui.Sf(5), rowTop = Ui.Sf(58);
                // The text may use the card width minus a 16 px margin, the dot and the gap, but
                // never less than 20 px.
                float maxTextWidth = Math.Max(Ui.Sf(20), Width - Ui.Sf(16) - dot - gap);
                float w = Math.Min(s.Width, maxTextWidth);
                float blockW = dot + gap + w;
                // The dot, gap and text are centred as one block; on a 100 px card with a 40 px
                // value the block is 7+5+40 = 52 wide and starts at 24.
                float blockLeft = cx - blockW / 2;
                using (var b = new SolidBrush(accent))
                    g.FillEllipse(b, blockLeft, rowTop + Ui.Sf(3), dot, dot);
                using var cb = new SolidBrush(Ui.Ink);
                // The layout box is 2 px larger than the measured size, so text that fits is not
                // trimmed; the ellipsis appears only when w was capped.
                g.DrawString(_value, f, cb, new RectangleF(blockLeft + dot + gap, rowTop, w + 2, s.Height + 2),
                    stringFormat);
            }
        }
    }
}
