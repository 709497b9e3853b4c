/*
 * Holds the shared state for the health checks: each CheckDefinition's Run delegate reads one
 * CheckContext and returns a CheckResult for its PcPart.
 */
namespace WindowsRepairAssistant.Diagnostics;

/// <summary>Shared data for the health checks.</summary>
internal sealed class CheckContext
{
    /// <summary>
    /// These snapshots are nullable, so a Run delegate can find any of them unset.
    /// </summary>
    public OsSnapshot? Os { get; set; }
    public EventLogSummary? Events { get; set; }
    public BackupEstimate? Backup { get; set; }
    public DiskHealthReport? Disks { get; set; }
}

/// <summary>One health check.</summary>
internal sealed record CheckDefinition(
    string Id,
    string Title,
    PcPart Part,
    string Tip,
    Func<CheckContext, CheckResult> Run);
