/*
 * A self-animating progress panel: a timer advances one shared phase about every 33 ms and
 * repaints, and OnPaint turns that phase into the tool's bob and tilt and, when no percent is set,
 * the position of the sweeping bar segment. Callers may set Message and Percent at any time, and
 * each setter repaints. Percent is clamped to 0..1 or left null. The timer is disposed along with
 * the control.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WindowsRepairAssistant.Ui;

// A living progress indicator used app-wide: the mascot with a tool orbiting it and a
// percentage bar beside it. It runs its own ~30 FPS clock so it keeps moving on its own.
sealed class MascotLoader : Control, IThemed, IHeightForWidth
{
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 33 };
    /// <summary>
    /// Cycles through [0, 1), so one full animation takes about 34 ticks (1 / 0.03), roughly 1.1
    /// seconds.
    /// </summary>
    private float phase;
    private string message;
    private double? percent;

    public MascotLoader(LoadingKind kind, string message)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Kind = kind;
        this.message = message;
        AccessibleName = message;
        Height = Theme.S(150);
        // Subtracting 1 instead of resetting to 0 keeps the overshoot, so the motion does not
        // jump; for example, 0.99 + 0.03 = 1.02 wraps to 0.02.
        timer.Tick += (_, _) => { phase += 0.03f; if (phase > 1) phase -= 1; Invalidate(); };
        timer.Start();
        Disposed += (_, _) => timer.Dispose();
    }

    public LoadingKind Kind { get; set; }

    public string Message
    {
        get { return message; }
        set { message = value; AccessibleName = value; Invalidate(); }
    }

    /// <summary>Determinate progress, 0..1; <c>null</c> for an indeterminate sweeping bar.</summary>
    public double? Percent
    {
        get { return percent; }
        // Out-of-range values are pinned: 1.4 becomes 1 and -0.2 becomes 0.
        set { percent = value.HasValue ? Math.Clamp(value.Value, 0, 1) : null; Invalidate(); }
    }

    // Orbiting tool glyph, drawn from the icon font.
    private string ToolGlyph => Kind switch
    {
        LoadingKind.Searching => Glyphs.Scan,   // Search — magnifier over the scan
        LoadingKind.Repairing => Glyphs.Repair, // Repair/tools — wrench over the repair
        _ => Glyphs.Refresh,                    // Refresh — cycles back over the re-check
    };

    public int PreferredHeightFor(int width) => Theme.S(150);

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();
        // Returns the surface colour, which is the same colour OnPaint fills the rounded card
        // with.
        return palette.Surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Palette p = Theme.Current;
        Graphics g = e.Graphics;

        g.Clear(BackColor);
        Theme.Prepare(g);
        Theme.FillRound(g, p.Surface, p.Border, Theme.Inner(this), Theme.S(8));

        // Mascot, with a sine bob that drives the tool's motion.
        int inset = Theme.S(18);
        // Ranges from -1 to 1. At phase 0.25, bob is 1, so the tool sits S(5) lower and is tilted
        // 12 degrees.
        float bob = (float)Math.Sin(phase * Math.PI * 2);
        int mascotSize = Theme.S(96);
        Rectangle mascotRect = new(inset, (Height - mascotSize) / 2, mascotSize, mascotSize);
        Image mascot = AppImages.Mascot;
        if (mascot is not null)
        {
            AppImages.DrawFit(g, mascot, mascotRect, ContentAlignment.BottomCenter);
        }

        // The tool, orbiting the mascot's top-right shoulder.
        int toolSize = Theme.S(30);
        int toolX = mascotRect.Right - Theme.S(10);
        int toolY = mascotRect.Top + Theme.S(8) + (int)(bob * Theme.S(5));

        using (SolidBrush glow = new(Color.FromArgb(40, p.Accent)))
        {
            g.FillEllipse(glow, toolX - Theme.S(4), toolY - Theme.S(4), toolSize + Theme.S(8), toolSize + Theme.S(8));
        }

        // The rotation must not leak into the text and bar drawn afterwards, so the graphics state
        // is restored once the glyph is drawn.
        GraphicsState saved = g.Save();
        // Moving the origin to the tool's centre makes the glyph rectangle at -size/2 centre on
        // it, so the glyph tilts about its own middle.
        g.TranslateTransform(toolX + (toolSize / 2f), toolY + (toolSize / 2f));
        g.RotateTransform(bob * 12f);
        Theme.DrawText(g, ToolGlyph, Theme.Icon(16), new Rectangle(-toolSize / 2, -toolSize / 2, toolSize, toolSize),
                       p.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        g.Restore(saved);

        // Message + percentage bar.
        int textX = mascotRect.Right + Theme.S(22);
        int textWidth = Width - textX - inset;
        int rowY = Height / 2;

        Theme.DrawText(g, message, Theme.Semibold(12f), new Rectangle(textX, rowY - Theme.S(34), textWidth, Theme.S(26)), p.Text);

        RectangleF track = new(textX, rowY, textWidth, Theme.S(8));
        Theme.FillRound(g, p.Border, null, track, track.Height / 2);

        if (percent is { } value)
        {
            float fill = (float)(track.Width * value);
            if (fill > 0)
            {
                // A tiny fill is widened to at least the track height so its rounded ends still
                // form a full pill; for example, 1% of 300 px is 3 px, which is drawn as 8 px.
                Theme.FillRound(g, p.Accent, null, new RectangleF(track.X, track.Y, Math.Max(fill, track.Height), track.Height), track.Height / 2);
            }

            // The "0" format rounds to a whole number, so 0.456 shows as "46%".
            Theme.DrawText(g, $"{value * 100:0}%", Theme.Ui(9f), new Rectangle(textX, rowY + Theme.S(14), textWidth, Theme.S(18)), p.SubText);
        }
        else
        {
            // Indeterminate: a segment sweeping back and forth along the track.
            float segmentWidth = track.Width * 0.3f;
            float travel = track.Width - segmentWidth;
            // Maps the sine from -1..1 onto 0..travel. On a 300 px track the segment is 90 px and
            // travel is 210 px, so phase 0 puts x at 105, the middle.
            float x = (float)((Math.Sin(phase * Math.PI * 2) * 0.5) + 0.5) * travel;
            using GraphicsPath clip = Theme.RoundRect(track, track.Height / 2);
            using Region saveClip = g.Clip;
            // Clipping to the rounded track trims the segment at the track's curved ends. The
            // previous clip is put back right after the fill.
            g.SetClip(clip, CombineMode.Replace);
            Theme.FillRound(g, p.Accent, null, new RectangleF(track.X + x, track.Y, segmentWidth, track.Height), track.Height / 2);
            g.Clip = saveClip;
            Theme.DrawText(g, "Working… this won't hurt your PC.", Theme.Ui(9f), new Rectangle(textX, rowY + Theme.S(14), textWidth, Theme.S(18)), p.SubText);
        }
    }
}
