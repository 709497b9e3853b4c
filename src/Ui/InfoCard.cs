/*
 * Holds a card of readings and draws it itself. InfoRow and UsageBar are plain data. InfoCard
 * keeps a title, a glyph, rows, an optional bar, an optional titled dotted list and an optional
 * footnote, and three readers use that same data: CopyText flattens it to lines, PreferredHeight
 * adds up the space each section takes, and OnPaint draws each section into that same space.
 * PreferredHeight and OnPaint share the height properties and the wrap measurements, so any change
 * to one section's layout must be made in both. ApplyTheme takes on the parent's background and
 * returns the card's surface colour.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WindowsRepairAssistant.Ui;

/// <summary>A labelled reading shown as one row of an <see cref="InfoCard"/>.</summary>
internal sealed record InfoRow(string Key, string Value, Tone Tone = Tone.Normal);

/// <summary>A fraction from 0 to 1, shown as a filled bar with a caption beneath it.</summary>
internal sealed record UsageBar(double Fraction, Tone Tone, string Caption);

/// <summary>
/// A card for raw readings: details, usage, capacity — anything that must be
/// shown together and copied verbatim.
/// </summary>
/// <remarks>
/// It is a plain <see cref="Control"/> that paints its own contents rather
/// than a stack of labels, so it can report its own height and offer its
/// whole contents — rows, usage caption, list and footnote — as copy text.
/// </remarks>
internal sealed class InfoCard : Control, IThemed, ICopyText
{
    public InfoCard(string title, string glyph)
    {
        // Every pixel is drawn in OnPaint with double buffering. ResizeRedraw repaints on every
        // resize because column widths and wrapping depend on Width.
        SetStyle(ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw, true);
        Title = title;
        Glyph = glyph;
        AccessibleName = title;
    }

    /// <summary>Tone of the title's icon.</summary>
    public Tone GlyphTone { get; set; } = Tone.Accent;
    public List<InfoRow> Rows { get; } = [];
    public string Title { get; }
    public string Glyph { get; }
    public UsageBar? Bar { get; set; }
    /// <summary>Optional sub-header above <see cref="ListItems"/>.</summary>
    public string? ListTitle { get; set; }
    /// <summary>Items with a coloured dot each, e.g. a visible/hidden list.</summary>
    public List<(string Text, Tone Tone)> ListItems { get; } = [];
    public string? Footnote { get; set; }

    /// <summary>Title, every row, the usage caption, the list and the footnote — one per line, as one block.</summary>
    public string CopyText
    {
        get
        {
            var lines = new List<string> { Title };
            // Each row becomes "Key: Value", so InfoRow("Free", "12 GB") gives "Free: 12 GB".
            // Tones are not part of the copied text.
            lines.AddRange(Rows.Select(r => r.Key + ": " + r.Value));
            // The bar is captioned so a screenshot can carry the number; the
            // clipboard is where that same caption belongs, as a plain line.
            if (Bar is { } captioned) lines.Add(captioned.Caption);
            if (ListTitle is not null) lines.Add(ListTitle);
            // List items get a bullet prefix and lose their tone. All lines are joined with CRLF,
            // and a card with only a title gives just the title.
            lines.AddRange(ListItems.Select(i => "• " + i.Text));
            if (Footnote is not null) lines.Add(Footnote);
            return string.Join("\r\n", lines);
        }
    }

    /// <summary>
    /// Each of these is the vertical space one section takes. PreferredHeight adds them up and
    /// OnPaint advances y by the same amounts, so both must use the same values.
    /// </summary>
    private static int Pad => Theme.S(18);
    private static int HeaderHeight => Theme.S(38);
    private static int RowHeight => Theme.S(26);
    private static int BarHeight => Theme.S(40);
    private static int ListTitleHeight => Theme.S(32);
    // The height of a one-line item; a longer item wraps onto further lines
    // rather than being cut off.
    private static int ListItemHeight => Theme.S(23);
    private static int FootnoteHeight => Theme.S(28);

    /// <summary>
    /// The height the card needs to show everything. <paramref name="width"/>
    /// is the width a page would give the card, for use before it has been laid
    /// out; when it is 0 the card's current <see cref="Control.Width"/> is used.
    /// List items and the footnote are measured wrapped at that width.
    /// </summary>
    public int PreferredHeight(int width = 0)
    {
        // This matches the width OnPaint draws with, Width − Pad × 2, so items wrap the same way
        // when measured and when painted.
        var textWidth = (width > 0 ? width : Width) - Pad * 2;
        var height = Pad + HeaderHeight + Rows.Count * RowHeight;
        if (Bar is not null) height += BarHeight;
        if (ListTitle is not null) height += ListTitleHeight;
        foreach (var (text, _) in ListItems) height += ItemHeight(text, textWidth);
        if (Footnote is not null) height += FootnoteHeightFor(textWidth);
        // For example, a card with two rows and a bar but no list or footnote needs Pad +
        // HeaderHeight + 2 × RowHeight + BarHeight + Pad − Theme.S(4).
        return height + Pad - Theme.S(4);
    }

    /// <summary>
    /// When the width is Theme.S(40) or less, including zero or negative widths before layout, the
    /// item is not measured and the one-line height is used. Otherwise it is measured at the width
    /// minus the Theme.S(16) dot column, plus Theme.S(5), and never less than one line.
    /// </summary>
    private static int ItemHeight(string text, int textWidth) =>
        textWidth <= Theme.S(40) ? ListItemHeight
            : Math.Max(ListItemHeight, Theme.MeasureWrappedHeight(text, Theme.Ui(9.5f), textWidth - Theme.S(16)) + Theme.S(5));

    /// <summary>
    /// A null footnote takes no space. Narrow widths fall back to the fixed height, and other
    /// widths are measured at the full text width plus Theme.S(8), never less than FootnoteHeight.
    /// </summary>
    private int FootnoteHeightFor(int textWidth) =>
        Footnote is null ? 0
            : textWidth <= Theme.S(40) ? FootnoteHeight
                : Math.Max(FootnoteHeight, Theme.MeasureWrappedHeight(Footnote, Theme.Ui(9f), textWidth) + Theme.S(8));

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        // The control's own background matches the parent, so the corners outside the rounded
        // shape blend in. The returned Surface is the colour the rounded body is filled with.
        BackColor = parentBackground;
        Invalidate();
        return palette.Surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var palette = Theme.Current;
        var g = e.Graphics;
        // Clearing to BackColor, which is the parent's colour, first paints the area outside the
        // rounded corners.
        g.Clear(BackColor);
        Theme.Prepare(g);
        // Fill and border are drawn as one rounded shape.
        Theme.FillRound(g, palette.Surface, palette.Border, Theme.Inner(this), Theme.S(8));

        var inner = Pad;
        // This equals PreferredHeight's textWidth, so the heights painted below match the heights
        // that were measured.
        var width = Width - Pad * 2;

        // The glyph sits in a Theme.S(26) square at the top left, and the title starts Theme.S(32)
        // to its right.
        Theme.DrawText(g, Glyph, Theme.Icon(13f),
            new Rectangle(inner, inner, Theme.S(26), Theme.S(26)),
            Theme.ToneColor(GlyphTone, palette), TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
        Theme.DrawText(g, Title, Theme.Semibold(11.5f),
            // Stops short of the corner badge, so a long title can't run
            // underneath the copy control that sits there.
            new Rectangle(inner + Theme.S(32), inner, width - Theme.S(32) - CopySupport.CornerReserve + Pad, Theme.S(26)),
            palette.Text, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        var y = inner + HeaderHeight;
        // The key column is at most Theme.S(150) and never more than half the width, so a width of
        // 200 gives 100. The value takes the rest, and both are cut with an ellipsis on one line.
        var keyWidth = Math.Min(Theme.S(150), width / 2);
        foreach (var row in Rows)
        {
            Theme.DrawText(g, row.Key, Theme.Ui(10f), new Rectangle(inner, y, keyWidth - Theme.S(8), RowHeight),
                palette.SubText, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            Theme.DrawText(g, row.Value, Theme.Ui(10f), new Rectangle(inner + keyWidth, y, width - keyWidth, RowHeight),
                Theme.ToneColor(row.Tone, palette), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            y += RowHeight;
        }

        if (Bar is { } bar)
        {
            // The track is Theme.S(8) tall and starts Theme.S(10) into the section. The caption
            // box starts Theme.S(20) in and is Theme.S(20) tall, which fills the Theme.S(40)
            // BarHeight.
            var track = new RectangleF(inner, y + Theme.S(10), width, Theme.S(8));
            Theme.FillRound(g, palette.Border, null, track, track.Height / 2f);
            // The fraction is clamped, so 1.4 fills the whole track and −0.2 gives 0 and draws no
            // fill. A very small fill is widened to at least the track height so its rounded ends
            // still meet: 1% of a 400-wide, 8-tall track gives 4, which is raised to 8.
            var filled = (float)(track.Width * Math.Clamp(bar.Fraction, 0, 1));
            if (filled > 0)
                Theme.FillRound(g, Theme.ToneColor(bar.Tone, palette), null,
                    new RectangleF(track.X, track.Y, Math.Max(filled, track.Height), track.Height), track.Height / 2f);
            Theme.DrawText(g, bar.Caption, Theme.Ui(9f), new Rectangle(inner, y + Theme.S(20), width, Theme.S(20)),
                palette.SubText, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            y += BarHeight;
        }

        if (ListTitle is not null)
        {
            Theme.DrawText(g, ListTitle, Theme.Semibold(10f),
                new Rectangle(inner, y + Theme.S(6), width, Theme.S(24)),
                palette.Text, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            y += ListTitleHeight;
        }

        // Top-aligned: an item that wraps must push the ones after it down
        // rather than run under them.
        const TextFormatFlags listFlags = TextFormatFlags.NoPrefix | TextFormatFlags.Top | TextFormatFlags.WordBreak
            | TextFormatFlags.TextBoxControl | TextFormatFlags.EndEllipsis;
        foreach (var (item, tone) in ListItems)
        {
            // This uses the same width and the same ItemHeight as PreferredHeight, so each painted
            // item takes exactly the height that was counted for it.
            var itemHeight = ItemHeight(item, width);
            // The dot sits beside the first line, not in the middle of a
            // two-line item.
            using (var dot = new SolidBrush(Theme.ToneColor(tone == Tone.Normal ? Tone.Muted : tone, palette)))
                g.FillEllipse(dot, inner + Theme.S(2), y + Theme.S(8), Theme.S(6), Theme.S(6));
            // The text starts Theme.S(16) in, the same amount ItemHeight subtracts before
            // measuring, so the wrap points match.
            TextRenderer.DrawText(g, item, Theme.Ui(9.5f),
                new Rectangle(inner + Theme.S(16), y + Theme.S(2), width - Theme.S(16), itemHeight), palette.Text, listFlags);
            y += itemHeight;
        }

        // The footnote box uses the same measurement as PreferredHeight and the same wrapping
        // flags as the list, so a long footnote wraps onto further lines.
        if (Footnote is not null)
            TextRenderer.DrawText(g, Footnote, Theme.Ui(9f),
                new Rectangle(inner, y + Theme.S(4), width, FootnoteHeightFor(width)), palette.SubText, listFlags);
    }
}
