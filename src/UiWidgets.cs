/*
 * Provides two WinForms controls: a note row that places a bold mark beside wrapped body text and
 * grows vertically to fit it, and a banner that owner-draws a rounded status box. NoteRow
 * re-measures on every size change, clamps the text to one to six lines and raises LayoutNeeded
 * when its height changes, so a container can reflow rows below it. LinkBanner holds its texts and
 * on/off state, repaints only when SetState receives different values, and picks its colors from
 * that state.
 */
using System.Drawing.Drawing2D;

namespace PresenterWin;

/// <summary>ノート1件(リスト／ノート画面共通)。記号＋本文。</summary>
internal sealed class NoteRow : Panel
{
    /// <summary>
    /// Raised only when Arrange actually changes Height, never on a plain width change that keeps
    /// the line count.
    /// </summary>
    public event EventHandler? LayoutNeeded;
    private readonly Label _mark = new(), _text = new();
    /// <summary>
    /// Guards against re-entry: setting Height inside Arrange fires OnSizeChanged again, which
    /// would otherwise call Arrange recursively.
    /// </summary>
    private bool _arranging;

    public NoteRow(string mark, string text, Color color)
    {
        BackColor = Color.White;
        _mark.Text = mark; _mark.Font = new Font("Yu Gothic UI", 10f, FontStyle.Bold);
        _mark.ForeColor = color; _mark.AutoSize = true; _mark.BackColor = Color.White;
        _text.Text = text; _text.Font = new Font("Yu Gothic UI", 8.5f);
        // The body keeps the subdued color only when the mark uses Ui.Sub; any other mark color
        // gets Ui.Ink body text.
        _text.ForeColor = color == Ui.Sub ? Ui.Sub : Ui.Ink;
        _text.AutoSize = false; _text.BackColor = Color.White;
        Controls.Add(_mark); Controls.Add(_text);
        // Provisional height; the first Arrange replaces it once a real width is known.
        Height = Ui.S(40);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Arrange();
    }

    /// <summary>
    /// 本文を固定幅で折り返して行数(1〜6行)を求め、その行数ぶんだけ
    /// 枠を縦に伸ばす。高さが変わったら LayoutNeeded で知らせる。
    /// </summary>
    private void Arrange()
    {
        if (_arranging) return;
        _arranging = true;
        try
        {
            int textX = Ui.S(44), markX = Ui.S(14), pad = Ui.S(8);
            // The floor of Ui.S(40) keeps the wrap width positive when the row is very narrow.
            int width = Math.Max(Ui.S(40), Width - textX - markX);
            int lineH = Math.Max(1, TextRenderer.MeasureText("あ", _text.Font,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.TextBoxControl).Height);
            Size measured = TextRenderer.MeasureText(_text.Text, _text.Font,
                new Size(width, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            // Example: a measured height of 52 with a line height of 17 gives 3.06, which rounds
            // to 3 lines; longer text is capped at 6 and the fixed-size label clips the rest.
            int lines = Math.Clamp((int)Math.Round((double)measured.Height / lineH), 1, 6);
            _text.Size = new Size(width, lineH * lines);
            _text.Location = new Point(textX, pad);
            _mark.Location = new Point(markX, pad - Ui.S(1));
            int want = _text.Height + pad * 2;
            if (Height != want)
            {
                Height = want;
                LayoutNeeded?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            _arranging = false;
        }
    }
}

/// <summary>つながり組の状態欄(接続前／接続後)。</summary>
internal sealed class LinkBanner : Control
{
    private bool _on;
    private string _title = "", _main = "", _sub = "", _glyph = "phone";

    public LinkBanner()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        TabStop = false; Height = Ui.S(60);
    }

    public void SetState(bool on, string title, string main, string sub, string glyph)
    {
        // Returning early lets callers call this repeatedly without causing a repaint each time.
        if (_on == on && _title == title && _main == main && _sub == sub && _glyph == glyph) return;
        _on = on; _title = title; _main = main; _sub = sub; _glyph = glyph;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Clearing with the parent's color makes the corners outside the rounded path blend into
        // the surroundings.
        g.Clear(Parent?.BackColor ?? Color.White);
        // One is subtracted so the right and bottom border strokes fall inside the client area.
        var rc = new Rectangle(0, 0, Width - 1, Height - 1);
        Color mark = _on ? Ui.Azure : Color.FromArgb(154, 154, 162);
        using (var path = Ui.Round(rc, Ui.BoxRadius))
        {
            using var bg = new SolidBrush(_on ? Color.FromArgb(232, 245, 253) : Color.FromArgb(244, 245, 247));
            g.FillPath(bg, path);
            using var pen = new Pen(_on ? Color.FromArgb(156, 211, 244) : Ui.Hair);
            g.DrawPath(pen, path);
        }
        float pad = Ui.Sf(14f), gw = Ui.Sf(26f);
        // The glyph box is square and vertically centered in the banner.
        Glyphs.Draw(g, _glyph, new RectangleF(pad, (Height - gw) / 2f, gw, gw), mark, Color.White);

        float tx = pad + gw + Ui.Sf(12f), tw = Width - tx - pad;
        using var trim = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter };
        using var titleFont = new Font("Yu Gothic UI", 8.5f, FontStyle.Bold);
        using var mainFont = new Font("Yu Gothic UI", 13f, FontStyle.Bold);
        using var subFont = new Font("Yu Gothic UI", 8.5f);
        using var subBrush = new SolidBrush(Ui.Sub);
        g.DrawString(_title, titleFont, subBrush, new RectangleF(tx, Ui.Sf(7f), tw, Ui.Sf(16f)), trim);
        using var mainBrush = new SolidBrush(_on ? Ui.Azure : Ui.Ink);
        g.DrawString(_main, mainFont, mainBrush, new RectangleF(tx, Ui.Sf(22f), tw, Ui.Sf(24f)), trim);
        if (_sub.Length > 0) g.DrawString(_sub, subFont, subBrush, new RectangleF(tx, Ui.Sf(43f), tw, Ui.Sf(14f)), trim);
    }
}
