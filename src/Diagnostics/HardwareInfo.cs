/*
 * Gathers the computer's hardware description as a list of HardwareSection values, each holding a
 * title, an icon glyph, label and value rows, and an optional note. ReadAll passes every private
 * reader through Add in a fixed order, so a reader that throws becomes a placeholder section and
 * the rest still run. Most readers turn Wmi query rows into display strings. The network reader
 * uses NetworkInterface, and the display reader also uses Windows Forms screens. ProcessorName and
 * ReadBattery are public so other code can fetch just those values, and ReadBattery also feeds the
 * battery section here.
 */
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// What the computer is made of: processor, memory, motherboard, GPU,
/// drives, network, sound, display, battery. Read from Windows' own WMI
/// questionnaire and .NET's network + screen APIs.
/// </summary>
internal static class HardwareInfo
{
    /// <summary>Every reader, run on its own: one that fails on this
    /// hardware shows as "could not be read" instead of stopping the rest.</summary>
    public static List<HardwareSection> ReadAll()
    {
        // The order of these calls is the order the sections appear in; the readers share no
        // state, so each one runs on its own.
        List<HardwareSection> sections = [];
        Add(sections, ReadProcessor);
        Add(sections, ReadMotherboard);
        Add(sections, ReadMemory);
        Add(sections, ReadGraphics);
        Add(sections, ReadDrives);
        Add(sections, ReadNetwork);
        Add(sections, ReadSound);
        Add(sections, ReadDisplays);
        Add(sections, ReadBatterySection);
        return sections;
    }

    /// <summary>
    /// A reader may return null to leave its section out, and any exception it throws is caught
    /// here so that ReadAll always finishes.
    /// </summary>
    private static void Add(List<HardwareSection> sections, Func<HardwareSection?> read)
    {
        try
        {
            HardwareSection? section = read();
            if (section is not null) sections.Add(section);
        }
        catch (Exception e)
        {
            // The title comes from the method's own name with "Read" removed, so ReadProcessor
            // fails as "Processor" and ReadBatterySection as "BatterySection"; the exception
            // message goes in as the note.
            sections.Add(new HardwareSection(
                read.Method.Name.Replace("Read", ""), Glyphs.Info,
                [("Status", "Could not be read")], e.Message));
        }
    }

    /// <summary>Just the processor's name, for the header block.</summary>
    public static string ProcessorName()
    {
        // FirstOrDefault gives null when no processor row comes back, and that case gets a fixed
        // fallback text.
        string name = Wmi.TryQuery("SELECT Name FROM Win32_Processor")
            .Select(r => Wmi.Str(r, "Name")).FirstOrDefault();
        return name ?? "Unknown processor";
    }

    private static HardwareSection ReadProcessor()
    {
        // First throws when the query returns no rows, and Add then turns that into a "Could not
        // be read" section.
        Dictionary<string, object> cpu = Wmi.Query("SELECT Name, NumberOfCores, " +
            "NumberOfLogicalProcessors, MaxClockSpeed, Manufacturer " +
            "FROM Win32_Processor").First();
        return new HardwareSection("Processor (CPU)", Glyphs.Processor,
        [
            ("Model", Wmi.Str(cpu, "Name")),
            ("Cores / threads", $"{Wmi.Long(cpu, "NumberOfCores")} / " +
                $"{Wmi.Long(cpu, "NumberOfLogicalProcessors")}"),
            ("Base speed", $"{(Wmi.Long(cpu, "MaxClockSpeed") / 1000.0):0.00} GHz"),
            ("Maker", Wmi.Str(cpu, "Manufacturer")),
        ]);
    }

    private static HardwareSection ReadMotherboard()
    {
        // The ?? [] gives an empty dictionary when a query returns no rows, so the lookups below
        // always have a dictionary to read from.
        Dictionary<string, object> board = Wmi.Query("SELECT Manufacturer, Product " +
            "FROM Win32_BaseBoard").FirstOrDefault() ?? [];
        Dictionary<string, object> bios = Wmi.TryQuery("SELECT SMBIOSBIOSVersion, " +
            "ReleaseDate FROM Win32_BIOS").FirstOrDefault() ?? [];
        // ReleaseDate is a WMI datetime string that starts with yyyymmdd, so
        // "20230415000000.000000+000" is shown as "2023-04-15"; anything shorter than eight
        // characters shows as Unknown.
        string date = Wmi.Str(bios, "ReleaseDate");
        Dictionary<string, object> computer = Wmi.TryQuery(
            "SELECT Manufacturer, Model FROM Win32_ComputerSystem").FirstOrDefault() ?? [];
        return new HardwareSection("Motherboard", Glyphs.Board,
        [
            ("Computer", (Wmi.Str(computer, "Manufacturer") + " " +
                Wmi.Str(computer, "Model")).Trim()),
            ("Board", (Wmi.Str(board, "Manufacturer") + " " +
                Wmi.Str(board, "Product")).Trim()),
            ("BIOS version", Wmi.Str(bios, "SMBIOSBIOSVersion")),
            ("BIOS date", date.Length >= 8
                ? $"{date[..4]}-{date[4..6]}-{date[6..8]}" : "Unknown"),
        ]);
    }

