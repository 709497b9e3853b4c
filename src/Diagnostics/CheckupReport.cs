/*
 * Turns a finished checkup into a plain-text health report. ToText writes a header, the score with
 * its Rating, then one block per CheckResult labelled by StatusWord, the event summary when
 * present, and a closing note. Issues and Rating are recomputed from Results and Score on every
 * read, so they always match the record's data.
 */
using System.Text;

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// The result of one full PC Checkup: a holistic health score, per-part
/// checks, the Windows state data behind them, and a plain-English summary.
/// </summary>
internal sealed record CheckupReport(
    DateTime CreatedAt,
    int Score,
    IReadOnlyList<CheckResult> Results,
    OsSnapshot? Os,
    EventLogSummary? Events,
    BackupEstimate? Backup)
{
    /// <summary>Every result that is not healthy.</summary>
    public IEnumerable<CheckResult> Issues =>
        Results.Where(r => r.Status is CheckStatus.Problem or CheckStatus.Warning);

    /// <summary>Plain-English rating shown with the big score.</summary>
    public string Rating => Score switch
    {
        >= 90 => "Excellent",
        >= 80 => "Good",
        >= 55 => "Needs attention",
        _ => "At risk",
    };

    /// <summary>The share/save text: full PC Health Report.</summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{"Geeks PC Checker".ToUpperInvariant()} — PC HEALTH REPORT");
        sb.AppendLine("SelnoNor Calgary • 825-555-0100 • dorlelin.ca");
        // The "f" format gives the full date with a short time in the current culture.
        sb.AppendLine($"Created: {CreatedAt:f}");
        // Os and Events are optional, and their sections are left out when null, so a report
        // without them still formats.
        if (Os is not null)
        {
            sb.AppendLine($"Computer: {Os.Computer} • {Os.ProductName} {Os.Release} (build {Os.Build})");
        }

        sb.AppendLine();
        // Rating bands: a score of 85 reads Good, 55 reads Needs attention, and 54 reads
        // At risk.
        sb.AppendLine($"HEALTH SCORE: {Score}/100 — {Rating}");
        // Only Warning or Problem results count as issues, so Info and Skipped results alone still
        // print the no-issues line.
        sb.AppendLine(Issues.Any()
            ? "We found some issues. SelnoNor Calgary can fix this for you — call 825-555-0100."
            : "No major issues found.");
        sb.AppendLine();

        foreach (var r in Results)
        {
            sb.AppendLine($"[{StatusWord(r.Status)}] {r.Title}: {r.Summary}");
            sb.AppendLine($"    {r.Explanation}");
            foreach (var d in r.Details)
            {
                sb.AppendLine($"    • {d}");
            }
        }

        if (Events is not null)
        {
            sb.AppendLine();
            sb.AppendLine(Events.ToReportText(30));
        }

        sb.AppendLine();
        sb.AppendLine("LIMITS");
        sb.AppendLine(
            "This checkup only reads information. Nothing on this PC was changed, deleted or repaired.");
        sb.AppendLine();
        sb.AppendLine("Need help? Call us: 825-555-0100 • dorlelin.ca");

        return sb.ToString();
    }

    /// <summary>
    /// Any status outside the five named cases falls through to UNKNOWN.
    /// </summary>
    public static string StatusWord(CheckStatus status) => status switch
    {
        CheckStatus.Good => "GOOD",
        CheckStatus.Warning => "ATTENTION",
        CheckStatus.Problem => "PROBLEM",
        CheckStatus.Info => "INFO",
        CheckStatus.Skipped => "N/A",
        _ => "UNKNOWN",
    };
}
