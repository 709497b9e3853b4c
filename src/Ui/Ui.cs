/*
 * Two owner-drawn controls share the app's theming. TabStrip keeps a list of section names and
 * rebuilds each tab's hit rectangle on every paint. Mouse and arrow-key input look up those
 * rectangles or step the index, and all of it goes through Choose, which raises SelectedChanged
 * only on a real change. Until the first paint the rectangle list is empty, so clicks select
 * nothing. ResultTile paints one CheckResult as a card with a status stripe, title, status pill,
 * summary and an optional details button that it keeps in the bottom-right corner. It also exposes
 * the same result as plain text for copying.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using WindowsRepairAssistant.Diagnostics;

namespace WindowsRepairAssistant.Ui;

/// <summary>Horizontal section selector drawn entirely by the app.</summary>
internal sealed class TabStrip : Control, IThemed
{
    /// <summary>
    /// items and bounds run in parallel by index, and bounds is refilled only in OnPaint.
    /// </summary>
    private readonly List<string> items = new();
    private readonly List<Rectangle> bounds = new();
    private int selected;
    /// <summary>
    /// -1 means no tab is under the pointer.
    /// </summary>
    private int hot = -1;
    /// <summary>
    /// Raised only through Choose, so SetItems changes the selection without firing it.
    /// </summary>
    public event Action<int>? SelectedChanged;

    public TabStrip()
    {
        // Selectable plus TabStop lets the strip take focus and receive arrow keys.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        Height = Theme.S(44);
        TabStop = true;
        AccessibleRole = AccessibleRole.PageTabList;
    }

    public void SetItems(IEnumerable<string> names, int selectedIndex)
    {
        items.Clear();
        items.AddRange(names);
        // With 3 names and selectedIndex 7 the result is 2; with no names Math.Max gives 0, so
        // selected is 0 even though no item exists.
        selected = Math.Clamp(selectedIndex, 0, Math.Max(0, items.Count - 1));
        Invalidate();
    }

    public int SelectedIndex => selected;
    /// <summary>
    /// Only the background is taken here; palette colours are read from Theme.Current at paint
    /// time.
    /// </summary>
    public Color ApplyTheme(Palette palette, Color parentBackground) { BackColor = parentBackground; Invalidate(); return parentBackground; }

    private void Choose(int index)
    {
        // Rejects -1 from a missed hit test, arrow presses past either end (there is no wrap) and
        // re-picking the current tab.
        if (index < 0 || index >= items.Count || index == selected) { return; }
        selected = index;
        Invalidate();
        SelectedChanged?.Invoke(index);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Hit-tests against the last painted rectangles; the gaps between tabs yield -1.
        int match = bounds.FindIndex(b => b.Contains(e.Location));
        // Repaints only when the hovered tab changes, not on every pointer move.
        if (match != hot) { hot = match; Cursor = match >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { hot = -1; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseClick(MouseEventArgs e) { Choose(bounds.FindIndex(b => b.Contains(e.Location))); base.OnMouseClick(e); }

    /// <summary>
    /// Without this the arrow keys would be taken as focus navigation and never reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Right or Keys.Left || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Right) { Choose(selected + 1); }
        else if (e.KeyCode == Keys.Left) { Choose(selected - 1); }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Repaints so the dotted focus rectangle appears or disappears.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Palette palette = Theme.Current;
        Graphics graphics = e.Graphics;
        graphics.Clear(BackColor);
        Theme.Prepare(graphics);
        bounds.Clear();
        float size = 10.5f;
        int padding = Theme.S(24);
        // This local Width hides the control's Width, hence base.Width below; it sums each
        // semibold label plus padding plus the gap that the layout loop adds.
        int Width() => items.Sum(t => TextRenderer.MeasureText(t, Theme.Semibold(size)).Width + padding + Theme.S(4));
        // Too wide first narrows the padding, then shrinks the font by 0.5 steps, at most four
        // steps from 10.5 to 8.5. Past that the tabs run off the right edge.
        if (Width() > base.Width) { padding = Theme.S(12); }
        while (Width() > base.Width && size > 8.5f) { size -= 0.5f; }
        int x = 0;
        for (int index = 0; index < items.Count; index++)
        {
            Font font = index == selected ? Theme.Semibold(size) : Theme.Ui(size);
            // Unselected labels are measured in semibold too, so tab widths do not change when the
            // selection moves.
            int width = TextRenderer.MeasureText(items[index], Theme.Semibold(size)).Width + padding;
            // The bottom band left below each tab holds the accent underline.
            Rectangle rect = new(x, 0, width, Height - Theme.S(6));
            bounds.Add(rect);
            if (index == hot && index != selected) { Theme.FillRound(graphics, palette.ControlHover, null, rect, Theme.S(6)); }
            Theme.DrawText(graphics, items[index], font, rect, index == selected ? palette.Text : palette.SubText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            if (index == selected)
            {
                // A 28-unit bar centred on the tab's midpoint.
                Theme.FillRound(graphics, palette.Accent, null, new RectangleF(rect.X + rect.Width / 2f - Theme.S(14), Height - Theme.S(6), Theme.S(28), Theme.S(3)), Theme.S(2));
            }
            // Drawn only while focused and when the system asks for keyboard cues.
            if (index == selected && Focused && ShowFocusCues)
            {
                using Pen focus = new(palette.Text, 1f) { DashStyle = DashStyle.Dot };
                graphics.DrawRectangle(focus, rect.X + 2, rect.Y + 2, rect.Width - 5, rect.Height - 5);
            }
            // Advances by the same width plus gap that Width() counts.
            x += width + Theme.S(4);
        }
        using Pen line = new(palette.Border);
        graphics.DrawLine(line, 0, Height - 1, base.Width, Height - 1);
    }
}

/// <summary>Result folded into a copyable banner with an optional details button.</summary>

internal sealed class ResultTile : Control, IThemed, ICopyText
{
    private readonly HoverAnimation hover;
    /// <summary>
    /// Stays null when no details callback is given, and painting then reserves less room.
    /// </summary>
    private readonly RoundedButton? detailsButton;

    public ResultTile(CheckResult result, Action? onDetails = null)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        hover = new HoverAnimation(this);
        Result = result;
        Height = Theme.S(84);
        // Built once here, so it will not track later changes to the result.
        AccessibleName = $"{result.Title}: {Theme.StatusLabel(result.Status)}. {result.Summary}";
        if (onDetails is not null)
        {
            detailsButton = new RoundedButton("View details", ButtonKind.Standard, Glyphs.Next) { Compact = true, AccessibleName = "View details: " + result.Title };
            detailsButton.Click += (_, _) => onDetails();
            Controls.Add(detailsButton);
        }
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        if (detailsButton is not null)
        {
            // Re-pinned on every layout, so the button follows resizes.
            detailsButton.Location = new Point(Width - detailsButton.Width - Theme.S(14), Height - detailsButton.Height - Theme.S(10));
        }
    }

    public CheckResult Result { get; }
    /// <summary>
    /// Example: a title "Disk" with one detail "C: full" and a blank explanation gives "Disk:
    /// &lt;status&gt;", the summary, then "• C: full", joined by CRLF. Whitespace-only entries are
    /// dropped.
    /// </summary>
    public string CopyText => string.Join("\r\n", new[] { Result.Title + ": " + Theme.StatusLabel(Result.Status), Result.Summary, Result.Explanation }.Concat(Result.Details.Select(d => "• " + d)).Where(s => !string.IsNullOrWhiteSpace(s)));
    public Color ApplyTheme(Palette palette, Color parentBackground) { BackColor = parentBackground; Invalidate(); return parentBackground; }
    /// <summary>
    /// The hover value eases towards 1 on enter and 0 on leave, and blends the border from the
    /// border colour to the status colour.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { hover.To(1f); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover.To(0f); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Palette palette = Theme.Current;
        Graphics graphics = e.Graphics;
        graphics.Clear(BackColor);
        Theme.Prepare(graphics);
        Color status = Theme.StatusColor(Result.Status, palette);
        Theme.FillRound(graphics, palette.Surface, HoverAnimation.Blend(palette.Border, status, hover.Value), Theme.Inner(this), Theme.S(8));
        // A status-coloured stripe on the left edge, inset from top and bottom.
        Theme.FillRound(graphics, status, null, new RectangleF(Theme.S(1), Theme.S(14), Theme.S(4), Height - Theme.S(28)), Theme.S(2));
        int left = Theme.S(18);
        // The title width leaves room for the status pill and CopySupport.CornerReserve.
        Theme.DrawText(graphics, Result.Title, Theme.Semibold(10.5f), new Rectangle(left, Theme.S(12), Width - left - Theme.S(130) - CopySupport.CornerReserve, Theme.S(24)), palette.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        string pill = Theme.StatusLabel(Result.Status);
        int badgeWidth = TextRenderer.MeasureText(pill, Theme.Semibold(9f)).Width + Theme.S(14);
        Theme.DrawPill(graphics, pill, new Point(Width - badgeWidth - Theme.S(14) - CopySupport.CornerReserve + Theme.S(6), Theme.S(13)), Result.Status, palette);
        // The summary's right margin clears the details button plus spacing when one is present.
        int reserved = detailsButton is null ? Theme.S(14) : detailsButton.Width + Theme.S(24);
        TextRenderer.DrawText(graphics, Result.Summary, Theme.Ui(9.5f), new Rectangle(left, Theme.S(40), Width - left - reserved, Height - Theme.S(46)), palette.SubText, TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
