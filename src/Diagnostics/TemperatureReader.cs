/*
 * Collects temperature readings from the sources that answer without a driver and grades each one
 * against per-kind limits. Read tries the thermal-zone counters first and falls back to the ACPI
 * zones only when those give nothing and the process is elevated. It then adds graphics and drive
 * temperatures, catching each source's failure separately. Every source that yields nothing leaves
 * a note, so the snapshot explains its gaps. Each sensor derives its own limits, status and status
 * word from its kind, value and drive type.
 */

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>Which component a temperature is measuring — that decides how the gauge warns.</summary>
internal enum SensorKind
{
    Processor,
    Other,
    Gpu,
    Disk,
}

/// <summary>One temperature reading, Core Temp / HWiNFO style: name, kind and a Celsius value.</summary>
internal sealed record TemperatureSensor(
    string Id,
    string Name,
    SensorKind Kind,
    double Celsius,
    string Source,
    bool IsHdd = false)
{
    /// <summary>Warm / Hot thresholds, °C. Disk thresholds differ by kind (HDD vs SSD).</summary>
    public (double Warm, double Hot) Limits => Kind switch
    {
        SensorKind.Gpu => (80, 90),
        SensorKind.Disk => IsHdd ? (50, 60) : (65, 75),
        _ => (75, 90),
    };

    /// <summary>
    /// Thresholds are inclusive, and Hot is tested first. Example: 62 °C on a hard drive (limits
    /// 50/60) is Problem, the same reading on an SSD (65/75) is Good, and a GPU at 80 °C is
    /// Warning.
    /// </summary>
    public CheckStatus Status => Celsius switch
    {
        var c when c >= Limits.Hot => CheckStatus.Problem,
        var c when c >= Limits.Warm => CheckStatus.Warning,
        _ => CheckStatus.Good,
    };

    /// <summary>Plain-language level, for the result lines and the gauge's footnote.</summary>
    public string StatusWord => Status switch
    {
        CheckStatus.Warning => "Warm",
        CheckStatus.Problem => "Hot",
        _ => "Normal",
    };
}

/// <summary>Every temperature we could read, plus the reasons the ones we couldn't are missing.</summary>
internal sealed record TemperatureSnapshot(List<TemperatureSensor> Sensors, List<string> Notes);

/// <summary>
/// Reads the sensors we can reach without a kernel driver. Reads only, and every source is
/// guarded so one failing doesn't stop the others.
/// </summary>
internal static class TemperatureReader
{
    /// <summary>
    /// Motherboard thermal zones, GPU temperatures and, optionally, drive temperatures, with a
    /// note for each kind that couldn't be read.
    /// </summary>
    public static TemperatureSnapshot Read(bool includeDisks = true)
    {
        var sensors = new List<TemperatureSensor>();
        var notes = new List<string>();

        try
        {
            // ReadThermalZones is an iterator, so its WMI query runs during AddRange, inside this
            // try.
            sensors.AddRange(ReadThermalZones());
        }
        catch
        {
        }

        // The root\wmi zones are queried only when the counters produced nothing and the process
        // is elevated.
        if (sensors.Count == 0 && Elevation.IsAdministrator)
        {
            try
            {
                sensors.AddRange(ReadAcpiZones());
            }
            catch
            {
                // nothing else to try for CPU this way
            }
        }

        // The CPU note is added whenever no Processor or Other reading exists, whichever source
        // was tried.
        var anyCpuOrSystem = sensors.Any(s => s.Kind is SensorKind.Processor or SensorKind.Other);
        if (!anyCpuOrSystem)
        {
            notes.Add("This PC's motherboard doesn't report a CPU/system temperature to Windows. " +
                      "Reading the CPU's own sensor needs a kernel driver, which this app deliberately " +
                      "doesn't install.");
        }

        try
        {
            sensors.AddRange(GpuTemperatures.Read());
        }
        catch
        {
        }

        // This note is added whether the GPU call threw or simply returned nothing.
        if (!sensors.Any(s => s.Kind == SensorKind.Gpu))
        {
            notes.Add("No graphics temperature reported (it needs a dedicated graphics card with a recent driver).");
        }

        // With includeDisks false, drives are neither read nor noted. The note tells an elevated
        // process whose drives reported nothing apart from one lacking rights, matching
        // ReadDiskTemperatures' early empty return.
        if (includeDisks)
        {
            var disks = ReadDiskTemperatures();
            sensors.AddRange(disks);
            if (disks.Count == 0)
            {
                notes.Add(Elevation.IsAdministrator
                    ? "Your drives didn't report a temperature."
                    : "Drive temperatures need administrator rights.");
            }
        }

        return new TemperatureSnapshot(sensors, notes);
    }

