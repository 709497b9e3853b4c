/*
 * Maps an event's provider and ID to a fixed plain-language verdict, or to null when the pair
 * isn't one of the few listed. The scanner calls For once for each new group or listed entry,
 * passing the provider name, the ID, the formatted message and the raw record. Only the hal case
 * looks beyond the ID, using HasStatus to find one status code in either the message text or the
 * event's data values. The Harmless flag separates routine noise from unclean-shutdown entries,
 * which stay flagged.
 */
namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// Explains a couple of event IDs that show up as red errors on almost every PC but are really
/// harmless background noise, so the list doesn't send people down a path that doesn't exist.
/// Deliberately tiny: only entries we're certain are routine.
/// </summary>
internal static class EventAdvisor
{
    /// <summary>
    /// Kept as uint so HasStatus can compare it with integer event data of either sign, and print
    /// it as the eight hex digits it looks for in text.
    /// </summary>
    private const uint BiosClockStatus = 0xC00000BBu; // STATUS_TIMER_RESOLUTION_INDETERMINATE

    public static EventAdvice? For(string source, int id, string description, System.Diagnostics.Eventing.Reader.EventRecord? record)
    {
        // Removes the Microsoft-Windows- part and lowercases the rest, so
        // "Microsoft-Windows-Kernel-Power" becomes "kernel-power" and case differences never stop
        // a match.
        var provider = System.Text.RegularExpressions.Regex.Replace(source, "Microsoft-Windows-", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).ToLowerInvariant();

        switch (provider)
        {
            // BIOS clock quirk: very common, harmless, and Windows works around it by itself.
            case "hal" when (id == 20 || id == 21) && HasStatus(description, record, BiosClockStatus):
                return new EventAdvice(
                    "Usually harmless",
                    "A BIOS clock quirk (status 0xC00000BB) that Windows works around by itself. It's very common and doesn't harm the PC. No action needed.",
                    Harmless: true);

            // DCOM permission records — present on essentially every Windows PC.
            case "distributedcom" when id is 10010 or 10016:
                return new EventAdvice(
                    "Usually harmless",
                    "A routine Windows permissions message that appears on almost every PC. Microsoft says it can be safely ignored.",
                    Harmless: true);

            // Time synchronisation warnings at boot while the network comes up.
            case "time-service" when id is 129 or 134:
                return new EventAdvice(
                    "Usually harmless",
                    "Windows couldn't reach the internet time server for a moment (often at startup, before the network is ready). It retries automatically.",
                    Harmless: true);

            // Unexpected power-off: power cut, held power button, or freeze/crash. Not a
            // failure of any particular part — but in a hardware toolkit it's the first thing
            // worth knowing about if it keeps happening.
            case "kernel-power" when id == 41:
                return new EventAdvice(
                    "Unexpected shutdown",
                    "The PC turned off or restarted without shutting down properly (power cut, held power button, freeze or crash). Only a concern if it repeats.",
                    Harmless: false);

            case "eventlog" when id == 6008:
                return new EventAdvice(
                    "Unexpected shutdown",
                    "Windows noticed the last shutdown wasn't clean. Only a concern if it repeats.",
                    Harmless: false);
        }

        return null;
    }

    private static bool HasStatus(string description, System.Diagnostics.Eventing.Reader.EventRecord? record, uint status)
    {
        // Text is checked first: X8 turns 0xC00000BB into "C00000BB", which also matches inside
        // "0xC00000BB" in any letter case.
        if (description.Contains(status.ToString("X8"), StringComparison.OrdinalIgnoreCase))
            return true;
        if (record == null)
            return false;

        try
        {
            // Otherwise any data value can match: a uint directly, an int through the same bits, a
            // long whose low 32 bits match and whose high 32 bits are all zero or all one, or a
            // string containing the hex digits. For example, the long values 3221225659 and
            // -1073741637 both pass.
            return record.Properties.Any(p => p.Value switch
            {
                uint value => value == status,
                int value => value == unchecked((int)status),
                long value => unchecked((uint)value) == status && value >>> 32 is 0 or 0xFFFFFFFF,
                string value => value.Contains(status.ToString("X8"), StringComparison.OrdinalIgnoreCase),
                _ => false,
            });
        }
        catch
        {
            // A failure while reading the data values counts as no match, so the entry just gets
            // no advice and the scan carries on.
            return false;
        }
    }
}

/// <summary>
/// A plain-language take on a known event. Shown wherever the matching event appears,
/// so nobody chases a problem that doesn't exist.
/// </summary>
internal sealed record EventAdvice(string Label, string Text, bool Harmless);
