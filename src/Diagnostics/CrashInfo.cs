/*
 * Holds one recorded system crash and derives display text from it: the stop code as eight hex
 * digits, plus name, meaning and driver lookups.
 */
namespace WindowsRepairAssistant.Diagnostics;

internal sealed record CrashInfo(DateTime Time, uint StopCode, ulong[] Parameters, string? DumpPath, string? Driver, string? DriverConfidence, string Source)
{
    public string StopCodeText => $"0x{StopCode:X8}";
    public string StopName => StopCodes.Name(StopCode);
    public string Meaning => StopCodes.Meaning(StopCode);
    public string? DriverDescription => Driver is null ? null : DriverNames.Describe(Driver);
}
