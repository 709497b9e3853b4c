/*
 * Holds the results of a drive health check: one DiskHealth per drive, and a DiskHealthReport that
 * gathers them with notes covering the whole check.
 */
namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// SMART health condensed into the numbers a customer-facing screen needs.
/// </summary>
internal sealed record DiskHealth(
    string Model,
    string Type,
    long SizeBytes,
    CheckStatus Status,
    string StatusText,
    int? LifePercent,      // remaining life, 0-100, when the drive reports it
    int? HealthScore,      // one 0-100 number for the drive as a whole
    int? TemperatureC,
    long? PowerOnHours,
    long? BadSectors,
    string Source,         // where the SMART data came from
    List<string> Notes)
{
    // Remaining life when the drive reports it; otherwise the drive's overall
    // score. A reallocated-sector count is NOT a health score - a freshly tested
    // drive with one bad sector is good, and saying 99% would alarm a customer.
    public int? HealthPercent => LifePercent ?? HealthScore;
}

/// <summary>
/// Report-level Notes sit apart from each drive's own Notes, so messages about the check as a whole
/// are not tied to any single disk.
/// </summary>
internal sealed record DiskHealthReport(
    List<DiskHealth> Disks,
    bool SmartctlFound,         // the tool on disk
    bool SmartctlUsable,        // the tool actually works
    List<string> Notes);
