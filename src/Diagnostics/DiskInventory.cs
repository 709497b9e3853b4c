/*
 * Lists the machine's physical disks through WMI and builds a read-only comparison report for two
 * of them. ReadPhysicalDisks connects to the local WMI namespace and first asks
 * ReadSystemDiskIndices which disk indices hold the Windows system volume. It then queries every
 * disk drive and flags each one whose index is in that set. DescribeCheck works only on the
 * PhysicalDisk values it is given and turns two of them into report text, so it never touches WMI.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WindowsRepairAssistant.Diagnostics;

static class DiskInventory
{
    public static List<PhysicalDisk> ReadPhysicalDisks()
    {
        List<PhysicalDisk> drives = [];
        // The locator is created by ProgID and used through dynamic late binding, so member names
        // are only checked at run time.
        dynamic locator = Microsoft.VisualBasic.Interaction.CreateObject("WbemScripting.SWbemLocator");
        dynamic services = locator.ConnectServer(".", "root\\cimv2");
        try
        {
            // The system-disk indices are gathered before the drive query so each row can be
            // flagged as it is read.
            HashSet<int> primaryIndices = ReadSystemDiskIndices(services);
            dynamic rows = services.ExecQuery("SELECT Index, Model, Size FROM Win32_DiskDrive");
            foreach (dynamic row in rows)
            {
                int index = Convert.ToInt32(row.Properties_.Item("Index").Value);
                string model = Convert.ToString(row.Properties_.Item("Model").Value) ?? "Physical disk";
                long size = Convert.ToInt64(row.Properties_.Item("Size").Value);
                bool isPrimary = primaryIndices.Contains(index);
                // Sizes use decimal gigabytes: 500107862016 bytes / 1e9 = 500.107… which is shown
                // as "500.1 GB".
                string detail = $"Disk {index} — {model} — {Math.Round(size / 1_000_000_000d, 1):N1} GB" +
                    (isPrimary ? " (Primary Windows disk)" : "");
                drives.Add(new(index, model, size, isPrimary, detail));
            }
        }
        finally
        {
            // Running in finally releases both COM objects even when a query or conversion throws.
            if (Marshal.IsComObject(services)) Marshal.ReleaseComObject(services);
            if (Marshal.IsComObject(locator)) Marshal.ReleaseComObject(locator);
        }
        // The result is sorted by disk index whatever order WMI returns the rows in.
        return drives.OrderBy(static disk => disk.Index).ToList();
    }

    public static string DescribeCheck(PhysicalDisk source, PhysicalDisk target)
    {
        if (source.Index == target.Index)
        {
            return "Choose two different physical disks to compare. This app has not accessed or changed any disk.";
        }
        // Equal sizes count as OK, because the comparison is greater-or-equal.
        string size = target.SizeBytes >= source.SizeBytes
            ? "OK — the destination is at least as large as the source."
            : "Too small — the destination is smaller than the source, so a full disk-to-disk clone will not fit.";
        string primary = target.IsPrimary
            ? "\r\nWarning: the destination is the disk Windows is running from. Cloning onto it would erase this Windows installation."
            : "";
        return "READ-ONLY DISK CHECK\r\n\r\n" +
            $"Source: {source.Label}\r\nDestination: {target.Label}\r\nCapacity: {size}{primary}\r\n\r\n" +
            "This app only compares disks; it does not clone, write to, or erase any disk.\r\n" +
            "To clone, follow the Clonezilla disk-to-disk guide (button below). Clonezilla runs " +
            "from its own bootable USB, not from inside Windows. Everything on the destination " +
            "disk will be overwritten, so confirm the exact disk model and size in Clonezilla " +
            "before you start.";
    }

    static HashSet<int> ReadSystemDiskIndices(dynamic services)
    {
        HashSet<int> indexes = [];
        // For example, C:\Windows\system32 gives the root "C:\", and trimming the backslash leaves
        // "C:", the form that Win32_LogicalDisk.DeviceID takes.
        string systemRoot = Path.GetPathRoot(SystemInfo.SystemDirectory)!.TrimEnd('\\');
        dynamic? partitions = null;
        try
        {
            partitions = services.ExecQuery(
                "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + systemRoot +
                "'} WHERE AssocClass=Win32_LogicalDiskToPartition ResultClass=Win32_DiskPartition");
            foreach (dynamic partition in partitions)
            {
                object? deviceId = partition.Properties_.Item("DeviceID").Value;
                string? deviceIdText = Convert.ToString(deviceId);
                // A DeviceID such as "Disk #0, Partition #2" yields 0. The HashSet drops repeats
                // when several partitions sit on one disk.
                Match match = Regex.Match(deviceIdText ?? "", @"Disk #(\d+),");
                if (match.Success && int.TryParse(match.Groups[1].Value, out int index))
                {
                    indexes.Add(index);
                }
            }
        }
        catch
        {
            // A missing partition map must not block the read-only disk comparison.
        }
        // After a failure this returns whatever was collected, possibly nothing, so no disk is
        // then flagged as primary.
        return indexes;
    }
}

/// <summary>One physical disk as Windows lists it, with a ready-made label for the pickers.</summary>
internal sealed record PhysicalDisk(int Index, string Model, long SizeBytes, bool IsPrimary, string Label)
{
    public override string ToString() => Label;
}