    /// <summary>
    /// The motherboard's own sensors, via the thermal-zone performance counters. The
    /// high-precision counter is in tenths of Kelvin, the plain one in Kelvin; readings that
    /// don't look like Kelvin or give an implausible Celsius value are skipped.
    /// </summary>
    private static IEnumerable<TemperatureSensor> ReadThermalZones()
    {
        var rows = Wmi.Query(
            "SELECT Name, Temperature, HighPrecisionTemperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation",
            @"root\cimv2");
        var index = 0;
        foreach (var row in rows)
        {
            var name = Wmi.Str(row, "Name");
            var precise = Wmi.Long(row, "HighPrecisionTemperature");
            // A positive HighPrecisionTemperature is in tenths of Kelvin. Otherwise the plain
            // Kelvin counter is used, and a missing value becomes 0. Anything at or below 200 K is
            // skipped as not being Kelvin. Example: 3181 gives 318.1 K, about 45 °C.
            double kelvin = precise is > 0 ? precise.Value / 10.0 : Wmi.Long(row, "Temperature") ?? 0;
            if (kelvin <= 200)
            {
                continue;
            }

            var celsius = Math.Round(kelvin - 273.15, 1);
            if (celsius < 1 || celsius > 125)
            {
                continue;
            }

            // index counts only kept zones, so system sensors are numbered without gaps.
            index++;
            // rows.Count includes zones skipped above, so the single-zone CPU rule applies only
            // when WMI returned exactly one row. A name containing CPU or PROC is always
            // Processor.
            var isCpu = name.Contains("CPU", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("PROC", StringComparison.OrdinalIgnoreCase);

            // A single unlabelled zone is taken as the CPU; with several, unlabelled ones are
            // shown as system sensors.
            yield return new TemperatureSensor(
                Id: "tz:" + name,
                Name: isCpu
                    ? "CPU (motherboard sensor)"
                    : (rows.Count == 1 ? "CPU / system (motherboard sensor)" : $"System sensor {index}"),
                Kind: isCpu || rows.Count == 1 ? SensorKind.Processor : SensorKind.Other,
                Celsius: celsius,
                Source: "ACPI thermal zone " + name.Replace(@"\_TZ.", string.Empty));
        }
    }

    /// <summary>
    /// Fallback: the ACPI thermal zones in root\wmi, in tenths of Kelvin. The first plausible
    /// zone, or one named for the CPU, is taken as the CPU.
    /// </summary>
    private static IEnumerable<TemperatureSensor> ReadAcpiZones()
    {
        var rows = Wmi.Query(
            "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature", @"root\wmi");
        var index = 0;
        foreach (var row in rows)
        {
            // A missing CurrentTemperature becomes 0, which converts to about −273 °C and is
            // dropped by the range check.
            var celsius = Math.Round((Wmi.Long(row, "CurrentTemperature") ?? 0) / 10.0 - 273.15, 1);
            if (celsius < 1 || celsius > 125)
            {
                continue;
            }

            index++;
            var name = Wmi.Str(row, "InstanceName");
            // The first zone that passes the range check is always the CPU, as is any zone named
            // for it. Later zones with other names become numbered system sensors.
            var isCpu = name.Contains("CPU", StringComparison.OrdinalIgnoreCase) || rows.Count == 1 || index == 1;

            yield return new TemperatureSensor(
                Id: "acpi:" + name,
                Name: isCpu ? "CPU / system (motherboard sensor)" : $"System sensor {index}",
                Kind: isCpu ? SensorKind.Processor : SensorKind.Other,
                Celsius: celsius,
                Source: "ACPI thermal zone");
        }
    }

    /// <summary>
    /// Drive temperatures from the storage reliability counters, matched to each physical
    /// disk by DeviceId, with a SMART fallback. Needs administrator rights.
    /// </summary>
    public static List<TemperatureSensor> ReadDiskTemperatures()
    {
        var sensors = new List<TemperatureSensor>();
        // Without elevation, the storage namespace is never queried and the list comes back empty.
        if (!Elevation.IsAdministrator)
        {
            return sensors;
        }

        const string ns = @"root\Microsoft\Windows\Storage";

        var disks = Wmi.TryQuery(
            "SELECT DeviceId, FriendlyName, MediaType, BusType FROM MSFT_PhysicalDisk", ns);
        var reliability = Wmi.TryQuery(
            "SELECT DeviceId, Temperature FROM MSFT_StorageReliabilityCounter", ns);

        foreach (var disk in disks)
        {
            // Card readers are skipped before any temperature lookup.
            if (DiskHealthReader.IsCardReader(Wmi.Long(disk, "BusType"), Wmi.Str(disk, "FriendlyName")))
            {
                continue;
            }

            // Counters are matched to disks by exact DeviceId. A disk with no counter gets null,
            // then 0, and is skipped like any value outside 1–119 °C.
            var counter = reliability.FirstOrDefault(c => Wmi.Str(c, "DeviceId") == Wmi.Str(disk, "DeviceId"));
            var celsius = (counter is null ? null : Wmi.Long(counter, "Temperature")) ?? 0;
            if (celsius <= 0 || celsius >= 120)
            {
                continue;
            }

            // IsHdd depends on the description containing "HDD", which selects the stricter 50/60
            // °C limits.
            var kind = DiskHealthReader.DescribeType(Wmi.Long(disk, "MediaType"), Wmi.Long(disk, "BusType"));
            sensors.Add(new TemperatureSensor(
                Id: "disk:" + Wmi.Str(disk, "DeviceId"),
                Name: Wmi.Str(disk, "FriendlyName"),
                Kind: SensorKind.Disk,
                Celsius: celsius,
                Source: kind,
                IsHdd: kind.Contains("HDD")));
        }

        // SMART is consulted only when the counters gave no usable drive. Its values are added
        // without the range check, and a failure leaves the list empty.
        if (sensors.Count == 0)
        {
            // SMART fallback.
            try
            {
                foreach (var (model, type, celsius) in DiskHealthReader.ReadTemperatures())
                {
                    sensors.Add(new TemperatureSensor(
                        Id: "disk:" + model,
                        Name: model,
                        Kind: SensorKind.Disk,
                        Celsius: celsius,
                        Source: type + " • SMART",
                        IsHdd: type == "HDD"));
                }
            }
            catch
            {
                // nothing else to try for drive temperatures
            }
        }

        return sensors;
    }
}
