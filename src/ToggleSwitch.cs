/*
 * A pill-shaped on/off switch. A click flips its state, repaints it and raises Toggled, while
 * setting Checked in code only repaints. The track uses OnColor when on and Ui.OffTrack when off,
 * with a white knob at the matching end.
 */
using System.Drawing.Drawing2D;

namespace PresenterWin;

/// <summary>Switch: coloured track when on, grey when off, with a white knob.</summary>
internal sealed class ToggleSwitch : Control
{
    private bool _on;

    public bool Checked
    {
        get => _on;
        // No event is raised here, so code that sets the state is not echoed back to Toggled
        // handlers.
        set { if (_on == value) return; _on = value; Invalidate(); }
    }

    public Color OnColor { get; set; } = Ui.Azure;

    public event EventHandler? Toggled;

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(Ui.S(46), Ui.S(26));
        Cursor = Cursors.Hand;
        TabStop = false;
    }

    protected override void OnClick(EventArgs e)
    {
        _on = !_on;
        Invalidate();
        // Toggled fires before base.OnClick, so its handlers already see the new Checked value,
        // ahead of any Click subscribers.
        Toggled?.Invoke(this, EventArgs.Empty);
        base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle track = new(0, 0, Width - 1, Height - 1);
        // A radius of half the height gives the track fully rounded ends.
        using (var brush = new SolidBrush(_on ? OnColor : Ui.OffTrack))
        using (var path = Ui.Round(track, Height / 2))
            g.FillPath(brush, path);
        int d = Ui.S(3);
        int knob = Height - d * 2;
        // At 46 by 26 the knob is 26-6 = 20 px; its x is 46-20-3 = 23 when on and 3 when off.
        int x = _on ? Width - knob - d : d;
        using var kb = new SolidBrush(Color.White);
        g.FillEllipse(kb, x, d, knob, knob);
    }
}
