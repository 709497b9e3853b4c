/*
 * Shows each usable drive as a card with a pie chart of used and free space. BuildAsync reads the
 * drives on a worker thread, then returns to the UI thread to build one DrivePieCard per drive, or
 * a single info banner when no drive qualifies. ReadDrives filters and labels the drives and puts
 * the system drive first. Each card keeps the DriveSpace it was given and draws everything from it
 * and the current theme in OnPaint, so it never rereads the drive.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

internal sealed class DriveSpaceView : LoadingPage
{
    protected override string LoadingText => "Measuring drive space…";

    protected override async Task<List<(Control, bool)>> BuildAsync()
    {
        // ReadDrives runs on the thread pool so the drive queries stay off the UI thread;
        // ConfigureAwait(true) resumes on the UI thread, which the control constructors below
        // need.
        var drives = await Task.Run(static () => ReadDrives()).ConfigureAwait(true);
        var blocks = new List<(Control, bool)>();

        if (drives.Count == 0)
        {
            blocks.Add((new Banner(BannerKind.Info, Glyphs.HardDrive,
                "No drives with space information were found."), false));
        }

        foreach (var drive in drives)
        {
            blocks.Add((new DrivePieCard(drive), true));
        }

        return blocks;
    }

    private static List<DriveSpace> ReadDrives()
    {
        // GetPathRoot reduces the system directory to its drive root, e.g. C:\Windows\System32
        // gives C:\, the same form as DriveInfo.Name, so the case-insensitive comparison below can
        // match the system drive; the fallback covers a null root.
        var systemRoot = Path.GetPathRoot(SystemInfo.SystemDirectory) ?? "C:\\";
        var drives = new List<DriveSpace>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Not-ready drives, such as a card reader with no card, are skipped. Properties
                // like TotalSize can throw for a drive that vanishes or refuses access; Add comes
                // last, so a throw skips only that drive and never leaves a partial entry.
                if (!drive.IsReady || drive.DriveType is DriveType.Unknown or DriveType.NoRootDirectory or DriveType.CDRom)
                {
                    continue;
                }

                string type = drive.DriveType switch
                {
                    DriveType.Fixed => "Internal drive",
                    DriveType.Removable => "Removable drive",
                    DriveType.Network => "Network drive",
                    DriveType.Ram => "RAM disk",
                    _ => drive.DriveType.ToString(),
                };

                drives.Add(new DriveSpace(
                    drive.Name,
                    drive.VolumeLabel,
                    drive.DriveFormat,
                    type,
                    drive.TotalSize,
                    drive.AvailableFreeSpace,
                    string.Equals(drive.Name, systemRoot, StringComparison.OrdinalIgnoreCase)));
            }
            catch
            {
                // A flaky drive shouldn't break the whole screen.
            }
        }

        // Sorting a bool descending puts true first, so the system drive leads and the rest follow
        // by name, e.g. C:\ (system), then D:\, then E:\.
        return drives.OrderByDescending(static d => d.IsSystem).ThenBy(static d => d.Name).ToList();
    }
}

/// <summary>A pie chart of used and free space, with the numbers next to it.</summary>
internal sealed class DrivePieCard : Control, IThemed
{
    private readonly DriveSpace drive;
    private readonly HoverAnimation hover;

    public DrivePieCard(DriveSpace drive)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        this.drive = drive;
        hover = new HoverAnimation(this);
        Height = Theme.S(250);
        AccessibleName = $"{drive.Name}: {SystemProbes.FormatBytes(drive.Used)} used, {SystemProbes.FormatBytes(drive.Free)} free of {SystemProbes.FormatBytes(drive.Total)}";
    }

    /// <summary>
    /// The card adopts the parent's background and returns it unchanged; OnPaint reads
    /// Theme.Current rather than this palette, so Invalidate is what picks up the new theme.
    /// </summary>
    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();
        return parentBackground;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hover.To(1f);
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hover.To(0f);
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.Current;
        var g = e.Graphics;
        g.Clear(BackColor);
        Theme.Prepare(g);

        var border = HoverAnimation.Blend(p.Border, p.Accent, hover.Value * 0.6f);
        Theme.FillRound(g, p.Surface, border, Theme.Inner(this), Theme.S(8));

        int pad = Theme.S(18);
        var title = drive.Name.TrimEnd('\\') + (drive.Label.Length > 0 ? "  " + drive.Label : "") + (drive.IsSystem ? "  (Windows)" : "");
        Theme.DrawText(g, Glyphs.HardDrive, Theme.Icon(13f), new Rectangle(pad, pad, Theme.S(26), Theme.S(26)), drive.IsLow ? Theme.StatusColor(CheckStatus.Problem, p) : p.Accent, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
        Theme.DrawText(g, title, Theme.Semibold(11.5f), new Rectangle(pad + Theme.S(32), pad, Width - pad * 2 - Theme.S(32), Theme.S(26)), p.Text, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

        // Pie on the left.
        int top = pad + Theme.S(40);
        // The pie is at most S(150) across but shrinks to fit the space left under the title when
        // the card is shorter.
        int diameter = Math.Min(Theme.S(150), Height - top - pad);
        var pieBox = new Rectangle(pad + Theme.S(4), top, diameter, diameter);
        var used = drive.IsLow ? Theme.StatusColor(CheckStatus.Problem, p) : p.Accent;
        var free = p.IsDark ? Color.FromArgb(46, 94, 62) : Color.FromArgb(178, 226, 193);
        using (var freeBrush = new SolidBrush(free))
        {
            // The free colour fills the whole circle first and the used slice is painted over it,
            // so no separate free slice is needed.
            g.FillEllipse(freeBrush, pieBox);
        }

        // Clamping keeps the sweep within 0 to 360 degrees even if UsedFraction falls outside 0 to
        // 1. Starting at -90 puts the slice's start at 12 o'clock, sweeping clockwise: 0.25 used
        // gives a 90-degree quarter from 12 to 3 o'clock. A zero sweep is skipped, so an empty
        // drive shows only the free colour.
        float sweep = (float)(360.0 * Math.Clamp(drive.UsedFraction, 0, 1));
        if (sweep > 0)
        {
            using var usedBrush = new SolidBrush(used);
            g.FillPie(usedBrush, pieBox, -90, sweep);
        }

        // Thin border around the whole pie.
        using (var ring = new Pen(p.Surface, Theme.S(2)))
        {
            g.DrawEllipse(ring, pieBox);
        }

        // Percent in the middle, on a small surface-colored disc so it reads on either half.
        var middleText = $"{drive.UsedFraction:P0}";
        var middleFont = Theme.Semibold(12f);
        var measured = TextRenderer.MeasureText(middleText, middleFont);
        // The disc is the measured text box centred on the pie, widened by S(6) on each side and
        // S(2) above and below; a radius of half its height rounds the ends, and alpha 225 lets
        // the slices show faintly through.
        var middleDisc = new Rectangle(pieBox.X + (pieBox.Width - measured.Width) / 2 - Theme.S(6), pieBox.Y + (pieBox.Height - measured.Height) / 2 - Theme.S(2), measured.Width + Theme.S(12), measured.Height + Theme.S(4));
        Theme.FillRound(g, Color.FromArgb(225, p.Surface), null, middleDisc, middleDisc.Height / 2f);
        Theme.DrawText(g, middleText, middleFont, middleDisc, p.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

        // Legend on the right.
        int x = pieBox.Right + Theme.S(26);
        int width = Width - x - pad;
        int y = top + Theme.S(4);

        // Each call draws one row at the current y and then moves y down by S(28), so rows stack
        // in call order; keys get a fixed S(70) column and the value takes the rest, never
        // narrower than 10 pixels.
        void Legend(Color? swatch, string key, string value, Color valueColor)
        {
            if (swatch is { } c)
            {
                Theme.FillRound(g, c, null, new RectangleF(x, y + Theme.S(6), Theme.S(12), Theme.S(12)), Theme.S(3));
            }

            int textX = x + (swatch is null ? 0 : Theme.S(20));
            Theme.DrawText(g, key, Theme.Ui(10f), new Rectangle(textX, y, Theme.S(70), Theme.S(24)), p.SubText, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            Theme.DrawText(g, value, Theme.Semibold(10.5f), new Rectangle(textX + Theme.S(70), y, Math.Max(10, width - Theme.S(90)), Theme.S(24)), valueColor, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            y += Theme.S(28);
        }

        Legend(used, "Used", $"{SystemProbes.FormatBytes(drive.Used)}  ({drive.UsedFraction:P0})", p.Text);
        // Free percent is derived as 1 minus UsedFraction, so 0.73 used shows 73% used and 27%
        // free; the free value takes the problem colour when the drive is low.
        Legend(free, "Free", $"{SystemProbes.FormatBytes(drive.Free)}  ({1 - drive.UsedFraction:P0})", drive.IsLow ? Theme.StatusColor(CheckStatus.Problem, p) : Theme.StatusColor(CheckStatus.Good, p));
        Legend(null, "Total", SystemProbes.FormatBytes(drive.Total), p.Text);
        Legend(null, "Type", drive.Type + ", " + drive.Format, p.SubText);

        // Drawn below the four legend rows, at the y they left behind.
        if (drive.IsLow)
        {
            Theme.DrawText(g, "Low on space — clean up soon", Theme.Semibold(9.5f), new Rectangle(x, y + Theme.S(2), width, Theme.S(22)), Theme.StatusColor(CheckStatus.Problem, p), TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }
}
