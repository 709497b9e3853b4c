/*
 * Shows live temperature readings as a stack of cards, one per sensor, refreshed by a 3-second
 * timer between Start and Stop. Each tick reads a snapshot on a worker thread. Disks are read only
 * every third pass, and the known disk sensors are carried forward in between. Show keeps a
 * TemperatureCard per sensor id and feeds it each reading. It rebuilds the stack only when the set
 * of sensors or the notes change; otherwise the existing cards just repaint. Each card keeps up to
 * 60 past readings and draws them as a line chart scaled against the sensor's warning and critical
 * limits.
 */
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>Live temperatures — one card per sensor, graded against that device's own limits.</summary>
internal sealed class TemperatureView : CardStack, ILivePage
{
    /// <summary>
    /// Set while a read is in flight, so a tick that arrives meanwhile is dropped instead of
    /// starting a second read.
    /// </summary>
    private bool refreshing;
    private int ticks;
    /// <summary>
    /// Signature of the last built layout: the sensor ids, then '#', then the notes. It is empty
    /// until the first Show.
    /// </summary>
    private string layoutKey = "";
    private readonly Dictionary<string, TemperatureCard> cards = new();
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 3_000 };
    /// <summary>
    /// Notes shown in the banner. They are kept across passes that bring none.
    /// </summary>
    private List<string> lastNotes = new();

    public TemperatureView()
    {
        timer.Tick += async (_, _) => await RefreshAsync();
        Disposed += (_, _) => timer.Dispose();

        SetBlocks([(new Banner(BannerKind.Info, Glyphs.Temperature, "Reading temperatures…"), false)]);
    }

    /// <summary>
    /// Refreshes immediately rather than waiting 3 seconds for the first tick. The call isn't
    /// awaited.
    /// </summary>
    public void Start() { timer.Start(); _ = RefreshAsync(); }

    public void Stop() => timer.Stop();

    private async Task RefreshAsync()
    {
        if (refreshing)
        {
            return;
        }

        refreshing = true;

        try
        {
            // Post-increment, so the first refresh (ticks 0) includes disks and then every third
            // one does. At the 3-second interval that reads disks about every 9 seconds.
            var includeDisks = ticks++ % 3 == 0;
            var snapshot = await Task.Run(() => TemperatureReader.Read(includeDisks));

            if (IsDisposed)
            {
                return;
            }

            var sensors = snapshot.Sensors.ToList();

            // On the quick pass, keep showing the disks we already know about.
            if (!includeDisks)
            {
                // Re-adding the last disk readings keeps those cards from being dropped as stale
                // in Show.
                sensors.AddRange(cards.Values.Where(c => c.Sensor.Kind == SensorKind.Disk).Select(c => c.Sensor));
            }

            // On quick passes, any note containing "Drive" (ordinal, case-sensitive) is left out, and
            // the drive notes of the last full pass are kept, as the disk cards are.
            var notes = snapshot.Notes.Where(n => includeDisks || !n.Contains("Drive", StringComparison.Ordinal)).ToList();
            if (!includeDisks) notes.AddRange(lastNotes.Where(n => Regex.IsMatch(n, @"\bdrives?\b", RegexOptions.IgnoreCase)));
            Show(sensors, notes);
        }
        catch (Exception exception)
        {
            // The whole stack is replaced with a single warning banner, unless the view was
            // disposed during the read. The cards are kept, and the layout is forgotten so the
            // next good read shows them again.
            if (!IsDisposed)
            {
                SetBlocks([(new Banner(BannerKind.Warning, Glyphs.Warning, "Temperatures could not be read", [exception.Message]), false)], cards.Values);
                layoutKey = "";
            }
        }
        finally
        {
            refreshing = false;
        }
    }

    private void Show(List<TemperatureSensor> sensors, List<string> notes)
    {
        // An empty note list on a later pass keeps the previous notes. The first call (empty
        // layoutKey) always takes them.
        if (notes.Count > 0 || layoutKey.Length == 0)
        {
            lastNotes = notes;
        }

        // Example: sensors "a" and "b" with one note "n" give "a|b#n". A new sensor or a changed
        // note changes the key and forces a rebuild.
        var key = string.Join("|", sensors.Select(s => s.Id)) + "#" + string.Join("|", lastNotes);

        foreach (var sensor in sensors)
        {
            if (!cards.TryGetValue(sensor.Id, out var card))
            {
                // Cards are created once per id and reused across refreshes, so their history
                // survives.
                cards[sensor.Id] = card = new TemperatureCard();
            }

            // Every card is updated before the key comparison, so values refresh even when the
            // layout doesn't change.
            card.Update(sensor);
        }

        if (key == layoutKey)
        {
            return;
        }

        layoutKey = key;

        // ToList copies the ids first, because removing from the dictionary while enumerating its
        // keys would throw.
        foreach (var stale in cards.Keys.Except(sensors.Select(s => s.Id)).ToList())
        {
            cards.Remove(stale);
        }

        var lines = new List<string> { "Refreshes every 3 seconds while this page is open. Green is normal, yellow is warm, red is hot." };
        lines.AddRange(lastNotes);

        var banner = new Banner(sensors.Count == 0 ? BannerKind.Info : BannerKind.Success, Glyphs.Temperature, sensors.Count == 0 ? "This PC isn't sharing any temperatures with Windows" : "Live temperatures — read-only", lines);

        if (!Elevation.IsAdministrator)
        {
            banner.AddButton(ResultBlocks.Button("Restart as administrator", ButtonKind.Accent, Glyphs.Defender, () => Elevation.RestartAsAdministrator(FindForm())));
        }

        var sections = new List<(Control Control, bool Grow)> { (banner, false) };
        var ordered = new List<Control>();

        // Display order is by kind, then by name, independent of the order the reader returned.
        foreach (var sensor in sensors.OrderBy(s => s.Kind).ThenBy(s => s.Name))
        {
            sections.Add((cards[sensor.Id], true));
            ordered.Add(cards[sensor.Id]);
        }

        SetBlocks(sections, ordered);
    }
}

