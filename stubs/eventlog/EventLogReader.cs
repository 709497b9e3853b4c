/*
 * Stand-in for System.Diagnostics.Eventing.Reader, which Mono doesn't have: only the members that
 * EventLogScanner, CrashReader and EventAdvisor call. The reader takes its events from the
 * stand-in machine's logs in $STANDIN_MACHINE/events.json: per log name, a list of events with
 * their age in minutes, provider, event ID, level (1 Critical, 2 Error, 3 Warning), message and
 * data values. It honours the parts of the XPath query that the code builds: Level=, EventID=,
 * Provider[@Name=…] (alternatives joined by "or") and timediff(@SystemTime) <= milliseconds, and
 * reads newest first when ReverseDirection is set. An unknown log fails as Windows does.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType { LogName = 1, FilePath = 2 }

public class EventLogException(string message) : Exception(message);

public class EventLogQuery(string path, PathType pathType, string query)
{
    public string Path { get; } = path;
    public string Query { get; } = query;
    public bool ReverseDirection { get; set; }
}

public sealed class EventProperty(object? value)
{
    public object? Value { get; } = value;
}

public class EventRecord : IDisposable
{
    private readonly string? message;

    internal EventRecord(JsonElement e, DateTime now)
    {
        ProviderName = e.GetProperty("provider").GetString();
        Id = e.GetProperty("id").GetInt32();
        Level = e.GetProperty("level").GetByte();
        TimeCreated = now.AddMinutes(-e.GetProperty("ageMinutes").GetDouble());
        message = e.TryGetProperty("message", out var text) ? text.GetString() : null;
        Properties = e.TryGetProperty("data", out var data)
            ? data.EnumerateArray().Select(v => new EventProperty(v.ValueKind != JsonValueKind.Number ? v.GetString() : v.TryGetInt64(out long n) ? n : (object)v.GetUInt64())).ToList()
            : [];
    }

    public string? ProviderName { get; }
    public int Id { get; }
    public byte? Level { get; }
    public DateTime? TimeCreated { get; }
    public IList<EventProperty> Properties { get; }

    public string? FormatDescription() => message;

    public void Dispose() { }
}

public class EventLogReader : IDisposable
{
    private readonly Queue<EventRecord> events;

    public EventLogReader(EventLogQuery query)
    {
        string machine = Environment.GetEnvironmentVariable("STANDIN_MACHINE")
            ?? throw new EventLogException("The stand-in machine is not set (STANDIN_MACHINE).");
        using var document = JsonDocument.Parse(File.ReadAllText(IO.Path.Combine(machine, "events.json")));
        if (!document.RootElement.TryGetProperty(query.Path, out var log))
            throw new EventLogException("The specified channel could not be found.");

        var levels = Numbers(query.Query, @"\bLevel=(\d+)");
        var ids = Numbers(query.Query, @"\bEventID=(\d+)");
        var providers = Regex.Matches(query.Query, @"@Name='([^']*)'").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        var age = Regex.Match(query.Query, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
        double maxMinutes = age.Success ? long.Parse(age.Groups[1].Value) / 60_000.0 : double.MaxValue;

        var now = DateTime.Now;
        var chosen = log.EnumerateArray()
            .Where(e => (levels.Count == 0 || levels.Contains(e.GetProperty("level").GetInt32()))
                && (ids.Count == 0 || ids.Contains(e.GetProperty("id").GetInt32()))
                && (providers.Count == 0 || providers.Contains(e.GetProperty("provider").GetString()))
                && e.GetProperty("ageMinutes").GetDouble() <= maxMinutes)
            .Select(e => new EventRecord(e, now))
            .OrderBy(e => e.TimeCreated);
        events = new Queue<EventRecord>(query.ReverseDirection ? chosen.Reverse() : chosen);
    }

    private static List<int> Numbers(string query, string pattern) =>
        Regex.Matches(query, pattern).Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();

    public EventRecord? ReadEvent() => events.Count > 0 ? events.Dequeue() : null;

    public void Dispose() { }
}
