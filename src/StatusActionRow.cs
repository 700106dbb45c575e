namespace PresenterWin;

/// <summary>Coloured status with an optional in-line action button; an empty
/// action text hides the button.</summary>
internal sealed class StatusActionRow : Panel
{
    private readonly GlyphIcon _icon;
    private readonly Label _title = new();
    private readonly Label _subtitle = new();
    private readonly Button _action = new();
    private bool _arranging;

    public event EventHandler? ActionRequested;

    public StatusActionRow(string glyph = "shield")
    {
        BackColor = Color.White;
        _icon = new GlyphIcon(glyph) { BackColor = Color.White, Size = new Size(Ui.S(22), Ui.S(22)) };
        _title.Font = new Font("Yu Gothic UI", 10f, FontStyle.Bold);
        _title.AutoSize = false;
        _title.AutoEllipsis = true;
        _title.BackColor = Color.White;
        _subtitle.Font = new Font("Yu Gothic UI", 8.2f);
        _subtitle.ForeColor = Ui.Sub;
        _subtitle.AutoSize = false;
        _subtitle.AutoEllipsis = true;
        _subtitle.BackColor = Color.White;
        // Native-style push button, built in code.
        _action.FlatStyle = FlatStyle.System;
        _action.Font = new Font("Yu Gothic UI", 9f, FontStyle.Bold);
        _action.Size = new Size(Ui.S(96), Ui.S(30));
        _action.TabStop = true;
        // The button's click is re-raised with the row as sender.
        _action.Click += (_, _) => ActionRequested?.Invoke(this, EventArgs.Empty);
        Controls.Add(_icon);
        Controls.Add(_title);
        Controls.Add(_subtitle);
        Controls.Add(_action);
        Height = Ui.S(64);
    }

    /// <summary>Fires after a resize landed on a height change; CardPanel
    /// re-flows on it or its rows overlap.</summary>
    public event EventHandler? LayoutNeeded;

    /// <summary>Sets title, subtitle, colour and the action's text in one
    /// pass; the row then settles its height to the content.</summary>
    public void SetState(string title, string subtitle, Color color, string? actionText)
    {
        _title.Text = title;
        _title.ForeColor = color;
        _icon.IconColor = color;
        _subtitle.Text = subtitle;
        _action.Text = actionText ?? "";
        _action.AccessibleName = actionText ?? "";
        // A null or empty action text hides the button. Text and AccessibleName are set to "" so
        // the old label does not linger.
        _action.Visible = !string.IsNullOrEmpty(actionText);
        Arrange();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Arrange();
    }

    private void Arrange()
    {
        // Setting Height re-enters through OnSizeChanged; the guard stops the recursion.
        if (_arranging) return;
        _arranging = true;
        try
        {
            int iconGap = Ui.S(44);
            int edge = Ui.S(14);
            _icon.Location = new Point(edge, (Height - _icon.Height) / 2);
            // When the button is shown, the text stops where the button starts. At scale 1 and
            // width 400: textRight = 400 - 96 - 14 = 290, and textWidth = 290 - 44 - 10 = 236.
            int textRight = _action.Visible ? Width - _action.Width - edge : Width - edge;
            // The floor of 20 keeps the width given to the measurement below positive.
            int textWidth = Math.Max(Ui.S(20), textRight - iconGap - (_action.Visible ? Ui.S(10) : 0));
            // The subtitle takes one or two lines of its wrapped text.
            int lineH = Ui.S(18);
            int subtitleH = lineH;
            // An empty subtitle still reserves one line, so the minimum height does not depend on
            // whether there is a subtitle.
            if (!string.IsNullOrEmpty(_subtitle.Text))
                subtitleH = Math.Clamp(TextRenderer.MeasureText(_subtitle.Text, _subtitle.Font,
                    new Size(textWidth, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height,
                    lineH, lineH * 2);
            int margin = Ui.S(12), titleH = Ui.S(20), gap = Ui.S(1);
            // At scale 1, a two-line subtitle gives 12 + 20 + 1 + 36 + 12 = 81. One line gives 63,
            // so the 64 floor wins.
            int minH = Math.Max(Ui.S(64), margin + titleH + gap + subtitleH + margin);
            _title.SetBounds(iconGap, margin, textWidth, titleH);
            _subtitle.SetBounds(iconGap, margin + titleH + gap, textWidth, subtitleH);
            if (_action.Visible)
                _action.Location = new Point(textRight, (minH - _action.Height) / 2);
            if (Height != minH)
            {
                Height = minH;
                // Raised only when the height really changed. The nested OnSizeChanged from the
                // assignment above returns early through the guard.
                LayoutNeeded?.Invoke(this, EventArgs.Empty);
            }
        }
        finally { _arranging = false; }
    }
}
