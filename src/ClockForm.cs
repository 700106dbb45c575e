/*
 * Paints an audience-facing clock from the shared presentation-clock snapshot and redraws it every
 * 250 ms while visible. Each paint reads one snapshot and advances running counters by the seconds
 * since that snapshot arrived. It then builds one or two blocks (talk time and countdown timer)
 * and stacks them centred, shrinking text that would overflow. Floating mode makes the form
 * borderless, topmost and non-activating, with the whole client area acting as a drag handle;
 * normal mode allows full-screen toggling instead. A user close only hides the form, so it can be
 * shown again.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace PresenterWin;

/// <summary>
/// 聴衆向け大型時計。iPhoneのクロック（PresentationClockView のレイアウト方針）を
/// フォームに移植したもので、状態は共有時計から読む。
///   ・時間表示（現在時刻）／タイマー表示／講話時間表示（プラン実行中のみ）の積み上げ
///   ・明暗は iPhone と独立（プレゼン画面の「時計 明」だけで変わる）
///   ・配置：フローティング（最前面・ドラッグ移動・リサイズ）／全画面（ダブルクリック・Esc/F11/×で解除）
/// </summary>
public sealed class ClockForm : Form
{
    private static readonly Color CSub = Color.FromArgb(200, 200, 205);
    private static readonly Color CFaint = Color.FromArgb(140, 140, 150);
    private static readonly Color CSubLight = Color.FromArgb(82, 82, 88);
    private static readonly Color CFaintLight = Color.FromArgb(133, 133, 140);

    // 数字は iPhone と同じ DSEG7Classic-Bold（7セグLED表示器フォント）
    private static readonly PrivateFontCollection _pfc = new();
    /// <summary>
    /// Must stay after _pfc, because static fields initialise in textual order and LoadDseg adds
    /// into _pfc. The value is null when the embedded font is missing or fails to load, and
    /// MakeHeroFont then falls back to Consolas.
    /// </summary>
    private static readonly FontFamily? _dseg = LoadDseg();

    private static FontFamily? LoadDseg()
    {
        try
        {
            using var stream = typeof(ClockForm).Assembly
                .GetManifestResourceStream("PresenterWin.DSEG7Classic-Bold.ttf");
            if (stream == null) return null;
            // 読み込み中はバイト列を pin しておく
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var data = ms.ToArray();
            var h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { _pfc.AddMemoryFont(h.AddrOfPinnedObject(), data.Length); }
            finally { h.Free(); }
            return _pfc.Families.Length > 0 ? _pfc.Families[0] : null;
        }
        catch { return null; }
    }
    private static readonly IntPtr HWND_TOPMOST = new(-1);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    private bool _light;
    private Color SubColor => _light ? CSubLight : CSub;
    private Color FaintColor => _light ? CFaintLight : CFaint;

    /// <summary>
    /// Does nothing when the value is unchanged; otherwise it recolours the frame and repaints,
    /// because text colours are picked from _light at paint time.
    /// </summary>
    public void SetLight(bool light)
    {
        if (_light == light) return;
        _light = light;
        ApplyTheme();
        Invalidate();
    }

    /// <summary>
    /// Only the background and the close button are coloured here; label, value and hint colours
    /// come from SubColor, FaintColor and the palette during OnPaint.
    /// </summary>
    private void ApplyTheme()
    {
        BackColor = _light ? Color.White : Color.Black;
        _closeButton.ForeColor = _light ? Color.FromArgb(30, 30, 34) : Color.White;
        _closeButton.BackColor = _light ? Color.FromArgb(226, 226, 232) : Color.FromArgb(48, 48, 54);
        _closeButton.FlatAppearance.MouseOverBackColor = _light ? Color.FromArgb(206, 206, 214) : Color.FromArgb(78, 78, 86);
        _closeButton.FlatAppearance.MouseDownBackColor = _light ? Color.FromArgb(238, 196, 200) : Color.FromArgb(110, 40, 44);
    }

    private readonly AppSettings _settings;
    private readonly System.Windows.Forms.Button _closeButton = new();
    private readonly System.Windows.Forms.Timer _tick;
    private bool _float;                       // 浮動（最前面）モード
    private bool _full;                        // 全画面中
    private FormBorderStyle _prevBorder;
    private FormWindowState _prevState;
    private Rectangle _prevBounds;

    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;
    private const int HTCAPTION = 2, HTBOTTOMRIGHT = 17;

    public ClockForm(Icon icon, AppSettings settings)
    {
        _settings = settings;
        // The starting brightness comes from the saved ClockLightBG setting.
        _light = settings.ClockLightBG;
        Text = Loc.T("聴衆向け時計");
        Icon = icon;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 320);
        MinimumSize = new Size(240, 150);
        DoubleBuffered = true;
        KeyPreview = true;

        // 枠なし（フローティング）でも閉じられる隅の×
        _closeButton.Text = "×";
        _closeButton.AccessibleName = Loc.T("閉じる");
        _closeButton.Size = new Size(36, 36);
        _closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The button is placed against the initial 560-pixel-wide client area, and the top-right
        // anchor keeps it in that corner as the form resizes.
        _closeButton.Location = new Point(ClientSize.Width - _closeButton.Width - 10, 10);
        _closeButton.Font = new Font("Yu Gothic UI", 15, FontStyle.Regular);
        _closeButton.ForeColor = Color.White;
        _closeButton.BackColor = Color.FromArgb(48, 48, 54);
        _closeButton.FlatStyle = FlatStyle.Flat;
        _closeButton.FlatAppearance.BorderSize = 0;
        _closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(78, 78, 86);
        _closeButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(110, 40, 44);
        _closeButton.TabStop = false;
        // The button, like the context menu item, hides the form instead of closing it.
        _closeButton.Click += (_, _) => HideClock();
        Controls.Add(_closeButton);
        ApplyTheme();

        // The 250 ms tick moves the seconds and the 500 ms blink phase forward; OnVisibleChanged
        // starts it only while the form is shown.
        _tick = new System.Windows.Forms.Timer { Interval = 250 };
        _tick.Tick += (_, _) =>
        {
            if (_float && Visible) ReassertTopmost();    // 他の最前面（教材Navigator等）に負けないよう再主張
            Invalidate();
        };

        // Double-click and the keys are ignored while floating, so full screen can only be entered
        // from normal mode.
        DoubleClick += (_, _) => { if (!_float) ToggleFull(); };
        KeyDown += (_, e) =>
        {
            if (_float) return;
            if (e.KeyCode == Keys.Escape && _full) ToggleFull();
            else if (e.KeyCode == Keys.F11) ToggleFull();
        };
        Resize += (_, _) => Invalidate();

        var menu = new System.Windows.Forms.ContextMenuStrip();
        var close = new System.Windows.Forms.ToolStripMenuItem(Loc.T("閉じる"));
        close.Click += (_, _) => HideClock();
        menu.Items.Add(close);
        ContextMenuStrip = menu;

        // _float is set before the handle exists, so the first CreateParams call already includes
        // the floating extended styles.
        _float = _settings.ClockFloatOnTop;
        ApplyMode();
    }

    /// <summary>フローティング時はアクティブを奪わない（操作中の画面を邪魔しない）。</summary>
    protected override bool ShowWithoutActivation => _float;

    protected override CreateParams CreateParams
    {
        get
        {
            // These extended styles are read only when the window handle is created, which is why
            // FloatOnTop recreates the handle on a change.
            var cp = base.CreateParams;
            if (_float)
            {
                cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
            }
            return cp;
        }
    }

    /// <summary>浮動表示（常に最前面）。切替はアプリ設定に保存する。</summary>
    public bool FloatOnTop
    {
        get => _float;
        set
        {
            if (_float == value) return;
            _float = value;
            // Each change is written to the app settings immediately.
            _settings.ClockFloatOnTop = value;
            _settings.Save();
            if (IsHandleCreated) RecreateHandle();   // WS_EX_NOACTIVATE は生成時にしか効かない
            ApplyMode();
        }
    }

    private void ApplyMode()
    {
        if (_full) ToggleFull();   // まず通常に戻してから枠などを組み替える
        if (_float)
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            TopMost = false;
            ShowInTaskbar = true;
        }
        UpdateCloseButton();
        Invalidate();
    }

    /// <summary>
    /// 表示。浮動モードでは他の操作を奪わず前面へ戻し、通常窓モードでは従来どおり前面化する。
    /// </summary>
    public void ShowClock()
    {
        if (_float)
        {
            if (!Visible) Show();
            ReassertTopmost();
        }
        else
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }
    }

    public void HideClock()
    {
        if (_full) ToggleFull();   // 全画面を解除してから隠す（戻り先を壊さない）
        Hide();
    }

    /// <summary>既定の枠が無い（フローティング／全画面）間は、閉じる手段として×を出す。</summary>
    private void UpdateCloseButton()
    {
        // Full screen also removes the frame, so the button shows in either state; BringToFront
        // keeps it above anything painted or added later.
        _closeButton.Visible = _float || _full;
        if (_closeButton.Visible) _closeButton.BringToFront();
    }

    private void ReassertTopmost()
    {
        // Skipped before the handle exists, because reading Handle would create it. The call moves
        // the window to the top of the topmost band without moving, resizing or activating it.
        if (IsHandleCreated)
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>
    /// 浮動中：触った部分から直接ドラッグして動かせるようにする。
    /// 領域は HTCAPTION（標題バー扱い＝アプリを前面化せずドラッグ可）。
    /// 浮動中は枠が無くリサイズ把手も出ないので、角付近（右下22px）だけ
    /// 手動でリサイズさせる。
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (_float && m.Msg == 0x0084 /* WM_NCHITTEST */)
        {
            int p = (int)m.LParam;
            // LParam packs screen x in the low word and y in the high word as signed 16-bit
            // values. The short casts keep negative coordinates on monitors left of or above the
            // primary; for example, low word 0xFFF6 becomes -10.
            var screen = new Point((short)(p & 0xFFFF), (short)((p >> 16) & 0xFFFF));
            var c = PointToClient(screen);
            const int grip = 22;
            // With a 560x320 client area, a point with x of 538 or more and y of 298 or more is
            // treated as the resize corner.
            if (c.X >= ClientSize.Width - grip && c.Y >= ClientSize.Height - grip)
                m.Result = new IntPtr(HTBOTTOMRIGHT);   // リサイズ把手の代わりに自前で持つ（左上基準で大きくする）
            else
                m.Result = new IntPtr(HTCAPTION);       // 全面が標題バー＝ドラッグで窓移動、かつ前面化しない
            // Returning here skips the base handler, so the custom hit-test result is the one that
            // stands.
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible) _tick.Start(); else _tick.Stop();
    }

    private void ToggleFull()
    {
        if (!_full)
        {
            // The frame, window state and bounds are saved for the way back. The window state is
            // forced to Normal before Bounds is set, so a maximised window can take the full
            // screen rectangle.
            _prevBorder = FormBorderStyle; _prevState = WindowState; _prevBounds = Bounds;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromControl(this).Bounds;
            _full = true;
        }
        else
        {
            // The frame is restored first, then the bounds, then the window state, so a window
            // that was maximised becomes maximised again over its restored normal bounds.
            FormBorderStyle = _prevBorder; Bounds = _prevBounds; WindowState = _prevState;
            _full = false;
        }
        UpdateCloseButton();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        int cw = ClientSize.Width, ch = ClientSize.Height;

        var s = PresentationClock.Shared.Read();
        // This age is used for two things: to detect stale data and to advance the running
        // counters between updates.
        double elapsed = (DateTime.UtcNow - s.RxAt).TotalSeconds;

        // With no data yet, or no update for over 6 seconds, only a connection hint is drawn.
        if (!s.HasData || elapsed > 6.0)
        {
            DrawHint(g, Loc.T("iPhoneと接続すると表示します"), cw, ch);
            return;
        }

        bool wantLecture = _settings.ShowTime;
        // The timer block appears only when the setting is on and Wt is positive.
        bool wantTimer = _settings.ShowTimer && s.Wt > 0;
        if (!wantLecture && !wantTimer)
        {
            DrawHint(g, Loc.T("「時間表示」か「タイマー表示」をオンにしてください"), cw, ch);
            return;
        }

        int count = (wantLecture ? 1 : 0) + (wantTimer ? 1 : 0);
        // For a 560x320 client area, two blocks give min(64, 123.2) = 64 and one block gives
        // min(134.4, 168) = 134.4; the size is never below 40.
        float big = Math.Max(40, count == 2 ? Math.Min(ch * 0.20f, cw * 0.22f) : Math.Min(ch * 0.42f, cw * 0.30f));
        float maxW = cw * 0.92f;
        // Wall-clock time is split into 500 ms halves, and odd halves dim the talk block to alpha
        // 60 while Blink is set.
        bool blinkOff = s.Blink && (DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond / 500) % 2 != 0;
        var blocks = new List<Block>();

        if (wantLecture)
            blocks.Add(LectureBlock(s, elapsed, blinkOff));
        if (wantTimer)
            blocks.Add(TimerBlock(s, elapsed));

        DrawStack(g, blocks, cw, ch, big, maxW);
    }

    private Block LectureBlock(PresentationClock.Snap s, double elapsed, bool blinkOff)
    {
        // The talk is shown as over only when Ot is set and either Lover is already positive or a
        // running, active countdown has reached zero since the snapshot.
        bool over = s.Ot && (s.Lover > 0 || (s.Lrun && s.Lr - elapsed <= 0 && s.Lact));
        // Running counters are advanced by the snapshot age, and remaining time is clamped at 0;
        // stopped counters are shown exactly as received.
        double liveRem = s.Lrun ? Math.Max(0, s.Lr - elapsed) : s.Lr;
        double liveEl = s.Lrun ? s.El + elapsed : s.El;
        bool showRem = s.ShowRem;
        string label = over ? Loc.T("超過") : showRem ? (s.Lact ? Loc.T("残り時間") : Loc.T("予定時間")) : Loc.T("経過時間");
        // The overrun value grows with the snapshot age while running. Its + prefix is split off
        // and drawn separately by DrawHero.
        string value = over ? ("+" + Fmt(s.Lover + (s.Lrun ? elapsed : 0.0))) : Fmt(showRem ? liveRem : liveEl);
        // In remaining-time mode, Level 2 turns the value red and Level 1 yellow; otherwise RColor
        // is used, and elapsed mode uses EColor.
        Color col = over ? PresentationClock.Palette("red", _light)
            : showRem ? (s.Level == 2 ? PresentationClock.Palette("red", _light) : s.Level == 1 ? PresentationClock.Palette("yellow", _light) : PresentationClock.Palette(s.RColor, _light))
            : PresentationClock.Palette(s.EColor, _light);
        // The secondary line shows the quantity not chosen as the main value; once over, it shows
        // remaining as a fixed 0:00.
        string sec = over ? (Loc.T("残り") + " " + Fmt(0)) : showRem ? (Loc.T("経過") + " " + Fmt(liveEl)) : (Loc.T("残り") + " " + Fmt(liveRem));
        int alpha = blinkOff ? 60 : 255;
        return new Block(label, value, col, sec, s.Font, alpha);
    }

    private Block TimerBlock(PresentationClock.Snap s, double elapsed)
    {
        // The countdown is clamped at zero while running; it has no secondary line and never
        // blinks.
        double rem = s.Wrun ? Math.Max(0, s.Wr - elapsed) : s.Wr;
        return new Block(Loc.T("タイマー"), Fmt(rem), PresentationClock.Palette(s.WColor, _light), null, s.Font, 255);
    }

    private readonly record struct Block(string Label, string Value, Color Color, string? Secondary, string Font, int Alpha);

    /// <summary>ラベル・値・補足を縦に積み、全体を上下中央に置く。ブロック間には薄い区切り線。</summary>
    private void DrawStack(Graphics g, List<Block> blocks, int cw, int ch, float big, float maxW)
    {
        // Every size scales with big. For big 64 this gives labelPx 13 (the floor), secPx 12,
        // innerGap 5.12 and blockGap 19.2.
        float labelPx = Math.Max(13f, big * 0.16f);
        float secPx = Math.Max(12f, big * 0.18f);
        float innerGap = big * 0.08f;
        float blockGap = big * 0.3f;

        // These increments must match the drawing loop below step for step, or the stack is no
        // longer vertically centred.
        float TotalH()
        {
            float total = 0f;
            for (int i = 0; i < blocks.Count; i++)
            {
                total += labelPx * 1.4f + innerGap + HeroPx(blocks[i].Font, big) * 1.15f;
                if (blocks[i].Secondary != null) total += innerGap + secPx * 1.5f;
                if (i < blocks.Count - 1) total += blockGap;
            }
            return total;
        }

        // When the content is taller than the client area, y starts negative and the top of the
        // stack is cut off.
        float y = (ch - TotalH()) / 2f;
        for (int i = 0; i < blocks.Count; i++)
        {
            var b = blocks[i];
            float labelH = labelPx * 1.4f;
            DrawCentered(g, b.Label, labelPx, "Yu Gothic UI", WithAlpha(SubColor, b.Alpha), cw, y + labelH / 2f, maxW);
            y += labelH + innerGap;

            float heroH = HeroPx(b.Font, big) * 1.15f;
            DrawHero(g, b.Value, big, b.Font, WithAlpha(b.Color, b.Alpha), cw, y + heroH / 2f, maxW);
            y += heroH;

            if (b.Secondary != null)
            {
                float secH = secPx * 1.5f;
                y += innerGap;
                DrawCentered(g, b.Secondary, secPx, "Consolas", WithAlpha(FaintColor, b.Alpha), cw, y + secH / 2f, maxW);
                y += secH;
            }

            if (i < blocks.Count - 1)
            {
                using var pen = new Pen(_light ? Color.FromArgb(30, 0, 0, 0) : Color.FromArgb(30, 255, 255, 255));
                float lineY = y + blockGap / 2f;
                // The divider is at most three times big wide, and never wider than maxW.
                float lineW = Math.Min(big * 3f, maxW);
                g.DrawLine(pen, (cw - lineW) / 2f, lineY, (cw + lineW) / 2f, lineY);
                y += blockGap;
            }
        }
    }

    /// <summary>各値の文字の高さを同じにするための値ごとの拡大率（iPhoneの scaleEffect と同じ意図）。</summary>
    private static float HeroPx(string font, float big) => font switch
    {
        "mono" => big * 1.0f,   // LED表示器風は装飾幅があるので少し小さめ
        "rounded" => big * 1.06f,
        _ => big * 1.16f,
    };

    private Font MakeHeroFont(string font, float px)
    {
        // Only "mono" tries the embedded seven-segment family, using Regular if it exists, else
        // Bold.
        if (font == "mono" && _dseg != null)
        {
            var style = _dseg.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular
                : _dseg.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular;
            try { return new Font(_dseg, px, style, GraphicsUnit.Pixel); }
            catch { /* フォールバックへ */ }
        }
        // Any name other than "gothic", including "rounded", ends up in Consolas Bold.
        string family = font == "gothic" ? "Yu Gothic UI"   // gothic（既定）
            : "Consolas";                                   // mono のフォールバック
        return new Font(family, px, FontStyle.Bold, GraphicsUnit.Pixel);
    }

    private void DrawHero(Graphics g, string value, float big, string font, Color color, int cw, float yCenter, float maxWidth)
    {
        float px = HeroPx(font, big);
        // A leading + is drawn in Yu Gothic UI, with the rest of the value in the hero font placed
        // right after it.
        bool signed = value.StartsWith("+");
        string number = signed ? value[1..] : value;
        var hero = MakeHeroFont(font, px);
        Font? plus = signed ? new Font("Yu Gothic UI", px, FontStyle.Bold, GraphicsUnit.Pixel) : null;
        try
        {
            float w = g.MeasureString(number, hero).Width;
            float pw = signed ? g.MeasureString("+", plus!).Width : 0f;
            float total = w + pw;
            // Both fonts are rebuilt at a shared scale and measured again; for example, a total of
            // 600 against a maxWidth of 515.2 gives f ≈ 0.859.
            if (total > maxWidth && total > 0)   // 干渉解消：全体を値ごとに縮める
            {
                float f = maxWidth / total;
                hero.Dispose();
                plus?.Dispose();
                hero = MakeHeroFont(font, px * f);
                plus = signed ? new Font("Yu Gothic UI", px * f, FontStyle.Bold, GraphicsUnit.Pixel) : null;
                (w, pw) = (g.MeasureString(number, hero).Width, signed ? g.MeasureString("+", plus!).Width : 0f);
                total = w + pw;
            }
            // The value is centred vertically using the hero font's line height, not the measured
            // glyph box.
            float h = hero.GetHeight(g);
            float x = (cw - total) / 2f, y = yCenter - h / 2f;
            using var brush = new SolidBrush(color);
            if (signed)
            {
                g.DrawString("+", plus!, brush, x, y);
                g.DrawString(number, hero, brush, x + pw, y);
            }
            else g.DrawString(number, hero, brush, x, y);
        }
        finally
        {
            // This disposes whichever font instances are current, including the replacements made
            // when shrinking.
            hero.Dispose();
            plus?.Dispose();
        }
    }

    private void DrawCentered(Graphics g, string text, float px, string family, Color color, int cw, float yCenter, float maxWidth)
    {
        // The text is measured once at the requested size and shrunk proportionally if too wide;
        // for example, 300 px of text at 20 px against 240 px becomes 16 px.
        using var probe = new Font(family, px, FontStyle.Bold, GraphicsUnit.Pixel);
        var w = g.MeasureString(text, probe);
        float f = w.Width > maxWidth && w.Width > 0 ? px * (maxWidth / w.Width) : px;
        using var font = new Font(family, f, FontStyle.Bold, GraphicsUnit.Pixel);
        w = g.MeasureString(text, font);
        using var brush = new SolidBrush(color);
        g.DrawString(text, font, brush, (cw - w.Width) / 2f, yCenter - w.Height / 2f);
    }

    /// <summary>
    /// The hint size is 5.5% of the client height, at least 14 px, within 90% of the width.
    /// </summary>
    private void DrawHint(Graphics g, string text, int cw, int ch)
        => DrawCentered(g, text, Math.Max(14, ch * 0.055f), "Yu Gothic UI", FaintColor, cw, ch / 2f, cw * 0.9f);

    /// <summary>
    /// At full alpha the colour is returned unchanged, so any alpha it already carries is kept.
    /// </summary>
    private static Color WithAlpha(Color c, int alpha) => alpha >= 255 ? c : Color.FromArgb(alpha, c);

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close is cancelled and turned into a hide. Other close reasons stop and dispose
        // the timer before the form really closes.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideClock();
            return;
        }
        _tick.Stop();
        _tick.Dispose();
        base.OnFormClosing(e);
    }

    private static string Fmt(double secs)
    {
        // Seconds are floored and negatives clamped to 0; for example, 3725.9 gives 1:02:05 and 65
        // gives 1:05.
        int s = Math.Max(0, (int)Math.Floor(secs)), h = s / 3600, m = (s % 3600) / 60, r = s % 60;
        return h > 0 ? $"{h}:{m:D2}:{r:D2}" : $"{m}:{r:D2}";
    }
}