    private static HardwareSection ReadMemory()
    {
        List<Dictionary<string, object>> sticks = Wmi.Query(
            "SELECT Capacity, Speed, ConfiguredClockSpeed, Manufacturer, PartNumber " +
            "FROM Win32_PhysicalMemory");
        List<Dictionary<string, object>> array = Wmi.TryQuery(
            "SELECT MemoryDevices FROM Win32_PhysicalMemoryArray");
        // Capacity is in bytes and is converted to GB below by dividing by 1024 three times: two
        // sticks of 8589934592 bytes give a total of 17179869184, which shows as "16 GB".
        long total = sticks.Sum(m => Wmi.Long(m, "Capacity") ?? 0);
        // Slot counts are summed over every memory array, and a sum of 0 drops the "of N slots"
        // wording.
        long slots = array.Sum(a => Wmi.Long(a, "MemoryDevices") ?? 0);
        // ConfiguredClockSpeed is preferred, Speed is the fallback, and 0 is used when both are
        // missing; DefaultIfEmpty stops Max from throwing when there are no sticks, and 0 shows as
        // Unknown.
        long maxSpeed = sticks.Select(m => Wmi.Long(m, "ConfiguredClockSpeed") ??
            Wmi.Long(m, "Speed") ?? 0).DefaultIfEmpty(0).Max();
        MemoryStatus now = SystemProbes.ReadMemoryStatus();

        List<(string, string)> rows =
        [
            ("Installed", $"{total / 1024.0 / 1024 / 1024:0.#} GB"),
            ("In use now", $"{now.LoadPercent}%"),
            ("Modules", slots > 0 ? $"{sticks.Count} of {slots} slots used"
                : $"{sticks.Count}"),
            ("Speed", maxSpeed > 0 ? $"{maxSpeed} MT/s" : "Unknown"),
        ];
        // Only the first four modules get their own row.
        foreach (Dictionary<string, object> m in sticks.Take(4))
        {
            rows.Add(("Module", ($"{(Wmi.Long(m, "Capacity") ?? 0) / 1024.0 / 1024 / 1024:0.#} GB " +
                $"{Wmi.Str(m, "Manufacturer")} {Wmi.Str(m, "PartNumber")}").Trim()));
        }
        return new HardwareSection("Memory (RAM)", Glyphs.Memory, rows);
    }

    private static HardwareSection ReadGraphics()
    {
        List<Dictionary<string, object>> gpus = Wmi.Query(
            "SELECT Name, AdapterRAM, DriverVersion, DriverDate FROM Win32_VideoController");
        List<(string, string)> rows = [];
        foreach (Dictionary<string, object> g in gpus)
        {
            rows.Add(("Card", Wmi.Str(g, "Name")));
            rows.Add(("Driver", Wmi.Str(g, "DriverVersion")));
        }
        return new HardwareSection("Graphics (GPU)", Glyphs.Display, rows);
    }

    private static HardwareSection ReadDrives()
    {
        // Disks that DiskHealthReader.IsCardReader matches are skipped, and Size is divided by
        // 1e9, so 512110190592 bytes shows as "512 GB".
        List<(string, string)> rows = Wmi
            .Query("SELECT FriendlyName, MediaType, BusType, Size " +
                   "FROM MSFT_PhysicalDisk", @"root\Microsoft\Windows\Storage")
            .Where(disk => !DiskHealthReader.IsCardReader(
                Wmi.Long(disk, "BusType"), Wmi.Str(disk, "FriendlyName")))
            .Select(disk => (
                "Drive",
                $"{Wmi.Str(disk, "FriendlyName")} — " +
                $"{DiskHealthReader.DescribeType(Wmi.Long(disk, "MediaType"), Wmi.Long(disk, "BusType"))}, " +
                $"{(Wmi.Long(disk, "Size") ?? 0) / 1e9:0} GB"))
            .ToList();
        return new HardwareSection("Drives", Glyphs.HardDrive, rows,
            "See Disk health for SMART details.");
    }