/// <summary>One temperature, updating in place as fresh readings arrive.</summary>
internal sealed class TemperatureCard : Control, IThemed
{
    /// <summary>
    /// Placeholder until the first Update, so painting never reads a null sensor.
    /// </summary>
    public TemperatureSensor Sensor { get; private set; } = new("", "", SensorKind.Other, 0, "", false);

    private readonly List<double> history = new();

    public TemperatureCard()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = Theme.S(170);
    }

    public void Update(TemperatureSensor sensor)
    {
        Sensor = sensor;
        history.Add(sensor.Celsius);

        // Keeps only the latest 60 readings. At one reading per 3-second refresh that is about
        // three minutes.
        if (history.Count > 60)
        {
            history.RemoveAt(0);
        }

        AccessibleName = $"{sensor.Name}: {sensor.Celsius:0} degrees Celsius, {sensor.StatusWord}";
        Invalidate();
    }

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();

        return parentBackground;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var palette = Theme.Current;
        var g = e.Graphics;
        g.Clear(BackColor);
        Theme.Prepare(g);

        var accent = Theme.StatusColor(Sensor.Status, palette);
        Theme.FillRound(g, palette.Surface, palette.Border, Theme.Inner(this), Theme.S(8));
        Theme.FillRound(g, accent, null, new RectangleF(Theme.S(1), Theme.S(16), Theme.S(4), Height - Theme.S(32)), Theme.S(2));

        var padding = Theme.S(18);

        Theme.DrawText(g, Sensor.Kind switch { SensorKind.Gpu => Glyphs.Display, SensorKind.Disk => Glyphs.HardDrive, _ => Glyphs.Processor }, Theme.Icon(13), new Rectangle(padding, padding, Theme.S(26), Theme.S(26)), palette.Accent, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);

        var statusWord = Sensor.StatusWord;
        // The pill's width is measured first so the name box can stop short of it.
        var pillWidth = TextRenderer.MeasureText(statusWord, Theme.Semibold(9)).Width + Theme.S(14);
        Theme.DrawText(g, Sensor.Name, Theme.Semibold(11), new Rectangle(padding + Theme.S(32), padding, Width - padding * 2 - Theme.S(40) - pillWidth, Theme.S(26)), palette.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        Theme.DrawPill(g, statusWord, new Point(Width - padding - pillWidth, padding + Theme.S(2)), Sensor.Status, palette);

        var bigArea = new Rectangle(padding, padding + Theme.S(34), Theme.S(150), Theme.S(60));
        Theme.DrawText(g, $"{Sensor.Celsius:0}°C", Theme.Display(30), bigArea, accent, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

        var (warning, critical) = Sensor.Limits;
        Theme.DrawText(g, history.Count > 1
            ? $"Low {history.Min():0}° • High {history.Max():0}° • Warm from {warning:0}°, hot from {critical:0}°"
            : $"Warm from {warning:0}°C, hot from {critical:0}°C", Theme.Ui(9), new Rectangle(padding, Height - padding - Theme.S(36), Width - padding * 2, Theme.S(18)), palette.SubText, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        Theme.DrawText(g, Sensor.Source, Theme.Ui(9), new Rectangle(padding, Height - padding - Theme.S(18), Width - padding * 2, Theme.S(18)), palette.SubText, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        var chart = new RectangleF(bigArea.Right + Theme.S(12), padding + Theme.S(40), Width - bigArea.Right - Theme.S(12) - padding, Theme.S(52));

        // DrawLines needs at least two points, and the chart needs a usable width. Narrow cards
        // and first readings show only the numbers.
        if (chart.Width < Theme.S(40) || history.Count < 2)
        {
            return;
        }

        // The scale always spans at least from 25 below the warning limit to 2 above the critical
        // one. Example: warning 80, critical 95 and readings 40–60 give a scale of 40 to 97, so a
        // reading of 60 sits (60−40)/57 ≈ 35% up the chart.
        var scaleMin = Math.Min(history.Min(), warning - 25);
        var scaleMax = Math.Max(history.Max(), critical) + 2;
        // X spreads the readings evenly from the left edge to the right edge. Y rises from the
        // bottom by the reading's fraction of the scale.
        PointF ChartPoint(int index) => new(chart.X + chart.Width * index / Math.Max(1, history.Count - 1), chart.Bottom - (float)((history[index] - scaleMin) / (scaleMax - scaleMin)) * chart.Height);

        using (var pen = new Pen(Color.FromArgb(90, Theme.StatusColor(CheckStatus.Warning, palette)), 1f) { DashStyle = DashStyle.Dash })
        {
            // The dashed marker shows where the warning limit falls on the same scale.
            var marker = chart.Bottom - (float)((warning - scaleMin) / (scaleMax - scaleMin)) * chart.Height;
            g.DrawLine(pen, chart.X, marker, chart.Right, marker);
        }

        var points = Enumerable.Range(0, history.Count).Select(i => ChartPoint(i)).ToArray();

        using var linePen = new Pen(accent, Theme.S(2)) { LineJoin = LineJoin.Round };
        g.DrawLines(linePen, points);
        using var brush = new SolidBrush(accent);
        // A dot marks the latest reading at the right end of the line.
        var last = points[^1];
        g.FillEllipse(brush, last.X - Theme.S(3), last.Y - Theme.S(3), Theme.S(6), Theme.S(6));
    }
}
