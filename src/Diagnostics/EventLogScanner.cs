/*
 * Queries the System and Application logs newest first for Critical and Error events inside a
 * window of days. Read folds events into groups keyed by log, provider and ID. Each group keeps
 * the message and advice of its first, newest event and tallies the count, the latest time and
 * whether any event was Critical; the groups are then sorted into a summary. ReadEvents returns
 * single events with longer messages instead, capped per log and merged newest first. In both, a
 * log that fails adds a note and the other log is still read.
 */
using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;

namespace WindowsRepairAssistant.Diagnostics;

internal static class EventLogScanner
{
    private static readonly string[] Logs = ["System", "Application"];

    private const int MaxEventsPerLog = 20000;
    private const int MaxMessageLength = 180;

    /// <summary>
    /// Reads Critical and Error events from the System and Application logs for the last
    /// <paramref name="days"/> days and groups repeats together.
    /// </summary>
    public static EventLogSummary Read(int days = 7)
    {
        // timediff(@SystemTime) is an event's age in milliseconds, so 7 days gives 604800000.
        // Level 1 is Critical and Level 2 is Error.
        var periodMilliseconds = (long)TimeSpan.FromDays(days).TotalMilliseconds;
        var xPath = $"*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= {periodMilliseconds}]]]";

        var groups = new Dictionary<(string Log, string Source, int Id), GroupBuilder>();
        var notes = new List<string>();
        var total = 0;

        foreach (var log in Logs)
        {
            // Only access-denied and event-log errors become notes; any other exception ends the
            // whole read.
            try
            {
                // Because reading runs newest first, the first record seen for a group is its
                // newest, and the per-log cap drops the oldest events, not the newest.
                var query = new EventLogQuery(log, PathType.LogName, xPath) { ReverseDirection = true };
                using var reader = new EventLogReader(query);

                var readForLog = 0;
                while (true)
                {
                    // Each record is disposed at the end of its pass; the group keeps only the
                    // strings and times taken from it.
                    using var record = reader.ReadEvent();
                    if (record == null)
                        break;

                    total++;
                    readForLog++;

                    var source = record.ProviderName ?? "Unknown source";
                    var key = (log, source, record.Id);
                    // The message is formatted and the advice looked up only for a group's first
                    // event, not for every repeat.
                    if (!groups.TryGetValue(key, out var group))
                    {
                        var text = Description(record);
                        // text ?? "" is needed because For calls Contains on the description.
                        group = new GroupBuilder(record.TimeCreated, ShortMessage(text), EventAdvisor.For(source, record.Id, text ?? "", record));
                        groups[key] = group;
                    }
                    group.Add(record);

                    // The check runs after counting, so exactly 20,000 events from this log are
                    // counted before it stops.
                    if (readForLog >= MaxEventsPerLog)
                    {
                        notes.Add($"{log} log: stopped after the newest {MaxEventsPerLog:N0} events; older counts may be incomplete.");
                        break;
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                notes.Add($"{log} log: access denied. Running as administrator may show more.");
            }
            catch (EventLogException exception)
            {
                notes.Add($"{log} log could not be read: {exception.Message}");
            }
        }

        // Critical groups come first however small, so one Critical event outranks an Error
        // repeated 500 times. Ties go to the higher count, then to the more recent group.
        var problems = groups
            .Select(pair => pair.Value.ToProblem(pair.Key.Log, pair.Key.Source, pair.Key.Id))
            .OrderByDescending(problem => problem.Level == "Critical")
            .ThenByDescending(problem => problem.Count)
            .ThenByDescending(problem => problem.LatestTime)
            .ToList();

        return new EventLogSummary(days, DateTime.Now, total, problems, notes);
    }

    /// <summary>
    /// Individual Critical and Error events for the viewer, newest first, capped per log.
    /// </summary>
    public static (List<EventEntry> Events, List<string> Notes) ReadEvents(EventFilter filter, int max = 200)
    {
        var periodMilliseconds = (long)TimeSpan.FromDays(filter.Days).TotalMilliseconds;
        var levelClause = filter.CriticalOnly ? "Level=1" : "(Level=1 or Level=2)";
        var xPath = $"*[System[{levelClause} and TimeCreated[timediff(@SystemTime) <= {periodMilliseconds}]]]";

        var entries = new List<EventEntry>();
        var notes = new List<string>();

        foreach (var log in Logs)
        {
            try
            {
                var query = new EventLogQuery(log, PathType.LogName, xPath) { ReverseDirection = true };
                using var reader = new EventLogReader(query);

                var readForLog = 0;
                // The cap applies to each log, so up to twice max entries can come back before the
                // merge.
                while (readForLog < max)
                {
                    using var record = reader.ReadEvent();
                    if (record == null)
                        break;

                    readForLog++;
                    var source = record.ProviderName ?? "Unknown source";
                    var text = Description(record);
                    entries.Add(new EventEntry(
                        record.TimeCreated, log, source, record.Id,
                        record.Level is 1 ? "Critical" : "Error",
                        LongMessage(text), EventAdvisor.For(source, record.Id, text ?? "", record)));
                }

                if (readForLog >= max)
                    notes.Add($"{log} log: showing the newest {max} events only.");
            }
            catch (UnauthorizedAccessException)
            {
                notes.Add($"{log} log: access denied.");
            }
            catch (EventLogException exception)
            {
                notes.Add($"{log} log could not be read: {exception.Message}");
            }
        }

        // Merges both logs into one newest-first list; entries with no time sort last.
        return (entries.OrderByDescending(entry => entry.Time).ToList(), notes);
    }

    private static string? Description(EventRecord record)
    {
        try
        {
            // Either caught exception gives null, so the callers show their no-message text
            // instead of failing.
            return record.FormatDescription();
        }
        catch (EventLogException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static string ShortMessage(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
            return "(No message text is available for this event on this computer.)";

        // Takes the first line that isn't blank after trimming, so a multi-line description
        // shrinks to its opening line.
        var firstLine = description
            .Split('\r', '\n').Select(line => line.Trim())
            .FirstOrDefault(line => line.Length > 0) ?? description;
        firstLine = Regex.Replace(firstLine, @"\s+", " ");
        // A 250-character line becomes its first 179 characters plus an ellipsis, 180 in all,
        // which equals MaxMessageLength.
        return firstLine.Length > MaxMessageLength ? firstLine[..(MaxMessageLength - 1)] + "…" : firstLine;
    }

    /// <summary>The message for one event in the detail view, whitespace collapsed and capped at 600 characters.</summary>
    private static string LongMessage(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
            return "(No message text is available for this event on this computer.)";
        // Collapses all whitespace, line breaks included, so the whole description reads as one
        // line.
        var cleaned = Regex.Replace(description.Trim(), @"\s+", " ");
        return cleaned.Length > 600 ? cleaned[..599] + "…" : cleaned;
    }

    /// <summary>
    /// Builds one group's totals; the message and advice set in the constructor never change
    /// afterwards.
    /// </summary>
    private sealed class GroupBuilder
    {
        private string message;
        private EventAdvice? advice;
        private int count;
        /// <summary>
        /// One Critical event is enough to label the whole group Critical.
        /// </summary>
        private bool hasCritical;
        private DateTime? latestTime;

        public GroupBuilder(DateTime? latest, string message, EventAdvice? advice)
        {
            this.message = message; this.advice = advice; latestTime = latest;
        }

        public void Add(EventRecord record)
        {
            count++;
            if (record.Level is 1)
                hasCritical = true;
            // Keeps the latest non-null time; an event without a time never replaces the time set
            // by the constructor.
            if (record.TimeCreated is { } time && (latestTime == null || time > latestTime))
                latestTime = time;
        }

        public EventProblem ToProblem(string log, string source, int id) =>
            new(log, source, id, hasCritical ? "Critical" : "Error", count, latestTime, message, advice);
    }
}
