/*
 * Draws an isometric picture of a main board whose components are shaded prisms, and animates
 * whichever part is being checked. The public calls (SetChecking, SetResult, ClearHighlight,
 * Reset) only update shared state: the current and settling parts, the running flag, timestamps
 * from one stopwatch, and the per-part results. They then Kick a 16 ms timer that repaints until
 * NeedsAnimation finds nothing still moving. OnPaint projects every point through P or a Plane
 * matrix. It draws the shadow, the board and then the idle parts back to front, and finishes with
 * the active part above a veil, with its glow, sweep and tag. The expected order per part is
 * SetChecking, then SetResult, with ClearHighlight once all checks are done.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using WindowsRepairAssistant.Diagnostics;

namespace WindowsRepairAssistant.Ui;

/// <summary>
/// A stylised 3D model of a computer's motherboard ("PC anatomy") drawn with GDI+.
///
/// The board is a small isometric prism in board units. Three axes run along its
/// boxes so the prism reads as three dimensions:
///   - x is width, 0..320.
///   - y is depth, 0..240.
///   - z is height above the board, increasing upward, so a part's sides lie in
///     x/z and y/z while its top lies in x/y.
///
/// Each <see cref="Box"/> is the plan footprint of a component together with the height
/// of its upper face. A component that is lifted casts a flat shadow onto the board and
/// carries its top face above it, which is what sells the depth.
///
/// Flat decorations are drawn in the sheared screen plane returned by <see cref="Plane"/>
/// for the height they sit at.
///
/// <para>
/// The three axes project through <see cref="P"/>, then the assembled view is
/// normalised into the control by one uniform scale.
/// </para>
/// </summary>
internal sealed class MotherboardIllustration : Control, IThemed
{
    // Isometric projection: cos 30° and sin 30°.
    private const float C = 0.866f, S = 0.5f;

    // The model's bounding box in screen space, in board-scaled points.
    private const float ViewLeft = -222f, ViewTop = -78f, ViewWidth = 510f, ViewHeight = 376f;
    private const float BoardWidth = 320f;   // along x
    private const float BoardDepth = 240f;   // along y
    private const float BoardThickness = 7f; // the board edges drawn between the faces
    /// <summary>
    /// Both are in milliseconds. LiftMs times the rise of the active part and the sink of the
    /// previous one, and FadeMs times the status tint. FadeMs also sets the bob, since sin(now /
    /// 420) repeats about every 2.6 s.
    /// </summary>
    private const double LiftMs = 380, FadeMs = 420;

    private static readonly Color Metal = Rgb(176, 184, 196);
    private static readonly Color DarkMetal = Rgb(120, 128, 142);
    private static readonly Color Chip = Rgb(38, 40, 46);
    private static readonly Color Plastic = Rgb(54, 58, 68);

    /// <summary>
    /// The selected part. Painting skips it in the sorted pass and draws it last, over the veil, so
    /// it always sits in front.
    /// </summary>
    private PcPart? current;
    /// <summary>
    /// True from SetChecking until SetResult for that same part, or until ClearHighlight. While
    /// true, the part bobs, its fans spin, the sweep runs and the tag reads "Checking…".
    /// </summary>
    private bool running;
    private double activatedAt;
    /// <summary>
    /// Only one part can sink at a time. A later SetChecking replaces it, and the replaced part
    /// drops straight to lift 0.
    /// </summary>
    private PcPart? settling;
    /// <summary>
    /// Results stay until Reset. Every part with a non-Skipped entry gets a tinted top, plus a
    /// badge once it is no longer current.
    /// </summary>
    private readonly Dictionary<PcPart, CheckStatus> statuses = [];
    /// <summary>
    /// The time each result arrived, so the tint and NeedsAnimation can measure the FadeMs fade.
    /// </summary>
    private readonly Dictionary<PcPart, double> resultAt = [];
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 16 };
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Starts at negative infinity, so Now - settledAt is infinite and the settle window never
    /// reads as open before the first settle.
    /// </summary>
    private double settledAt = double.NegativeInfinity;

    public MotherboardIllustration()
    {
        // Double buffering with all painting in WM_PAINT avoids flicker at 60 frames per second.
        // ResizeRedraw is needed because the scale depends on the control's size.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        // Each tick repaints first and then checks for motion, so the frame that completes an
        // animation is still drawn before the timer stops.
        timer.Tick += (_, _) =>
        {
            Invalidate();
            if (!NeedsAnimation()) timer.Stop();
        };
        // The timer is owned here and released together with the control.
        Disposed += (_, _) => timer.Dispose();
        AccessibleName = "Illustration of the computer's motherboard being checked";
    }

    /// <summary>
    /// One monotonic clock feeds every timestamp and every frame, so the differences between them
    /// are plain elapsed milliseconds.
    /// </summary>
    private double Now => clock.Elapsed.TotalMilliseconds;

    /// <summary>
    /// Returns the illustration to its unchecked look. The timer is left alone; the next tick stops
    /// it once NeedsAnimation returns false.
    /// </summary>
    public void Reset()
    {
        statuses.Clear();
        resultAt.Clear();
        current = null;
        settling = null;
        running = false;
        Invalidate();
    }

    /// <summary>The part being examined right now; it rises out of the board.</summary>
    public void SetChecking(PcPart part)
    {
        // Only a different part starts settling. Calling again with the same part just restarts
        // its rise from zero.
        if (current is { } previous && previous != part)
        {
            settling = previous;
            settledAt = Now;
        }
        current = part;
        running = true;
        activatedAt = Now;
        // Screen readers get the progress through the accessible name, because the drawing itself
        // has no text they can read.
        AccessibleName = "Checking " + PartLabel(part);
        Kick();
    }

    /// <summary>The check has reported its colour, for the part that was under examination.</summary>
    public void SetResult(PcPart part, CheckStatus status)
    {
        // A repeated result for a part overwrites the earlier one and restarts its tint fade.
        statuses[part] = status;
        resultAt[part] = Now;
        // A result for a part other than the current one is recorded, but it leaves the running
        // animation alone.
        if (current == part) running = false;
        AccessibleName = PartLabel(part) + ": " + Theme.StatusLabel(status);
        Kick();
    }

    /// <summary>Called when every check has finished.</summary>
    public void ClearHighlight()
    {
        // The last examined part sinks back like any other, so its badge can appear once it is no
        // longer current.
        if (current is { } selected) { settling = selected; settledAt = Now; }
        current = null;
        running = false;
        Kick();
    }

    /// <summary>
    /// Only the background is taken from the parent here. The palette is read again from
    /// Theme.Current on every paint.
    /// </summary>
    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();
        return parentBackground;
    }

    /// <summary>
    /// Safe to call repeatedly: a timer that is already running is not restarted.
    /// </summary>
    private void Kick()
    {
        Invalidate();
        if (!timer.Enabled) timer.Start();
    }

    private bool NeedsAnimation()
    {
        double t = Now;
        // Any selected part keeps the timer going, because its bob, glow pulse and sweep move for
        // as long as it stays current. After that, the settle window of LiftMs still counts.
        if ((running || (current is { } live && t - activatedAt < LiftMs * 2)) ||
            current is not null ||
            t - settledAt < LiftMs)
            return true;
        // Any result younger than FadeMs still has a tint in motion.
        foreach (double when in resultAt.Values)
            if (t - when < FadeMs) return true;
        return false;
    }

    // ---- 3D model ---------------------------------------------------------------------

    private static Color Rgb(int r, int g, int b) => Color.FromArgb(r, g, b);

    /// <summary>Every component on the board, at a known height and position.</summary>
    private static IEnumerable<Box> Boxes()
    {
        // Power delivery heatsinks around the socket.
        yield return new(null, new RectangleF(40, 24, 14, 62), 10, DarkMetal, "vrm");
        // Boxes with a null part are scenery only: they never lift, never get tinted and never get
        // a badge.
        yield return new(null, new RectangleF(88, 6, 76, 13), 10, DarkMetal, "vrm");

        // Power and SATA connectors along the right edge.
        yield return new(null, new RectangleF(296, 18, 14, 34), 10, Plastic, "atx");
        yield return new(null, new RectangleF(298, 128, 14, 40), 6, Chip, "sata");

        // Four capacitors in a column at x = 76, spaced 16 units apart along y.
        yield return new(null, new RectangleF(76, 32, 5, 5), 7, Rgb(30, 30, 34), "cap");
        yield return new(null, new RectangleF(76, 48, 5, 5), 7, Rgb(30, 30, 34), "cap");
        yield return new(null, new RectangleF(76, 64, 5, 5), 7, Rgb(30, 30, 34), "cap");
        yield return new(null, new RectangleF(76, 80, 5, 5), 7, Rgb(30, 30, 34), "cap");

        // Rear connectors along the left edge.
        yield return new(PcPart.Network, new RectangleF(4, 18, 24, 24), 18, Metal, "rj45");
        yield return new(PcPart.Devices, new RectangleF(4, 50, 24, 28), 20, Metal, "usb");

        // The negative x places the backup drive off the board's left edge. It is still inside the
        // view box, since P(-96, 84, 0).X is about -156 and ViewLeft is -222.
        yield return new(PcPart.Backup, new RectangleF(-96, 46, 56, 38), 13, Rgb(44, 48, 58), "backup");
        // The processor's top ends at 34 (socket 4 plus height 30), which is why DrawSweep and
        // DrawTag add 4 for it.
        yield return new(PcPart.Processor, new RectangleF(96, 34, 60, 60), 30, Metal, "cpu");
        yield return new(PcPart.Memory, new RectangleF(184, 22, 36, 100), 26, Rgb(32, 34, 42), "ram");
        yield return new(PcPart.Errors, new RectangleF(238, 22, 30, 20), 6, Rgb(22, 22, 26), "qcode");
        yield return new(PcPart.DiskHealth, new RectangleF(236, 56, 72, 54), 10, Rgb(196, 202, 212), "drive");
        yield return new(PcPart.Security, new RectangleF(38, 94, 24, 22), 4, Chip, "tpm");
        yield return new(PcPart.Startup, new RectangleF(38, 124, 24, 16), 4, Chip, "bios");
        yield return new(PcPart.Storage, new RectangleF(86, 110, 86, 18), 4, Rgb(24, 28, 34), "m2");
        yield return new(PcPart.Graphics, new RectangleF(28, 146, 196, 32), 22, Rgb(40, 44, 54), "gpu");
        yield return new(PcPart.Windows, new RectangleF(244, 136, 42, 42), 9, Metal, "chipset");
        yield return new(PcPart.Battery, new RectangleF(32, 192, 82, 36), 12, Rgb(50, 54, 64), "battery");
        yield return new(PcPart.Cooling, new RectangleF(136, 188, 44, 44), 10, Rgb(28, 30, 36), "fan");
    }

    /// <summary>The plan footprint of a part. The processor's footprint is its socket.</summary>
    private static RectangleF Footprint(PcPart part) => part switch
    {
        PcPart.Processor => new(88, 26, 76, 76),
        _ => Model.First(b => b.Part == part).Rect
    };

    /// <summary>The height of a part's top face above the board.</summary>
    private static float PartHeight(PcPart part) => Model.First(b => b.Part == part).Height;

    /// <summary>
    /// Parts outside this list fall back to their enum name.
    /// </summary>
    public static string PartLabel(PcPart part) => part switch
    {
        PcPart.Windows => "Windows",
        PcPart.Security => "Security",
        PcPart.Errors => "Error log",
        PcPart.Startup => "Startup",
        PcPart.Network => "Network",
        PcPart.Processor => "CPU",
        PcPart.Memory => "RAM",
        PcPart.Storage => "Drive space",
        PcPart.DiskHealth => "Disk health",
        PcPart.Battery => "Battery",
        PcPart.Backup => "Backup",
        PcPart.Graphics => "Graphics",
        PcPart.Cooling => "Temperatures",
        PcPart.Devices => "Devices",
        _ => part.ToString()
    };

    /// <summary>An isometric screen point for a model point.</summary>
    private static PointF P(float x, float y, float z)
        => new((x - y) * C, (x + y) * S - z);

    /// <summary>
    /// Kind picks the decoration in DecorateTop and marks the CPU for its socket. Height is the
    /// prism's own height, measured above any lift and socket.
    /// </summary>
    private sealed record Box(PcPart? Part, RectangleF Rect, float Height, Color Top, string Kind);

    /// <summary>
    /// Static fields initialise in textual order. This list must stay below the colour fields, or
    /// Boxes would read them before they are set.
    /// </summary>
    private static readonly List<Box> Model = [.. Boxes()];

    // ---- Painting ---------------------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        // The palette is read on every paint, so a theme change shows on the next frame.
        Palette p = Theme.Current;
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        Theme.Prepare(g);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        // Uniform fit. At 1020 × 376 the scale is min(2, 1) = 1, and the horizontal offset is
        // (1020 - 510) / 2 = 255, which centres the view.
        float scale = Math.Min(Width / ViewWidth, Height / ViewHeight);
        // A zero-sized or minimised control gets only the background.
        if (scale <= 0) return;
        // These calls prepend, so a model point is shifted by -ViewLeft and -ViewTop first, then
        // scaled, then centred.
        g.TranslateTransform((Width - ViewWidth * scale) / 2, (Height - ViewHeight * scale) / 2);
        g.ScaleTransform(scale, scale);
        g.TranslateTransform(-ViewLeft, -ViewTop);

        // The fitted transform is kept so Plane can build each sheet matrix on top of it.
        using Matrix view = g.Transform;
        // One timestamp per frame keeps every part, glow and fan in step.
        double now = Now;

        // How far a part floats above the board: the active part springs up and bobs
        // while it is checked, the previous one sinks back.
        float Lift(PcPart part)
        {
            if (part == current)
            {
                // rise runs from 0 to 1 over 380 ms. EaseOutBack overshoots to about 1.07 near
                // rise 0.61, so the part peaks at about 9.6 units before it rests at 9.
                float rise = (float)Math.Clamp((now - activatedAt) / LiftMs, 0, 1);
                float bob = running ? (float)Math.Sin(now / FadeMs) * 1.4f : 0;
                return 9 * EaseOutBack(rise) + bob;
            }
            if (part == settling)
                return 9 * (1 - EaseOutCubic((float)Math.Clamp((now - settledAt) / LiftMs, 0, 1)));
            return 0;
        }

        // The shadow goes first so the board and every part cover it.
        DrawShadow(g, p);
        DrawBoard(g, p, view);

        // Components stand back to front so a taller neighbour hides the one behind it.
        void Part(Box b, float lift)
        {
            // The current part is left out here and drawn after the veil.
            if (b.Part is { } piece && piece == current) return;
            DrawBox(g, view, b, lift, p, now, false);
        }
        // Sorting by centre x + centre y draws the parts farther up the screen first. The CPU (126
        // + 64 = 190) comes before the RAM (202 + 72 = 274), so the nearer part paints over the
        // farther one.
        foreach (Box b in Model.OrderBy(b => b.Rect.X + b.Rect.Width / 2 + b.Rect.Y + b.Rect.Height / 2))
            Part(b, b.Part is { } piece ? Lift(piece) : 0);

        // A cable from the backup drive to a USB port.
        using (var cable = new Pen(p.IsDark ? Rgb(150, 160, 185) : Rgb(70, 80, 105), 2f)
               { DashStyle = DashStyle.Solid, StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            // The cable runs from the backup box's right edge (x = -96 + 56 = -40) to the USB
            // block's left edge at x = 4.
            PointF from = P(-40, 66, 6), to = P(4, 64, 12);
            g.DrawBezier(cable, from, new PointF(from.X + 30, from.Y + 34), new PointF(to.X - 30, to.Y + 30), to);
        }

        if (current is { } active)
        {
            // The veil fades in with the rise, from alpha 0 up to 70, which dims everything
            // already drawn so the active part stands out.
            float t = (float)Math.Clamp((now - activatedAt) / LiftMs, 0, 1);
            using (var veil = new SolidBrush(Color.FromArgb((int)(70 * t), BackColor)))
                g.FillRectangle(veil, ViewLeft, ViewTop, ViewWidth, ViewHeight);
            float lift = Lift(active);
            DrawGlow(g, view, active, lift, p, now);
            // Drawn again with its lift, now on top of the veil. The glow sits under it and the
            // sweep and tag above it.
            Box selected = Model.First(b => b.Part == active);
            DrawBox(g, view, selected, lift, p, now, false);
            if (running) DrawSweep(g, view, active, lift, p, now);
            DrawTag(g, active, lift, p);
        }
    }

    /// <summary>
    /// 0 maps to 0 and 1 maps to 1, with fast start and soft finish; 0.5 gives 0.875.
    /// </summary>
    private static float EaseOutCubic(float t) => 1 - (float)Math.Pow(1 - t, 3);
    /// <summary>
    /// With u = t - 1 this is 1 + 2.4u³ + 1.4u². It gives 0 at t = 0 and 1 at t = 1, and peaks at
    /// about 1.07 near u ≈ -0.39.
    /// </summary>
    private static float EaseOutBack(float t) => 1 + 2.4f * (float)Math.Pow(t - 1, 3) + 1.4f * (float)Math.Pow(t - 1, 2);

    /// <summary>The screen plane of a sheet at height <c>z</c>: model x/y map through the
    /// isometric axes and the sheet is raised by <c>z</c>, so every sheet is parallel.</summary>
    private static Matrix Plane(Matrix view, float z)
    {
        // The caller's view matrix is cloned so the sheet does not alter it. The caller owns the
        // returned matrix.
        var m = view.Clone();
        // Maps (x, y) to (C·x - C·y, S·x + S·y - z), the same projection as P, so flat drawing
        // lines up with projected points at height z.
        using var sheet = new Matrix(C, S, -C, S, 0, -z);
        // Prepend makes the sheet mapping apply before the view fit, so model units go in and
        // device pixels come out.
        m.Multiply(sheet, MatrixOrder.Prepend);
        return m;
    }

    private static void DrawShadow(Graphics g, Palette p)
    {
        // A soft pool under the board: it sells the depth without a filter.
        using var path = new GraphicsPath();
        // The pool sits 14 units below the board and 6 to 10 units beyond its edges. The gradient
        // fades from its centre to fully transparent at the outline.
        path.AddPolygon([P(-6, -6, -14), P(330, -6, -14), P(330, 250, -14), P(-6, 250, -14)]);
        using var brush = new PathGradientBrush(path)
        {
            CenterColor = Color.FromArgb(p.IsDark ? 120 : 60, 0, 0, 0),
            SurroundColors = [Color.FromArgb(0, 0, 0, 0)]
        };
        g.FillPath(brush, path);
    }

    private void DrawBoard(Graphics g, Palette p, Matrix view)
    {
        Color core = p.IsDark ? Rgb(24, 44, 82) : Rgb(28, 58, 104);
        // Shade darkens or brightens by a factor, so the edge and side tones follow whichever core
        // colour the theme picks.
        Color edge = Shade(core, 0.62f);

        // Thin faces show the board's thickness under the two front edges.
        Face(g, [P(0, BoardDepth, 0), P(BoardWidth, BoardDepth, 0), P(BoardWidth, BoardDepth, -BoardThickness), P(0, BoardDepth, -BoardThickness)], edge);
        // Both side faces are drawn before the top face so the top covers their upper edges.
        Face(g, [P(BoardWidth, 0, 0), P(BoardWidth, BoardDepth, 0), P(BoardWidth, BoardDepth, -BoardThickness), P(BoardWidth, 0, -BoardThickness)], Shade(core, 0.45f));

        GraphicsState save = g.Save();
        // Traces, screw holes and text are given in board coordinates and are sheared by this
        // matrix, so they lie flat on the board.
        using (var plane = Plane(view, 0)) g.Transform = plane;
        var rect = new RectangleF(0, 0, BoardWidth, BoardDepth);
        using (var path = Theme.RoundRect(rect, 6))
        using (var brush = new LinearGradientBrush(rect, Shade(core, 1.18f), core, 45f))
            g.FillPath(brush, path);
        using (var trace = new Pen(Color.FromArgb(p.IsDark ? 70 : 85, Theme.BrandYellow), 1.1f) { LineJoin = LineJoin.Round })
        {
            // Takes a flat list of x, y pairs: [164, 50, 176, 50] becomes the points (164, 50) and
            // (176, 50).
            void Trace(float[] xy) => g.DrawLines(trace, [.. xy.Chunk(2).Select(c => new PointF(c[0], c[1]))]);
            // Four parallel traces, stepped 8 units apart in y, run from the CPU area to the RAM.
            for (int i = 0; i < 4; i++) Trace([164, 50 + i * 8, 176, 50 + i * 8, 184, 42 + i * 8]);
            for (int k = 0; k < 3; k++) Trace([130, 102, 130 + k * 6, 108]);
            Trace([164, 92, 230, 92, 244, 140]);
            Trace([164, 98, 228, 98, 250, 136]);
            Trace([286, 156, 298, 148]);
            Trace([286, 162, 298, 158]);
            Trace([28, 30, 60, 30, 88, 46]);
            Trace([28, 64, 70, 64, 96, 80]);
            Trace([62, 104, 86, 104]);
            Trace([62, 132, 80, 132, 86, 122]);
            Trace([224, 160, 244, 160]);
            Trace([114, 210, 136, 210]);
            Trace([180, 210, 230, 210, 270, 180]);
        }
        // Screw holes are a dark dot inside a metal ring, each 7 and 9 units across at the listed
        // board points.
        using (var dot = new SolidBrush(Shade(core, 0.55f)))
        using (var ring = new Pen(Color.FromArgb(150, Metal), 1.4f))
            foreach (var (x, y) in new[] { (12f, 228f), (308, 228f), (308, 8f), (70, 8f), (230, 130f) })
            { g.FillEllipse(dot, x - 3.5f, y - 3.5f, 7, 7); g.DrawEllipse(ring, x - 4.5f, y - 4.5f, 9, 9); }
        using (var title = new Font(Theme.Semibold(9).FontFamily, 9.5f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var small = new Font(Theme.Semibold(9).FontFamily, 6.5f, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var yellow = new SolidBrush(Color.FromArgb(210, Theme.BrandYellow)))
        using (var dim = new SolidBrush(Color.FromArgb(150, Color.White)))
        {
            // Text is drawn in the board plane too, so it is skewed with the board.
            g.DrawString("Example Tech Care".ToUpperInvariant(), title, yellow, 196, 206);
            g.DrawString("EXAMPLE TECH PC CHECKER • REV 2", small, dim, 197, 220);
            g.DrawString("CPU", small, dim, 100, 100);
            g.DrawString("DIMM A1-B2", small, dim, 182, 124);
            g.DrawString("M.2", small, dim, 86, 130);
            g.DrawString("SATA", small, dim, 296, 170);
        }
        // Restores the fitted view so later projected drawing is not sheared twice.
        g.Restore(save);
    }

    /// <summary>
    /// A component is a short three-dimensional body: a prism standing <c>lift</c>
    /// above the board, with a lit top face and two shaded sides. Its footprint is
    /// the footprint the physical part occupies.
    /// </summary>
    private void DrawBox(Graphics g, Matrix view, Box box, float lift, Palette p, double now, bool dim)
    {
        RectangleF r = box.Rect;
        // z0 is where the prism starts. It begins at the lift and the CPU adds its socket height
        // on top.
        float z0 = lift, h = box.Height;
        Color top = box.Top;

        // The lit top picks up the check's colour once it is back on the board.
        if (box.Part is { } part && statuses.TryGetValue(part, out CheckStatus status)
                && status != CheckStatus.Skipped)
        {
            // A part with no recorded time counts as fully faded.
            double age = resultAt.TryGetValue(part, out double done)
                ? Math.Clamp((now - done) / FadeMs, 0, 1) : 1;
            // After FadeMs the top is 55 % of the way to the status colour. Halfway through the
            // fade, EaseOutCubic gives 0.875, so the blend is about 48 %.
            top = HoverAnimation.Blend(top, Theme.StatusColor(status, Theme.Light), 0.55f * EaseOutCubic((float)age));
        }

        // The CPU sits in a socket, drawn as a low frame underneath it.
        if (box.Kind == "cpu")
        {
            // The socket uses the same rectangle as Footprint(Processor), so the glow and the tag
            // line up with it.
            var frame = new Box(null, new RectangleF(88, 26, 76, 76), 4, Rgb(34, 36, 42), "socket");
            DrawPrism(g, view, frame.Rect, 0, frame.Height, frame.Top);
            // The CPU body starts 4 units up, on top of its socket.
            z0 += frame.Height;
        }

        // A lifted component floats over its own shadow on the board.
        if (lift > 0.5f)
        {
            GraphicsState save = g.Save();
            using (var plane = Plane(view, 0)) g.Transform = plane;
            // Darker and wider with height. At lift 9 the alpha is min(90, 81) = 81 and the
            // footprint grows by 2 + 2.7 = 4.7 units on each side.
            using (var shadow = new SolidBrush(Color.FromArgb((int)Math.Min(90, lift * 9), 0, 0, 0)))
            using (var path = Theme.RoundRect(RectangleF.Inflate(r, 2 + lift * 0.3f, 2 + lift * 0.3f), 4f))
                g.FillPath(shadow, path);
            g.Restore(save);
        }

        // The body and its decoration are drawn before the badge so the badge stays on top.
        DrawPrism(g, view, r, z0, h, top);
        DecorateTop(g, view, box, r, z0 + h, top, p, now);

        // The current part gets no badge; its status shows in the tag instead. The badge sits at
        // the top face's back-right corner, the rightmost projected point.
        if (box.Part is { } piece && piece != current && statuses.TryGetValue(piece, out CheckStatus shown)
                && shown != CheckStatus.Skipped)
            DrawBadge(g, P(r.Right, r.Y, z0 + h), shown, p);
    }

    /// <summary>A right prism with its top up.</summary>
    private static void DrawPrism(Graphics g, Matrix view, RectangleF r, float z0, float h, Color top)
    {
        // Only the +y and +x sides face the viewer in this projection, so those are the only sides
        // drawn.
        float z1 = z0 + h;
        // The two visible side faces, facing +y and +x.
        Face(g, [P(r.X, r.Bottom, z0), P(r.Right, r.Bottom, z0), P(r.Right, r.Bottom, z1), P(r.X, r.Bottom, z1)], Shade(top, 0.74f));
        Face(g, [P(r.Right, r.Y, z0), P(r.Right, r.Bottom, z0), P(r.Right, r.Bottom, z1), P(r.Right, r.Y, z1)], Shade(top, 0.58f));

        GraphicsState save = g.Save();
        // The top face is drawn in the sheet at the prism's upper height, so its rounded corners
        // follow the isometric shear.
        using (var plane = Plane(view, z1)) g.Transform = plane;
        using (var path = Theme.RoundRect(r, 2.5f))
        using (var brush = new LinearGradientBrush(RectangleF.Inflate(r, 1, 1), Shade(top, 1.1f), Shade(top, 0.94f), 45f))
            g.FillPath(brush, path);
        g.Restore(save);

        // A highlight along the two top edges gives the faces a hard corner.
        using var lit = new Pen(Color.FromArgb(110, Color.White), 0.9f);
        // The two front top edges, brightened with translucent white.
        g.DrawLine(lit, P(r.X, r.Bottom, z1), P(r.Right, r.Bottom, z1));
        g.DrawLine(lit, P(r.Right, r.Y, z1), P(r.Right, r.Bottom, z1));
    }

    /// <summary>Circuitry printed onto a component's top face.</summary>
    private void DecorateTop(Graphics g, Matrix view, Box box, RectangleF r, float z, Color top, Palette p, double now)
    {
        GraphicsState save = g.Save();
        using (var plane = Plane(view, z)) g.Transform = plane;
        // Fans turn only on the part being checked while the check runs. At now / 4 degrees that
        // is 250° per second, or one turn every 1.44 s.
        float angle = box.Part is not null && current == box.Part && running ? (float)(now / 4 % 360) : 0;
        Color white = Color.FromArgb(150, Color.White), black = Color.FromArgb(120, 0, 0, 0);
        using var ink = new Pen(white, 1f);
        using var dark = new Pen(black, 1f);
        using var light = new SolidBrush(white);
        switch (box.Kind)
        {
            case "cpu":
                // Lines every 4 units across the top, stopping 2 units short of the right edge.
                for (float x = r.X + 4; x < r.Right - 2; x += 4)
                    g.DrawLine(dark, x, r.Y + 2, x, r.Bottom - 2);
                DrawFan(g, new PointF(r.X + r.Width / 2, r.Y + r.Height / 2), r.Width * 0.42f, angle, Rgb(28, 30, 36), p);
                break;
            case "ram":
                for (int i = 0; i < 4; i++)
                {
                    // Four 6-unit-wide sticks, placed 10 units apart from the left of the RAM
                    // block.
                    RectangleF slot = new(r.X + i * 10, r.Y, 6, r.Height);
                    using (var path = Theme.RoundRect(slot, 1.5f))
                    using (var fill = new SolidBrush(Shade(top, 1.25f)))
                        g.FillPath(fill, path);
                    using (var gold = new SolidBrush(Color.FromArgb(200, Theme.BrandYellow)))
                        g.FillRectangle(gold, slot.X + 2, slot.Y + 6, 2, slot.Height - 12);
                }
                break;
            case "gpu":
                using (var yellow = new SolidBrush(Color.FromArgb(220, Theme.BrandYellow)))
                    g.FillRectangle(yellow, r.X + 4, r.Y + 3, r.Width - 8, 2.5f);
                DrawFan(g, new PointF(r.X + r.Width * 0.3f, r.Y + r.Height / 2 + 1), r.Height * 0.4f, angle, Shade(top, 0.7f), p);
                // The second GPU fan turns the other way.
                DrawFan(g, new PointF(r.X + r.Width * 0.62f, r.Y + r.Height / 2 + 1), r.Height * 0.4f, -angle, Shade(top, 0.7f), p);
                break;
            case "fan":
                DrawFan(g, new PointF(r.X + r.Width / 2, r.Y + r.Height / 2), r.Width * 0.44f, angle, Rgb(46, 48, 56), p);
                break;
            case "drive":
                using (var card = new SolidBrush(Color.FromArgb(230, 245, 247, 250))) g.FillRectangle(card, r.X + 8, r.Y + 8, r.Width - 16, r.Height - 16);
                using (var pulse = new Pen(Theme.StatusColor(CheckStatus.Good, Theme.Light), 1.6f) { LineJoin = LineJoin.Round })
                {
                    float y = r.Y + r.Height / 2;
                    g.DrawLines(pulse, [new PointF(r.X + 14, y), new PointF(r.X + 30, y), new PointF(r.X + 35, y - 9), new PointF(r.X + 41, y + 9), new PointF(r.X + 46, y), new PointF(r.Right - 14, y)]);
                }
                break;
            case "m2":
                using (var sticker = new SolidBrush(Color.FromArgb(220, 240, 240, 245))) g.FillRectangle(sticker, r.X + 30, r.Y + 3, 36, r.Height - 6);
                using (var heatsink = new SolidBrush(Rgb(60, 64, 72)))
                { g.FillRectangle(heatsink, r.X + 6, r.Y + 4, 18, r.Height - 8); g.FillRectangle(heatsink, r.X + 70, r.Y + 4, 10, r.Height - 8); }
                break;
            case "qcode":
                using (var led = new Font(Theme.Mono(9).FontFamily, 11, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var red = new SolidBrush(Rgb(255, 72, 72)))
                    g.DrawString(statuses.TryGetValue(PcPart.Errors, out var status) ? (status == CheckStatus.Good ? "A0" : "E!") : "--", led, red, r.X + 3, r.Y + 3);
                break;
            case "tpm":
                using (var shield = new GraphicsPath())
                {
                    float cx = r.X + r.Width / 2;
                    shield.AddLine(cx, r.Y + 3, r.Right - 5, r.Y + 7);
                    shield.AddBezier(r.Right - 5, r.Y + 7, r.Right - 5, r.Y + 15, cx + 3, r.Bottom - 3, cx, r.Bottom - 2);
                    shield.AddBezier(cx, r.Bottom - 2, cx - 3, r.Bottom - 3, r.X + 5, r.Y + 15, r.X + 5, r.Y + 7);
                    shield.CloseFigure();
                    g.DrawPath(ink, shield);
                }
                break;
            case "bios":
                var at = new PointF(r.X + r.Width / 2, r.Y + r.Height / 2);
                g.DrawArc(ink, at.X - 5, at.Y - 5, 10, 10, -60, 300);
                g.DrawLine(ink, at.X, at.Y - 6.5f, at.X, at.Y - 1.0f);
                break;
            case "chipset":
                for (float x = r.X + 4; x < r.Right - 2; x += 5) g.DrawLine(dark, x, r.Y + 3, x, r.Bottom - 3);
                using (var led = new SolidBrush(Color.FromArgb(235, p.IsDark ? Rgb(120, 170, 255) : Rgb(29, 78, 216))))
                {
                    // Four 7-unit squares with 2-unit gaps, together centred on the chip.
                    float cell = 7, left = r.X + r.Width / 2 - cell - 1, upper = r.Y + r.Height / 2 - cell - 1;
                    foreach (var (dx, dy) in new[] { (0f, 0f), (cell + 2, 0f), (0f, cell + 2), (cell + 2, cell + 2) })
                        g.FillRectangle(led, left + dx, upper + dy, cell, cell);
                }
                break;
            case "battery":
                using (var frame = new Pen(white, 1.4f))
                {
                    g.DrawRectangle(frame, r.X + 12, r.Y + 10, r.Width - 30, r.Height - 20);
                    g.FillRectangle(light, r.Right - 17, r.Y + 15, 4, r.Height - 30);
                }
                using (var charge = new SolidBrush(Color.FromArgb(220, Theme.StatusColor(CheckStatus.Good, Theme.Dark))))
                    g.FillRectangle(charge, r.X + 15, r.Y + 13, (r.Width - 36) * 0.65f, r.Height - 26);
                break;
            case "backup":
                using (var tag = new SolidBrush(Color.FromArgb(230, Theme.BrandYellow))) g.FillRectangle(tag, r.X + 4, r.Y + 4, 4, r.Height - 8);
                float arrow = r.X + r.Width / 2 + 4;
                g.DrawLine(ink, arrow, r.Y + 9, arrow, r.Bottom - 10);
                g.DrawLines(ink, [new PointF(arrow - 6, r.Bottom - 16), new PointF(arrow, r.Bottom - 10), new PointF(arrow + 6, r.Bottom - 16)]);
                break;
            case "cap":
                using (var band = new SolidBrush(Metal))
                    g.FillEllipse(band, r.X - 0.5f, r.Y - 0.5f, r.Width + 1, r.Height + 1);
                break;
            case "usb":
            case "atx":
            case "vrm":
            case "rj45":
                // Stripes every 4 units along y, for the ridged connectors and heatsinks.
                for (float y = r.Y + 3; y < r.Bottom - 2; y += 4) g.DrawLine(dark, r.X + 3, y, r.Right - 3, y);
                break;
        }
        g.Restore(save);

        // These tabs rise 26 units straight up. The flat sheet cannot show height, so they are
        // projected with P after the sheet is restored.
        if (box.Kind == "rj45")
        {
            using Pen tab = new(p.IsDark ? Rgb(200, 206, 220) : Rgb(40, 44, 54), 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            foreach (var x in new[] { 9f, 23f })
                g.DrawLine(tab, P(x, 21, z), P(x - 2, 21, z + 26));
        }
    }

    private static void DrawFan(Graphics g, PointF center, float radius, float angle, Color frame, Palette p)
    {
        using (var housing = new SolidBrush(frame))
            g.FillEllipse(housing, center.X - radius, center.Y - radius, radius * 2, radius * 2);
        GraphicsState save = g.Save();
        // The rotation is set up inside the caller's sheet, so the blades turn within the top
        // face.
        g.TranslateTransform(center.X, center.Y);
        g.RotateTransform(angle);
        using (var blade = new SolidBrush(Color.FromArgb(170, 150, 158, 172)))
            for (int i = 0; i < 7; i++)
            { g.RotateTransform(360f / 7); g.FillEllipse(blade, radius * 0.18f, -radius * 0.16f, radius * 0.78f, radius * 0.36f); }
        g.Restore(save);
        using var gold = new SolidBrush(Color.FromArgb(230, Theme.BrandYellow));
        g.FillEllipse(gold, center.X - radius * 0.22f, center.Y - radius * 0.22f, radius * 0.44f, radius * 0.44f);
    }

    /// <summary>A pulsing glow under the part that is being examined, on the board.</summary>
    private void DrawGlow(Graphics g, Matrix view, PcPart part, float lift, Palette p, double now)
    {
        RectangleF r = Footprint(part);
        // Pulses between 0 and 1, repeating about every 2π × 260 ≈ 1.6 s.
        float pulse = (float)(0.5f + 0.5f * Math.Sin(now / 260));
        GraphicsState save = g.Save();
        // Half a unit above the board, so the glow covers the board's traces but stays under the
        // lifted part.
        using (var plane = Plane(view, 0.5f)) g.Transform = plane;
        // The widest, faintest pass goes first. Alpha runs from (26 + 30·pulse) / 3 up to the full
        // value, and the margin shrinks from 16 to 8 units (plus up to 3 from the pulse).
        for (int pass = 3; pass >= 1; pass--)
            using (var glow = new SolidBrush(Color.FromArgb((int)((26 + 30 * pulse) / pass), p.Accent)))
            using (var path = Theme.RoundRect(RectangleF.Inflate(r, 4 + pass * 4 + pulse * 3, 4 + pass * 4 + pulse * 3), 8 + pass * 2))
                g.FillPath(glow, path);
        // A steady ring 4 units out marks the footprint while the halo pulses.
        using (var ring = new Pen(Color.FromArgb(220, p.Accent), 1.8f))
        using (var path = Theme.RoundRect(RectangleF.Inflate(r, 4, 4), 6))
            g.DrawPath(ring, path);
        g.Restore(save);
    }

    /// <summary>A light band sweeping across the top of the part being examined.</summary>
    private void DrawSweep(Graphics g, Matrix view, PcPart part, float lift, Palette p, double now)
    {
        Box box = Model.First(b => b.Part == part);
        RectangleF r = box.Rect;
        // Matches the height DrawBox used for this part's top face, including the CPU socket.
        float z = lift + box.Height + (box.Kind == "cpu" ? 4 : 0);
        // One pass every 1.3 s. span runs from 0 to 1 and jumps back to 0.
        float span = (float)(now % 1300 / 1300.0);
        GraphicsState save = g.Save();
        using (var plane = Plane(view, z + 0.2f)) g.Transform = plane;
        // Clipping to the rounded top keeps the band on the face. Restore removes the clip.
        using (var path = Theme.RoundRect(r, 2.5f)) g.SetClip(path);
        // The band starts 20 units before the left edge and ends 20 past the right edge, so it
        // enters and leaves the face fully.
        float x = r.X - 20 + (r.Width + 40) * span;
        var band = new RectangleF(x - 14, r.Y - 2, 28, r.Height + 4);
        using (var sweep = new LinearGradientBrush(new RectangleF(band.X - 1, band.Y, band.Width + 2, band.Height), Color.Transparent, Color.Transparent, 0f))
        {
            sweep.InterpolationColors = new ColorBlend
            {
                Positions = [0, 0.5f, 1],
                Colors = [Color.FromArgb(0, Color.White), Color.FromArgb(150, Color.White), Color.FromArgb(0, Color.White)]
            };
            g.FillRectangle(sweep, band);
        }
        g.Restore(save);
    }

    /// <summary>A small status dot pinned to a component's corner once it has reported.</summary>
    private static void DrawBadge(Graphics g, PointF at, CheckStatus status, Palette p)
    {
        Color color = Theme.StatusColor(status, Theme.Light);
        // A 12-unit ball sitting just above the corner point.
        var ball = new RectangleF(at.X - 6, at.Y - 13, 12, 12);
        using (var fill = new SolidBrush(color)) g.FillEllipse(fill, ball);
        using (var ring = new Pen(Color.White, 1.2f)) g.DrawEllipse(ring, ball);
        using var mark = new Pen(Color.White, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Good gets a tick, Problem or Warning an exclamation mark, and any other status a dash.
        switch (status)
        {
            case CheckStatus.Good:
                g.DrawLines(mark, [new PointF(ball.X + 3f, ball.Y + 6.2f), new PointF(ball.X + 5.2f, ball.Y + 8.4f), new PointF(ball.X + 9f, ball.Y + 4f)]);
                break;
            case CheckStatus.Problem or CheckStatus.Warning:
                g.DrawLine(mark, ball.X + 6, ball.Y + 3, ball.X + 6, ball.Y + 7);
                g.DrawLine(mark, ball.X + 6, ball.Y + 9.2f, ball.X + 6, ball.Y + 9.4f);
                break;
            default:
                g.DrawLine(mark, ball.X + 3.5f, ball.Y + 6, ball.X + 8.5f, ball.Y + 6);
                break;
        }
    }

    /// <summary>The label, drawn above the part and joined to it by a leader line.</summary>
    private void DrawTag(Graphics g, PcPart part, float lift, Palette p)
    {
        string label;
        Color tint;
        // While the check runs, or before any result, the tag reads as in progress in the accent
        // colour.
        if (running || !statuses.TryGetValue(part, out CheckStatus status))
        {
            label = "Checking " + PartLabel(part) + "…";
            tint = p.Accent;
        }
        else
        {
            label = status switch
            {
                CheckStatus.Good => PartLabel(part) + ": Normal",
                CheckStatus.Warning => PartLabel(part) + ": Needs attention",
                CheckStatus.Problem => PartLabel(part) + ": Problem",
                CheckStatus.Info => PartLabel(part),
                CheckStatus.Skipped => PartLabel(part) + ": Not applicable",
                _ => PartLabel(part) + ": Unknown"
            };
            tint = Theme.StatusColor(status, p);
        }

        RectangleF r = Footprint(part);
        // The same top height DrawBox uses, including the CPU socket, so the leader reaches the
        // face.
        float z = lift + PartHeight(part) + (part == PcPart.Processor ? 4 : 0);
        PointF anchor = P(r.X + r.Width / 2, r.Y + r.Height / 2, z);
        // Pin the tag to the highest of the part's footprint corners so it stays
        // above the model rather than over a neighbour.
        float highest = new[] { P(r.X, r.Y, z), P(r.Right, r.Y, z), P(r.X, r.Bottom, z) }.Min(pt => pt.Y);

        using var font = new Font(Theme.Semibold(9).FontFamily, 15, FontStyle.Bold, GraphicsUnit.Pixel);
        SizeF size = g.MeasureString(label, font);
        // The tag is 28 units tall and its top sits 38 units above the highest footprint corner,
        // which leaves a 10-unit gap for the leader.
        var tag = new RectangleF(anchor.X - size.Width / 2 - 10, highest - 38, size.Width + 20, 28);
        // Kept 2 units inside the view box horizontally, so tags for edge parts such as the backup
        // drive are not cut off.
        tag.X = Math.Clamp(tag.X, ViewLeft + 2, ViewLeft + ViewWidth - tag.Width - 2);
        // Kept 2 units below ViewTop, so the tag never rises out of the view.
        tag.Y = Math.Max(ViewTop + 2, tag.Y);

        // Runs from the tag's bottom down to 2 units above the top-face centre. Max keeps the line
        // from turning upward if the anchor sits higher than the tag.
        using (var leader = new Pen(Color.FromArgb(200, tint), 1.4f))
            g.DrawLine(leader, anchor.X, tag.Bottom, anchor.X, Math.Max(tag.Bottom, anchor.Y - 2));

        using (var shadow = Theme.RoundRect(new RectangleF(tag.X + 1, tag.Y + 2, tag.Width, tag.Height), 14))
        using (var back = new SolidBrush(Color.FromArgb(50, 0, 0, 0)))
            g.FillPath(back, shadow);
        using (var path = Theme.RoundRect(tag, 14))
        using (var fill = new SolidBrush(tint)) g.FillPath(fill, path);
        using var ink = new SolidBrush(p.IsDark ? Rgb(15, 20, 30) : Color.White);
        g.DrawString(label, font, ink, tag.X + 9, tag.Y + (tag.Height - size.Height) / 2);
    }

    private static void Face(Graphics g, PointF[] points, Color color)
    {
        using var brush = new SolidBrush(color);
        g.FillPolygon(brush, points);
    }

    /// <summary>
    /// Each channel is scaled and clamped, and alpha is kept. For example, 220 × 1.25 = 275 is
    /// clamped to 255.
    /// </summary>
    private static Color Shade(Color c, float factor) => Color.FromArgb(c.A,
        Math.Clamp((int)(c.R * factor), 0, 255),
        Math.Clamp((int)(c.G * factor), 0, 255),
        Math.Clamp((int)(c.B * factor), 0, 255));
}
