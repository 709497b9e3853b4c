/*
 * Declares the contract by which controls recolor themselves from a palette while handing each
 * child the background behind it, and the Tone set of semantic color roles. Theme holds the two
 * palettes and the active one, the DPI scale every size goes through, the cached fonts, and the
 * drawing helpers the owner-drawn controls share. Apply walks a control tree once per theme switch:
 * IThemed controls choose their own colors and say what background their children sit on, and
 * plain WinForms controls are colored here. The sidebar colors stay the same in both themes.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant;

/// <summary>Anything that paints itself with colors looks them up from the active palette here, so
/// switching light/dark mode means telling every control in that tree.</summary>
internal interface IThemed
{
    /// <summary>Looks the control's colors up in <paramref name="palette"/> and applies them (recursing
    /// over any children), passing along the background this control should paint behind itself.
    /// Returns this control's own visible background for that to count as its parent's, or
    /// <see cref="Color.Empty"/> if the control is transparent.</summary>
    Color ApplyTheme(Palette palette, Color parentBackground);
}

/// <summary>
/// Semantic roles a control can be given instead of a fixed color.
/// </summary>
internal enum Tone { Normal, Accent, Good, Caution, Danger, Muted }

/// <summary>The active palette, DPI scaling, fonts and the shared painting helpers.</summary>
internal static class Theme
{
    public static readonly Palette Light = new(false,
        Color.FromArgb(243, 245, 249), Color.White, Color.FromArgb(221, 226, 234), Color.FromArgb(27, 36, 51),
        Color.FromArgb(91, 102, 120), Color.FromArgb(31, 95, 191), Color.FromArgb(42, 111, 214), Color.White,
        Color.FromArgb(247, 248, 251), Color.FromArgb(235, 239, 245), Color.FromArgb(221, 227, 236), Color.FromArgb(201, 208, 219),
        Color.FromArgb(234, 242, 253), Color.FromArgb(183, 208, 242), Color.FromArgb(255, 246, 224), Color.FromArgb(240, 212, 138),
        Color.FromArgb(233, 247, 238), Color.FromArgb(168, 221, 185), Color.FromArgb(196, 49, 75), Color.FromArgb(30, 142, 78),
        Color.FromArgb(184, 110, 0), Color.FromArgb(253, 236, 238), Color.FromArgb(207, 224, 248), Color.FromArgb(27, 36, 51));

    public static readonly Palette Dark = new(true,
        Color.FromArgb(21, 25, 31), Color.FromArgb(31, 37, 46), Color.FromArgb(52, 60, 72), Color.FromArgb(232, 236, 242),
        Color.FromArgb(160, 170, 186), Color.FromArgb(91, 155, 240), Color.FromArgb(116, 172, 245), Color.FromArgb(14, 22, 34),
        Color.FromArgb(41, 48, 59), Color.FromArgb(50, 58, 71), Color.FromArgb(59, 68, 82), Color.FromArgb(70, 80, 98),
        Color.FromArgb(29, 43, 64), Color.FromArgb(47, 76, 115), Color.FromArgb(54, 45, 23), Color.FromArgb(107, 85, 36),
        Color.FromArgb(27, 51, 38), Color.FromArgb(47, 98, 69), Color.FromArgb(240, 112, 127), Color.FromArgb(95, 203, 138),
        Color.FromArgb(240, 182, 79), Color.FromArgb(58, 34, 40), Color.FromArgb(44, 74, 117), Color.White);

    /// <summary>The brand's own colors, the same in both themes.</summary>
    public static readonly Color BrandNavy = Color.FromArgb(15, 30, 54);
    public static readonly Color BrandYellow = Color.FromArgb(255, 200, 61);

    /// <summary>The sidebar is always dark, whichever palette is active.</summary>
    public static readonly Color SidebarBack = BrandNavy;
    public static readonly Color SidebarHover = Color.FromArgb(26, 45, 77);
    public static readonly Color SidebarSelected = Color.FromArgb(34, 58, 96);
    public static readonly Color SidebarText = Color.FromArgb(230, 236, 245);
    public static readonly Color SidebarSubText = Color.FromArgb(154, 169, 192);
    public static readonly Color SidebarAccent = BrandYellow;
    public static readonly Color SidebarCard = Color.FromArgb(22, 40, 74);
    public static readonly Color SidebarBorder = Color.FromArgb(42, 63, 99);

    /// <summary>The palette controls read at paint time. The app starts light.</summary>
    public static Palette Current { get; private set; } = Light;

    /// <summary>Raised after <see cref="SetDark"/> switches the palette; listeners re-apply it.</summary>
    public static event Action? Changed;

    public static void SetDark(bool dark)
    {
        Current = dark ? Dark : Light;
        Changed?.Invoke();
    }

    /// <summary>Screen DPI over 96, read once. 1 wherever the screen can't be asked.</summary>
    private static readonly float scale = ReadScale();

    private static float ReadScale()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiX > 0 ? g.DpiX / 96f : 1f;
        }
        catch
        {
            return 1f;
        }
    }

    /// <summary>A size in 96-DPI pixels scaled to the screen, rounded: S(10) is 15 at 144 DPI.</summary>
    public static int S(float value) => (int)Math.Round(value * scale);

    // ---- Fonts: created once per family, size and style and kept for the app's lifetime, so
    // callers never dispose them. Each family falls back to what this machine has.

    private static readonly Dictionary<(string, float, FontStyle), Font> fonts = new();
    private static readonly HashSet<string> installed = new(FontFamily.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
    private static readonly string uiFamily = Pick("Segoe UI", "DejaVu Sans") ?? FontFamily.GenericSansSerif.Name;
    private static readonly string? semiboldFamily = Pick("Segoe UI Semibold");
    private static readonly string? displayFamily = Pick("Segoe UI Variable Display Semib", "Segoe UI Semibold");
    private static readonly string iconFamily = Pick("Segoe Fluent Icons", "Segoe MDL2 Assets") ?? uiFamily;
    private static readonly string monoFamily = Pick("Cascadia Mono", "Consolas", "DejaVu Sans Mono") ?? FontFamily.GenericMonospace.Name;

    private static string? Pick(params string[] names) => names.FirstOrDefault(installed.Contains);

    private static Font Get(string family, float size, FontStyle style = FontStyle.Regular)
    {
        lock (fonts)
        {
            if (!fonts.TryGetValue((family, size, style), out var font))
                fonts[(family, size, style)] = font = new Font(family, size, style, GraphicsUnit.Point);
            return font;
        }
    }

    public static Font Ui(float size) => Get(uiFamily, size);
    /// <summary>Segoe UI Semibold, or the UI family in bold where it is missing.</summary>
    public static Font Semibold(float size) => semiboldFamily is null ? Get(uiFamily, size, FontStyle.Bold) : Get(semiboldFamily, size);
    /// <summary>Large headings and figures.</summary>
    public static Font Display(float size) => displayFamily is null ? Get(uiFamily, size, FontStyle.Bold) : Get(displayFamily, size);
    /// <summary>The icon font the glyph strings (see <see cref="Glyphs"/>) are drawn in.</summary>
    public static Font Icon(float size) => Get(iconFamily, size);
    public static Font Mono(float size) => Get(monoFamily, size);

    // ---- Applying a palette to a control tree.

    /// <summary>
    /// Colors <paramref name="root"/> and everything under it from <see cref="Current"/>. The root
    /// sits on <paramref name="background"/> (the page background when omitted); each child is given
    /// the background its parent returns.
    /// </summary>
    public static void Apply(Control root, Color? background = null)
    {
        Apply(root, Current, background ?? Current.Background);
        if (root is Form form) ApplyTitleBar(form);
    }

    private static void Apply(Control control, Palette p, Color background)
    {
        Color inner = background;
        switch (control)
        {
            case IThemed themed:
                var own = themed.ApplyTheme(p, background);
                if (own != Color.Empty) inner = own;
                break;
            case DataGridView grid:
                StyleGrid(grid, p);
                return;
            case TextBox or ComboBox:
                control.BackColor = p.ControlFill;
                control.ForeColor = p.Text;
                if (control is TextBox box) box.BorderStyle = BorderStyle.FixedSingle;
                if (control is ComboBox combo) combo.FlatStyle = FlatStyle.Flat;
                break;
            case LinkLabel link:
                link.BackColor = background;
                link.LinkColor = link.VisitedLinkColor = p.Accent;
                link.ActiveLinkColor = p.AccentHover;
                break;
            case Label label:
                label.BackColor = background;
                label.ForeColor = (label.Tag as string) switch { "sub" => p.SubText, "accent" => p.Accent, _ => p.Text };
                break;
            case RichTextBox or CheckBox or RadioButton or ScrollableControl:
                control.BackColor = background;
                control.ForeColor = p.Text;
                break;
        }
        foreach (Control child in control.Controls) Apply(child, p, inner);
    }

    /// <summary>Asks Windows for a dark or light title bar to match the palette. Windows before
    /// the attribute existed, and other systems, keep the title bar they draw.</summary>
    public static void ApplyTitleBar(Form form)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT || !form.IsHandleCreated) return;
        int dark = Current.IsDark ? 1 : 0;
        try
        {
            // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE; builds before 20H1 knew it as 19.
            if (DwmSetWindowAttribute(form.Handle, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(form.Handle, 19, ref dark, sizeof(int));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    // ---- Painting helpers.

    /// <summary>Smooth shapes for the painting that follows.</summary>
    public static void Prepare(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
    }

    public static void DrawText(Graphics g, string text, Font font, Rectangle bounds, Color color, TextFormatFlags flags = TextFormatFlags.Default) =>
        TextRenderer.DrawText(g, text, font, bounds, color, flags);

    /// <summary>The control's area inset half a pixel, so a 1px border drawn on it is not clipped.</summary>
    public static RectangleF Inner(Control control) => new(0.5f, 0.5f, control.Width - 1.5f, control.Height - 1.5f);

    /// <summary>A rectangle with rounded corners; the radius is capped at half the shorter side.</summary>
    public static GraphicsPath RoundRect(RectangleF r, float radius)
    {
        var path = new GraphicsPath();
        float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
        if (d <= 0)
        {
            path.AddRectangle(r);
            return path;
        }
        path.AddArc(r.X, r.Y, d, d, 180, 90);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>Fills a rounded rectangle and, when <paramref name="border"/> is given, outlines it 1px.</summary>
    public static void FillRound(Graphics g, Color fill, Color? border, RectangleF r, float radius)
    {
        using var path = RoundRect(r, radius);
        using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
        if (border is { } line)
        {
            using var pen = new Pen(line, 1f);
            g.DrawPath(pen, path);
        }
    }

    /// <summary>
    /// A status pill with its top left at <paramref name="at"/>: the text in Semibold 9 on a tint of
    /// the status color, as wide as the text plus S(14) and S(22) tall, which callers measure the same way.
    /// </summary>
    public static void DrawPill(Graphics g, string text, Point at, CheckStatus status, Palette p)
    {
        var font = Semibold(9f);
        var color = StatusColor(status, p);
        var box = new Rectangle(at.X, at.Y, TextRenderer.MeasureText(text, font).Width + S(14), S(22));
        FillRound(g, HoverAnimation.Blend(p.Surface, color, p.IsDark ? 0.24f : 0.14f), null, box, box.Height / 2f);
        DrawText(g, text, font, box, color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }

    /// <summary>The height <paramref name="text"/> takes wrapped at <paramref name="width"/>, measured
    /// with the flags the cards draw wrapped text with.</summary>
    public static int MeasureWrappedHeight(string text, Font font, int width) =>
        string.IsNullOrEmpty(text) ? 0
            : TextRenderer.MeasureText(text, font, new Size(Math.Max(1, width), int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix).Height;

    // ---- Status and tone colors.

    public static Color StatusColor(CheckStatus status, Palette p) => status switch
    {
        CheckStatus.Good => p.Good,
        CheckStatus.Warning => p.Caution,
        CheckStatus.Problem => p.Danger,
        CheckStatus.Info => p.Accent,
        _ => p.SubText,
    };

    /// <summary>The word on a status pill.</summary>
    public static string StatusLabel(CheckStatus status) => status switch
    {
        CheckStatus.Good => "Good",
        CheckStatus.Warning => "Needs attention",
        CheckStatus.Problem => "Problem",
        CheckStatus.Info => "Info",
        CheckStatus.Skipped => "Skipped",
        _ => "Unknown",
    };

    public static Color ToneColor(Tone tone, Palette p) => tone switch
    {
        Tone.Accent => p.Accent,
        Tone.Good => p.Good,
        Tone.Caution => p.Caution,
        Tone.Danger => p.Danger,
        Tone.Muted => p.SubText,
        _ => p.Text,
    };

    /// <summary>The status a health score reads as, on the report's rating bands: 80 and up is
    /// Good, 55 and up needs attention, below that is a problem.</summary>
    public static CheckStatus ScoreStatus(int score) =>
        score >= 80 ? CheckStatus.Good : score >= 55 ? CheckStatus.Warning : CheckStatus.Problem;

    // ---- Tables.

    /// <summary>Colors a table from <paramref name="p"/>: flat headers, horizontal rules only, and
    /// the palette's selection colors.</summary>
    public static void StyleGrid(DataGridView grid, Palette p)
    {
        grid.BorderStyle = BorderStyle.None;
        grid.BackgroundColor = p.Surface;
        grid.GridColor = p.Border;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = S(34);
        grid.RowTemplate.Height = S(30);
        var header = grid.ColumnHeadersDefaultCellStyle;
        header.BackColor = header.SelectionBackColor = p.Surface;
        header.ForeColor = header.SelectionForeColor = p.SubText;
        header.Font = Semibold(9.5f);
        header.WrapMode = DataGridViewTriState.False;
        var cells = grid.DefaultCellStyle;
        cells.BackColor = p.Surface;
        cells.ForeColor = p.Text;
        cells.SelectionBackColor = p.Selection;
        cells.SelectionForeColor = p.SelectionText;
        cells.Font = Ui(10f);
    }

    /// <summary>Adds a text column; <paramref name="fillWeight"/> is its share of the width.</summary>
    public static DataGridViewTextBoxColumn AddColumn(DataGridView grid, string name, string header, float fillWeight)
    {
        var column = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, FillWeight = fillWeight, MinimumWidth = S(30) };
        grid.Columns.Add(column);
        return column;
    }
}
