/*
 * Runs the Wi-Fi scan off the UI thread and turns its result into page blocks. First comes a
 * banner that summarises the connection, the scan outcome and any permission problem. Next comes
 * one WifiGraphCard for each band that has channel advice. Last comes a table of every network.
 * Each graph card sorts its networks strongest first for the legend. It derives axis ticks from
 * the band, then paints header, advice, gridlines, one hill per network, channel labels and legend
 * in that order. The curves are clipped to the plot area, and the clip is restored before the axis
 * and legend are drawn.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>
/// Wi-Fi channel crowding, drawn instead of just described: for each band, a curve
/// per nearby network on its channel (taller = stronger signal), with the suggested
/// channel marked. Every network is listed in the table underneath.
/// </summary>
sealed class WifiView : LoadingPage
{
    protected override string LoadingText => "Scanning nearby Wi-Fi networks (about 5 seconds)…";

    protected override async Task<List<(Control Card, bool Grow)>> BuildAsync()
    {
        // Task.Run keeps the scan of about five seconds off the UI thread, while the loading page
        // shows LoadingText.
        var scan = await Task.Run(WifiScanner.Scan);
        var blocks = new List<(Control, bool)>();
        var notes = new List<string>();
        if (scan.Connection is { } c)
            notes.Add($"You're connected to \"{c.Ssid}\"" +
                      (c.Channel is { } ch ? $" on channel {ch} ({c.Band})" : "") +
                      $", signal {c.SignalPercent}%, {c.Authentication}.");
        // The banner is Good only when the scan reports no Problem. In that case it gives the
        // network count; otherwise the problem text takes that line and the banner becomes a
        // Warning.
        if (scan.Problem is null)
            notes.Add($"{scan.Networks.Count} network signal(s) found nearby. Each one is " +
                      "a curve below — taller means a stronger signal, and curves that sit " +
                      "on the same channel interfere with each other.");
        else notes.Add(scan.Problem);
        notes.Add("Advice only — this app never changes your router or Wi-Fi settings.");
        var banner = new Banner(scan.Problem is null ? BannerKind.Success : BannerKind.Warning,
            Glyphs.Network, "Wi-Fi channel check", notes);
        banner.AddButton(RefreshButton("Scan again"));
        // The extra button appears only when the scan flags missing location permission. It opens
        // the Windows location privacy page.
        if (scan.NeedsLocationPermission)
            banner.AddButton(ResultBlocks.Button("Open Location settings",
                ButtonKind.Accent, Glyphs.OpenExternal, () => ShellLauncher.Open("ms-settings:privacy-location")));
        blocks.Add((banner, false));

        string? ownSsid = scan.Connection?.Ssid;
        // A card is added only when the scanner produced advice for that band. Its networks are
        // chosen by an exact match on the band string, so the labels here must match what
        // WifiScanner writes.
        if (scan.Advice24 is { } advice24)
            blocks.Add((new WifiGraphCard("2.4 GHz", advice24,
                [.. scan.Networks.Where(n => n.Band == "2.4 GHz")], ownSsid), false));
        if (scan.Advice5 is { } advice5)
            blocks.Add((new WifiGraphCard("5 GHz", advice5,
                [.. scan.Networks.Where(n => n.Band == "5 GHz")], ownSsid), false));

        if (scan.Networks.Count > 0)
        {
            var grid = new DataGridView { Dock = DockStyle.Fill };
            GridSetup.Configure(grid);
            CopySupport.AttachGrid(grid);
            Theme.AddColumn(grid, "Name", "Network name", 180);
            Theme.AddColumn(grid, "Signal", "Signal", 60);
            Theme.AddColumn(grid, "Band", "Band", 60);
            Theme.AddColumn(grid, "Channel", "Channel", 60);
            Theme.AddColumn(grid, "Security", "Security", 110);
            // The "(yours)" mark compares names only. Every row with the connected network's SSID
            // gets it, for example several access points that share one name.
            foreach (var n in scan.Networks)
                grid.Rows.Add(n.Ssid + (n.Ssid == scan.Connection?.Ssid ? "  (yours)" : ""),
                              $"{n.Signal}%", n.Band, n.Channel, n.Security);
            var tableCard = new CardPanel
            {
                Title = "Nearby networks",
                Glyph = Glyphs.Network,
                Inset = Theme.S(10),
            };
            tableCard.Controls.Add(grid);
            // The card grows by Theme.S(36) for each network on top of a Theme.S(110) base, and is
            // capped at Theme.S(460) so a crowded scan does not push the page very long.
            tableCard.Height = Math.Min(Theme.S(460), Theme.S(110) + scan.Networks.Count * Theme.S(36));
            blocks.Add((tableCard, false));
        }
        return blocks;
    }
}

/// <summary>A filled-curve chart of nearby Wi-Fi networks by channel, for one band:
/// each network is a hill centred on its channel, tall for a strong signal, and the
/// suggested channel is ruled in green. The horizontal position is the channel, the
/// height is the signal — so "crowded" reads as "two hills on top of each other".</summary>
sealed class WifiGraphCard : Control, IThemed, IHeightForWidth
{
    private readonly string band;
    private readonly ChannelAdvice advice;
    private readonly List<WifiNetwork> networks;
    private readonly string? ownSsid;

    /// <summary>
    /// The channels worth drawing as axis labels. 2.4 GHz gets the 1-13 grid
    /// regardless of what was nearby. 5 GHz labels only the channels it actually
    /// found, widened to include the suggested and current ones.
    /// </summary>
    private readonly int[] ticks;

    public WifiGraphCard(string band, ChannelAdvice advice, List<WifiNetwork> networks, string? ownSsid)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        this.band = band;
        this.advice = advice;
        // Strongest first, so the legend lists them in that order.
        this.networks = [.. networks.OrderByDescending(n => n.Signal)];
        this.ownSsid = ownSsid;
        // The ticks depend on band, advice and the sorted networks, so they are built only after
        // all three fields are set.
        ticks = BuildTicks();
        AccessibleName = $"{band}: {networks.Count} networks. Best channel {advice.Best}. {advice.Advice}";
    }

    private int[] BuildTicks()
    {
        if (band.StartsWith("2.4", StringComparison.Ordinal))
            return [.. Enumerable.Range(1, 13)];
        // Only channels that are observed, plus the suggested and current ones.
        var set = new SortedSet<int>(advice.Channels.Select(c => c.Channel));
        foreach (var n in networks) set.Add(n.Channel);
        set.Add(advice.Best);
        if (advice.Current is { } current) set.Add(current);
        return set.Count > 0 ? [.. set] : [36, 40, 44, 48, 149, 153, 157, 161];
    }

    private static int Pad => Theme.S(18);
    private int HeaderHeight => Theme.S(36);
    private int AdviceHeight => Theme.S(40);
    /// <summary>
    /// The legend is one Theme.S(20) row per Rows() plus Theme.S(6), but never less than
    /// Theme.S(22) even when there are no networks.
    /// </summary>
    private int LegendHeight => Math.Max(Theme.S(22), Rows() * Theme.S(20) + Theme.S(6));
    private int AxisLabels => Theme.S(22);

    private int Rows()
    {
        int columns = ColumnsForLegend();
        // Ceiling division, capped at three rows. For example, 7 networks in 2 columns gives (7 +
        // 1) / 2 = 4, which is capped to 3 rows.
        return Math.Min(3, (networks.Count + columns - 1) / Math.Max(1, columns));
    }

    /// <summary>
    /// There is one legend column per full Theme.S(200) of width, kept between 1 and 4.
    /// </summary>
    private int ColumnsForLegend() => Math.Max(1, Math.Min(4, Width / Theme.S(200)));

    /// <summary>
    /// The plot height of Theme.S(170) is added to the fixed bands. The width argument is not used;
    /// the legend part comes from Rows(), which reads the control's current Width.
    /// </summary>
    public int PreferredHeightFor(int width) =>
        Pad + HeaderHeight + AdviceHeight + Theme.S(170) + AxisLabels + LegendHeight + Pad;

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();
        // BackColor stays the parent's colour so the rounded corners blend in, while the value
        // returned is Surface, the fill OnPaint gives the card itself.
        return palette.Surface;
    }

    /// <summary>Each network gets a stable colour from its name, except your own which
    /// is the accent colour — so it's easy to find your curve at a glance.</summary>
    private Color ColorFor(WifiNetwork n, Palette p)
    {
        if (n.Ssid == ownSsid) return p.Accent;
        int hash = 0;
        // BSSID is preferred so access points that share a name still get different colours; the
        // SSID is used only when the BSSID is empty.
        string key = n.Bssid.Length > 0 ? n.Bssid : n.Ssid;
        // The hash is a multiply-by-31 sum over the characters. For the key "ab": 0 * 31 + 97 =
        // 97, then 97 * 31 + 98 = 3105, and 3105 % 360 gives a hue of 225.
        foreach (char c in key) hash = hash * 31 + c;
        float hue = Math.Abs(hash) % 360;
        // Saturation is fixed at 0.62. Lightness is 0.62 on dark themes and 0.46 on light themes,
        // so the curves stay readable against either surface.
        return FromHsl(hue, 0.62, p.IsDark ? 0.62 : 0.46);
    }

    private static Color FromHsl(double h, double s, double l)
    {
        // Standard HSL-to-RGB: c is the chroma, x the second-largest component and m the lightness
        // offset. For h 225, s 0.62, l 0.46: c is 0.5704, x is 0.1426 and m is 0.1748.
        double c = (1 - Math.Abs(2 * l - 1)) * s;
        double x = c * (1 - Math.Abs(((h / 60) % 2) - 1));
        double m = l - c / 2;
        (double r, double g, double b) = h switch
        {
            < 60 => (c, x, 0d),
            < 120 => (x, c, 0d),
            < 180 => (0d, c, x),
            < 240 => (0d, x, c),
            < 300 => (x, 0d, c),
            _ => (c, 0d, x),
        };
        // Continuing that example, h 225 falls in the under-240 case, so (0, x, c) plus m, times
        // 255, truncates to RGB (44, 80, 190).
        return Color.FromArgb((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.Current;
        var g = e.Graphics;
        g.Clear(BackColor);
        Theme.Prepare(g);
        // The whole control is cleared to the parent's colour first, then the rounded Surface card
        // is filled inside it.
        Theme.FillRound(g, p.Surface, p.Border, Theme.Inner(this), Theme.S(8));

        int pad = Pad;
        int contentW = Width - pad * 2;

        // Header.
        Theme.DrawText(g, Glyphs.Network, Theme.Icon(13f),
            new Rectangle(pad, pad, Theme.S(26), Theme.S(26)), p.Accent, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // The title box is Theme.S(160) narrower than the content width to leave room for the
        // "Best" pill drawn at the right.
        Theme.DrawText(g, band + " networks", Theme.Semibold(11.5f),
            new Rectangle(pad + Theme.S(32), pad, contentW - Theme.S(160), Theme.S(26)), p.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        string bestText = $"Best: channel {advice.Best}";
        // The pill's width comes from the measured text plus Theme.S(14), so its right edge sits
        // exactly at the right padding.
        int bestWidth = TextRenderer.MeasureText(bestText, Theme.Semibold(9f)).Width + Theme.S(14);
        Theme.DrawPill(g, bestText, new Point(Width - pad - bestWidth, pad + Theme.S(2)),
            CheckStatus.Good, p);

        // Advice line.
        int y = pad + HeaderHeight;
        // The advice text turns warning-coloured when the current channel is not fine.
        TextRenderer.DrawText(g, advice.Advice, Theme.Ui(9.5f),
            new Rectangle(pad, y, contentW, AdviceHeight - Theme.S(6)),
            advice.CurrentIsFine ? p.SubText : Theme.StatusColor(CheckStatus.Warning, p),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        y += AdviceHeight;

        // Plot area.
        int left = pad + Theme.S(28);
        int right = Width - pad;
        int plotWidth = right - left;

        float X(double channel)
        {
            // Ticks are evenly spaced no matter how far apart their channel numbers are. A
            // channel's position is its tick index plus a linear fraction of the gap to the next
            // tick.
            if (ticks.Length == 1) return left + plotWidth / 2f;
            // Between labelled channels, interpolate along the whole axis rather than
            // pinning everything between two ticks into a sliver at the edge.
            if (channel <= ticks[0])
                return left + (float)(channel - ticks[0]) / Math.Max(1, ticks[1] - ticks[0])
                            * (plotWidth / (ticks.Length - 1f));
            // Channels at or beyond the last tick are pinned to the right edge.
            if (channel >= ticks[^1]) return right;
            for (int i = 0; i < ticks.Length - 1; i++)
                if (channel <= ticks[i + 1])
                {
                    // For example, with ticks 36, 44 and 149, channel 100 lands at index 1 with
                    // fraction 56 / 105 ≈ 0.53, which is about 1.53 tick steps from the left.
                    double fraction = (channel - ticks[i]) / (ticks[i + 1] - ticks[i]);
                    return left + (float)(i + fraction) * (plotWidth / (ticks.Length - 1f));
                }
            return right;
        }

        int plotTop = y;
        int plotBottom = y + Theme.S(170);
        int chartHeight = plotBottom - plotTop;

        // Gridlines at 25% steps, with a label at each.
        using (var grid = new Pen(HoverAnimation.Blend(p.Border, p.Surface, 0.25f), 1))
            for (int v = 0; v <= 100; v += 25)
            {
                // Gridlines sit at 0, 25, 50, 75 and 100 percent of the chart height measured up
                // from the baseline; the ends are labelled Weak and Strong.
                float gy = plotBottom - chartHeight * v / 100f;
                g.DrawLine(grid, left, gy, right, gy);
                Theme.DrawText(g, v == 100 ? "Strong" : v == 0 ? "Weak" : $"{v}",
                    Theme.Ui(8f), new Rectangle(pad - Theme.S(2), (int)gy - Theme.S(9), Theme.S(28), Theme.S(16)),
                    p.SubText, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

        // channelStep is the pixel distance between adjacent ticks, the same spacing X uses. With
        // one tick it is the whole plot width.
        float channelStep = ticks.Length > 1 ? plotWidth / (ticks.Length - 1f) : plotWidth;
        // On the 1–13 grid a 2.4 GHz hill reaches two ticks to each side, so a hill on channel 6
        // touches the baseline at channels 4 and 8. A 5 GHz hill spans 1.8 steps.
        float halfWidth = band.StartsWith("2.4", StringComparison.Ordinal)
            ? channelStep * 2f            // 2.4 GHz channels overlap ~5 neighbours
            : channelStep * 0.9f;

        // The suggested channel, as a dashed line.
        float bestX = X(advice.Best);
        // The suggested-channel line is drawn before the curves, so the hills paint over it.
        using (var best = new Pen(Theme.StatusColor(CheckStatus.Good, p), Theme.S(2)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            g.DrawLine(best, bestX, plotTop, bestX, plotBottom);

        // Curve paths are clipped to the plot area so a network sitting near the top
        // never spills over the advice line or the card's header.
        using var priorClip = g.Clip;
        // The clip reaches Theme.S(2) above plotTop so the stroke on a 100% peak is not cut flat.
        g.SetClip(new RectangleF(left, plotTop - Theme.S(2), plotWidth, chartHeight + Theme.S(2)));

        // The weakest network is drawn first, so stronger hills and their names end up on top. The
        // legend below uses the constructor's strongest-first order instead.
        foreach (var n in networks.OrderBy(x => x.Signal))
        {
            float cx = X(n.Channel);
            // The signal is clamped to at least 3%, so even a 0% network shows a visible hill. A
            // 50% signal peaks halfway up the chart.
            float peakY = plotBottom - chartHeight * Math.Clamp(n.Signal, 3, 100) / 100f;
            bool own = n.Ssid == ownSsid;
            Color color = ColorFor(n, p);

            // A raised-cosine curve sampled into a polygon, closed along the baseline.
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            var points = new List<PointF> { new(cx - halfWidth, plotBottom) };
            const int steps = 24;
            for (int i = 0; i <= steps; i++)
            {
                float t = -1f + 2f * i / steps;                 // -1..1 across the hill
                // The rise is cos² of tπ/2: 1 at the centre and 0 at t = ±1. At t = 0.5 it is 0.5,
                // so the hill is at half height halfway out.
                float rise = (float)Math.Pow(Math.Cos(t * Math.PI / 2), 2);
                float px = cx + t * halfWidth;
                float py = plotBottom - (plotBottom - peakY) * rise;
                points.Add(new PointF(px, py));
            }
            points.Add(new PointF(cx + halfWidth, plotBottom));
            path.AddPolygon([.. points]);

            using (var fill = new SolidBrush(Color.FromArgb(own ? 70 : 38, color)))
                g.FillPath(fill, path);
            using (var line = new Pen(color, own ? Theme.S(3) : Theme.S(2)) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
                g.DrawLines(line, [.. points.Skip(1).Take(points.Count - 2)]);

            // Name at the peak, so each curve is identifiable without leaning on the legend.
            string name = own ? n.Ssid + " (yours)" : n.Ssid;
            // The width is always measured in the semibold font, even when the regular font is
            // drawn. The box therefore fits the wider text and the name stays centred on the peak.
            int nameWidth = TextRenderer.MeasureText(name, Theme.Semibold(8.5f)).Width;
            Theme.DrawText(g, name, own ? Theme.Semibold(8.5f) : Theme.Ui(8.5f),
                new Rectangle((int)(cx - nameWidth / 2 - Theme.S(2)), (int)peakY - Theme.S(18), nameWidth + Theme.S(4), Theme.S(16)),
                own ? p.Accent : color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        g.Clip = priorClip;

        // Baseline and channel labels.
        using (var axis = new Pen(p.Border, 1))
            g.DrawLine(axis, left, plotBottom, right, plotBottom);
        for (int i = 0; i < ticks.Length; i++)
        {
            // Tick positions use the same index × channelStep spacing as X, so each label sits
            // under its hill.
            float tx = left + (ticks.Length > 1 ? i * channelStep : plotWidth / 2f);
            bool isBest = ticks[i] == advice.Best;
            bool isCurrent = ticks[i] == advice.Current;
            // A tick that is both the best and the current channel takes the green "best" colour.
            Theme.DrawText(g, ticks[i].ToString(), isBest || isCurrent ? Theme.Semibold(8.5f) : Theme.Ui(8.5f),
                new Rectangle((int)tx - Theme.S(16), plotBottom + Theme.S(3), Theme.S(32), Theme.S(16)),
                isBest ? Theme.StatusColor(CheckStatus.Good, p) : isCurrent ? p.Accent : p.SubText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
        Theme.DrawText(g, "Channel", Theme.Ui(8.5f),
            new Rectangle(left, plotBottom + AxisLabels - Theme.S(2), plotWidth, Theme.S(16)), p.SubText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

        // Legend, wrapped in columns under the plot.
        int legendY = plotBottom + AxisLabels + Theme.S(6);
        int columns = ColumnsForLegend();
        // The content width is split into equal columns, and each legend label is clipped with an
        // ellipsis to its column.
        int columnWidth = contentW / columns;
        // At most three rows fill, matching the cap in Rows(). Networks past columns × 3 are left
        // out of the legend but still appear in the table.
        for (int i = 0; i < networks.Count && i < columns * 3; i++)
        {
            var n = networks[i];
            int col = i % columns, row = i / columns;
            int lx = pad + col * columnWidth;
            int ly = legendY + row * Theme.S(20);
            // The swatch uses the same ColorFor as the curve, so the legend matches the plot.
            Color color = ColorFor(n, p);
            Theme.FillRound(g, color, default, new RectangleF(lx, ly + Theme.S(4), Theme.S(10), Theme.S(10)), Theme.S(2));
            string label = $"{(n.Ssid == ownSsid ? n.Ssid + " (yours)" : n.Ssid)} · ch {n.Channel} · {n.Signal}%";
            Theme.DrawText(g, label, n.Ssid == ownSsid ? Theme.Semibold(8.5f) : Theme.Ui(8.5f),
                new Rectangle(lx + Theme.S(16), ly, columnWidth - Theme.S(20), Theme.S(18)),
                n.Ssid == ownSsid ? p.Accent : p.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }
    }
}
