/*
 * An owner-drawn on/off switch. It does not flip itself: a click or Space raises ToggleRequested,
 * and the owner decides, usually after asking, and then sets On. The knob slides to its new side
 * through a HoverAnimation whose Value is the knob's position, which also blends the track from
 * the off to the accent color.
 */
using System.Drawing.Drawing2D;

namespace WindowsRepairAssistant.Ui;

/// <summary>A switch that asks its owner before it changes.</summary>
internal sealed class ToggleSwitch : Control, IThemed
{
    /// <summary>0 with the knob at the left (off), 1 at the right (on).</summary>
    private readonly HoverAnimation knob;
    private bool on;

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        knob = new HoverAnimation(this);
        Size = new Size(Theme.S(44), Theme.S(24));
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    /// <summary>Raised by a click or Space while enabled; the switch itself stays as it is.</summary>
    public event Action? ToggleRequested;

    /// <summary>The state shown. It slides there once the switch is on screen, and jumps before.</summary>
    public bool On
    {
        get => on;
        set
        {
            on = value;
            if (IsHandleCreated) knob.To(value ? 1 : 0); else knob.Set(value ? 1 : 0);
        }
    }

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();
        return parentBackground;
    }

    protected override void OnClick(EventArgs e)
    {
        Focus();
        ToggleRequested?.Invoke();
        base.OnClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space)
        {
            ToggleRequested?.Invoke();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.Current;
        var g = e.Graphics;
        g.Clear(BackColor);
        Theme.Prepare(g);
        float t = knob.Value;
        var track = new RectangleF(1, 1, Width - 3, Height - 3);
        Color fill = Enabled ? HoverAnimation.Blend(p.ControlFill, p.Accent, t) : p.ControlPressed;
        Color thumb = Enabled ? HoverAnimation.Blend(p.SubText, p.AccentText, t) : p.SubText;
        Theme.FillRound(g, fill, t < 1 ? p.ControlBorder : null, track, track.Height / 2);
        float size = track.Height - Theme.S(8);
        float x = track.X + Theme.S(4) + (track.Width - size - Theme.S(8)) * t;
        using (var brush = new SolidBrush(thumb)) g.FillEllipse(brush, x, track.Y + Theme.S(4), size, size);
        if (Focused && ShowFocusCues)
        {
            using GraphicsPath ring = Theme.RoundRect(new RectangleF(0, 0, Width - 1, Height - 1), Height / 2f);
            using Pen pen = new(p.Text, 1f) { DashStyle = DashStyle.Dot };
            g.DrawPath(pen, ring);
        }
    }
}
