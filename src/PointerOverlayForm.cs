// 画面全体を覆う透明・クリック透過のオーバーレイ。ポインター（色の点／スタンプ）と
// オーバーレイカーソル（マウス位置に追随）を描く。UI スレッド専用。
//   透過色（TransparencyKey）で抜くため、縁がにじむアンチエイリアスは使わない。

namespace PresenterWin;

/// <summary>1 画面ぶんのポインターオーバーレイ</summary>
public sealed class PointerOverlayForm : Form
{
    private const int WS_EX_LAYERED = 0x00080000, WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x00000080;
    private static readonly Color Key = Color.FromArgb(255, 0, 255);

    // 形状（0..1 の x,y 組）：左上向きの矢印、人差し指を立てた手
    private static readonly float[] Arrow = { 0, 0, 0, .8f, .22f, .62f, .36f, .95f, .5f, .89f, .36f, .57f, .62f, .57f };
    private static readonly float[] Hand = { .35f, 0, .5f, 0, .5f, .4f, .85f, .45f, .85f, .9f, .3f, .9f, .12f, .55f, .22f, .48f, .35f, .6f };

    private readonly StampLibrary _library = new();
    private readonly Dictionary<string, Image> _stamps = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Windows.Forms.Timer _follow = new() { Interval = 30 };
    private PointerMsg? _pointer;
    private string _style = "none";
    private string? _name;
    private double? _size;
    private Image? _img;
    private PointF? _hot;
    private Rectangle _cursorRect;

    public PointerOverlayForm(Screen screen)
    {
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Bounds = screen.Bounds;
        BackColor = Key;
        TransparencyKey = Key;
        DoubleBuffered = true;
        _follow.Tick += (_, _) => MoveCursor();
        ReloadStamps();
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
            return cp;
        }
    }

    /// <summary>pointer → 表示、clear-pointer → 消去</summary>
    public void Apply(PointerMsg m)
    {
        _pointer = m.T == "pointer" ? m : null;
        Invalidate();
    }

    /// <summary>オーバーレイカーソルの形状を設定する（"none" で止める）</summary>
    public void SetCursor(string style, string? name, double? size, Image? img, PointF? hot)
    {
        (_style, _name, _size, _img, _hot) = (style, name, size, img, hot);
        _follow.Enabled = style != "none";
        Invalidate(_cursorRect);
        _cursorRect = Rectangle.Empty;
        MoveCursor();
    }

    /// <summary>収蔵庫からスタンプ画像を読み直す</summary>
    public void ReloadStamps()
    {
        foreach (Image i in _stamps.Values) i.Dispose();
        _stamps.Clear();
        foreach (string n in _library.Reload())
            if (_library.Load(n) is { } i) _stamps[n] = i;
        Invalidate();
    }

    // マウス位置（この画面の左上基準）へカーソルの描画枠を動かす
    private void MoveCursor()
    {
        if (_style == "none") return;
        int s = (int)(_size ?? 64);
        PointF hot = _hot ?? (_style == "arrowL" ? new PointF(0, 0) : _style == "arrowR" ? new PointF(1, 0)
            : _style == "hand" ? new PointF(.42f, 0) : new PointF(.5f, .5f));
        Point p = Cursor.Position;
        var r = new Rectangle(p.X - Bounds.X - (int)(hot.X * s), p.Y - Bounds.Y - (int)(hot.Y * s), s, s);
        if (r == _cursorRect) return;
        Invalidate(_cursorRect);
        Invalidate(r);
        _cursorRect = r;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        if (_pointer is { } m)
        {
            float s = (float)(m.Size ?? 40);
            var r = new RectangleF((float)(m.X ?? .5) * ClientSize.Width - s / 2, (float)(m.Y ?? .5) * ClientSize.Height - s / 2, s, s);
            if (m.Stamp is not null && _stamps.TryGetValue(m.Stamp, out Image? st)) DrawFitted(g, st, r);
            else using (var b = new SolidBrush(PresentationClock.Palette(m.Color ?? "red"))) g.FillEllipse(b, r);
        }
        if (_style == "none" || _cursorRect.IsEmpty) return;
        Rectangle c = _cursorRect;
        Image? img = _img ?? (_name is not null && _stamps.TryGetValue(_name, out Image? ni) ? ni : null);
        switch (_style)
        {
            case "arrowL": case "arrowR": case "hand":
                PointF[] pts = Poly(_style == "hand" ? Hand : Arrow, c, _style == "arrowR");
                g.FillPolygon(Brushes.White, pts);
                using (var pen = new Pen(Color.Black, Math.Max(1, c.Width / 24f))) g.DrawPolygon(pen, pts);
                break;
            case "dot":
                using (var b = new SolidBrush(PresentationClock.Palette("red"))) g.FillEllipse(b, c);
                break;
            case "stamp" when img is not null:
                DrawFitted(g, img, c);
                break;
        }
    }

    private static PointF[] Poly(float[] xy, Rectangle r, bool mirror)
    {
        var pts = new PointF[xy.Length / 2];
        for (int i = 0; i < pts.Length; i++)
            pts[i] = new PointF(r.X + (mirror ? 1 - xy[2 * i] : xy[2 * i]) * r.Width, r.Y + xy[2 * i + 1] * r.Height);
        return pts;
    }

    // 縦横比を保って枠の中央に収める
    private static void DrawFitted(Graphics g, Image img, RectangleF r)
    {
        float k = Math.Min(r.Width / img.Width, r.Height / img.Height);
        float w = img.Width * k, h = img.Height * k;
        g.DrawImage(img, r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _follow.Dispose();
            foreach (Image i in _stamps.Values) i.Dispose();
        }
        base.Dispose(disposing);
    }
}
