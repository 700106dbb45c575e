using System.Drawing.Drawing2D;

namespace PresenterWin;

/// <summary>
/// Settings row: glyph + title, an optional second line, and a switch on
/// the right.
/// </summary>
internal sealed class ToggleRow : Panel
{
    private readonly GlyphIcon _icon;
    private readonly Label _title = new();
    private readonly Label? _subtitle;

    public ToggleSwitch Toggle { get; } = new();

    /// <summary>
    /// Setting Checked in code does not raise Toggled; only a click on the switch does.
    /// </summary>
    public bool Checked { get => Toggle.Checked; set => Toggle.Checked = value; }

    /// <summary>
    /// Handlers are attached to the switch itself, so their sender is the ToggleSwitch, not this
    /// row.
    /// </summary>
    public event EventHandler? Toggled
    {
        add => Toggle.Toggled += value;
        remove => Toggle.Toggled -= value;
    }

    private bool _arranging;
    private const int MaxSubtitleLines = 4;

    public ToggleRow(string glyph, string title, string? subtitle = null)
    {
        // The row paints the card's colour itself, so its corners match the card.
        BackColor = Color.White;
        _icon = new GlyphIcon(glyph) { BackColor = Color.White, Size = new Size(Ui.S(22), Ui.S(22)), IconColor = Ui.Sub };
        _title.Text = title;
        _title.Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold);
        _title.ForeColor = Ui.Ink;
        // The title keeps its measured size; the subtitle is sized from its
        // wrapped text in Arrange, so the row grows instead of clipping.
        _title.AutoSize = true;
        _title.BackColor = Color.White;
        Controls.Add(_icon);
        Controls.Add(_title);
        if (subtitle != null)
        {
            _subtitle = new Label
            {
                Text = subtitle,
                Font = new Font("Yu Gothic UI", 8.5f),
                ForeColor = Ui.Sub,
                AutoSize = false,
                BackColor = Color.White,
            };
            Controls.Add(_subtitle);
        }
        Controls.Add(Toggle);
        Toggle.BackColor = Color.White;
        Height = subtitle == null ? Ui.S(48) : Ui.S(56);
    }

    /// <summary>Fires after a resize landed on a height change; CardPanel
    /// re-flows on it or its rows overlap.</summary>
    public event EventHandler? LayoutNeeded;

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Arrange();
    }

    private void Arrange()
    {
        if (_arranging)
            return;
        _arranging = true;
        try
        {
            int iconGap = Ui.S(44);
            int edge = Ui.S(14);
            // These must match the constructor's starting heights, so a one-line subtitle leaves
            // the height unchanged.
            int baseHeight = _subtitle == null ? Ui.S(48) : Ui.S(56);
            if (_subtitle != null)
            {
                // This is the width left of the switch. At scale 1 and width 400: 400 - 14 - 46 -
                // 10 - 44 = 286.
                int textWidth = Math.Max(Ui.S(20), Width - edge - Toggle.Width - Ui.S(10) - iconGap);
                // One line's height is measured from a single character without wrapping. The
                // floor of 1 keeps the division below from dividing by zero.
                int lineH = Math.Max(1, TextRenderer.MeasureText("あ",
                    _subtitle.Font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.TextBoxControl).Height);
                // The subtitle takes whole lines of its wrapped text, up to
                // MaxSubtitleLines; every extra line grows the row.
                Size measured = TextRenderer.MeasureText(_subtitle.Text, _subtitle.Font,
                    new Size(textWidth, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                // Rounding absorbs measuring slack. With lineH 15, a measured height of 44 gives
                // 2.93, so 3 lines. Longer text is cut at four lines.
                int lines = Math.Clamp((int)Math.Round((double)measured.Height / lineH), 1, MaxSubtitleLines);
                _subtitle.Size = new Size(textWidth, lineH * lines);
                // Each extra line adds one line height. At scale 1, 3 lines with lineH 15 gives 56
                // + 30 = 86.
                baseHeight += lineH * (lines - 1);
            }
            // The height is settled before the children are placed, so the centring below uses the
            // final height. The nested OnSizeChanged is ignored by the guard.
            if (Height != baseHeight)
            {
                Height = baseHeight;
                LayoutNeeded?.Invoke(this, EventArgs.Empty);
            }
            _icon.Location = new Point(edge, (Height - _icon.Height) / 2);
            Toggle.Location = new Point(Width - edge - Toggle.Width, (Height - Toggle.Height) / 2);
            // The two texts are one vertically centred block.
            if (_subtitle == null)
            {
                _title.Location = new Point(iconGap, (Height - _title.Height) / 2);
            }
            else
            {
                int gap = Ui.S(2);
                int block = _title.Height + gap + _subtitle.Height;
                int top = (Height - block) / 2;
                _title.Location = new Point(iconGap, top);
                _subtitle.Location = new Point(iconGap, top + _title.Height + gap);
            }
        }
        finally
        {
            _arranging = false;
        }
    }
}
