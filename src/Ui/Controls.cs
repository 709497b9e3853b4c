/*
 * Owner-drawn WinForms controls that paint themselves entirely in OnPaint using Theme helpers and
 * never rely on system button rendering. Each control implements IThemed: ApplyTheme stores the
 * background it should paint behind itself, invalidates, and returns that color. Palette colors
 * are read from Theme.Current at paint time, so a theme switch only needs ApplyTheme followed by a
 * repaint. Buttons and sidebar rows use a HoverAnimation whose Value serves as the blend weight
 * between resting and hover colors. The sidebar combines navigation rows, a brand block and a
 * contact card, and re-raises their clicks as its own events, while ScoreRing animates its arc
 * with a UI timer.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WindowsRepairAssistant.Diagnostics;

namespace WindowsRepairAssistant.Ui;

/// <summary>
/// Owner-drawn pill button. Three kinds, every one drawn from theme colors so it renders
/// correctly in dark mode without any ControlPaint involvement. Hover and press animate.
/// </summary>
internal sealed class RoundedButton : Button, IThemed
{
    /// <summary>
    /// Bound to this control. OnMouseEnter and OnMouseLeave set its target, and OnPaint reads Value
    /// as the hover blend weight.
    /// </summary>
    private readonly HoverAnimation hover;
    /// <summary>
    /// Set only by a left-button press and cleared on mouse up or leave, so dragging off the button
    /// drops the pressed look.
    /// </summary>
    private bool pressed;
    private string? glyph;
    private bool large;

    /// <summary>
    /// Font, kind and glyph are assigned before Text because setting Text runs OnTextChanged, which
    /// calls FitToText and measures with the current Font and glyph.
    /// </summary>
    public RoundedButton(string text, ButtonKind kind = ButtonKind.Standard, string? glyph = null)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        hover = new HoverAnimation(this);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = kind == ButtonKind.Accent ? Theme.Semibold(10) : Theme.Ui(10);
        Cursor = Cursors.Hand;
        Kind = kind;
        this.glyph = glyph;
        Height = Theme.S(36);
        Text = text;
        AccessibleName = text;
        FitToText();
    }

    public ButtonKind Kind { get; }

    /// <summary>
    /// A glyph adds width to the button, so changing it recomputes Width before repainting.
    /// </summary>
    public string? Glyph { get => glyph; set { glyph = value; FitToText(); Invalidate(); } }

    /// <summary>
    /// The large field is stored before FitToText runs, because FitToText reads it to choose the
    /// glyph size and the side padding.
    /// </summary>
    public bool Large
    {
        get => large;
        set
        {
            large = value;
            Font = value ? Theme.Semibold(11.5f) : Kind == ButtonKind.Accent ? Theme.Semibold(10) : Theme.Ui(10);
            Height = Theme.S(value ? 52 : 36);
            FitToText();
        }
    }

    /// <summary>
    /// The getter is derived from Height, so it stays true only while Height is exactly
    /// Theme.S(28); any later change to Large or Height makes it read false.
    /// </summary>
    public bool Compact
    {
        get => Height == Theme.S(28);
        set
        {
            Font = value ? Theme.Ui(9) : Kind == ButtonKind.Accent ? Theme.Semibold(10) : Theme.Ui(10);
            Height = Theme.S(value ? 28 : 36);
            FitToText();
        }
    }

    /// <summary>
    /// Keeps the accessible name and the automatic width in step with every text change.
    /// </summary>
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        AccessibleName = Text;
        FitToText();
    }

    /// <summary>
    /// Width is the label width plus the glyph width plus side padding. With Theme.S at scale 1, a
    /// 60px label with a normal glyph gives 60 + (16 + 8) + 28 = 112. A glyph with no label gives 0
    /// + 16 + 20 = 36, which is square at the normal 36px height.
    /// </summary>
    private void FitToText()
    {
        int labelWidth = string.IsNullOrEmpty(Text) ? 0 : TextRenderer.MeasureText(Text, Font).Width;
        int glyphWidth = glyph == null ? 0 : Theme.S(large ? 20 : 16) + (labelWidth > 0 ? Theme.S(8) : 0);
        Width = labelWidth + glyphWidth + Theme.S(labelWidth > 0 ? (large ? 44 : 28) : 20);
    }

    /// <summary>
    /// The button takes the parent's background so that the corners outside the rounded pill match
    /// whatever lies behind it.
    /// </summary>
    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();
        return parentBackground;
    }

    protected override void OnMouseEnter(EventArgs e) { hover.To(1); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover.To(0); pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            pressed = true;
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    /// <summary>
    /// Colors are chosen by kind. The `when Enabled` guards send every disabled button to the
    /// default branch. The label and glyph are measured again here so the content is centered
    /// within the current Width.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Palette palette = Theme.Current;
        Graphics graphics = e.Graphics;
        graphics.Clear(BackColor);
        Theme.Prepare(graphics);

        float h = hover.Value;
        Color fill;
        Color? border;
        Color text;
        switch (Kind)
        {
            case ButtonKind.Accent when Enabled:
                // While pressed, the accent is blended 0.2 toward the page background. Otherwise
                // it moves toward AccentHover as the hover weight rises.
                fill = pressed ? HoverAnimation.Blend(palette.Accent, palette.Background, 0.2f)
                    : HoverAnimation.Blend(palette.Accent, palette.AccentHover, h);
                border = null;
                text = palette.AccentText;
                break;
            case ButtonKind.Subtle when Enabled:
                // The fill starts from the button's own BackColor, which is the parent background
                // set in ApplyTheme.
                fill = pressed ? palette.ControlPressed : HoverAnimation.Blend(BackColor, palette.ControlHover, h);
                border = null;
                text = palette.Text;
                break;
            case ButtonKind.Standard when Enabled:
                fill = pressed ? palette.ControlPressed : HoverAnimation.Blend(palette.ControlFill, palette.ControlHover, h);
                // The border moves toward the accent by at most 0.6 weight, reached at full hover.
                border = HoverAnimation.Blend(palette.ControlBorder, palette.Accent, h * 0.6f);
                text = palette.Text;
                break;
            default: // disabled, whatever the kind
                fill = palette.ControlPressed;
                border = Kind == ButtonKind.Subtle ? null : palette.ControlBorder;
                text = palette.SubText;
                break;
        }

        // The corner radius is 8 for large buttons and 5 otherwise.
        Theme.FillRound(graphics, fill, border, Theme.Inner(this), Theme.S(large ? 8 : 5));

        int labelWidth = string.IsNullOrEmpty(Text) ? 0 : TextRenderer.MeasureText(Text, Font).Width;
        int glyphSize = glyph == null ? 0 : Theme.S(large ? 20 : 16);
        int gap = glyph != null && labelWidth > 0 ? Theme.S(8) : 0;
        // Centers the glyph, gap and label as one block. With Width 112 and content 16 + 8 + 60 =
        // 84, x = 14, which matches half of the 28 padding added in FitToText.
        int x = (Width - (glyphSize + gap + labelWidth)) / 2;
        if (glyph != null)
        {
            // The glyph box is given Theme.S(4) more than the glyph size as slack.
            Theme.DrawText(graphics, glyph, Theme.Icon(large ? 13 : 11),
                new Rectangle(x, 0, glyphSize + Theme.S(4), Height), text,
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            x += glyphSize + gap;
        }

        if (labelWidth > 0)
        {
            // The label box gets a little slack beyond the measured width. EndEllipsis only
            // truncates when the button is narrower than FitToText made it, and NoPrefix draws '&'
            // literally.
            Theme.DrawText(graphics, Text, Font, new Rectangle(x, 0, labelWidth + Theme.S(4), Height), text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        // The focus ring is drawn inset 1.5px and only when Windows reports that keyboard cues
        // should be shown.
        if (Focused && ShowFocusCues)
        {
            using GraphicsPath path = Theme.RoundRect(new RectangleF(1.5f, 1.5f, Width - 3.5f, Height - 3.5f), Theme.S(4));
            using Pen pen = new(palette.Text, 1.5f);
            graphics.DrawPath(pen, path);
        }
    }
}

/// <summary>Left sidebar: brand block, navigation, contact card. Palette-independent and always dark.</summary>
internal sealed class Sidebar : Panel, IThemed
{
    /// <summary>
    /// Raised with the category Name of the clicked or keyboard-activated row.
    /// </summary>
    public event Action<string>? SectionSelected;
    public event Action? PhoneClicked;
    public event Action? WebsiteClicked;

    /// <summary>
    /// Maps each category name to its row. Select looks rows up here to update the highlight.
    /// </summary>
    private readonly Dictionary<string, NavItem> items = new();
    /// <summary>
    /// Lays the rows out top to bottom without wrapping and scrolls when they overflow. A
    /// FlowLayoutPanel does not stretch its children, so FitItems sets each row's width.
    /// </summary>
    private readonly FlowLayoutPanel nav = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Padding = new Padding(0, Theme.S(6), 0, Theme.S(8))
    };

    public Sidebar()
    {
        Dock = DockStyle.Left;
        Width = Theme.S(252);
        Padding = new Padding(Theme.S(8), Theme.S(8), Theme.S(8), Theme.S(12));
        BackColor = Theme.SidebarBack;

        // Each lambda captures its own `section` local, so every row reports its own name.
        foreach (CategoryInfo category in Navigation.Categories)
        {
            string section = category.Name;
            NavItem item = new(section, category.Glyph) { Margin = new Padding(0, 0, 0, Theme.S(4)) };
            item.Click += (_, _) => SectionSelected?.Invoke(section);
            items[section] = item;
            nav.Controls.Add(item);
        }

        // Refits the rows whenever the client width changes, for example when the vertical
        // scrollbar appears.
        nav.ClientSizeChanged += (_, _) => FitItems();

        ContactCard card = new() { Dock = DockStyle.Bottom, Height = Theme.S(132) };
        card.PhoneClicked += () => PhoneClicked?.Invoke();
        card.WebsiteClicked += () => WebsiteClicked?.Invoke();

        // WinForms docks children in reverse order of addition. The brand block, card and spacer
        // therefore claim their edges first, and the Fill-docked nav, added first, takes only the
        // space left between them.
        Controls.Add(nav);
        // A fixed spacer between the navigation list and the contact card.
        Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = Theme.S(10) });
        Controls.Add(card);
        Controls.Add(new BrandBlock { Dock = DockStyle.Top, Height = Theme.S(72) });

        FitItems();
    }

    /// <summary>
    /// Highlights only the row whose name matches. A name that is not present clears every
    /// highlight.
    /// </summary>
    public void Select(string section)
    {
        foreach ((string name, NavItem item) in items)
        {
            item.Selected = name == section;
        }
    }

    /// <summary>
    /// Row width follows the panel's client width but never drops below Theme.S(120).
    /// </summary>
    private void FitItems()
    {
        int width = Math.Max(Theme.S(120), nav.ClientSize.Width);
        foreach (NavItem item in items.Values)
        {
            item.Width = width;
        }
    }

    /// <summary>
    /// The sidebar ignores the palette and stays dark. Invalidate(true) also repaints every child
    /// control.
    /// </summary>
    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = Theme.SidebarBack;
        Invalidate(true);
        return Theme.SidebarBack;
    }
}

/// <summary>One row of the sidebar. Sidebar colors are fixed, so it never reads the palette directly.</summary>
internal sealed class NavItem : Control, IThemed
{
    private readonly HoverAnimation hover;
    private bool selected;

    /// <summary>
    /// Selectable and TabStop let the row take keyboard focus. The PushButton role describes it
    /// correctly to screen readers.
    /// </summary>
    public NavItem(string text, string glyph)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        hover = new HoverAnimation(this);
        Text = text;
        Glyph = glyph;
        Height = Theme.S(44);
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleName = text;
        AccessibleRole = AccessibleRole.PushButton;
    }

    public string Glyph { get; }

    public bool Selected
    {
        get => selected;
        // Repaints only when the value actually changes, because Select sets the flag on every row
        // each time.
        set { if (selected != value) { selected = value; Invalidate(); } }
    }

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = Theme.SidebarBack;
        Invalidate();
        return Theme.SidebarBack;
    }

    protected override void OnMouseEnter(EventArgs e) { hover.To(1); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover.To(0); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    /// <summary>
    /// Enter and Space call OnClick, which raises Click, so the sidebar's SectionSelected handler
    /// fires just as it does for a mouse click.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// The row is inset Theme.S(4) on each side and 1px top and bottom. The selected fill takes
    /// priority, and the hover fade is drawn only on rows that are not selected.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.Clear(Theme.SidebarBack);
        Theme.Prepare(graphics);

        RectangleF row = new(Theme.S(4), 1, Width - Theme.S(8), Height - 2);
        if (selected)
        {
            Theme.FillRound(graphics, Theme.SidebarSelected, null, row, Theme.S(6));
            // Left accent rail marks the current page.
            float railHeight = Theme.S(16);
            // The rail is centered vertically. At a row height of 44 and a rail of 16, it starts
            // at y = 14.
            Theme.FillRound(graphics, Theme.SidebarAccent, null,
                new RectangleF(row.X, (Height - railHeight) / 2, Theme.S(3), railHeight), Theme.S(2));
        }
        else if (hover.Value > 0)
        {
            Theme.FillRound(graphics, HoverAnimation.Blend(Theme.SidebarBack, Theme.SidebarHover, hover.Value), null, row, Theme.S(6));
        }

        // Marks keyboard focus with a rounded outline along the row edge.
        if (Focused && ShowFocusCues)
        {
            using GraphicsPath path = Theme.RoundRect(row, Theme.S(5));
            using Pen pen = new(Theme.SidebarText, 1.5f);
            graphics.DrawPath(pen, path);
        }

        // The glyph sits Theme.S(14) into the row, and the label starts Theme.S(32) after it. The
        // label width leaves room on the right, and EndEllipsis shortens long names.
        int glyphX = (int)row.X + Theme.S(14);
        Theme.DrawText(graphics, Glyph, Theme.Icon(13),
            new Rectangle(glyphX, 0, Theme.S(24), Height), selected ? Theme.SidebarAccent : Theme.SidebarText,
            TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
        Theme.DrawText(graphics, Text, selected ? Theme.Semibold(10.5f) : Theme.Ui(10.5f),
            new Rectangle(glyphX + Theme.S(32), 0, Width - glyphX - Theme.S(40), Height), Theme.SidebarText,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

/// <summary>Shop logo mark and name at the top of the sidebar.</summary>
internal sealed class BrandBlock : Control, IThemed
{
    /// <summary>
    /// The block's content is painted rather than held in child controls, so the accessible name
    /// supplies the readable text.
    /// </summary>
    public BrandBlock()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        AccessibleName = "Bright Byte Repair Springfield";
    }

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = Theme.SidebarBack;
        Invalidate();
        return Theme.SidebarBack;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.Clear(Theme.SidebarBack);
        Theme.Prepare(graphics);

        // A 40-unit square mark sits at (10, 12). The text starts at 62, which is the mark's right
        // edge plus 12.
        int mark = Theme.S(40);
        RectangleF markRect = new(Theme.S(10), Theme.S(12), mark, mark);
        Theme.FillRound(graphics, Theme.SidebarAccent, null, markRect, Theme.S(9));
        // The glyph is centered inside the mark's rounded square.
        Theme.DrawText(graphics, Glyphs.Repair, Theme.Icon(16), Rectangle.Round(markRect), Theme.BrandNavy,
            TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        int textX = Theme.S(62);
        // A name line and a smaller subtitle line stacked at y = 10 and y = 34. Both are clipped
        // with an ellipsis if the sidebar is narrow.
        Theme.DrawText(graphics, "Bright Byte Repair", Theme.Display(13),
            new Rectangle(textX, Theme.S(10), Width - textX, Theme.S(24)), Theme.SidebarText,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        Theme.DrawText(graphics, "Springfield • PC Repair", Theme.Ui(9),
            new Rectangle(textX, Theme.S(34), Width - textX, Theme.S(20)), Theme.SidebarSubText,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

/// <summary>Phone/website card at the bottom of the sidebar.</summary>
internal sealed class ContactCard : Control, IThemed
{
    public event Action? PhoneClicked;
    public event Action? WebsiteClicked;

    /// <summary>
    /// Hit areas are recomputed on every paint and read by the mouse handlers. They stay empty
    /// until the first paint, so earlier clicks match nothing.
    /// </summary>
    private Rectangle phoneBounds;
    private Rectangle websiteBounds;
    private bool overPhone;
    private bool overWebsite;

    public ContactCard()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        // The card is fully painted, so this name gives screen readers its text.
        AccessibleName = "Need help? Call us: 555-010-0199. brightbyte.example";
    }

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = Theme.SidebarBack;
        Invalidate();
        return Theme.SidebarBack;
    }

    /// <summary>
    /// State changes and repaints happen only when the pointer crosses into or out of a link, not
    /// on every move.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool overPhoneNow = phoneBounds.Contains(e.Location);
        bool overWebsiteNow = websiteBounds.Contains(e.Location);
        if (overPhoneNow != overPhone || overWebsiteNow != overWebsite)
        {
            overPhone = overPhoneNow;
            overWebsite = overWebsiteNow;
            Cursor = overPhoneNow || overWebsiteNow ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Clears both hover states, restores the cursor and repaints so no link stays highlighted
        // after the pointer leaves.
        overPhone = overWebsite = false;
        Cursor = Cursors.Default;
        Invalidate();
        base.OnMouseLeave(e);
    }

    /// <summary>
    /// The phone area is tested first. The two areas are stacked vertically and do not overlap.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e)
    {
        if (phoneBounds.Contains(e.Location))
        {
            PhoneClicked?.Invoke();
        }
        else if (websiteBounds.Contains(e.Location))
        {
            WebsiteClicked?.Invoke();
        }
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.Clear(Theme.SidebarBack);
        Theme.Prepare(graphics);

        // The card is inset Theme.S(4) at the sides, with half-pixel offsets so the 1px border is
        // not clipped.
        RectangleF card = new(Theme.S(4), 0.5f, Width - Theme.S(8), Height - 1.5f);
        Theme.FillRound(graphics, Theme.SidebarCard, Theme.SidebarBorder, card, Theme.S(8));

        int x = (int)card.X + Theme.S(14);
        int contentWidth = (int)card.Width - Theme.S(28);
        int y = Theme.S(14);

        Theme.DrawText(graphics, Glyphs.Phone, Theme.Icon(12), new Rectangle(x, y, Theme.S(22), Theme.S(24)),
            Theme.SidebarAccent, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
        Theme.DrawText(graphics, "Need help?", Theme.Semibold(11), new Rectangle(x + Theme.S(28), y, contentWidth - Theme.S(28), Theme.S(24)),
            Theme.SidebarText, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        y += Theme.S(32);

        Theme.DrawText(graphics, "Call us:", Theme.Ui(9.5f), new Rectangle(x, y, contentWidth, Theme.S(20)), Theme.SidebarSubText,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        y += Theme.S(20);
        Font phoneFont = Theme.Display(14);
        Size phoneSize = TextRenderer.MeasureText("555-010-0199", phoneFont);
        // The clickable area is the measured text width, capped at the content width, so blank
        // space beside the number does not react.
        phoneBounds = new Rectangle(x, y, Math.Min(contentWidth, phoneSize.Width), Theme.S(28));
        Theme.DrawText(graphics, "555-010-0199", phoneFont, phoneBounds,
            overPhone ? Theme.SidebarAccent : Theme.SidebarText, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        y += Theme.S(32);

        Font siteFont = Theme.Ui(10);
        Size siteSize = TextRenderer.MeasureText("brightbyte.example", siteFont);
        websiteBounds = new Rectangle(x, y, Math.Min(contentWidth, siteSize.Width), Theme.S(22));
        // A derived font is created for each paint and disposed right after drawing. It is
        // underlined only while the pointer is over the link.
        using (Font underlined = new(siteFont, overWebsite ? FontStyle.Underline : FontStyle.Regular))
        {
            Theme.DrawText(graphics, "brightbyte.example", underlined, websiteBounds, Theme.SidebarAccent,
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
}

/// <summary>The mascot with a speech bubble.</summary>
internal sealed class MascotBubble : Control, IThemed
{
    /// <summary>
    /// Width reserved at the left for the mascot image. The bubble is laid out to the right of it.
    /// </summary>
    public int MascotWidth { get; set; } = Theme.S(120);

    private string? heading;
    private string message = "";

    public MascotBubble() => SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);

    public string Message
    {
        get => message;
        // Mirrors the message into the accessible name, because the text exists only as painted
        // pixels.
        set { message = value; AccessibleName = value; Invalidate(); }
    }

    public string? Heading
    {
        get => heading;
        set { heading = value; Invalidate(); }
    }

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();
        return parentBackground;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Palette palette = Theme.Current;
        Graphics graphics = e.Graphics;
        graphics.Clear(BackColor);
        Theme.Prepare(graphics);

        Rectangle mascotRect = new(0, 0, MascotWidth, Height);
        // The image is drawn only when one is available. The bubble position still reserves
        // MascotWidth either way.
        if (AppImages.Mascot is { } mascot)
        {
            AppImages.DrawFit(graphics, mascot, mascotRect, ContentAlignment.BottomCenter);
        }

        // With Width 600 and MascotWidth 120, bubbleX = 138, bubbleWidth = 460 and the text width
        // is 428.
        int bubbleX = MascotWidth + Theme.S(18);
        int bubbleWidth = Width - bubbleX - Theme.S(2);
        int innerWidth = bubbleWidth - Theme.S(32);
        int headingHeight = heading == null ? 0 : Theme.S(28);
        int bodyHeight = Theme.MeasureWrappedHeight(message, Theme.Ui(10.5f), innerWidth);
        // Bubble height is heading plus measured body plus 30 of padding, capped at Height - 4. It
        // sits a third of the way down the free space: Height 200 with a 100-high bubble gives top
        // = 33.
        int bubbleHeight = Math.Min(Height - Theme.S(4), headingHeight + bodyHeight + Theme.S(30));
        int top = Math.Max(Theme.S(2), (Height - bubbleHeight) / 3);

        using GraphicsPath bubble = Theme.RoundRect(new RectangleF(bubbleX, top, bubbleWidth, bubbleHeight), Theme.S(14));
        using SolidBrush fill = new(palette.Surface);
        using Pen border = new(palette.Border, 1);
        // The tail points 12 units left of the bubble, centered 26 below its top. Its base sits
        // 1px inside the bubble so the fill covers the bubble border there.
        int tailMid = top + Theme.S(26);
        PointF[] tail =
        {
            new(bubbleX + 1, tailMid - Theme.S(8)),
            new(bubbleX - Theme.S(12), tailMid + Theme.S(2)),
            new(bubbleX + 1, tailMid + Theme.S(8))
        };
        // The tail is filled after the bubble border, hiding that border segment. Only the two
        // slanted tail edges are then stroked, so the tail reads as part of the outline.
        graphics.FillPath(fill, bubble);
        graphics.DrawPath(border, bubble);
        graphics.FillPolygon(fill, tail);
        graphics.DrawLine(border, tail[0], tail[1]);
        graphics.DrawLine(border, tail[1], tail[2]);

        int y = top + Theme.S(15);
        if (heading != null)
        {
            Theme.DrawText(graphics, heading, Theme.Semibold(12),
                new Rectangle(bubbleX + Theme.S(16), y, innerWidth, Theme.S(26)), palette.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            y += headingHeight;
        }
        // The body is measured with the same font and width by MeasureWrappedHeight, so the
        // wrapped text fits the bubble height computed above. The extra 4 is slack.
        TextRenderer.DrawText(graphics, message, Theme.Ui(10.5f), new Rectangle(bubbleX + Theme.S(16), y, innerWidth, bodyHeight + Theme.S(4)),
            palette.Text, TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
    }
}

/// <summary>
/// Health score ring: a background arc, a coloured progress arc proportional to the score,
/// and the number centred over it. The arc eases in whenever a new score is set.
/// </summary>
internal sealed class ScoreRing : Control, IThemed
{
    /// <summary>
    /// `score` is the target value, null meaning no score yet. `shown` is the animated value,
    /// climbing from 0 to the target.
    /// </summary>
    private int? score;
    private float shown;
    /// <summary>
    /// Ticks about every 16 ms while the arc is easing in.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 16 };

    public string Caption { get; set; } = "Health score";

    public ScoreRing()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        // Each tick steps by 12% of the remaining distance, but never less than 0.6. For a target
        // of 80, the first step is 9.6 and later steps shrink down to 0.6. Once `shown` reaches
        // the target, it is clamped and the timer stops. A target of 0 stops on the first tick.
        timer.Tick += (_, _) =>
        {
            if (score == null)
            {
                timer.Stop();
                return;
            }
            shown += Math.Max(0.6f, (score.Value - shown) * 0.12f);
            if (shown >= score.Value)
            {
                shown = score.Value;
                timer.Stop();
            }
            Invalidate();
        };
        // The timer is owned by this control and is released together with it.
        Disposed += (_, _) => timer.Dispose();
    }

    /// <summary>Word for the score band, shown under the ring when a score is set.</summary>
    public string? Rating { get; set; }

    /// <summary>
    /// Every set restarts the animation from 0, even when the value has not changed. Null stops any
    /// animation on the next tick and repaints straight away.
    /// </summary>
    public int? Score
    {
        get => score;
        set
        {
            score = value;
            shown = 0;
            AccessibleName = value == null ? "No health score yet" : $"Health score {value} out of 100";
            if (value == null)
            {
                Invalidate();
            }
            else
            {
                timer.Start();
            }
        }
    }

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();
        return parentBackground;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Palette palette = Theme.Current;
        Graphics graphics = e.Graphics;
        graphics.Clear(BackColor);
        Theme.Prepare(graphics);

        // The ring is inset by half the stroke width so the thick stroke stays within the
        // diameter. At 200×200 and scale 1: diameter 192, stroke max(10, 14.8) = 14.8, ring side ≈
        // 177.2.
        int diameter = Math.Min(Width, Height) - Theme.S(8);
        float stroke = Math.Max(Theme.S(10), diameter / 13f);
        RectangleF ring = new((Width - diameter) / 2f + stroke / 2, (Height - diameter) / 2f + stroke / 2, diameter - stroke, diameter - stroke);

        using (Pen track = new(palette.Border, stroke))
        {
            // GDI+ measures angles clockwise from the positive x-axis. Starting at 135 and
            // sweeping 270 leaves a 90-degree gap at the bottom.
            graphics.DrawArc(track, ring, 135, 270);
        }
        // The color comes from the final score rather than the animated value, so it stays fixed
        // while the arc grows.
        CheckStatus status = score == null ? CheckStatus.Unknown : Theme.ScoreStatus(score.Value);
        if (score != null && shown > 0)
        {
            using Pen arc = new(Theme.StatusColor(status, palette), stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // The sweep is proportional to the shown value out of 100. At 50, the arc covers 135
            // of the 270 degrees.
            graphics.DrawArc(arc, ring, 135, 270 * shown / 100f);
        }

        Rectangle number = new(0, (int)(Height * 0.24f), Width, (int)(Height * 0.42f));
        TextFormatFlags center = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        // The size passed to Display is the diameter divided by 5.2, then divided by the Theme.S
        // scale factor, with a floor of 18. A 192 diameter at scale 1 gives about 36.9.
        Theme.DrawText(graphics, score == null ? "--" : ((int)Math.Round(shown)).ToString(),
            Theme.Display(Math.Max(18, diameter / 5.2f / (Theme.S(100) / 100f))), number, palette.Text, center);
        Theme.DrawText(graphics, score == null ? "Run a checkup" : "out of 100", Theme.Ui(9.5f),
            new Rectangle(0, number.Bottom - Theme.S(2), Width, Theme.S(20)), palette.SubText, center);

        // The rating word, in the status color, replaces the caption only when both a rating and a
        // score are set.
        if (Rating != null && score != null)
        {
            Theme.DrawText(graphics, Rating, Theme.Semibold(11), new Rectangle(0, (int)(Height * 0.8f), Width, Theme.S(24)),
                Theme.StatusColor(status, palette), center);
        }
        else
        {
            Theme.DrawText(graphics, Caption, Theme.Semibold(10), new Rectangle(0, (int)(Height * 0.8f), Width, Theme.S(24)), palette.SubText, center);
        }
    }
}
