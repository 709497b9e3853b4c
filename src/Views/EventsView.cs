/*
 * Shows recent Critical and Error events two ways: a grid of grouped problems filled by LoadAsync
 * and ShowSummary, or a card list of the individual events behind one filter from
 * ShowFilteredAsync. Only one of the two is visible at a time, and ShowGrouped switches back. Both
 * reads run on the thread pool and resume on the UI thread, where a loading flag stops overlapping
 * summary reads and a generation counter discards filtered results that arrive after the user has
 * moved on. Theme changes recolour grid rows through ColorRows. EventCard paints a single event
 * and reports the height it needs for a given width.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>Critical and Error events from the Windows logs, grouped so repeats show as one line.</summary>
internal sealed class EventsView : UserControl, IThemed
{
    private readonly DataGridView grid = new() { Dock = DockStyle.Fill };
    private readonly RoundedButton refreshButton = new("Refresh event report", ButtonKind.Accent, Glyphs.Refresh);
    private readonly Label status = new() { AutoSize = true, Font = Theme.Semibold(10) };
    private readonly CardPanel gridCard = new()
    {
        Dock = DockStyle.Fill,
        Inset = Theme.S(8),
    };

    /// <summary>
    /// Holds the filtered event cards; it is shown in place of gridCard, never alongside it.
    /// </summary>
    private readonly CardStack filtered = new() { Visible = false };
    /// <summary>
    /// True while LoadAsync is reading, so a second call returns at once instead of starting
    /// another read.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Bumped by every ShowGrouped and ShowFilteredAsync call; a filtered read whose captured value
    /// no longer matches has been superseded and drops its result.
    /// </summary>
    private int filterGeneration;

    public bool HasData { get; private set; }

    public EventsView()
    {
        Dock = DockStyle.Fill;

        var top = new Panel { Dock = DockStyle.Top, Height = Theme.S(62) };
        refreshButton.Location = new Point(0, Theme.S(4));
        var x = refreshButton.Right + Theme.S(14);
        status.Location = new Point(x, Theme.S(2));
        status.Text = "Not read yet.";
        var note = new Label
        {
            Text = "System and Application logs • Critical and Error only • Last 7 days • Read-only, logs are never changed",
            Tag = "sub",
            AutoSize = true,
            Font = Theme.Ui(9.5f),
            Location = new Point(x, Theme.S(24)),
        };
        top.Controls.AddRange([refreshButton, status, note]);

        GridSetup.Configure(grid);
        Theme.AddColumn(grid, "Rank", "#", 20f);
        Theme.AddColumn(grid, "Level", "Level", 48f);
        Theme.AddColumn(grid, "Count", "Count", 40f);
        Theme.AddColumn(grid, "Latest", "Latest", 100f);
        Theme.AddColumn(grid, "Log", "Log", 64f);
        Theme.AddColumn(grid, "Source", "Source", 150f);
        Theme.AddColumn(grid, "EventId", "Event ID", 52f);
        Theme.AddColumn(grid, "Meaning", "What it means", 130f);
        Theme.AddColumn(grid, "Message", "Message", 400f);
        gridCard.Controls.Add(grid);

        // The Fill card is added before the Top panel; docking works through the collection from
        // the last control back, so the top strip takes its height first and the card fills what
        // remains.
        Controls.Add(gridCard);
        Controls.Add(filtered);
        Controls.Add(top);
        refreshButton.Click += async (_, _) =>
        {
            // ShowGrouped runs first, so the refreshed grid is on screen and any filtered read
            // still running is abandoned.
            ShowGrouped();
            await LoadAsync();
        };
    }

    /// <summary>Back to the grouped log summary.</summary>
    public void ShowGrouped()
    {
        filterGeneration++;
        filtered.Visible = false;
        gridCard.Visible = true;
    }

    /// <summary>Lists the individual events behind a finding, newest first, with Copy and Search online on each.</summary>
    public async Task ShowFilteredAsync(EventFilter filter)
    {
        // Example: opening filter A takes generation 1, and opening B before A returns takes 2; A
        // then finds 1 ≠ 2 and leaves B's cards alone. The same check guards the error banner.
        int generation = ++filterGeneration;
        gridCard.Visible = false;
        filtered.Visible = true;
        filtered.SetBlocks([
            (new Banner(BannerKind.Info, Glyphs.Refresh, "Reading the events…"), false),
        ], null);

        (List<EventEntry> Events, List<string> Notes) result;
        try
        {
            result = await Task.Run(() => EventLogScanner.ReadEvents(filter, 200)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            if (!IsDisposed && generation == filterGeneration)
            {
                filtered.SetBlocks([
                    (new Banner(BannerKind.Warning, Glyphs.Warning, "The events could not be read", [ex.Message]), false),
                ], null);
            }

            return;
        }

        // The view may have been closed, or another view chosen, while the read ran.
        if (IsDisposed || generation != filterGeneration)
        {
            return;
        }

        var events = result.Events;
        // Events with no advice count as not harmless.
        int harmless = events.Count(static e => e.Advice?.Harmless == true);
        var info = new List<string>
        {
            events.Count == 0
                ? "No matching events were found (they may have been cleared since the checkup)."
                : $"{events.Count} event(s), newest first. Read-only — the logs are not changed.",
        };
        if (harmless > 0)
        {
            info.Add($"{harmless} of them are marked \"Usually harmless\" — well-known Windows messages that don't need fixing.");
        }

        info.Add("Use Search online on an event to see what others found, or call us if one keeps coming back.");
        info.AddRange(result.Notes);

        var header = new Banner(BannerKind.Info, Glyphs.History, filter.Title, info);
        if (events.Count > 0)
        {
            // The text is built when the button is clicked, from each event's ToText with a blank
            // line between events. The button appears only when there is something to copy.
            header.AddButton(CopySupport.Button(
                () => string.Join("\r\n\r\n", events.Select(static e => e.ToText())),
                "Copy all", ButtonKind.Standard));
        }

        header.AddButton(ResultBlocks.Button("Show all errors", ButtonKind.Standard, Glyphs.Back, ShowGrouped));

        var blocks = new List<(Control, bool)> { (header, false) };
        blocks.AddRange(events.Select(static e => ((Control)new EventCard(e), false)));
        filtered.SetBlocks(blocks, null);
    }

    public async Task LoadAsync()
    {
        // A call during a read returns immediately without waiting, so it does not complete when
        // the running read does.
        if (loading)
        {
            return;
        }

        loading = true;
        refreshButton.Enabled = false;
        status.Text = "Reading Event Viewer logs…";

        try
        {
            // Reads the last 7 days off the UI thread; ConfigureAwait(true) resumes on the UI
            // thread so the grid and labels can be touched.
            var summary = await Task.Run(() => EventLogScanner.Read(7)).ConfigureAwait(true);
            if (!IsDisposed)
            {
                ShowSummary(summary);
            }
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                status.Text = "Could not read event logs: " + ex.Message;
            }
        }
        finally
        {
            // The finally block clears the flag even after a failure, so Refresh works again; the
            // button is re-enabled only while the view still exists.
            loading = false;
            if (!IsDisposed)
            {
                refreshButton.Enabled = true;
            }
        }
    }

    public void ShowSummary(EventLogSummary summary)
    {
        // Set even for an empty summary, because a read did complete.
        HasData = true;
        grid.SuspendLayout();
        grid.Rows.Clear();
        // Rank is 1-based and follows the order of summary.Problems.
        int rank = 0;
        foreach (var problem in summary.Problems)
        {
            int index = grid.Rows.Add(
                ++rank,
                problem.Level,
                problem.Count,
                EventLogSummary.FormatTime(problem.LatestTime),
                problem.Log,
                problem.Source,
                problem.EventId,
                problem.Advice?.Label ?? "",
                problem.Message);
            // The level goes in Tag so ColorRows can tell Critical rows apart on any later theme
            // change.
            grid.Rows[index].Tag = problem.Level;
            // Tooltips are added only when there is advice: Meaning shows the explanation, and
            // Message shows the label, the explanation and the full message.
            if (problem.Advice is { } advice)
            {
                grid.Rows[index].Cells["Meaning"].ToolTipText = advice.Text;
                grid.Rows[index].Cells["Message"].ToolTipText = $"{advice.Label}: {advice.Text}\r\n\r\n{problem.Message}";
            }
        }

        // New rows start with default styles, so they are coloured here with the current theme.
        ColorRows(Theme.Current);
        grid.ResumeLayout();
        var text = summary.Problems.Count == 0
            ? $"No Critical or Error events in the last {summary.Days} days."
            : $"{summary.TotalEvents} event(s) in {summary.Problems.Count} problem group(s) — Critical first, then most frequent.";
        if (summary.Notes.Count > 0)
        {
            text += "  " + string.Join("  ", summary.Notes);
        }

        status.Text = $"{text}  (Read {summary.ReadAt:t})";
    }

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        // Cell styles don't follow the theme on their own, so every row is restyled with the new
        // palette.
        ColorRows(palette);

        return parentBackground;
    }

    private void ColorRows(Palette p)
    {
        foreach (DataGridViewRow row in grid.Rows)
        {
            // A missing or non-string Tag counts as not Critical and gets the Error styling.
            bool critical = row.Tag as string == "Critical";
            row.DefaultCellStyle.BackColor = critical ? p.CriticalRow : p.Surface;
            row.DefaultCellStyle.ForeColor = p.Text;
            var levelStyle = row.Cells["Level"].Style;
            levelStyle.ForeColor = critical ? p.Danger : p.Caution;
            levelStyle.SelectionForeColor = p.SelectionText;
            levelStyle.Font = Theme.Semibold(10);
            var meaningStyle = row.Cells["Meaning"].Style;
            // This is an exact text match on the Meaning cell: only the label "Usually harmless"
            // gets the Good colour, and anything else, including an empty cell, gets SubText.
            meaningStyle.ForeColor = row.Cells["Meaning"].Value as string == "Usually harmless" ? p.Good : p.SubText;
            meaningStyle.Font = Theme.Semibold(9.5f);
        }
    }
}

/// <summary>One event, with what it means up front, Copy, and Search online.</summary>
internal sealed class EventCard : Control, IThemed, IHeightForWidth, ICopyText, IOwnCopyButton
{
    private readonly EventEntry entry;
    private readonly FlowLayoutPanel buttons = new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = false,
        Margin = Padding.Empty,
        Padding = Padding.Empty,
    };

    public EventCard(EventEntry entry)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        this.entry = entry;
        // The card is painted, so the accessible name gives its level, source and event ID in
        // words.
        AccessibleName = $"{entry.Level}: {entry.Source} event {entry.EventId}";

        var copy = CopySupport.Button(() => CopyText, "Copy", ButtonKind.Standard);

        var search = ResultBlocks.Button("Search online", ButtonKind.Standard, Glyphs.Globe,
            () => ShellLauncher.Open(entry.SearchUrl));

        foreach (var button in new RoundedButton[] { copy, search })
        {
            button.Margin = new Padding(0, 0, Theme.S(8), 0);
            buttons.Controls.Add(button);
        }

        Controls.Add(buttons);
    }

    public string CopyText => entry.ToText();

    private static int Pad => Theme.S(18);
    private bool Critical => entry.Level == "Critical";

    private string? AdviceLine =>
        entry.Advice is { } advice ? $"{advice.Label}: {advice.Text}" : null;

    /// <summary>
    /// This must mirror OnPaint's layout: Pad, then S(56) for the title and time lines, the advice
    /// plus S(8) when there is advice, the message plus S(10), then S(36) for the buttons and the
    /// bottom Pad. Both measure with the same fonts at Width minus two Pad, so changing one without
    /// the other clips the text or leaves a gap.
    /// </summary>
    public int PreferredHeightFor(int width)
    {
        int inner = width - Pad * 2;
        int height = Pad + Theme.S(56) + Theme.MeasureWrappedHeight(entry.Message, Theme.Ui(10), inner) + Theme.S(10);
        var advice = AdviceLine;
        if (advice is not null)
        {
            height += Theme.MeasureWrappedHeight(advice, Theme.Semibold(9.5f), inner) + Theme.S(8);
        }

        return height + Theme.S(36) + Pad;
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
        // Pins the buttons into the S(36) strip that PreferredHeightFor reserves above the bottom
        // Pad.
        buttons.Location = new Point(Pad, Height - Pad - Theme.S(36));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.Current;
        var g = e.Graphics;
        g.Clear(BackColor);
        Theme.Prepare(g);

        bool harmless = entry.Advice?.Harmless == true;
        // Harmless advice outranks the level: an Error with harmless advice gets Info colours and
        // a pill reading "Usually harmless". Otherwise Critical maps to Problem and anything else
        // to Warning.
        CheckStatus status = harmless ? CheckStatus.Info : (Critical ? CheckStatus.Problem : CheckStatus.Warning);
        var accent = Theme.StatusColor(status, p);

        Theme.FillRound(g, p.Surface, p.Border, Theme.Inner(this), Theme.S(8));
        // The left accent bar is inset S(14) from the top and bottom.
        Theme.FillRound(g, accent, null, new RectangleF(Theme.S(1), Theme.S(14), Theme.S(4), Height - Theme.S(28)), Theme.S(2));

        int pad = Pad;
        int w = Width - pad * 2;
        string label = harmless ? "Usually harmless" : entry.Level;
        int pillWidth = TextRenderer.MeasureText(label, Theme.Semibold(9)).Width + Theme.S(14);
        // The title leaves room for the pill plus S(12), so a long source is cut with an ellipsis
        // instead of running under the pill.
        Theme.DrawText(g, $"{entry.Source} — Event ID {entry.EventId}", Theme.Semibold(11.5f), new Rectangle(pad, pad, w - pillWidth - Theme.S(12), Theme.S(26)), p.Text, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        Theme.DrawPill(g, label, new Point(Width - pad - pillWidth, pad + Theme.S(2)), status, p);

        Theme.DrawText(g, $"{entry.Time:dddd, MMMM d, yyyy 'at' h:mm:ss tt}  •  {entry.Level}  •  {entry.Log} log", Theme.Ui(9.5f), new Rectangle(pad, pad + Theme.S(28), w, Theme.S(20)), p.SubText, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        int y = pad + Theme.S(56);
        const TextFormatFlags wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
        if (AdviceLine is { } advice)
        {
            int adviceHeight = Theme.MeasureWrappedHeight(advice, Theme.Semibold(9.5f), w);
            TextRenderer.DrawText(g, advice, Theme.Semibold(9.5f), new Rectangle(pad, y, w, adviceHeight), harmless ? p.Good : p.Caution, wrap);
            // The message starts below the advice when there is advice, otherwise directly at pad
            // + S(56).
            y += adviceHeight + Theme.S(8);
        }

        int messageHeight = Theme.MeasureWrappedHeight(entry.Message, Theme.Ui(10), w);
        TextRenderer.DrawText(g, entry.Message, Theme.Ui(10), new Rectangle(pad, y, w, messageHeight), p.Text, wrap);
    }
}
