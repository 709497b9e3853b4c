/*
 * Collects past crashes from three sources and merges them into one report, newest first. Read
 * first gathers bugcheck events from the System log, then lists dump files and hands each to
 * MinidumpParser, folding a dump into the event for the same crash when stop code and time agree.
 * Only after both are in does it add unexpected-restart events, because those are skipped when a
 * known crash already covers them. Failures along the way become plain-language notes in a shared
 * list rather than exceptions, so a partial read still yields a report.
 */
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Text.RegularExpressions;

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// Reads the facts Windows already wrote down about its crashes, so it can be
/// told to find the cause instead of asking the user to guess.
///
/// Two sources, used together:
///
///   1. The System log. Every bugcheck is recorded by the OS itself: when it
///      happened, which stop code and parameters, and often the dump file it
///      wrote. Reading the event log needs no special permission.
///
///   2. The crash dumps. A bugcheck event does not name the driver involved,
///      but the dump file does: it lists the drivers that were loaded and
///      the addresses the crash touched.
///
/// Everything here is allowed to come back empty. A machine that has never
/// crashed has nothing to report, and that is the important case.
/// </summary>
internal static class CrashReader
{
    /// <summary>
    /// days bounds every source: the event queries by event age, the dump files by last write time.
    /// </summary>
    public static CrashReport Read(int days = 365)
    {
        var notes = new List<string>();
        var found = new List<CrashInfo>();

        // Events go in first so that each dump has something to merge into.
        found.AddRange(ReadBugcheckEvents(days, notes));

        // readable and count pass straight into the report, and count is every .dmp file listed,
        // including ones later skipped as too old or unparseable.
        var dumps = ReadMinidumps(days, notes, out bool readable, out int count);
        foreach (var dump in dumps)
        {
            // A bugcheck event and its dump describe the same crash. Match on
            // stop code and time, and let the dump supply the driver name.
            int i = found.FindIndex(c =>
                c.StopCode == dump.StopCode &&
                Math.Abs((c.Time - dump.Time).TotalMinutes) < 15 &&
                c.Driver is null);

            // The Driver-is-null condition means an event that has already taken a driver from one
            // dump is not matched again. Example: an event at 10:00 with stop code 0x0A and a dump
            // written at 10:08 with the same code are 8 minutes apart, under 15, so the event
            // keeps its own time and source and takes the dump's path, driver, confidence and
            // parameters. An unmatched dump is added as a crash of its own.
            if (i >= 0)
                found[i] = found[i] with
                {
                    DumpPath = dump.DumpPath,
                    Driver = dump.Driver,
                    DriverConfidence = dump.DriverConfidence,
                    Parameters = dump.Parameters
                };
            else
                found.Add(dump);
        }

        // A crash that left neither an event nor a dump — dump writing
        // disabled, say — still showed up as an unexpected restart.
        found.AddRange(ReadUnexpectedRestarts(days, found));

        // Sorting happens here, after dumps and restarts have been appended behind the events.
        return new CrashReport(
            found.OrderByDescending(c => c.Time).ToList(),
            notes,
            readable,
            count);
    }

    /// "0x0000000A (0x0000000000000007, 0x..02, 0x.., 0x..)"
    private static readonly Regex BugcheckText = new(
        @"0x(?<code>[0-9a-fA-F]{1,8})\s*\((?<params>[^)]*)\)",
        RegexOptions.Compiled);

