/*
 * A clickable row showing a coloured glyph and a bold label, which turns a click on the panel, the
 * label or the icon into one Clicked event. Arrange places both children at fixed left offsets and
 * centres them vertically, and it runs on every resize and on every Title change.
 */
namespace PresenterWin;

/// <summary>Coloured action row: glyph + coloured label; a click anywhere on
/// the row raises Clicked.</summary>
internal sealed class ActionRow : Panel
{
    public event EventHandler? Clicked;

    public string Title
    {
        get => _title.Text;
        // The auto-sized label can change height with new text, so the row centres it again.
        set { _title.Text = value; Arrange(); }
    }

    private readonly Label _title = new();

    public ActionRow(string glyph, string title, Color color)
    {
        BackColor = Color.White;
        Cursor = Cursors.Hand;
        _icon = new GlyphIcon(glyph) { BackColor = Color.White, Size = new Size(Ui.S(22), Ui.S(22)), IconColor = color };
        _title.Text = title;
        _title.Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold);
        _title.ForeColor = color;
        _title.AutoSize = true;
        _title.BackColor = Color.White;
        // The label and icon cover the panel, so they carry the hand cursor too.
        _title.Cursor = Cursors.Hand;
        _icon.Cursor = Cursors.Hand;
        Controls.Add(_icon);
        Controls.Add(_title);
        Click += Raise;
        _title.Click += Raise;
        _icon.Click += Raise;
        // Height is set last, so any resize-driven Arrange runs with both children already added.
        Height = Ui.S(48);
    }

    private readonly GlyphIcon _icon;

    /// <summary>
    /// All three click sources end here, and the row itself is always the sender.
    /// </summary>
    private void Raise(object? s, EventArgs e) => Clicked?.Invoke(this, EventArgs.Empty);

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Arrange();
    }

    private void Arrange()
    {
        // For example, with Height 48 and a 22 px icon, the icon's top is (48-22)/2 = 13.
        _icon.Location = new Point(Ui.S(14), (Height - _icon.Height) / 2);
        _title.Location = new Point(Ui.S(44), (Height - _title.Height) / 2);
    }
}
