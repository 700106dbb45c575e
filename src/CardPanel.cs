/*
 * Draws a white rounded card and stacks row controls inside it from top to bottom, with hairline
 * dividers between the visible rows. AddRow only records a row and adds it as a child. Nothing
 * moves until Reflow lays the rows out at full width, collects the divider positions, resizes the
 * card to the stacked height and repaints. OnPaint draws the outline and the dividers that Reflow
 * recorded, so Reflow must run again after rows are added, hidden or change height.
 */
using System.Drawing.Drawing2D;

namespace PresenterWin;

/// <summary>
/// One rounded card whose rows get 1 px divider lines.
/// Children are stacked and the panel resizes to their total height.
/// </summary>
internal sealed class CardPanel : Panel
{
    /// <summary>
    /// The flag asks for a line above the row; the first visible row never gets one.
    /// </summary>
    private readonly List<(Control Row, bool Divider)> _rows = new();
    private readonly List<float> _dividerYs = new();

    public int Radius { get; set; } = Ui.PanelRadius;
    public int DividerInset { get; set; } = Ui.S(48);

    public CardPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.White;
    }

    public void AddRow(Control c, bool divider = true)
    {
        _rows.Add((c, divider));
        Controls.Add(c);
    }

    public void Reflow()
    {
        _dividerYs.Clear();
        int y = 0;
        bool first = true;
        foreach ((Control row, bool divider) in _rows)
        {
            if (!row.Visible)
                continue;
            // Rows of 48 and 56 px give one divider at y=48 and a card height of 104.
            if (!first && divider)
                _dividerYs.Add(y);
            row.SetBounds(0, y, Width, row.Height);
            y += row.Height;
            first = false;
        }
        // With no visible rows the card stays 1 px tall instead of 0.
        Height = Math.Max(1, y);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Painting the parent's colour first makes the corners outside the rounded path match what
        // lies behind the card.
        g.Clear(Parent?.BackColor ?? Color.White);
        // Width-1 and Height-1 keep the outline's right and bottom strokes inside the client area.
        using (var path = Ui.Round(new Rectangle(0, 0, Width - 1, Height - 1), Radius))
        {
            using (var bg = new SolidBrush(BackColor))
                g.FillPath(bg, path);
            using (var pen = new Pen(Ui.Hair))
                g.DrawPath(pen, path);
        }
        using var hair = new Pen(Ui.Hair);
        foreach (float y in _dividerYs)
            // Dividers start at the inset and run to the card's right edge.
            g.DrawLine(hair, DividerInset, y, Width - 1, y);
    }
}