    /// The dump file's path, when the event text names one.
    private static readonly Regex DumpPathText = new(
        @"[A-Za-z]:\\[^\r\n]*?\.dmp",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Yields one crash per 1001 event whose text holds a hex stop code followed by a parenthesised
    /// parameter list; events without that pattern are dropped. A failure opening or reading the
    /// log ends the scan, keeps what was already read, and adds a note.
    /// </summary>
    private static IEnumerable<CrashInfo> ReadBugcheckEvents(int days, List<string> notes)
    {
        var found = new List<CrashInfo>();
        // The XPath timediff filter works in milliseconds, so 365 days becomes 31,536,000,000.
        long ms = (long)TimeSpan.FromDays(days).TotalMilliseconds;

        // 1001 is the bugcheck record. It comes from either of two providers,
        // depending on the Windows version.
        var query = $"*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting' or @Name='BugCheck'] and EventID=1001 and TimeCreated[timediff(@SystemTime) <= {ms}]]]";

        try
        {
            var q = new EventLogQuery("System", PathType.LogName, query)
            { ReverseDirection = true };

            using var reader = new EventLogReader(q);
            EventRecord? e;
            while ((e = reader.ReadEvent()) is not null)
            {
                using (e)
                {
                    // When the event's message cannot be formatted, the raw property values joined
                    // with spaces are matched instead.
                    string text = SafeDescription(e) ?? string.Join(" ",
                        e.Properties.Select(p => p.Value?.ToString()));

                    var bc = BugcheckText.Match(text);
                    if (!bc.Success) continue;

                    // The pattern allows at most eight hex digits, so the code always fits a uint.
                    uint code = uint.Parse(bc.Groups["code"].Value,
                        System.Globalization.NumberStyles.HexNumber);

                    // Each comma-separated entry loses its 0x prefix and is read as hex; one that
                    // does not parse becomes 0 instead of discarding the event. Example: "0x07,
                    // 0x02" gives [7, 2].
                    ulong[] parameters = bc.Groups["params"].Value
                        .Split(',').Select(p => p.Trim()).Where(p => p.Length > 0)
                        .Select(p => ulong.TryParse(
                            Regex.Replace(p, "0x", "", RegexOptions.IgnoreCase),
                            System.Globalization.NumberStyles.HexNumber,
                            null, out ulong v) ? v : 0UL)
                        .ToArray();

                    var path = DumpPathText.Match(text);

                    // A missing timestamp becomes DateTime.MinValue. The driver stays null here;
                    // only a matching dump can supply it.
                    found.Add(new CrashInfo(
                        e.TimeCreated ?? DateTime.MinValue,
                        code,
                        parameters,
                        path.Success ? path.Value.Trim() : null,
                        Driver: null,
                        DriverConfidence: "",
                        Source: "Windows crash report"));
                }
            }
        }
        catch (Exception ex)
        {
            notes.Add("The System log could not be read: " + ex.Message);
        }

        return found;
    }

    /// <summary>
    /// Event 41 is the kernel's own record that the PC restarted without a
    /// clean shutdown. One that matches a crash already known for the same
    /// moment is skipped.
    /// </summary>
    private static IEnumerable<CrashInfo> ReadUnexpectedRestarts(int days, List<CrashInfo> known)
    {
        var found = new List<CrashInfo>();
        long ms = (long)TimeSpan.FromDays(days).TotalMilliseconds;

        var query = $"*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41 and TimeCreated[timediff(@SystemTime) <= {ms}]]]";

        try
        {
            var q = new EventLogQuery("System", PathType.LogName, query)
            { ReverseDirection = true };

            using var reader = new EventLogReader(q);
            EventRecord? e;
            while ((e = reader.ReadEvent()) is not null)
            {
                using (e)
                {
                    // BugcheckCode is property 0; it is zero when the machine
                    // lost power rather than bugchecking.
                    if (e.Properties.Count < 5) continue;

                    // The Count check above guarantees properties 1 to 4 exist for the parameters
                    // read below; property 0 is taken as the stop code.
                    uint code = Convert.ToUInt32(e.Properties[0].Value ?? 0u,
                        System.Globalization.CultureInfo.InvariantCulture);
                    if (code == 0) continue;

                    var time = e.TimeCreated ?? DateTime.MinValue;

                    // Checked against everything found so far, including dumps that matched no
                    // event, with a wider 30-minute window. Example: event 41 at 10:20 with code
                    // 0x0A and a known 0x0A crash at 10:00 are 20 minutes apart, so it is skipped.
                    bool covered = known.Any(k =>
                        k.StopCode == code &&
                        Math.Abs((k.Time - time).TotalMinutes) < 30);
                    if (covered) continue;

                    ulong[] parameters = Enumerable.Range(1, 4)
                        .Select(i => Convert.ToUInt64(e.Properties[i].Value ?? 0UL,
                            System.Globalization.CultureInfo.InvariantCulture))
                        .ToArray();

                    found.Add(new CrashInfo(
                        time, code, parameters, DumpPath: null, Driver: null,
                        DriverConfidence: "",
                        Source: "Unexpected restart (no crash dump saved)"));
                }
            }
        }
        catch { /* best effort */ }

        // A failed read returns what was collected and, unlike the bugcheck scan, adds no note.
        return found;
    }

    /// <summary>
    /// Returning null sends the caller to its property-value fallback.
    /// </summary>
    private static string? SafeDescription(EventRecord record)
    {
        try { return record.FormatDescription(); }
        catch { return null; }
    }

    private static List<CrashInfo> ReadMinidumps(int days, List<string> notes, out bool readable, out int count)
    {
        var found = new List<CrashInfo>();
        // readable starts true and is cleared by any access denial, whether on the folder or on a
        // single file.
        readable = true;
        count = 0;

        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");

        var files = new List<string>();
        try
        {
            if (Directory.Exists(folder))
                files.AddRange(Directory.GetFiles(folder, "*.dmp"));
        }
        catch (UnauthorizedAccessException)
        {
            readable = false;
            notes.Add(@"The crash dump folder (C:\Windows\Minidump) needs administrator rights. Restart as administrator to see the likely driver for each crash.");
            // Without rights to list the folder nothing more can be learned, so it returns at once
            // with count still 0.
            return found;
        }
        catch (Exception ex)
        {
            // Other listing failures leave files empty, so count is 0 and readable stays true.
            notes.Add("Crash dumps could not be listed: " + ex.Message);
        }

        count = files.Count;

        foreach (string f in files)
        {
            try
            {
                var written = File.GetLastWriteTime(f);
                // The file's last write time is both the age filter and the crash time recorded
                // below.
                if ((DateTime.Now - written).TotalDays > days) continue;

                var info = MinidumpParser.Parse(f);
                // The parser returns null for a file that is too small or lacks the expected
                // signature.
                if (info is null) continue;

                found.Add(new CrashInfo(
                    written, info.StopCode, info.Parameters, f,
                    info.Driver, info.Confidence, "Crash dump"));
            }
            catch (UnauthorizedAccessException)
            {
                readable = false;
            }
            catch { /* one unreadable dump must not hide the rest */ }
        }

        // Checking for "Minidump" in an existing note avoids repeating the folder-level note.
        if (!readable && !notes.Any(n => n.Contains("Minidump")))
            notes.Add("Some crash dumps need administrator rights to read.");

        return found;
    }
}
