/*
 * Builds the settings page: ToolsView stacks an info banner above a SettingsCard, and the card
 * holds one SettingRow. The row never stores the setting itself. It reaches
 * AppSettings.AskRestorePoint only through the read and write delegates the card passes in, so the
 * switch always shows and flips the stored value. The card sets the row's width once when it is
 * created. After that, the card's Layout handler keeps the row in step with the card's own width.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>Settings and quick access to native Windows tools.</summary>
sealed class ToolsView : CardStack
{
    public ToolsView()
    {
        var banner = new Banner(BannerKind.Info, Glyphs.Tools, "Windows tools and settings",
            ["Shortcuts to Windows' own built-in tools are at the bottom of this page. " +
            "Review each action before using it — some of them can change your device.",
            "App settings are below."]);
        // Each block is paired with false, so neither the banner nor the settings card is marked
        // Grow.
        SetBlocks([
            (banner, false),
            (new SettingsCard(), false),
        ]);
    }
}

/// <summary>The app's own settings.</summary>
sealed class SettingsCard : CardPanel
{
    public SettingsCard()
    {
        Title = "Settings";
        Glyph = Glyphs.Tools;
        Inset = Theme.S(18);
        // The card has a fixed height: the Theme.S(18) inset, a Theme.S(38) band above the row,
        // Theme.S(66) for the row area and Theme.S(6) below it, all added together.
        Height = Theme.S(18) + Theme.S(38) + Theme.S(66) + Theme.S(6);

        // The getter and setter lambdas tie the row directly to AppSettings, so adding another
        // setting only needs another SettingRow with its own pair.
        var ask = new SettingRow(
            "Ask about a restore point before repairs",
            "When on, each repair offers to create a System Restore point first " +
            "(recommended). When off, repairs skip the question and run without creating one.",
            () => AppSettings.AskRestorePoint,
            value => AppSettings.AskRestorePoint = value)
        {
            Bounds = new Rectangle(Theme.S(18), Theme.S(52),
                Math.Max(Theme.S(300), Width - Theme.S(36)), Theme.S(60)),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        // The Bounds width above is computed while the card still has its starting Width, so
        // Math.Max keeps the row at least Theme.S(300) wide until the card is laid out.
        Controls.Add(ask);

        Layout += delegate
        {
            // Every child is resized to the card width minus Theme.S(36), which matches the
            // Theme.S(18) left offset plus the same margin on the right.
            foreach (Control control in Controls)
                control.Width = Width - Theme.S(36);
        };
    }
}

/// <summary>A labelled on/off switch with a one-line explanation under it.</summary>
sealed class SettingRow : Control, IThemed
{
    private readonly string title;
    private readonly string description;
    private readonly Func<bool> read;
    private readonly Action<bool> write;
    private readonly ToggleSwitch toggle = new();

    public SettingRow(string title, string description, Func<bool> read, Action<bool> write)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        this.title = title;
        this.description = description;
        this.read = read;
        this.write = write;
        // The switch starts from the stored value, not from a default, so the page opens showing
        // the real setting.
        toggle.On = read();
        toggle.AccessibleName = title + ": " + (toggle.On ? "on" : "off");
        toggle.ToggleRequested += delegate
        {
            // The next value comes from read(), not from toggle.On, so the flip always inverts
            // what is actually stored. The switch and its accessible name are then updated to
            // match, and a screen reader announces the new state.
            bool next = !read();
            write(next);
            toggle.On = next;
            toggle.AccessibleName = title + ": " + (next ? "on" : "off");
        };
        Controls.Add(toggle);
        AccessibleName = title + ". " + description;
    }

    // Draws its own text and switch on the parent's background.
    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();
        return parentBackground;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        if (toggle is null) return;
        // The switch is pinned Theme.S(4) from the right edge and centred vertically; OnPaint
        // sizes the text column from this same width.
        toggle.Location = new Point(Width - toggle.Width - Theme.S(4), (Height - toggle.Height) / 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.Current;
        var g = e.Graphics;
        g.Clear(BackColor);
        Theme.Prepare(g);
        // The text stops Theme.S(24) short of the switch's left edge. This keeps a long title or
        // description from running under the switch.
        int textRight = Width - toggle.Width - Theme.S(24);
        Theme.DrawText(g, title, Theme.Semibold(10.5f),
            new Rectangle(0, Theme.S(4), textRight, Theme.S(24)), p.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        // Only the title is kept to one ellipsised line; the description wraps within a
        // Theme.S(34)-tall box below it.
        TextRenderer.DrawText(g, description, Theme.Ui(9f),
            new Rectangle(0, Theme.S(28), textRight, Theme.S(34)), p.SubText,
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix);
    }
}
