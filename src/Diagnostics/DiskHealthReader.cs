/*
 * Reads every drive's health for the checkup, the hardware test and the Disk health page.
 * smartmontools' smartctl is used when it is installed and can open the drives (that needs
 * administrator rights): its JSON answer gives the SMART verdict, life left, temperature,
 * power-on hours and bad sectors. Otherwise Windows' own storage counters are read through WMI,
 * which give health, wear, temperature and hours (the counters also need administrator rights).
 * Both paths grade a drive by the same rules.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;

namespace WindowsRepairAssistant.Diagnostics;

internal static class DiskHealthReader
{
    private const string StorageNamespace = @"root\Microsoft\Windows\Storage";

    // MediaType and BusType values stored on MSFT_PhysicalDisk.
    private const long MediaHdd = 3, MediaSsd = 4;
    private const long BusUsb = 7, BusSd = 12, BusMmc = 13, BusNvme = 17;

    /// <summary>SATA SSD attributes that count life left down from 100, in the order they are trusted.</summary>
    private static readonly int[] LifeAttributes = [231, 233, 202, 177, 169];

    public static DiskHealthReport Read()
    {
        var notes = new List<string>();
        string? smartctl = FindSmartctl();
        if (smartctl is not null)
        {
            var disks = ReadSmartctl(smartctl);
            if (disks.Count > 0)
                return new DiskHealthReport(disks, true, true, notes);
            notes.Add(Elevation.IsAdministrator
                ? "smartmontools couldn't read the drives, so Windows' own disk counters are shown."
                : "smartmontools needs administrator rights, so Windows' own disk counters are shown.");
        }
        return new DiskHealthReport(ReadWindowsCounters(notes), smartctl is not null, false, notes);
    }

    /// <summary>Drive temperatures from SMART, for when Windows' counters give none.</summary>
    public static List<(string Model, string Type, int Celsius)> ReadTemperatures() =>
        FindSmartctl() is { } smartctl
            ? ReadSmartctl(smartctl).Where(d => d.TemperatureC is not null).Select(d => (d.Model, d.Type, d.TemperatureC!.Value)).ToList()
            : [];

    /// <summary>
    /// The bus decides before the medium, so an NVMe drive or a USB stick is named by its bus.
    /// </summary>
    public static string DescribeType(long? mediaType, long? busType) => (mediaType, busType) switch
    {
        (_, BusNvme) => "NVMe SSD",
        (_, BusUsb or BusSd or BusMmc) => "USB / memory card",
        (MediaSsd, _) => "SATA SSD",
        (MediaHdd, _) => "HDD",
        _ => "Disk",
    };

    /// <summary>
    /// A card reader shows up as a disk even with no card in it. It sits on a USB, SD or MMC bus
    /// and says what it is in its name; a built-in eMMC drive on the same bus does not.
    /// </summary>
    public static bool IsCardReader(long? busType, string friendlyName) =>
        busType is BusUsb or BusSd or BusMmc
        && new[] { "Card Reader", "CardReader", "SD/MMC", "Multi-Card" }.Any(w => friendlyName.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>The installer records its folder in the registry; the default folder and PATH come next.</summary>
    private static string? FindSmartctl()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\smartmontools");
            var folders = new List<string>();
            if (key?.GetValue("Install_Dir") is string installed) folders.Add(Path.Combine(installed, "bin"));
            folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "smartmontools", "bin"));
            folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(f => f.Length > 0));
            return folders.SelectMany(f => new[] { Path.Combine(f, "smartctl.exe"), Path.Combine(f, "smartctl") }).FirstOrDefault(File.Exists);
        }
        catch
        {
            return null;
        }
    }

    private static List<DiskHealth> ReadSmartctl(string smartctl)
    {
        var disks = new List<DiskHealth>();
        if (RunJson(smartctl, "--scan -j") is not { } scan || Find(scan, "devices") is not { ValueKind: JsonValueKind.Array } devices)
            return disks;
        foreach (var device in devices.EnumerateArray())
        {
            if (RunJson(smartctl, $"-a -j -d {Text(device, "type")} {Text(device, "name")}") is not { } drive)
                continue;
            // Exit status bits 0 and 1: the command line was refused or the drive couldn't be
            // opened, which is what happens without administrator rights.
            if (((Number(drive, "smartctl", "exit_status") ?? 0) & 3) != 0 || Text(drive, "model_name").Length == 0)
                continue;
            disks.Add(FromSmart(drive));
        }
        return disks;
    }

    private static DiskHealth FromSmart(JsonElement drive)
    {
        string model = Text(drive, "model_name");
        bool nvme = Text(drive, "device", "protocol") == "NVMe";
        long? rpm = Number(drive, "rotation_rate");
        string type = nvme ? "NVMe SSD" : rpm is > 0 ? "HDD" : rpm == 0 ? "SATA SSD" : "Disk";
        long size = Number(drive, "user_capacity", "bytes") ?? 0;
        int? temperature = (int?)Number(drive, "temperature", "current");
        long? hours = Number(drive, "power_on_time", "hours");
        var notes = new List<string>();

        int? life;
        long? bad;
        if (nvme)
        {
            // NVMe counts the life used up, which can pass 100.
            life = Number(drive, "nvme_smart_health_information_log", "percentage_used") is { } used ? (int)Math.Clamp(100 - used, 0, 100) : null;
            bad = Number(drive, "nvme_smart_health_information_log", "media_errors");
            if (Number(drive, "nvme_smart_health_information_log", "critical_warning") is > 0)
                notes.Add("The drive has raised a critical warning.");
        }
        else
        {
            var table = Find(drive, "ata_smart_attributes", "table") is { ValueKind: JsonValueKind.Array } t ? t.EnumerateArray().ToList() : [];
            long? Attribute(int id, params string[] field) =>
                table.Where(a => Number(a, "id") == id).Select(a => Number(a, field)).FirstOrDefault();
            // Reallocated, pending and uncorrectable sectors together.
            long?[] sectors = [Attribute(5, "raw", "value"), Attribute(197, "raw", "value"), Attribute(198, "raw", "value")];
            bad = sectors.Any(s => s is not null) ? sectors.Sum(s => s ?? 0) : null;
            life = type == "SATA SSD"
                ? LifeAttributes.Select(id => Attribute(id, "value")).FirstOrDefault(v => v is not null) is { } left ? (int)Math.Clamp(left, 0, 100) : null
                : null;
        }

        bool? passed = Find(drive, "smart_status", "passed") is { } p && p.ValueKind is JsonValueKind.True or JsonValueKind.False ? p.GetBoolean() : null;
        var reported = passed switch { true => CheckStatus.Good, false => CheckStatus.Problem, _ => CheckStatus.Unknown };
        if (notes.Count > 0 && reported != CheckStatus.Problem) reported = CheckStatus.Warning;
        int? score = life is null ? Score(bad, hours) : null;
        var (status, text) = Verdict(reported, life, score, temperature, type == "HDD");
        return new DiskHealth(model, type, size, status, text, life, score, temperature, hours, bad, "smartmontools (SMART)", notes);
    }

    private static List<DiskHealth> ReadWindowsCounters(List<string> notes)
    {
        var disks = new List<DiskHealth>();
        var counters = Wmi.TryQuery(
            "SELECT DeviceId, Temperature, Wear, PowerOnHours, ReadErrorsUncorrected, WriteErrorsUncorrected FROM MSFT_StorageReliabilityCounter",
            StorageNamespace);
        foreach (var disk in Wmi.TryQuery(
                     "SELECT DeviceId, FriendlyName, MediaType, BusType, Size, HealthStatus FROM MSFT_PhysicalDisk", StorageNamespace))
        {
            string name = Wmi.Str(disk, "FriendlyName");
            if (IsCardReader(Wmi.Long(disk, "BusType"), name))
                continue;
            string type = DescribeType(Wmi.Long(disk, "MediaType"), Wmi.Long(disk, "BusType"));
            var counter = counters.FirstOrDefault(c => Wmi.Str(c, "DeviceId") == Wmi.Str(disk, "DeviceId"));
            // Wear is the share of an SSD's life used up; a hard drive reports none that means anything.
            int? life = type.Contains("SSD") && counter is not null && Wmi.Long(counter, "Wear") is { } wear ? (int)Math.Clamp(100 - wear, 0, 100) : null;
            int? temperature = counter is null ? null : Wmi.Long(counter, "Temperature") is > 0 and < 120 and var t ? (int?)t : null;
            long? hours = counter is null ? null : Wmi.Long(counter, "PowerOnHours");
            long? bad = counter is null ? null : (Wmi.Long(counter, "ReadErrorsUncorrected") ?? 0) + (Wmi.Long(counter, "WriteErrorsUncorrected") ?? 0);
            // HealthStatus: 0 healthy, 1 warning, 2 unhealthy, anything else unknown.
            var reported = Wmi.Long(disk, "HealthStatus") switch { 0 => CheckStatus.Good, 1 => CheckStatus.Warning, 2 => CheckStatus.Problem, _ => CheckStatus.Unknown };
            int? score = life is null && counter is not null ? Score(bad, hours) : null;
            var (status, text) = Verdict(reported, life, score, temperature, type == "HDD");
            disks.Add(new DiskHealth(name, type, Wmi.Long(disk, "Size") ?? 0, status, text, life, score, temperature, hours, bad,
                "Windows storage counters", []));
        }
        if (disks.Count == 0)
            notes.Add("Windows didn't report any drives.");
        else if (counters.Count == 0)
            notes.Add(Elevation.IsAdministrator
                ? "The drives didn't report temperature, hours or wear to Windows."
                : "Temperature, hours and wear need administrator rights.");
        return disks;
    }

    /// <summary>
    /// 100 for a drive with no bad sectors and under three years of power-on time. Each bad sector
    /// costs 2 points (60 at most) and each further quarter-year of use 1 point (20 at most), so a
    /// drive with one bad sector still reads 98.
    /// </summary>
    private static int? Score(long? bad, long? hours) =>
        bad is null && hours is null ? null
        : 100 - (int)Math.Min(60, 2 * (bad ?? 0)) - (int)Math.Min(20, Math.Max(0, (hours ?? 0) - 26_280) / 2_190);

    /// <summary>
    /// The drive's own failing verdict comes first, then worn-out life or a low score, then the
    /// warning signs: its own warning, wear, bad sectors and heat past the drive's Hot limit.
    /// </summary>
    private static (CheckStatus Status, string Text) Verdict(CheckStatus reported, int? life, int? score, int? temperature, bool hdd)
    {
        if (reported == CheckStatus.Problem) return (CheckStatus.Problem, "Failing");
        if (life < 10) return (CheckStatus.Problem, "Worn out");
        if (score < 50) return (CheckStatus.Problem, "Many bad sectors");
        if (reported == CheckStatus.Warning) return (CheckStatus.Warning, "Needs watching");
        if (life < 30) return (CheckStatus.Warning, "Wearing out");
        if (score < 80) return (CheckStatus.Warning, "Bad sectors or heavy use");
        if (temperature is { } t && new TemperatureSensor("", "", SensorKind.Disk, t, "", hdd).Status == CheckStatus.Problem)
            return (CheckStatus.Warning, "Running hot");
        return reported == CheckStatus.Good ? (CheckStatus.Good, "Healthy") : (CheckStatus.Unknown, "Not reported");
    }

    private static JsonElement? RunJson(string smartctl, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(smartctl, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            });
            if (process is null) return null;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(15000);
            using var document = JsonDocument.Parse(output);
            return document.RootElement.Clone();
        }
        catch
        {
            return null;
        }
    }

    private static JsonElement? Find(JsonElement element, params string[] path)
    {
        foreach (var name in path)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element))
                return null;
        }
        return element;
    }

    private static long? Number(JsonElement element, params string[] path) =>
        Find(element, path) is { ValueKind: JsonValueKind.Number } n && n.TryGetInt64(out long value) ? value : null;

    private static string Text(JsonElement element, params string[] path) =>
        Find(element, path) is { ValueKind: JsonValueKind.String } s ? s.GetString() ?? "" : "";
}
