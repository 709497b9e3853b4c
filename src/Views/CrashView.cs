/*
 * Builds the blue-screen history page. CrashReader.Read runs off the UI thread, and its report
 * becomes a summary banner plus up to 50 CrashCard controls, returned as blocks for LoadingPage to
 * show. The banner sums up the report: the total count, the count from the last 30 days, the most
 * common stop code and the confident driver seen most often. It also carries the call, elevate,
 * copy-all and refresh buttons. Each CrashCard paints one crash itself and builds its driver line,
 * footer, copy text and search link from the same CrashInfo, so what is painted, copied and read
 * aloud agrees. The card's PreferredHeightFor and OnPaint step down by the same amounts and must
 * change together.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>Every Blue Screen of Death recorded by Windows, in plain English, with what to do.</summary>
internal sealed class CrashView : LoadingPage
{
    protected override string LoadingText => "Reading blue-screen history and crash dumps…";

    protected override async System.Threading.Tasks.Task<List<(Control, bool)>> BuildAsync()
    {
        // Reading the crash history and dumps goes through Task.Run so the page's thread is not
        // blocked; every block below is built from the awaited report.
        CrashReport report = await System.Threading.Tasks.Task.Run(() => CrashReader.Read(365));
        var blocks = new List<(Control, bool)>();

        Banner summary;
        // With no crashes the banner is a success message, and none of the summary lines or the
        // call button are added. The summary is assigned on both branches because the buttons
        // below are added to it either way.
        if (report.Crashes.Count == 0)
        {
            summary = new Banner(BannerKind.Success, Glyphs.Completed,
                "No blue-screen crashes in the last 12 months",
                "Windows hasn't recorded any stop errors. Read-only — nothing is changed.");
        }
        else
        {
            var lines = new List<string>
            {
                $"{report.Crashes.Count(c => (DateTime.Now - c.Time).TotalDays <= 30)} in the last 30 days. Newest first. Read-only — nothing is changed."
            };
            // First is safe here because this branch has at least one crash. Groups keep
            // first-seen order and the sort is stable, so on a tie the stop code met first in
            // report.Crashes wins.
            var common = report.Crashes.GroupBy(c => c.StopCode)
                .OrderByDescending(g => g.Count()).First();
            // The most-common line is added only when that stop code recurs; if three crashes each
            // have a different code, nothing is said.
            if (common.Count() > 1)
            {
                lines.Add($"Most common: {common.First().StopName} ({common.Count()} times).");
            }

            // Low-confidence driver guesses are left out. Names group case-insensitively, so two
            // crashes naming one driver in different casing count as that driver seen twice.
            // FirstOrDefault gives null when no crash has a confident driver.
            var driver = report.Crashes.Where(c => c.Driver is not null && c.DriverConfidence != "low")
                .GroupBy(c => c.Driver!, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).FirstOrDefault();
            if (driver is not null)
            {
                lines.Add($"Driver seen most often: {driver.Key} — {DriverNames.Describe(driver.Key)}.");
            }

            lines.Add("Repeated crashes are worth fixing: update the driver named, run the RAM test (PC Info → RAM test), and check disk health.");
            // The report's own notes come last, after the advice line.
            lines.AddRange(report.Notes);

            summary = new Banner(BannerKind.Warning, Glyphs.Warning,
                $"{report.Crashes.Count} blue-screen crash{(report.Crashes.Count == 1 ? "" : "es")} in the last 12 months",
                lines);
            // Only the crash branch gets the call button; the dialog is owned by the page's form
            // and disposed once it closes.
            summary.AddButton(ResultBlocks.Button("Call us 555-0100", ButtonKind.Accent,
                Glyphs.Phone,
                () =>
                {
                    using (var dialog = new CallUsDialog()) { dialog.ShowDialog(FindForm()); }
                }));
        }

        // The elevate button appears only when the dumps couldn't be read and the app isn't
        // already elevated. It is the accent button when there are crashes whose driver it could
        // reveal, and a standard one otherwise.
        if (!report.DumpsReadable && !Elevation.IsAdministrator)
        {
            summary.AddButton(ResultBlocks.Button("Restart as administrator",
                report.Crashes.Count == 0 ? ButtonKind.Standard : ButtonKind.Accent,
                Glyphs.Defender,
                () => Elevation.RestartAsAdministrator(FindForm())));
        }

        // Cards stop at the first 50 crashes, but the copy text header below still uses the full
        // count, so 73 crashes copy as a header saying 73 followed by 50 entries.
        var cards = report.Crashes.Take(50).Select(crash => new CrashCard(crash, report.DumpsReadable))
            .ToList();

        if (cards.Count > 0)
        {
            // Copy all is offered only when there is at least one card. Its text is built when the
            // button is used, from each card's CopyText, separated by blank lines.
            summary.AddButton(CopySupport.Button(
                () => $"Blue-screen crashes in the last 12 months: {report.Crashes.Count}\r\n\r\n" +
                      string.Join("\r\n\r\n", cards.Select(c => c.CopyText)),
                "Copy all crashes"));
        }

        summary.AddButton(RefreshButton("Refresh"));
        // The summary goes first, then the cards in report order; every block is added with false
        // as its second value.
        blocks.Add((summary, false));
        foreach (CrashCard card in cards)
        {
            blocks.Add((card, false));
        }

        return blocks;
    }
}

/// <summary>One crash: the error, when it happened, the likely driver, and what to do.</summary>
internal sealed class CrashCard : Control, IThemed, IHeightForWidth, ICopyText, IOwnCopyButton
{
    private readonly CrashInfo crash;
    /// <summary>
    /// Whether the dump folder could be read; it decides between the deleted,
    /// restart-as-administrator and couldn't-be-identified wording.
    /// </summary>
    private readonly bool dumpsReadable;
    /// <summary>
    /// Holds the card's own Copy and Search buttons in one unwrapped row, which OnLayout pins to
    /// the bottom-left corner.
    /// </summary>
    private readonly FlowLayoutPanel buttons = new FlowLayoutPanel
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = false,
        Margin = Padding.Empty,
        Padding = Padding.Empty
    };

    public CrashCard(CrashInfo crash, bool dumpsReadable)
    {
        this.crash = crash;
        this.dumpsReadable = dumpsReadable;
        // The card draws everything itself in OnPaint; ResizeRedraw repaints on every size change
        // because the wrapped text depends on width.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // Gives screen readers the same facts the card paints: the full local date and time, the
        // stop name and code, the meaning and the driver line.
        AccessibleName = $"{crash.Time:f}: {crash.StopName} ({crash.StopCodeText}). {crash.Meaning} {DriverLine}";

        // Copy comes first and Search online second in the row; the copy text is read at click
        // time.
        buttons.Controls.Add(CopySupport.Button(() => CopyText, "Copy", ButtonKind.Standard));
        RoundedButton search = ResultBlocks.Button("Search online", ButtonKind.Standard,
            Glyphs.Globe, () => ShellLauncher.Open(SearchUrl));
        search.Margin = new Padding(0, 0, Theme.S(8), 0);
        buttons.Controls.Add(search);
        // Keep equal spacing between the two buttons.
        foreach (Control button in buttons.Controls)
        {
            button.Margin = new Padding(0, 0, Theme.S(8), 0);
        }

        Controls.Add(buttons);
    }

    private static int Pad => Theme.S(18);
    /// <summary>
    /// Vertical room kept under the footer for the button row: the Theme.S(36) height that OnLayout
    /// also uses, plus Theme.S(12).
    /// </summary>
    private static int ButtonRow => Theme.S(36) + Theme.S(12);

    /// <summary>“Search online” opens this.</summary>
    public string SearchUrl
    {
        get
        {
            // The query is the stop name, the stop code and, when known, the driver, escaped as
            // one value; for example, name A, code B and driver c.sys become A%20B%20c.sys.
            var query = $"{crash.StopName} {crash.StopCodeText}";
            if (crash.Driver is not null)
            {
                query += " " + crash.Driver;
            }

            return "https://www.google.com/search?q=" + Uri.EscapeDataString(query);
        }
    }

    private string Footer
    {
        get
        {
            // Gives the dump path, marked as deleted when DumpDeleted says so, or says that no
            // dump was saved.
            string dump = crash.DumpPath is not null
                ? "Crash dump: " + crash.DumpPath + (DumpDeleted ? " (deleted)" : "") : "No crash dump file";
            // Parameters are listed only when there are exactly four, each in uppercase hex, so
            // 255 shows as 0xFF.
            if (crash.Parameters.Length == 4)
            {
                dump += "  •  Parameters: " + string.Join(", ", crash.Parameters.Select(v => $"0x{v:X}"));
            }

            return dump;
        }
    }

    /// <summary>
    /// Plain-text copy of the card in paint order, joined with CRLF: title with code, date and
    /// source, meaning, driver line and footer.
    /// </summary>
    public string CopyText =>
        string.Join("\r\n",
            crash.StopName + " (" + crash.StopCodeText + ")",
            $"{crash.Time:dddd, MMMM d, yyyy 'at' h:mm tt} • {crash.Source}",
            crash.Meaning,
            DriverLine,
            Footer);

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // The buttons sit Pad above the bottom edge. This relies on the Height from
        // PreferredHeightFor leaving ButtonRow free under the footer.
        buttons.Location = new Point(Pad, Height - Pad - Theme.S(36));
    }

    /// <summary>True when Windows had since deleted this crash's dump file.</summary>
    private bool DumpDeleted => crash.DumpPath is not null && dumpsReadable && !File.Exists(crash.DumpPath);

    private string DriverLine
    {
        get
        {
            // Cases are tried in order. A named driver wins, then unreadable dumps, then a dump
            // that was read but named nothing or is gone, and last no dump at all. Low-confidence
            // drivers are still shown, with a caution added.
            if (crash.Driver is not null)
            {
                return $"Likely driver: {crash.Driver} — {crash.DriverDescription}" +
                       (crash.DriverConfidence == "low" ? " (a Windows core file is usually a symptom, not the cause)" : "");
            }

            // Checked before the deleted case because DumpDeleted is always false when dumps
            // aren't readable, which would otherwise fall through to the couldn't-be-identified
            // wording.
            if (crash.DumpPath is not null && !dumpsReadable)
            {
                return "Likely driver: restart as administrator to read the crash dump";
            }

            if (crash.DumpPath is not null)
            {
                // Common: Windows' own disk cleanup deleted the dump to free space.
                return DumpDeleted
                    ? "Likely driver: not known — Windows has since deleted this crash dump (it clears old ones)"
                    : "Likely driver: couldn't be identified from the crash dump";
            }

            return "Likely driver: not known — Windows didn't save a crash dump for this one";
        }
    }

    /// <summary>
    /// Must add up the same steps OnPaint draws: Pad, the Theme.S(56) title and date area, the
    /// wrapped meaning, Theme.S(8), the wrapped driver line, Theme.S(6), a Theme.S(20) slot for the
    /// one-line footer, the button row, and Pad. The inner width subtracts Pad on both sides, as
    /// OnPaint does.
    /// </summary>
    public int PreferredHeightFor(int width)
    {
        int inner = width - (Pad * 2);
        return Pad + Theme.S(56) +
               Theme.MeasureWrappedHeight(crash.Meaning, Theme.Ui(10), inner) + Theme.S(8) +
               Theme.MeasureWrappedHeight(DriverLine, Theme.Semibold(9.5f), inner) + Theme.S(6) +
               Theme.S(20) + ButtonRow + Pad;
    }

    /// <summary>
    /// The card keeps no colour of its own: it takes the parent's background, repaints, and returns
    /// that same colour.
    /// </summary>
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
        // Clearing with BackColor, which is the parent's background, makes the corners outside the
        // rounded card match the parent.
        graphics.Clear(BackColor);
        Theme.Prepare(graphics);
        Color stripe = Theme.StatusColor(CheckStatus.Problem, palette);
        Theme.FillRound(graphics, palette.Surface, palette.Border, Theme.Inner(this),
            Theme.S(8));
        // A status stripe along the left edge, Theme.S(4) wide and inset Theme.S(14) from top and
        // bottom, hence Height minus Theme.S(28).
        Theme.FillRound(graphics, stripe, null, new RectangleF(Theme.S(1), Theme.S(14), Theme.S(4),
            Height - Theme.S(28)), Theme.S(2));

        int pad = Pad;
        int width = Width - (pad * 2);

        // Stop name on the left; the stop code as a pill on the right.
        string pill = crash.StopCodeText;
        // The pill is measured first so the stop name's box ends Theme.S(12) before it and gets an
        // ellipsis rather than running under it.
        int pillWidth = TextRenderer.MeasureText(pill, Theme.Semibold(9)).Width + Theme.S(14);
        Theme.DrawText(graphics, crash.StopName, Theme.Semibold(11.5f),
            new Rectangle(pad, pad, width - pillWidth - Theme.S(12), Theme.S(26)), palette.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        Theme.DrawPill(graphics, pill, new Point(Width - pad - pillWidth, pad + Theme.S(2)),
            CheckStatus.Problem, palette);

        Theme.DrawText(graphics,
            $"{crash.Time:dddd, MMMM d, yyyy 'at' h:mm tt}  •  {crash.Source}",
            Theme.Ui(9.5f), new Rectangle(pad, pad + Theme.S(28), width, Theme.S(20)), palette.SubText,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        // From here y moves down by each measured height plus the same gaps PreferredHeightFor
        // adds.
        int y = pad + Theme.S(56);
        var fit = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
        int meaningHeight = Theme.MeasureWrappedHeight(crash.Meaning, Theme.Ui(10), width);
        TextRenderer.DrawText(graphics, crash.Meaning, Theme.Ui(10),
            new Rectangle(pad, y, width, meaningHeight), palette.Text, fit);
        y += meaningHeight + Theme.S(8);
        int driverHeight = Theme.MeasureWrappedHeight(DriverLine, Theme.Semibold(9.5f), width);
        // The driver line uses the accent colour only for a confident driver; low-confidence or
        // missing drivers use the muted text colour.
        TextRenderer.DrawText(graphics, DriverLine, Theme.Semibold(9.5f),
            new Rectangle(pad, y, width, driverHeight),
            crash.Driver is not null && crash.DriverConfidence != "low" ? palette.Accent : palette.SubText, fit);
        y += driverHeight + Theme.S(6);
        // The footer is one line with an ellipsis, so a long dump path is cut short rather than
        // pushing into the buttons.
        Theme.DrawText(graphics, Footer, Theme.Ui(8.5f), new Rectangle(pad, y, width, Theme.S(18)),
            palette.SubText, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
