/*
 * Hosts the full hardware test screen and the read-only detail pages for hardware and disk health.
 * HardwareTestView runs HardwareTestEngine on a worker thread. Progress reports come back on the
 * UI thread and drive the motherboard highlight, the painted StageList and the step label; a
 * finished report then becomes a banner plus one card per part. LoadingPage supplies a shared
 * load-then-show flow with a loader card and an error banner. HardwareView and DiskHealthView
 * implement its BuildAsync to turn hardware sections and per-drive readings into InfoCards with
 * toned rows and bars.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>
/// The full hardware test: animated motherboard on the left, stage checklist on the right, and —
/// once finished — every part listed with what was checked and what problems were found.
/// </summary>
internal sealed class HardwareTestView : UserControl
{
    /// <summary>
    /// Supplies the actions behind the result banner's buttons, so this view never exports or dials
    /// anything itself.
    /// </summary>
    private readonly AppCommands commands;
    private readonly Panel runPanel = new() { Dock = DockStyle.Fill };
    private readonly CardStack resultsStack = new() { Visible = false };
    private readonly Label stepLabel = new() { AutoSize = true, Font = Theme.Semibold(10.5f), Tag = "accent" };
    /// <summary>
    /// Progress runs on a 0–1000 scale so tenths of a percent still move the line.
    /// </summary>
    private readonly ProgressLine progress = new() { Maximum = 1000 };
    private readonly CardPanel boardCard = new() { Inset = Theme.S(12) };
    private readonly MotherboardIllustration board = new() { Dock = DockStyle.Fill };
    private readonly StageList stages = new();
    private readonly RoundedButton stopButton = new("Stop test", ButtonKind.Standard, Glyphs.Back);

    /// <summary>
    /// Non-null only while a run is in progress. IsRunning and the re-entry guard in RunAsync both
    /// read it.
    /// </summary>
    private CancellationTokenSource? cancel;

    public HardwareTestView(AppCommands commands)
    {
        this.commands = commands;
        Dock = DockStyle.Fill;

        boardCard.Controls.Add(board);
        runPanel.Controls.AddRange([stepLabel, progress, boardCard, stages, stopButton]);
        runPanel.Layout += (_, _) => LayoutRun();
        Controls.Add(runPanel);
        Controls.Add(resultsStack);

        // Disables the button at once so repeated clicks do nothing while the engine finishes its
        // current step. With no run active, cancel is null and the click does nothing.
        stopButton.Click += (_, _) =>
        {
            stopButton.Enabled = false;
            stopButton.Text = "Stopping…";
            cancel?.Cancel();
        };
    }

    public bool IsRunning => cancel is not null;

    public async Task RunAsync()
    {
        // A second call while a test is running returns immediately instead of starting a parallel
        // run.
        if (cancel is not null) return;
        cancel = new CancellationTokenSource();
        board.Reset();
        stages.Reset();
        resultsStack.Visible = false;
        runPanel.Visible = true;
        stopButton.Enabled = true;
        stopButton.Text = "Stop test";
        stepLabel.Text = "Starting the full hardware test…";
        LayoutRun();

        // Remembers the last stage reported so the board's checking highlight moves only when the
        // stage index changes, not on every detail update.
        var lastStage = -1;
        // Progress<T> is created here on the UI thread, so its callback is posted back to that
        // thread and can touch controls directly.
        var reporter = new Progress<HardwareTestProgress>(p =>
        {
            // Reports can still arrive after the view is closed, so they are ignored once the
            // control is disposed.
            if (IsDisposed) return;
            // Maps percent onto the 0–1000 bar, e.g. 42.5% becomes 425.
            progress.Value = (int)(p.Percent * 10);
            // A completion report only records the stage's outcome on the board and the list. It
            // leaves the step label showing the last running stage.
            if (p.Completed is { } done)
            {
                board.SetResult(done.Part, done.Status);
                stages.SetResult(p.Stage, done);
                return;
            }
            if (p.Stage != lastStage)
            {
                lastStage = p.Stage;
                board.SetChecking(p.Part);
            }
            stepLabel.Text = $"Test {p.Stage + 1} of {p.Total}: {p.Title}";
            stages.SetRunning(p.Stage, p.Detail);
        });

        try
        {
            var token = cancel.Token;
            // The engine runs off the UI thread and receives the token, so Stop can end it early.
            var report = await Task.Run(() => HardwareTestEngine.Run(reporter, token));
            // The await may resume after the view was closed, so nothing is shown and no event is
            // raised in that case.
            if (IsDisposed) return;
            board.ClearHighlight();
            ShowResults(report);
            // Raised for any report the engine returns, including one flagged as cancelled.
            Completed?.Invoke(report);
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
                MessageBox.Show(FindForm(), "The hardware test could not finish: " + ex.Message, "Northwind PC Checker");
        }
        finally
        {
            cancel.Dispose();
            cancel = null;
        }
    }

    /// <summary>Raised when a full run reaches its results screen.</summary>
    public event Action<HardwareTestReport>? Completed;

    /// <summary>
    /// Depends only on the report passed in, so it can display a report without a run in progress.
    /// It replaces the run panel with the results stack.
    /// </summary>
    public void ShowResults(HardwareTestReport report)
    {
        var issues = report.Issues.ToList();
        var blocks = new List<(Control Card, bool Grow)>();

        // Any issue gives a warning banner that lists each issue as "Title: Summary". With none, a
        // stopped run gets a neutral banner and a completed run gets a good one.
        var banner = issues.Count > 0
            ? new Banner(BannerKind.Warning, Glyphs.Warning,
                (report.Cancelled ? "Stopped early. " : "") + "We found some issues. Northwind Tech Help can fix this for you — call 555-555-0142.",
                issues.Select(i => i.Title + ": " + i.Summary))
            : new Banner(report.Cancelled ? BannerKind.Info : BannerKind.Success, Glyphs.Completed,
                report.Cancelled ? "Hardware test stopped early" : "All hardware passed",
                [$"Took {report.Duration.TotalMinutes:0.0} minutes. Nothing on this PC was changed — the temporary speed-test file was deleted.",
                "Something still not right? Northwind Tech Help can help — call 555-555-0142."]);
        // The call button is emphasised only when issues were found.
        banner.AddButton(ResultBlocks.Button("Call us 555-555-0142", issues.Count > 0 ? ButtonKind.Accent : ButtonKind.Subtle, Glyphs.Phone, commands.CallUs));
        banner.AddButton(ResultBlocks.Button("Export PDF report", ButtonKind.Standard, Glyphs.Pdf, commands.ExportPdf));
        banner.AddButton(ResultBlocks.Button("Save as text", ButtonKind.Subtle, Glyphs.Save, commands.SaveText));
        banner.AddButton(CopySupport.Button(report.ToText, "Copy report", ButtonKind.Subtle));
        banner.AddButton(ResultBlocks.Button("Run again", ButtonKind.Subtle, Glyphs.Refresh, commands.HardwareTest));
        blocks.Add((banner, false));

        // Skipped checks get no card. Every other result gets one card, with its status row and up
        // to eight detail lines.
        foreach (var result in report.Results.Where(r => r.Status != CheckStatus.Skipped))
        {
            var card = new InfoCard(result.Title, GlyphFor(result.Part)) { GlyphTone = ToneFor(result.Status) };
            card.Rows.Add(new InfoRow(Theme.StatusLabel(result.Status), result.Summary, ToneFor(result.Status)));
            foreach (var detail in result.Details.Take(8))
                card.ListItems.Add((detail, Tone.Normal));
            card.Footnote = result.Explanation;
            blocks.Add((card, true));
        }

        resultsStack.SetBlocks(blocks, null);
        runPanel.Visible = false;
        resultsStack.Visible = true;
    }

    /// <summary>
    /// Statuses other than Good, Warning and Problem, such as Skipped, get the muted tone.
    /// </summary>
    private static Tone ToneFor(CheckStatus status) => status switch
    {
        CheckStatus.Good => Tone.Good,
        CheckStatus.Warning => Tone.Caution,
        CheckStatus.Problem => Tone.Danger,
        _ => Tone.Muted
    };

    /// <summary>A glyph that matches the card's theme — each test is a different part of a computer.</summary>
    private static string GlyphFor(PcPart part) => part switch
    {
        PcPart.Processor => Glyphs.Processor,
        PcPart.Memory => Glyphs.Memory,
        PcPart.Storage or PcPart.DiskHealth => Glyphs.HardDrive,
        PcPart.Graphics => Glyphs.Display,
        PcPart.Battery => Glyphs.Battery,
        PcPart.Cooling => Glyphs.Temperature,
        PcPart.Devices => Glyphs.Devices,
        _ => Glyphs.Info
    };

    /// <summary>
    /// Lays out the run screen by hand: step label and progress line on top, board card on the
    /// left, stage list on the right, stop button at the bottom.
    /// </summary>
    private void LayoutRun()
    {
        var width = runPanel.ClientSize.Width;
        var height = runPanel.ClientSize.Height;
        // Skips layout while the panel has no size, for example before it is first shown.
        if (width <= 0 || height <= 0) return;

        var gap = Theme.S(16);
        stepLabel.Location = new Point(0, 0);
        progress.Bounds = new Rectangle(0, Theme.S(28), width, Theme.S(5));

        var top = Theme.S(46);
        // The cards fill from top down to one gap above the stop button.
        var boardHeight = height - stopButton.Height - gap;
        // The board takes 56% of the width. At a width of 1000 it is 560 wide and the stage list
        // starts at 560 plus the gap.
        var boardWidth = (int)(width * 0.56);
        boardCard.Bounds = new Rectangle(0, top, boardWidth, boardHeight - top);
        stages.Bounds = new Rectangle(boardWidth + gap, top, width - boardWidth - gap, boardHeight - top);
        stopButton.Location = new Point(0, height - stopButton.Height);
    }

    /// <summary>The test stages as one calm column with a dot, a name and its outcome.</summary>
    private sealed class StageList : Control, IThemed
    {
        private const TextFormatFlags LineFlags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

        /// <summary>
        /// One slot per engine stage, so every stage index reported by the engine must be below
        /// HardwareTestEngine.Stages.Count.
        /// </summary>
        private readonly CheckResult?[] results = new CheckResult?[HardwareTestEngine.Stages.Count];
        private int running = -1;
        private string detail = "";

        /// <summary>
        /// Double-buffered user painting, with a full repaint on resize, because the whole list is
        /// drawn in OnPaint.
        /// </summary>
        public StageList() => SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

        public void Reset()
        {
            Array.Clear(results, 0, results.Length);
            running = -1;
            detail = "";
            Invalidate();
        }

        public void SetRunning(int stage, string text)
        {
            running = stage;
            detail = text;
            // Exposes the running stage and its detail as the accessible name, since the painted
            // text is not available to screen readers.
            AccessibleName = HardwareTestEngine.Stages[stage].Title + ": " + text;
            Invalidate();
        }

        public void SetResult(int stage, CheckResult result)
        {
            results[stage] = result;
            // A stage that has a result is no longer drawn as running.
            if (running == stage) running = -1;
            Invalidate();
        }

        /// <summary>
        /// Takes on the parent's background so the corners around its rounded surface blend in,
        /// then repaints.
        /// </summary>
        public Color ApplyTheme(Palette palette, Color parentBackground)
        {
            BackColor = parentBackground;
            Invalidate();
            return parentBackground;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var pal = Theme.Current;
            var g = e.Graphics;
            g.Clear(BackColor);
            Theme.Prepare(g);
            Theme.FillRound(g, pal.Surface, pal.Border, Theme.Inner(this), Theme.S(10));

            var pad = Theme.S(20);
            var y = pad;
            Theme.DrawText(g, "Full hardware test", Theme.Semibold(13f), new Rectangle(pad, y, Width - pad * 2, Theme.S(28)), pal.Text, LineFlags);
            y += Theme.S(32);
            Theme.DrawText(g, "Keep the PC plugged in. Takes 1–3 minutes.", Theme.Ui(9.5f), new Rectangle(pad, y, Width - pad * 2, Theme.S(20)), pal.SubText, LineFlags);
            y += Theme.S(34);

            // Splits the height left below the header evenly among the stages, clamped to between
            // 34 and 48 scaled units. For example, 394 units left over 8 stages gives 49, which is
            // clamped to 48.
            var rowHeight = Math.Max(Theme.S(34), Math.Min(Theme.S(48), (Height - y - pad) / Math.Max(1, results.Length)));
            for (var i = 0; i < results.Length; i++)
            {
                var stage = HardwareTestEngine.Stages[i];
                var result = results[i];
                var now = i == running;
                var dot = new Rectangle(pad, y + Theme.S(6), Theme.S(12), Theme.S(12));
                // The dot colour follows a precedence: the result's status colour if there is one,
                // the accent colour if the stage is running, otherwise the border colour.
                using (var brush = new SolidBrush(result is not null ? Theme.StatusColor(result.Status, pal) : now ? pal.Accent : pal.Border))
                    g.FillEllipse(brush, dot);

                var left = pad + Theme.S(24);
                Theme.DrawText(g, stage.Title, now ? Theme.Semibold(10.5f) : Theme.Ui(10.5f), new Rectangle(left, y, Width - left - pad, Theme.S(24)), result is null && !now ? pal.SubText : pal.Text, LineFlags);
                // The second line shows the outcome once known, the live detail while running, and
                // "Waiting" before that.
                var line = result is not null
                    ? Theme.StatusLabel(result.Status) + " — " + result.Summary
                    : now ? detail : "Waiting";
                Theme.DrawText(g, line, Theme.Ui(9f), new Rectangle(left, y + Theme.S(20), Width - left - pad, Theme.S(18)), result is not null ? Theme.StatusColor(result.Status, pal) : now ? pal.Accent : pal.SubText, LineFlags);
                y += rowHeight;
            }
        }
    }
}

/// <summary>
/// All the detail pages share the same shape — load the data off the UI thread, then paint it as
/// a column of <see cref="InfoCard"/>s — so they share this base.
/// </summary>
internal abstract class LoadingPage : CardStack
{
    /// <summary>
    /// loaded is set only after a successful build, so after a failure the next EnsureLoaded tries
    /// again. loading drops overlapping reload requests.
    /// </summary>
    private bool loaded;
    private bool loading;

    protected abstract string LoadingText { get; }
    protected abstract Task<List<(Control Card, bool Grow)>> BuildAsync();

    /// <summary>Cards that stay put across a refresh (the speed-test card on Disk health).</summary>
    protected virtual IEnumerable<Control> Persistent => [];

    /// <summary>
    /// Loads only the first time the page is needed. After that, only ReloadAsync rebuilds the
    /// cards.
    /// </summary>
    public async void EnsureLoaded()
    {
        if (!loaded) await ReloadAsync();
    }

    public async Task ReloadAsync()
    {
        if (loading) return;
        loading = true;
        // Shows the loader card in place of the old cards while building, but passes the
        // persistent cards along so they survive the refresh.
        SetBlocks([(new MascotLoader(LoadingKind.Searching, LoadingText), false)], Persistent);
        try
        {
            var blocks = await BuildAsync();
            // The page may have been closed during the await, so its controls are left alone then.
            if (IsDisposed) return;
            SetBlocks(blocks, Persistent);
            loaded = true;
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
                SetBlocks([(new Banner(BannerKind.Warning, Glyphs.Warning, "This page could not be read", [ex.Message]), false)], Persistent);
        }
        finally
        {
            loading = false;
        }
    }

    protected RoundedButton RefreshButton(string text = "Refresh") =>
        ResultBlocks.Button(text, ButtonKind.Standard, Glyphs.Refresh, () => _ = ReloadAsync());
}

/// <summary>What kind of PC this is — one card per hardware section.</summary>
internal sealed class HardwareView : LoadingPage
{
    protected override string LoadingText => "Reading this PC's hardware…";

    protected override async Task<List<(Control Card, bool Grow)>> BuildAsync()
    {
        // Reading the hardware sections runs off the UI thread.
        var sections = await Task.Run(HardwareInfo.ReadAll);
        var blocks = new List<(Control Card, bool Grow)>();

        foreach (var section in sections)
        {
            var card = new InfoCard(section.Title, section.Glyph) { Footnote = section.Note };
            foreach (var (key, value) in section.Rows)
                card.Rows.Add(new InfoRow(key, value.Length > 0 ? value : "Unknown", Tone.Normal));

            // The battery card leads with its wear figure and a bar of the capacity left.
            if (section.Title == "Battery" &&
                section.Rows.FirstOrDefault().Value is { } wear && wear.EndsWith('%') &&
                double.TryParse(wear.TrimEnd('%', ' '), out var worn))
            {
                // For example, 32% worn gives the caution tone, a bar at 0.68, and the text "68%
                // of original capacity left". Over 40% is danger, and 20% or less is good.
                var tone = worn > 40 ? Tone.Danger : worn > 20 ? Tone.Caution : Tone.Good;
                card.Rows[0] = new InfoRow("Wear", wear, tone);
                card.Bar = new UsageBar(1 - (worn / 100), tone, $"{100 - worn:0}% of original capacity left");
            }
            blocks.Add((card, true));
        }
        return blocks;
    }
}

/// <summary>SMART status / health percentage / temperature per drive, the Windows fallback, and the speed test.</summary>
internal sealed class DiskHealthView : LoadingPage
{
    /// <summary>
    /// A single speed-card instance is kept for the page's lifetime, so the same control is
    /// re-added on every rebuild.
    /// </summary>
    private readonly DiskSpeedCard speedCard = new();

    protected override string LoadingText => "Reading disk health…";

    protected override IEnumerable<Control> Persistent => [speedCard];

    protected override async Task<List<(Control Card, bool Grow)>> BuildAsync()
    {
        // Reading disk health runs off the UI thread.
        var report = await Task.Run(DiskHealthReader.Read);
        var blocks = new List<(Control Card, bool Grow)>();

        var source = report.SmartctlUsable
            ? "Using smartmontools (SMART)."
            : "Using Windows' built-in disk counters.";
        // needsElevation is true when the process is not running as administrator. That state
        // triggers the warning banner and the restart button.
        var needsElevation = !Elevation.IsAdministrator;

        var banner = new Banner(needsElevation ? BannerKind.Warning : BannerKind.Info,
            Glyphs.HardDrive,
            needsElevation ? "Restart as administrator to see full disk health (SMART, health %, temperature, hours)." : "Disk health — read-only. " + source,
            report.Notes);
        if (needsElevation)
            banner.AddButton(ResultBlocks.Button("Restart as administrator", ButtonKind.Accent, Glyphs.Defender,
                () => Elevation.RestartAsAdministrator(FindForm())));
        banner.AddButton(RefreshButton("Refresh"));
        blocks.Add((banner, false));

        foreach (var disk in report.Disks)
        {
            var card = new InfoCard(disk.Model.Length > 0 ? disk.Model : "Disk", Glyphs.HardDrive) { GlyphTone = ToTone(disk.Status) };
            card.Rows.Add(new InfoRow("Health", disk.HealthPercent is { } h ? $"{disk.StatusText} ({h}%)" : disk.StatusText, ToTone(disk.Status)));
            card.Rows.Add(new InfoRow("Type", disk.Type, Tone.Normal));
            card.Rows.Add(new InfoRow("Size", SystemProbes.FormatBytes(disk.SizeBytes)));
            // Life left uses these tones: below 10 is danger, below 30 is caution, otherwise good.
            if (disk.LifePercent is { } life)
            {
                card.Rows.Add(new InfoRow("Life left", $"{life}%", life < 10 ? Tone.Danger : life < 30 ? Tone.Caution : Tone.Good));
                card.Bar = new UsageBar(life / 100.0, life < 10 ? Tone.Danger : life < 30 ? Tone.Caution : Tone.Good, "SSD life remaining");
            }
            // When a drive reports both life and a health score, the score bar assigned here
            // replaces the life bar.
            if (disk.HealthScore is { } score)
            {
                card.Rows.Add(new InfoRow("Health score", $"{score}/100", score < 50 ? Tone.Danger : score < 80 ? Tone.Caution : Tone.Good));
                card.Bar = new UsageBar(score / 100.0, score < 50 ? Tone.Danger : score < 80 ? Tone.Caution : Tone.Good, "Calculated from bad sectors and age");
            }
            // The row says why health % is missing: it needs administrator rights, or this drive
            // does not report it.
            if (disk.HealthPercent is null)
                card.Rows.Add(new InfoRow("Health %", needsElevation ? "Needs administrator" : "Not reported by this drive", Tone.Muted));
            // A temperature of 60 °C or above is danger and 50 °C or above is caution. A missing
            // temperature matches neither pattern and stays normal.
            card.Rows.Add(new InfoRow("Temperature", disk.TemperatureC is { } c ? $"{c} °C" : "Not available",
                disk.TemperatureC is >= 60 ? Tone.Danger : disk.TemperatureC is >= 50 ? Tone.Caution : Tone.Normal));
            // Hours are converted using 365-day years, so 8,760 h shows as 1.0 years.
            card.Rows.Add(new InfoRow("Power-on hours", disk.PowerOnHours is { } hours ? $"{hours:N0} h ({hours / 24.0 / 365:0.0} years)" : "Not available"));
            card.Rows.Add(new InfoRow("Bad sectors / errors", disk.BadSectors is { } bad ? $"{bad:N0}" : "Not available",
                disk.BadSectors is > 0 ? Tone.Danger : Tone.Normal));
            card.Footnote = "Source: " + disk.Source + (disk.Notes.Count > 0 ? " — " + string.Join(" ", disk.Notes) : "");
            blocks.Add((card, true));
        }

        // The speed card always comes after the drive cards.
        blocks.Add((speedCard, false));
        return blocks;
    }

    /// <summary>
    /// Any status other than Good, Warning and Problem gets the muted tone.
    /// </summary>
    private static Tone ToTone(CheckStatus status) => status switch
    {
        CheckStatus.Good => Tone.Good,
        CheckStatus.Warning => Tone.Caution,
        CheckStatus.Problem => Tone.Danger,
        _ => Tone.Muted
    };
}
