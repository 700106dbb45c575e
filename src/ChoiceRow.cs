/*
 * A settings row whose choices are button-style radio buttons, and which keeps its own height
 * fitted to its content. No buttons exist until SetChoices creates them and selects a clamped
 * index. A click then updates SelectedIndex and raises SelectedChanged. Arrange runs after
 * SetChoices and on every resize. It wraps the note to the column width and flows the buttons onto
 * as many lines as needed. When the height changes it raises LayoutNeeded so the containing layout
 * can reflow.
 */
namespace PresenterWin;

/// <summary>Settings row with a title, a wrapped note and a list of radio
/// buttons in button style that wrap to further rows when the text column
/// is narrow.</summary>
internal sealed class ChoiceRow : Panel
{
    private readonly GlyphIcon _icon;
    private readonly Label _title = new();
    private readonly Label _subtitle = new();
    private readonly List<RadioButton> _buttons = new();
    private bool _arranging;
    private bool _updating;

    public event EventHandler? LayoutNeeded;
    public event EventHandler? SelectedChanged;
    /// <summary>
    /// Set by SetChoices and by the button handlers; it stays 0 when the list is empty.
    /// </summary>
    public int SelectedIndex { get; private set; }

    public ChoiceRow(string glyph, string title, string subtitle)
    {
        BackColor = Color.White;
        _icon = new GlyphIcon(glyph) { BackColor = Color.White, Size = new Size(Ui.S(22), Ui.S(22)), IconColor = Ui.Sub };
        _title.Text = title;
        _title.Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold);
        _title.ForeColor = Ui.Ink;
        _title.AutoSize = true;
        _title.BackColor = Color.White;
        _subtitle.Text = subtitle;
        _subtitle.Font = new Font("Yu Gothic UI", 8.5f);
        _subtitle.ForeColor = Ui.Sub;
        _subtitle.AutoSize = false;
        _subtitle.BackColor = Color.White;
        Controls.Add(_icon);
        Controls.Add(_title);
        Controls.Add(_subtitle);
        Height = Ui.S(90);
    }

    /// <summary>Rebuild the radio buttons; fires LayoutNeeded when the
    /// wrapped height changes.</summary>
    public void SetChoices(IReadOnlyList<string> names, int selected)
    {
        foreach (var rb in _buttons)
        {
            Controls.Remove(rb);
            rb.Dispose();
            rb.Font.Dispose(); // each button was given its own font
        }
        _buttons.Clear();
        // With selected 5 and three names, the index becomes 2; an empty list gives 0.
        SelectedIndex = Math.Clamp(selected, 0, Math.Max(0, names.Count - 1));
        for (int i = 0; i < names.Count; i++)
        {
            // Each handler captures its own copy, not the single loop variable shared by every
            // iteration.
            int idx = i;
            var rb = new RadioButton
            {
                Text = names[i],
                Appearance = Appearance.Button,
                FlatStyle = FlatStyle.System,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Font = new Font("Yu Gothic UI", 9f, FontStyle.Bold),
                Checked = i == SelectedIndex,
                TabStop = true,
            };
            rb.CheckedChanged += (_, _) =>
            {
                // The button being unchecked also raises CheckedChanged; returning there means
                // each click reports once, from the newly checked button.
                if (_updating || !rb.Checked)
                    return;
                SelectedIndex = idx;
                SelectedChanged?.Invoke(this, EventArgs.Empty);
            };
            _buttons.Add(rb);
            Controls.Add(rb);
        }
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
        if (_arranging)
            return;
        _arranging = true;
        try
        {
        int iconGap = Ui.S(44), edge = Ui.S(14), gap = Ui.S(8);
        // The text column starts 44 px in and ends 14 px from the right, never narrower than 40.
        int subW = Math.Max(Ui.S(40), Width - iconGap - edge);
        // Measuring one character gives the height of a single line, which turns the wrapped
        // height into a line count.
        int subLineH = Math.Max(1, TextRenderer.MeasureText("あ", _subtitle.Font,
            new Size(int.MaxValue, int.MaxValue), TextFormatFlags.TextBoxControl).Height);
        // The note takes whole lines of its wrapped text, up to four.
        Size measured = TextRenderer.MeasureText(_subtitle.Text, _subtitle.Font,
            new Size(subW, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
        // For example, a measured height of 47 with 16 px lines rounds 2.94 to 3 lines; an empty
        // note still gets 1.
        int lines = Math.Clamp((int)Math.Round((double)measured.Height / subLineH), 1, 4);
        _subtitle.Size = new Size(subW, subLineH * lines);

        int top = Ui.S(10);
        _title.Location = new Point(iconGap, top);
        _subtitle.Location = new Point(iconGap, top + _title.Height + Ui.S(2));

        int btnY = _subtitle.Bottom + Ui.S(8);
        int radioH = Ui.S(30);
        int btnW = Ui.S(72);
        int btnX = iconGap;
        foreach (var b in _buttons)
        {
            // Each button fits its text plus 28 px of padding, is at least 72 px wide, and is
            // capped at the column width on the next line.
            int w = Math.Max(btnW, TextRenderer.MeasureText(b.Text, b.Font).Width + Ui.S(28));
            w = Math.Min(w, subW);
            // A button moves down only when it is not the first on its line, so an over-wide first
            // button stays where it is.
            if (btnX > iconGap && btnX + w > iconGap + subW)
            {
                btnX = iconGap;
                btnY += radioH + gap;
            }
            b.SetBounds(btnX, btnY, w, radioH);
            btnX += w + gap;
        }
        // With buttons on two lines, btnY has advanced once by 30+8, and need adds the last line's
        // 30 plus a 12 px bottom margin.
        int need = btnY + (_buttons.Count > 0 ? radioH : 0) + Ui.S(12);
        _icon.Location = new Point(edge, top);
        // Only a real height change raises LayoutNeeded, so repeated calls with unchanged content
        // cause no further reflow.
        if (Height != need)
        {
            Height = need;
            LayoutNeeded?.Invoke(this, EventArgs.Empty);
        }
        }
        finally
        {
            _arranging = false;
        }
    }
}
