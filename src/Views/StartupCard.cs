/*
 * Builds a card listing the startup entries, one StartupRow per item, each with a switch that
 * turns the entry on or off. The card sizes itself from the item count, stacks rows from a fixed
 * top offset, and uses a Layout handler to keep them as wide as the card. A row asks for
 * confirmation and then calls StartupManager.SetEnabled. Only on success does it replace its own
 * item copy and switch state; on failure it shows the returned message. Switches start disabled
 * unless running as administrator.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>The programs that start with Windows, each with its own toggle.</summary>
internal sealed class StartupCard : CardPanel
{
    private static int RowHeight => Theme.S(58);

    public StartupCard(List<StartupItem> items)
    {
        var on = items.Count(i => i.Enabled);
        // Counted once at construction, so the title doesn't follow later switches in the rows.
        Title = $"Startup programs — {on} of {items.Count} turned on";
        Glyph = Glyphs.Power;
        Inset = Theme.S(18);
        // Reserves at least one row so the empty-list label fits. Three items give
        // S(18)+S(38)+3×S(58)+S(18).
        Height = Theme.S(18) + Theme.S(38) + Math.Max(1, items.Count) * RowHeight + Theme.S(18);

        if (items.Count == 0)
        {
            Controls.Add(new Label { Text = "No programs start with Windows.", Tag = "sub", AutoSize = true, Font = Theme.Ui(10), Location = new Point(Theme.S(18), Theme.S(62)) });

            // Returning here also skips adding the Layout handler, so the label keeps its AutoSize
            // width.
            return;
        }

        var y = Theme.S(56);

        foreach (var item in items)
        {
            // Width may not be final at construction, so each row gets at least S(300). The Layout
            // handler below then sets the real width.
            Controls.Add(new StartupRow(item) { Bounds = new Rectangle(Theme.S(18), y, Math.Max(Theme.S(300), Width - Theme.S(36)), RowHeight), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
            y += RowHeight;
        }

        Layout += (_, _) =>
        {
            foreach (Control child in Controls)
            {
                // Leaves S(18) on each side, matching the rows' left offset.
                child.Width = Width - Theme.S(36);
            }
        };
    }
}

internal sealed class StartupRow : Control, IThemed
{
    /// <summary>
    /// Not readonly: it is replaced with an updated copy after a successful change, and painting
    /// reads from it.
    /// </summary>
    private StartupItem item;
    private readonly ToggleSwitch toggle;

    public StartupRow(StartupItem item)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        this.item = item;
        toggle = new ToggleSwitch { On = item.Enabled, Enabled = Elevation.IsAdministrator };
        toggle.AccessibleName = $"{item.DisplayName}: {(item.Enabled ? "on" : "off")}";
        toggle.ToggleRequested += Toggle;
        Controls.Add(toggle);
        AccessibleName = $"{item.DisplayName}, {(item.Enabled ? "starts with Windows" : "turned off")}";
    }

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();

        return parentBackground;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);

        // Layout may arrive before toggle is assigned in the constructor.
        if (toggle is null)
        {
            return;
        }

        toggle.Location = new Point(Width - toggle.Width - Theme.S(4), (Height - toggle.Height) / 2);
    }

    private void Toggle()
    {
        var turnOn = !item.Enabled;

        // Button2 (No) is the default, so pressing Enter leaves the entry unchanged.
        if (MessageBox.Show(FindForm(), turnOn
                ? $"Turn ON \"{item.DisplayName}\"?\r\n\r\nIt will start automatically the next time you sign in to Windows."
                : $"Turn OFF \"{item.DisplayName}\"?\r\n\r\nIt won't start by itself when you sign in. The program stays installed and you can still open it yourself, or turn this back on any time.",
                turnOn ? "Turn on at startup?" : "Turn off at startup?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        // Returns null on success, otherwise a message that is shown to the user.
        var failure = StartupManager.SetEnabled(item, turnOn);

        if (failure is null)
        {
            // The item, switch and accessible names are changed only here, after SetEnabled
            // succeeded. A cancel or a failure leaves the old item in place.
            item = item with { Enabled = turnOn };
            toggle.On = turnOn;
            toggle.AccessibleName = $"{item.DisplayName}: {(turnOn ? "on" : "off")}";
            AccessibleName = $"{item.DisplayName}, {(turnOn ? "starts with Windows" : "turned off")}";
            Invalidate();
        }
        else
        {
            MessageBox.Show(FindForm(), $"Nothing was changed.\r\n\r\n{failure}", "Couldn't change startup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var palette = Theme.Current;
        var g = e.Graphics;
        g.Clear(BackColor);
        Theme.Prepare(g);

        using (var pen = new Pen(palette.Border, 1f))
        {
            g.DrawLine(pen, 0, 0, Width, 0);
        }

        // Leaves room for the switch plus the On/Off label, which sits S(60) left of it.
        var textWidth = Width - toggle.Width - Theme.S(110);

        Theme.DrawText(g, item.DisplayName, Theme.Semibold(10.5f), new Rectangle(0, Theme.S(6), textWidth, Theme.S(24)), palette.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        Theme.DrawText(g, $"{item.Where} • {item.Command}", Theme.Ui(9f), new Rectangle(0, Theme.S(30), textWidth, Theme.S(20)), palette.SubText, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        var label = item.Enabled ? "On" : "Off";
        Theme.DrawText(g, label, Theme.Semibold(10f), new Rectangle(toggle.Left - Theme.S(60), 0, Theme.S(50), Height), Theme.StatusColor(item.Enabled ? CheckStatus.Good : CheckStatus.Info, palette), TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
