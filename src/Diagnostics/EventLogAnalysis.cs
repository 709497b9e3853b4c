/*
 * Holds the shapes the event-log view works with: one logged occurrence with its text and a search
 * link, the filter for choosing events, and a recurring problem grouped by log, source and event
 * ID with a count and the latest time.
 */
namespace WindowsRepairAssistant.Diagnostics;

// One concrete occurrence from the event log — which often matters more than the
// aggregated problem, because it carries the message and the faulting module.
internal sealed record EventEntry(
    DateTime? Time, string Log, string Source, int EventId, string Level, string Message, EventAdvice? Advice)
{
    /// <summary>
    /// For example, source "Disk" with ID 7 is escaped into a query for "Disk Event ID 7", with
    /// spaces encoded as %20.
    /// </summary>
    public string SearchUrl =>
        "https://www.google.com/search?q=" + Uri.EscapeDataString($"{Source} Event ID {EventId}");

    /// <summary>
    /// Lines that are null are dropped, so the advice line, and the message line if it is null,
    /// disappear instead of showing as blank lines.
    /// </summary>
    public string ToText() => string.Join("\r\n", new[]
    {
        $"[{Level}] {Source} — Event ID {EventId} ({Log} log)",
        "Time: " + EventLogSummary.FormatTime(Time),
        Advice is null ? null : Advice.Label + ": " + Advice.Text,
        Message,
    }.Where(s => s is not null));
}

// The event-log viewer's filter: a title, whether only critical events count, and how many days back.
internal sealed record EventFilter(string Title, bool CriticalOnly, int Days = 7);

// One recurring problem: the same event, from the same source, several times over.
// A healthy PC still logs the odd error — a service that timed out once, an app that
// crashed once — so a flat list of "all errors" is mostly noise. Grouping by source +
// event ID turns it into what the user actually gets asked to look at: "this has
// crashed twenty times; here's a message and what it points to".
internal sealed record EventProblem(
    string Log, string Source, int EventId, string Level, int Count,
    DateTime? LatestTime, string Message, EventAdvice? Advice = null);
