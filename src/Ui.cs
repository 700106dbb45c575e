using System.Drawing.Drawing2D;

namespace PresenterWin;

/// <summary>Shared sizes and colours of the settings window, scaled by the
/// screen's DPI.</summary>
internal static class Ui
{
    private static readonly float Scale = ReadScale();

    private static float ReadScale()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiX / 96f;
        }
        catch { return 1f; }
    }

    public static int S(int px) => (int)Math.Round(px * Scale);
    public static float Sf(float px) => px * Scale;

    public static int PanelRadius => S(12);
    public static int BoxRadius => S(10);

    public static readonly Color Hair = Color.FromArgb(226, 226, 232);
    public static readonly Color Azure = Color.FromArgb(0, 122, 255);
    public static readonly Color Sub = Color.FromArgb(110, 110, 118);
    public static readonly Color Ink = Color.FromArgb(28, 28, 30);
    public static readonly Color OffTrack = Color.FromArgb(214, 214, 220);

    /// <summary>Rounded rectangle outline for fills and borders.</summary>
    public static GraphicsPath Round(Rectangle r, int radius) => RoundF(r, radius);

    public static GraphicsPath RoundF(RectangleF r, float radius)
    {
        var path = new GraphicsPath();
        float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
        if (d <= 0)
        {
            path.AddRectangle(r);
            return path;
        }
        path.AddArc(r.X, r.Y, d, d, 180, 90);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }
}
