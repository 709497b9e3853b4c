/*
 * Holds the results of a finished hardware test and renders them as a plain-text report. Each
 * check's status word, summary, explanation and details appear in the order they are stored; a
 * separate record carries updates while the test runs.
 */
using System.Text;

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// The outcome of a full hardware test: every check's result, when the test ran,
/// how long it took and whether it was stopped early.
/// </summary>
sealed record HardwareTestReport(
    DateTime CreatedAt,
    TimeSpan Duration,
    IReadOnlyList<CheckResult> Results,
    OsSnapshot Os,
    bool Cancelled
) {
    /// <summary>
    /// Only Problem and Warning results count as issues; the LINQ query re-reads Results on each
    /// enumeration.
    /// </summary>
    public IEnumerable<CheckResult> Issues => Results.Where(r =>
        r.Status is CheckStatus.Problem or CheckStatus.Warning);

    /// <summary>How many of the checks found something worth looking at.</summary>
    public int ProblemCount => Issues.Count();

    /// <summary>The single check that found the worst problem, if any.</summary>
    public CheckResult? Worst => Issues.OrderByDescending(c => c.Status).FirstOrDefault();

    /// <summary>The same content as a text file, for leaving something behind.</summary>
    public string ToText()
    {
        var b = new StringBuilder();
        b.AppendLine("FULL HARDWARE TEST");
        // Duration is shown in minutes to one decimal place, so 90 seconds prints as 1.5, and the
        // note is added only when Cancelled is true.
        b.AppendLine($"Ran {CreatedAt:f} • took {Duration.TotalMinutes:0.0} minutes"
                   + (Cancelled ? " • stopped early" : ""));
        b.AppendLine();
        foreach (var r in Results)
        {
            b.AppendLine($"[{CheckupReport.StatusWord(r.Status)}] {r.Title}: {r.Summary}");
            b.AppendLine($"    {r.Explanation}");
            // A check with no details still writes its two lines.
            foreach (var d in r.Details) b.AppendLine($"    • {d}");
        }
        return b.ToString();
    }
}

/// <summary>Reported as the test runs, so the UI can say "now checking: memory".</summary>
sealed record HardwareTestProgress(
    int Stage, int Total, string Title, PcPart Part, double Percent, string Detail, CheckResult? Completed);
