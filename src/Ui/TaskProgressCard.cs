/*
 * A custom-painted card that draws a title, a percentage, a step line, a progress bar and a status
 * line. Set stores the values and invalidates; OnPaint draws everything from those fields, so
 * there are no child controls to update. ApplyTheme only adopts the parent's background, while
 * painting reads its colours from the current theme.
 */
using System.Drawing;
using System.Windows.Forms;
using WindowsRepairAssistant.Diagnostics;

namespace WindowsRepairAssistant.Ui;

/// <summary>Card showing a running task's percentage, what it's doing now, and a status counter.</summary>
internal sealed class TaskProgressCard : Control, IThemed
{
    private double percent;
    private string step = "";
    private string status = "";
    private bool alert;

    public TaskProgressCard(string title)
    {
        // Double buffering with all painting in WM_PAINT avoids flicker under frequent Set calls;
        // ResizeRedraw repaints everything because the layout depends on Width.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Title = title;
        Height = Theme.S(118);
    }

    public string Title { get; set; }

    public void Set(double value, string stepText, string statusText, bool isAlert = false)
    {
        // Clamping keeps the bar inside its track: 120 becomes 100 and -5 becomes 0.
        percent = Math.Clamp(value, 0, 100);
        step = stepText;
        status = statusText;
        alert = isAlert;
        // Screen readers get the title, the rounded percent and the step, but not the status text.
        AccessibleName = $"{Title}: {percent:0}% — {stepText}";
        Invalidate();
    }

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();
        // Returns the parent's background unchanged.
        return parentBackground;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.Current;
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        Theme.Prepare(g);
        Theme.FillRound(g, p.Surface, p.Accent, Theme.Inner(this), Theme.S(8));
        int pad = Theme.S(18);
        int w = Width - pad * 2;
        const TextFormatFlags lineFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                                          | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        // The title box stops S(80) short so it does not run into the percentage, which is
        // right-aligned on the same row.
        Theme.DrawText(g, Title, Theme.Semibold(11.5f), new Rectangle(pad, pad, w - Theme.S(80), Theme.S(24)), p.Text, lineFlags);
        Theme.DrawText(g, $"{percent:0}%", Theme.Semibold(11.5f), new Rectangle(pad, pad, w, Theme.S(24)), p.Accent,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        Theme.DrawText(g, step, Theme.Ui(10f), new Rectangle(pad, pad + Theme.S(28), w, Theme.S(22)), p.SubText, lineFlags);

        var track = new RectangleF(pad, pad + Theme.S(56), w, Theme.S(8));
        Theme.FillRound(g, p.Border, null, track, track.Height / 2);
        if (percent > 0)
            Theme.FillRound(g, p.Accent, null, new RectangleF(track.X, track.Y, Math.Max(track.Height, (float)(track.Width * percent / 100)), track.Height), track.Height / 2);

        Theme.DrawText(g, status, Theme.Semibold(9.5f), new Rectangle(pad, pad + Theme.S(68), w, Theme.S(20)),
            alert ? Theme.StatusColor(CheckStatus.Problem, p) : p.SubText, lineFlags);
    }
}