    private static HardwareSection ReadNetwork()
    {
        // Only adapters that are up are listed, without loopback, tunnel, miniport or kernel-debug
        // entries. Speed is in bits per second and is integer-divided, so 1000000000 shows as
        // "1000 Mbps", and a speed of 0 or less adds no speed text.
        List<(string, string)> rows = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .Where(n => !n.Description.Contains("Miniport", StringComparison.OrdinalIgnoreCase) &&
                        !n.Description.Contains("Kernel Debug", StringComparison.OrdinalIgnoreCase))
            .Select(n => (n.Name, n.Description +
                (n.Speed > 0 ? $" — {n.Speed / 1_000_000} Mbps" : "")))
            .ToList();
        // This keeps the section from being empty when nothing passes the filters.
        if (rows.Count == 0) rows.Add(("Status", "No connected adapters"));
        return new HardwareSection("Network", Glyphs.Network, rows);
    }

    private static HardwareSection ReadSound()
    {
        // The device status is added in brackets only when it is neither empty nor "OK", so a
        // device reporting "Error" shows as "Name (Error)".
        List<(string, string)> rows = Wmi.Query(
                "SELECT Name, Status FROM Win32_SoundDevice")
            .Select(d => ("Device", Wmi.Str(d, "Name") +
                (Wmi.Str(d, "Status").Length > 0 && Wmi.Str(d, "Status") != "OK"
                    ? " (" + Wmi.Str(d, "Status") + ")" : "")))
            .ToList();
        if (rows.Count == 0) rows.Add(("Status", "No sound devices found"));
        return new HardwareSection("Sound", Glyphs.Sound, rows);
    }

    private static HardwareSection ReadDisplays()
    {
        List<(string, string)> rows = [];
        foreach (Dictionary<string, object> m in Wmi.TryQuery(
            "SELECT UserFriendlyName, ManufacturerName FROM WmiMonitorID",
            @"root\wmi"))
        {
            // When the monitor reports no friendly name, its manufacturer name is used instead.
            string name = Wmi.CharArray(m, "UserFriendlyName");
            rows.Add(("Monitor", name.Length > 0 ? name : Wmi.CharArray(m, "ManufacturerName")));
        }
        // Bounds are in pixels, and there is one row for each screen Windows Forms reports.
        foreach (Screen s in System.Windows.Forms.Screen.AllScreens)
        {
            rows.Add((s.Primary ? "Main screen" : "Screen",
                $"{s.Bounds.Width} × {s.Bounds.Height}"));
        }
        // The pattern "is > 0" skips both missing and zero refresh rates, so idle or virtual
        // adapters add no row.
        foreach (Dictionary<string, object> v in Wmi.TryQuery(
            "SELECT CurrentRefreshRate FROM Win32_VideoController")
            .Where(v => Wmi.Long(v, "CurrentRefreshRate") is > 0))
        {
            rows.Add(("Refresh rate", $"{Wmi.Long(v, "CurrentRefreshRate")} Hz"));
        }
        return new HardwareSection("Display", Glyphs.Monitor, rows);
    }

    private static HardwareSection ReadBatterySection()
    {
        // A null result means no battery rows were found, and that is shown as a desktop PC.
        BatteryInfo? battery = ReadBattery();
        if (battery is null) return new HardwareSection("Battery", Glyphs.Battery,
            [("Status", "No battery (desktop PC)")]);
        // Capacities are divided by 1000 for Wh, so a design of 50000 and a full charge of 42000
        // give "50.0 Wh" and "42.0 Wh" and a wear of 1 - 0.84 = 16%.
        return new HardwareSection("Battery", Glyphs.Battery,
        [
            ("Wear", $"{battery.WearFraction:P0}"),
            ("Design capacity", $"{battery.DesignCapacity / 1000.0:0.0} Wh"),
            ("Full charge now", $"{battery.FullChargeCapacity / 1000.0:0.0} Wh"),
            ("Charge", battery.ChargePercent is { } p ? $"{p}%" : "Unknown"),
        ]);
    }

    /// <summary>Wear and charge for the battery (laptops only).</summary>
    public static BatteryInfo? ReadBattery()
    {
        // Win32_Battery only decides whether a battery exists and gives the charge; the capacities
        // come from root\wmi below.
        List<Dictionary<string, object>> battery = Wmi.TryQuery(
            "SELECT EstimatedChargeRemaining FROM Win32_Battery");
        if (battery.Count == 0) return null;

        // Capacities are summed over every battery, so a laptop with two batteries gets a combined
        // design and full-charge figure.
        long design = Wmi.TryQuery("SELECT DesignedCapacity FROM BatteryStaticData",
            @"root\wmi").Sum(b => Wmi.Long(b, "DesignedCapacity") ?? 0);
        long full = Wmi.TryQuery("SELECT FullChargedCapacity FROM BatteryFullChargedCapacity",
            @"root\wmi").Sum(b => Wmi.Long(b, "FullChargedCapacity") ?? 0);
        // The charge percent is taken from the first battery row only, and it is null when that
        // value is missing.
        int? percent = Wmi.Long(battery[0], "EstimatedChargeRemaining") is { } p
            ? (int)p : null;
        return new BatteryInfo(design, full, percent);
    }
}
