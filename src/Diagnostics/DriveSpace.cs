/*
 * One drive's space as the drive space page shows it: its name, label, file system and kind, its
 * size and free space, and whether Windows lives on it. Used space, the used share and the
 * low-space flag are worked out from those.
 */
namespace WindowsRepairAssistant.Diagnostics;

/// <summary>A drive's size and free space, read once.</summary>
internal sealed record DriveSpace(string Name, string Label, string Format, string Type, long Total, long Free, bool IsSystem)
{
    public long Used => Total - Free;

    /// <summary>0 for a drive that reports no size, so it draws as empty.</summary>
    public double UsedFraction => Total <= 0 ? 0 : (double)Used / Total;

    /// <summary>Under a tenth free, or for the Windows drive under 10 GB free: the limits at which
    /// the checkup calls the system drive almost full.</summary>
    public bool IsLow => Free < Total / 10 || (IsSystem && Free < 10_000_000_000);
}
