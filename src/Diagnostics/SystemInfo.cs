/*
 * Gathers facts about this computer for display: the operating system, the system drive's space,
 * the active network adapters with their IPv4 addresses, and installed application names. Each
 * fact is read once into an immutable record by a Read method and turned into a titled text block
 * by a matching Describe overload. The Describe shortcuts chain the two steps, so each call takes
 * a fresh reading. Installed applications are read and formatted in a single step. Every block
 * starts with an uppercase heading line and uses CRLF line breaks, and ToGb converts byte counts
 * to decimal gigabytes for the drive block.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// A copy of a computer's operating-system facts. The values are read by <see cref="SystemInfo"/>.
/// </summary>
internal sealed record OsSnapshot(
    string ProductName,
    string Release,
    string Build,
    string Computer,
    bool Is64Bit);

/// <summary>A copy of a drive's space facts taken at one moment.</summary>
internal sealed record DriveSnapshot(
    string Name,
    long TotalBytes,
    long FreeBytes)
{
    /// <summary>
    /// Both inputs come from the same snapshot, so used and free always add up to that snapshot's
    /// total.
    /// </summary>
    public long UsedBytes => TotalBytes - FreeBytes;

    /// <summary>
    /// A zero or negative total gives 0.0 instead of dividing by zero, which makes UsedFraction
    /// 1.0. For example, 120 GB free of 500 GB gives 0.24.
    /// </summary>
    public double FreeFraction => TotalBytes <= 0L ? 0.0 : (double)FreeBytes / TotalBytes;

    public double UsedFraction => 1.0 - FreeFraction;
}

/// <summary>
/// A copy of one network adapter's identity, as <see cref="SystemInfo.ReadNetworkAdapters"/>
/// read it.
/// </summary>
internal sealed record AdapterSnapshot(
    string Name,
    string Addresses);

/// <summary>Basic facts about this computer, gathered once when the diagnostics run.</summary>
internal static class SystemInfo
{
    /// <summary>
    /// Windows' system folder. Mono leaves Environment.SystemDirectory empty (and Path.GetPathRoot
    /// throws on an empty path), so there the runtime's own folder stands in: it lies on the drive
    /// the system runs from.
    /// </summary>
    internal static string SystemDirectory =>
        Environment.SystemDirectory is { Length: > 0 } folder ? folder : System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();

    /// <summary>
    /// Reads the current computer's operating-system facts once, so the description is computed
    /// from that one snapshot.
    /// </summary>
    public static OsSnapshot ReadOperatingSystem()
    {
        // These defaults apply when the registry key or its values are missing: the product stays
        // Windows, the release stays empty, and the build is the number .NET reports.
        string product = "Windows";
        string release = "";
        string build = Environment.OSVersion.Version.Build.ToString();

        try
        {
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                product = key?.GetValue("ProductName") as string ?? product;
                release = key?.GetValue("DisplayVersion") as string ?? "";
                if (key?.GetValue("CurrentBuild") is string currentBuild && !string.IsNullOrWhiteSpace(currentBuild))
                {
                    // UBR is a DWORD that comes back as an int. When present it is appended, so
                    // CurrentBuild 22631 with UBR 4037 becomes 22631.4037.
                    build = key.GetValue("UBR") is int ubr ? $"{currentBuild}.{ubr}" : currentBuild;
                }
            }
        }
        catch
        {
            // Keep the .NET-reported name and version if the registry is unavailable.
        }

        // Only the part before the first dot is parsed, so 22631.4037 gives 22631. That is at
        // least 22000, so a product name containing Windows 10 is rewritten to Windows 11. An
        // unparsable build leaves the name unchanged.
        if (int.TryParse(build.Split('.')[0], out int buildNumber) && buildNumber >= 22_000)
        {
            product = product.Replace("Windows 10", "Windows 11");
        }

        return new OsSnapshot(product, release, build, Environment.MachineName, Environment.Is64BitOperatingSystem);
    }

    /// <summary>
    /// Reads the current system drive's space facts once, so the description is computed from that
    /// one snapshot.
    /// </summary>
    public static DriveSnapshot ReadSystemDrive()
    {
        // The system drive is the root of the system directory, so C:\Windows\System32 gives C:\.
        var driveInfo = new DriveInfo(Path.GetPathRoot(SystemDirectory)!);

        // AvailableFreeSpace is the space available to the current user, which can be less than
        // the drive's total free space when quotas apply.
        return new DriveSnapshot(driveInfo.Name, driveInfo.TotalSize, driveInfo.AvailableFreeSpace);
    }

    /// <summary>
    /// Reads the current computer's active network adapters once, so the description is computed
    /// from that one snapshot.
    /// </summary>
    public static List<AdapterSnapshot> ReadNetworkAdapters() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(static adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .Select(static adapter => new AdapterSnapshot(
                adapter.Name,
                string.Join(", ", adapter.GetIPProperties().UnicastAddresses
                    .Where(static address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(static address => address.Address.ToString()))))
            .ToList();

    /// <summary>
    /// Each of these three methods reads a fresh snapshot on every call and formats it, so two
    /// calls can report different values.
    /// </summary>
    public static string DescribeOperatingSystem() => Describe(ReadOperatingSystem());

    public static string DescribeSystemDrive() => Describe(ReadSystemDrive());

    public static string DescribeNetwork() => Describe(ReadNetworkAdapters());

    public static string Describe(OsSnapshot os)
    {
        // The release is added in parentheses only when it is non-empty, as in Windows 11 Pro
        // (23H2); otherwise the product name stands alone.
        return
            "SYSTEM\r\n" +
            $"Windows: {os.ProductName}{(os.Release.Length > 0 ? " (" + os.Release + ")" : "")}\r\n" +
            $"Build: {os.Build}\r\n" +
            $"Computer: {os.Computer}\r\n" +
            $"64-bit OS: {os.Is64Bit}";
    }

    /// <summary>
    /// The space and usage of the current system drive, computed from one snapshot's facts.
    /// </summary>
    public static string Describe(DriveSnapshot drive)
    {
        // Each gigabyte figure is rounded to one decimal on its own, so Used plus Free can differ
        // from Total by 0.1. The free share uses percent format with no decimals, so 0.237 prints
        // as about 24 %, depending on the culture.
        return
            "SYSTEM DRIVE\r\n" +
            $"Drive: {drive.Name}\r\n" +
            $"Used: {ToGb(drive.UsedBytes)} GB\r\n" +
            $"Free: {ToGb(drive.FreeBytes)} GB " +
            $"({drive.FreeFraction:P0})\r\n" +
            $"Total: {ToGb(drive.TotalBytes)} GB";
    }

    /// <summary>
    /// The active network adapters and their IPv4 addresses, computed from one snapshot.
    /// </summary>
    public static string Describe(IReadOnlyList<AdapterSnapshot> adapters)
    {
        // An empty list prints a single message line. An adapter with only IPv6 addresses still
        // gets a line, with nothing after its colon, because only IPv4 addresses are kept when
        // reading adapters.
        return
            "ACTIVE NETWORK ADAPTERS\r\n" +
            (adapters.Count == 0
                ? "No active network adapters."
                : string.Join("\r\n", adapters.Select(static adapter => adapter.Name + ": " + adapter.Addresses)));
    }

    public static string DescribeInstalledApps()
    {
        // A case-insensitive sorted set drops names that appear in several hives or in both the
        // 64-bit and 32-bit Uninstall keys, and keeps the output alphabetical.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        string[] roots =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        // All four combinations of hive and root are searched, and any root key that does not
        // exist is skipped.
        foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (string root in roots)
            {
                using (RegistryKey? key = hive.OpenSubKey(root))
                {
                    if (key is null)
                    {
                        continue;
                    }

                    foreach (string name in key.GetSubKeyNames())
                    {
                        using (RegistryKey? subKey = key.OpenSubKey(name))
                        {
                            // Subkeys without a non-blank string DisplayName are skipped. Names
                            // are trimmed before they are added, so entries that differ only by
                            // surrounding spaces or by case collapse into one.
                            if (subKey?.GetValue("DisplayName") is string displayName &&
                                !string.IsNullOrWhiteSpace(displayName))
                            {
                                names.Add(displayName.Trim());
                            }
                        }
                    }
                }
            }
        }

        // The count in the heading is the number of distinct names after duplicates are removed.
        return names.Count == 0
            ? "No installed application entries were found."
            : $"INSTALLED APPLICATIONS ({names.Count})\r\n" + string.Join("\r\n", names);
    }

    /// <summary>
    /// The result is in decimal gigabytes rounded to one place, so 512110190592 bytes gives 512.1.
    /// </summary>
    public static double ToGb(long bytes) => Math.Round((double)bytes / 1000000000.0, 1);
}

/// <summary>
/// Total and available physical memory in bytes and the OS memory load percent, taken at one moment.
/// </summary>
internal sealed record MemoryStatus(
    long TotalBytes,
    long AvailableBytes,
    int LoadPercent);
