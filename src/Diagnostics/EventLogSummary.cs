/*
 * Holds one scan's results and renders them as a printable text report. The header gives the
 * period, the read time and the totals, and any reader notes come next. Up to maxGroups problem
 * groups follow in the order Problems already has, each with its count, latest time, optional
 * advice and message.
 */
using System.Globalization;
using System.Text;

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// Critical and Error events from the Windows event logs over the last few days, grouped into
/// distinct problems. In hardware support, a device that keeps failing shows up here as the same
/// few events repeated — knowing which provider and event ID keeps appearing is a big part of
/// tracing a dead disk, a failing driver, or a device that's gone missing.
/// </summary>
internal sealed record EventLogSummary(
    int Days,
    DateTime ReadAt,
    int TotalEvents,
    IReadOnlyList<EventProblem> Problems,
    IReadOnlyList<string> Notes)
{
    /// <summary>The report, plain text — to print and hand over.</summary>
    public string ToReportText(int maxGroups = 30)
    {
        var report = new StringBuilder();
        report.AppendLine($"EVENT VIEWER — CRITICAL AND ERROR EVENTS (LAST {Days} DAYS)");
        report.AppendLine($"Logs: System, Application • Read at: {ReadAt:g}");
        report.AppendLine(
            $"Found {TotalEvents} event(s) in {Problems.Count} distinct problem(s). Critical first, then most frequent.");

        foreach (var note in Notes)
            report.AppendLine($"Note: {note}");

        // With no problems the report ends here, after the header and notes, with no trailing
        // newline.
        if (Problems.Count == 0)
        {
            report.Append("No Critical or Error events were recorded in this period.");
            return report.ToString();
        }

        report.AppendLine();
        var number = 0;
        foreach (var problem in Problems.Take(maxGroups))
        {
            number++;
            // The ,2 alignment pads 1 to 9 with a leading space so they line up with two-digit
            // numbers.
            report.AppendLine($"{number,2}. [{problem.Level}] {problem.Source} — Event ID {problem.EventId} ({problem.Log} log)");
            report.AppendLine($"    Count: {problem.Count} • Latest: {FormatTime(problem.LatestTime)}");
            var advice = problem.Advice;
            if (advice != null)
                report.AppendLine($"    {advice.Label}: {advice.Text}");
            report.AppendLine($"    {problem.Message}");
        }

        // With 45 groups and the default cap of 30, this line reads "…and 15 more".
        if (Problems.Count > maxGroups)
            report.AppendLine(
                $"…and {Problems.Count - maxGroups} more problem group(s). See the Errors section or Event Viewer.");

        // TrimEnd drops the newline left by the last AppendLine.
        return report.ToString().TrimEnd();
    }

    /// <summary>
    /// A null time, from an event with no creation time, prints as Unknown.
    /// </summary>
    public static string FormatTime(DateTime? time) =>
        time?.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture) ?? "Unknown";
}
