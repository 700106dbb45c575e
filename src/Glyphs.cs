using System.Drawing.Drawing2D;

namespace PresenterWin;

/// <summary>
/// Small single-colour vector glyphs, drawn on a 22-unit grid scaled to the
/// given square. Knock-outs (holes) are filled with the background colour.
/// </summary>
internal static class Glyphs
{
    public static void Draw(Graphics g, string kind, RectangleF r, Color color, Color background)
    {
        float u = Math.Min(r.Width, r.Height) / 22f;
        float ox = r.X + (r.Width - 22 * u) / 2, oy = r.Y + (r.Height - 22 * u) / 2;
        PointF P(float x, float y) => new(ox + x * u, oy + y * u);
        RectangleF R(float x, float y, float w, float h) => new(ox + x * u, oy + y * u, w * u, h * u);

        var old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(color, 2 * u) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(color);
        using var hole = new SolidBrush(background);
        using var path = new GraphicsPath();
        switch (kind)
        {
            case "shield":
                path.AddLine(P(11, 2.5f), P(18, 5));
                path.AddBezier(P(18, 5), P(18, 13), P(15.5f, 17.5f), P(11, 19.5f));
                path.AddBezier(P(11, 19.5f), P(6.5f, 17.5f), P(4, 13), P(4, 5));
                path.CloseFigure();
                g.DrawPath(pen, path);
                g.DrawLines(pen, new[] { P(7.8f, 11), P(10, 13.2f), P(14.2f, 8.8f) });
                break;
            case "phone":
                using (var body = Ui.RoundF(R(6.5f, 2, 9, 18), 2.5f * u)) g.DrawPath(pen, body);
                g.FillEllipse(brush, R(9.9f, 15, 2.2f, 2.2f));
                break;
            case "wifi":
                g.FillEllipse(brush, R(9.2f, 16.2f, 3.6f, 3.6f));
                foreach (float rad in new[] { 5.5f, 10, 14.5f })
                    g.DrawArc(pen, R(11 - rad, 18 - rad, 2 * rad, 2 * rad), 230, 80);
                break;
            case "usb":
                g.DrawLine(pen, P(11, 5), P(11, 17));
                g.FillPolygon(brush, new[] { P(11, 1.5f), P(8, 5.5f), P(14, 5.5f) });
                g.FillEllipse(brush, R(8.5f, 16, 5, 5));
                g.DrawLines(pen, new[] { P(11, 14), P(6, 11), P(6, 9) });
                g.FillEllipse(brush, R(4.2f, 6.2f, 3.6f, 3.6f));
                g.DrawLines(pen, new[] { P(11, 12), P(16, 9.5f), P(16, 8) });
                g.FillRectangle(brush, R(14.3f, 5, 3.4f, 3.4f));
                break;
            case "bluetooth":
                g.DrawLines(pen, new[] { P(6, 7), P(16, 15), P(11, 19.5f), P(11, 2.5f), P(16, 7), P(6, 15) });
                break;
            case "clock":
                g.DrawEllipse(pen, R(2.5f, 2.5f, 17, 17));
                g.DrawLines(pen, new[] { P(11, 6.5f), P(11, 11), P(14.5f, 13) });
                break;
            case "pointer":
                var arrow = new[] { P(6, 3), P(6, 17.5f), P(9.6f, 14.3f), P(12, 19.5f), P(14.4f, 18.4f), P(12, 13.3f), P(16.5f, 13.3f) };
                g.FillPolygon(brush, arrow);
                g.DrawPolygon(pen, arrow);
                break;
            case "mouse":
                using (var body = Ui.RoundF(R(6, 2.5f, 10, 17), 5 * u)) g.DrawPath(pen, body);
                g.DrawLine(pen, P(11, 6), P(11, 8.5f));
                break;
            case "key":
                // Keyboard: a row of keys above a space bar.
                using (var body = Ui.RoundF(R(2, 5, 18, 12), 2.5f * u)) g.DrawPath(pen, body);
                foreach (float x in new[] { 5.5f, 9.2f, 12.8f, 16.5f })
                    g.FillEllipse(brush, R(x - 1.1f, 8, 2.2f, 2.2f));
                g.DrawLine(pen, P(8, 13.3f), P(14, 13.3f));
                break;
            case "folder":
                path.AddLines(new[] { P(2.5f, 4.5f), P(8.5f, 4.5f), P(10.5f, 7), P(19.5f, 7), P(19.5f, 17.5f), P(2.5f, 17.5f) });
                path.CloseFigure();
                g.DrawPath(pen, path);
                g.DrawLine(pen, P(2.5f, 10), P(19.5f, 10));
                break;
            case "lock":
                g.DrawArc(pen, R(7, 3, 8, 8), 180, 180);
                g.DrawLine(pen, P(7, 7), P(7, 10));
                g.DrawLine(pen, P(15, 7), P(15, 10));
                using (var body = Ui.RoundF(R(4, 9.5f, 14, 10), 2 * u)) g.FillPath(brush, body);
                g.FillEllipse(hole, R(9.5f, 12, 3, 3));
                g.FillRectangle(hole, R(10.3f, 14, 1.4f, 3));
                break;
            case "exit":
                g.DrawLines(pen, new[] { P(9, 3), P(3.5f, 3), P(3.5f, 19), P(9, 19) });
                g.DrawLine(pen, P(8.5f, 11), P(19, 11));
                g.DrawLines(pen, new[] { P(15, 7), P(19, 11), P(15, 15) });
                break;
            default:
                g.FillEllipse(brush, R(8, 8, 6, 6));
                break;
        }
        g.SmoothingMode = old;
    }
}
