/*
 * Runs a fixed list of home-PC health checks. Each definition pairs an id, title, area and tip
 * with a function that reads the system and returns a graded result. Callers pass each definition
 * through Run with one shared CheckContext, then hand the collected results to BuildReport.
 * Several checks store what they read on that context (operating system, disks, events, backup
 * estimate), so the report only carries those values after the matching checks have run on the
 * same context. Score turns the statuses into one number from 0 to 100 using fixed penalties.
 */
namespace WindowsRepairAssistant.Diagnostics;

internal static class CheckupEngine
{
    /// <summary>
    /// Ids must be unique and must match the literal ids the check methods pass to Result, because
    /// Result looks up the title and area by the first matching id. If an id here is renamed
    /// without changing its method, First throws inside that check, and Run turns the throw into an
    /// Unknown result.
    /// </summary>
    public static readonly IReadOnlyList<CheckDefinition> Checks =
    [
        new("windows", "Windows & updates", PcPart.Windows,
            "Updates fix security holes. A PC that hasn't updated in months is an easy target.", CheckWindows),
        new("storage", "Free disk space", PcPart.Storage,
            "Windows needs breathing room — keep at least 20% of your main drive free.", CheckStorage),
        new("diskhealth", "Disk health", PcPart.DiskHealth,
            "Drives wear out. Catching it early means you can save your files before it fails.", CheckDiskHealth),
        new("memory", "Memory (RAM)", PcPart.Memory,
            "Lots of open tabs eat memory. 8 GB is comfortable for everyday use, 16 GB for heavy work.", CheckMemory),
        new("processor", "Processor load", PcPart.Processor,
            "A busy processor while you're doing nothing can mean a stuck program — or something worse.", CheckProcessor),
        new("errors", "Windows error log", PcPart.Errors,
            "Windows keeps a diary of problems. Repeated critical events often point to crashes or hardware trouble.", CheckErrors),
        new("security", "Antivirus & firewall", PcPart.Security,
            "One active antivirus plus the Windows firewall keeps most nasties out.", CheckSecurity),
        new("network", "Internet & Wi-Fi", PcPart.Network,
            "Use WPA2 or WPA3 on your Wi-Fi. Open networks let neighbours see your traffic.", CheckNetwork),
        new("startup", "Startup programs", PcPart.Startup,
            "Every program that starts with Windows slows down boot time.", CheckStartup),
        new("battery", "Battery wear", PcPart.Battery,
            "Laptop batteries lose capacity over time. Past 40% wear, a replacement is worth considering.", CheckBattery),
        new("backup", "Backup recommendation", PcPart.Backup,
            "Hard drives fail without warning. A recent backup turns a disaster into an inconvenience.", CheckBackup)
    ];

    /// <summary>
    /// Wraps a single check so that any exception becomes an Unknown result showing the exception
    /// message. The remaining checks can still run. Anything the failed check had already written
    /// to the context stays there.
    /// </summary>
    public static CheckResult Run(CheckDefinition check, CheckContext context)
    {
        try
        {
            return check.Run(context);
        }
        catch (Exception ex)
        {
            return new CheckResult(check.Id, check.Title, check.Part, CheckStatus.Unknown, "Could not be checked",
                "This check could not run: " + ex.Message, []);
        }
    }

    /// <summary>
    /// The timestamp is local time. Os, Events and Backup are taken from the context as the checks
    /// left it, so if those checks did not run or threw before assigning, the report gets whatever
    /// the context already held.
    /// </summary>
    public static CheckupReport BuildReport(IReadOnlyList<CheckResult> results, CheckContext context) =>
        new(DateTime.Now, Score(results), results, context.Os, context.Events, context.Backup);

    public static int Score(IEnumerable<CheckResult> results)
    {
        // Each Warning costs 8 points and each Problem costs 20; every other status costs nothing.
        // Example: two warnings and one problem give 100 − 16 − 20 = 64.
        var penalty = results.Sum(r => r.Status switch
        {
            CheckStatus.Warning => 8,
            CheckStatus.Problem => 20,
            _ => 0
        });
        // The clamp keeps heavy failure from going negative. Six problems would give 100 − 120 =
        // −20, which becomes 0.
        return Math.Clamp(100 - penalty, 0, 100);
    }

    /// <summary>
    /// Copies the title and area from the definition with this id, so each check only supplies its
    /// id, status and text. It throws if no definition has the id.
    /// </summary>
    private static CheckResult Result(string id, CheckStatus status, string summary, string explanation,
        params string[] details)
    {
        var check = Checks.First(c => c.Id == id);
        return new CheckResult(id, check.Title, check.Part, status, summary, explanation, details);
    }

    private static CheckResult CheckWindows(CheckContext context)
    {
        // The OS is saved on the context before anything else can fail, so the report still has it
        // if reading the update date throws.
        var os = context.Os = SystemInfo.ReadOperatingSystem();
        var lastUpdate = SystemProbes.ReadLastUpdate();
        // The cast truncates to whole days. The value is null when no install date was reported.
        int? days = lastUpdate is { } d ? (int)(DateTime.Now - d).TotalDays : null;
        var details = new List<string> { $"{os.ProductName} {os.Release} (build {os.Build})" };
        if (lastUpdate is not null) details.Add($"Last update installed: {lastUpdate:MMMM d, yyyy} ({days} days ago)");

        // This case-insensitive product-name test comes first, so a matching system always gets
        // Warning, even with no update date or more than 90 days without updates.
        if (os.ProductName.Contains("Windows 10", StringComparison.OrdinalIgnoreCase))
            return Result("windows", CheckStatus.Warning, "Windows 10 is out of support",
                "Microsoft stopped free security updates for Windows 10 on October 14, 2025. Upgrading to Windows 11 (or Extended Security Updates) keeps this PC protected.", details.ToArray());
        if (days is null)
            return Result("windows", CheckStatus.Unknown, "Update history not available",
                "Windows did not report when updates were last installed. Open Windows Update to check.", details.ToArray());
        // The bands are: 91 or more days is Problem, 46 to 90 is Warning, and 45 or fewer is Good.
        // Example: 60 days fails this test, passes the next one, and gives Warning.
        if (days > 90)
            return Result("windows", CheckStatus.Problem, $"No updates for {days} days",
                "This PC is missing months of security fixes. Open Windows Update and install what's waiting.", details.ToArray());
        if (days > 45)
            return Result("windows", CheckStatus.Warning, $"Last update {days} days ago",
                "Windows normally updates every month. Check Windows Update for anything stuck or paused.", details.ToArray());
        return Result("windows", CheckStatus.Good, "Up to date",
            "Windows is supported and has installed updates recently.", details.ToArray());
    }

    private static CheckResult CheckStorage(CheckContext context)
    {
        var drive = SystemInfo.ReadSystemDrive();
        var summary = $"{SystemInfo.ToGb(drive.FreeBytes)} GB free of {SystemInfo.ToGb(drive.TotalBytes)} GB ({drive.FreeFraction:P0})";
        // Either the relative or the absolute limit is enough to trigger. Example: a 50 GB drive
        // with 12 GB free is 24% free and above 10 GB, so it is not a Problem here. It then falls
        // under the 20 GB limit below and gets Warning.
        if (drive.FreeFraction < 0.10 || drive.FreeBytes < 10_000_000_000)
            return Result("storage", CheckStatus.Problem, "Almost full",
                "The system drive is nearly full. Windows can slow down, fail to update, or crash. Clean up or move files off this drive.", summary);
        if (drive.FreeFraction < 0.20 || drive.FreeBytes < 20_000_000_000)
            return Result("storage", CheckStatus.Warning, "Getting full",
                "Space is getting tight. A cleanup soon will keep Windows running smoothly.", summary);
        return Result("storage", CheckStatus.Good, "Plenty of space",
            "The system drive has enough free space.", summary);
    }

    private static CheckResult CheckDiskHealth(CheckContext context)
    {
        var report = context.Disks = DiskHealthReader.Read();
        if (report.Disks.Count == 0)
            return Result("diskhealth", CheckStatus.Unknown, "No disk data",
                "Disk health information was not available.", report.Notes.ToArray());

        // Each disk becomes one line. Life, health and temperature are appended only when the disk
        // reported them, and the reader's notes follow after all disk lines.
        var lines = report.Disks
            .Select(d => $"{d.Model}: {d.StatusText}{(d.LifePercent is {} l ? $", {l}% life left" : "")}{(d.HealthScore is {} h ? $", health {h}/100" : "")}{(d.TemperatureC is {} t ? $", {t} °C" : "")}")
            .Concat(report.Notes)
            .ToArray();

        // Ranks each disk's status so the worst disk decides the result. Any status outside the
        // three, such as Unknown, ranks 0. Max cannot see an empty list because that case returned
        // above.
        var worst = report.Disks.Max(d => d.Status switch
        {
            CheckStatus.Problem => 3,
            CheckStatus.Warning => 2,
            CheckStatus.Good => 1,
            _ => 0
        });
        return worst switch
        {
            3 => Result("diskhealth", CheckStatus.Problem, "A disk may be failing",
                "At least one drive reports serious wear or errors. Back up your files now and have the drive checked.", lines),
            2 => Result("diskhealth", CheckStatus.Warning, "A disk needs watching",
                "A drive shows early warning signs (wear, heat or bad sectors). Make sure your backup is current.", lines),
            1 => Result("diskhealth", CheckStatus.Good, "Disks look healthy",
                "All drives report healthy status.", lines),
            _ => Result("diskhealth", CheckStatus.Unknown, "Status unknown",
                "Drives did not report their health.", lines)
        };
    }

    private static CheckResult CheckMemory(CheckContext context)
    {
        var memory = SystemProbes.ReadMemoryStatus();
        // Bytes are converted to binary gigabytes. Example: 7.9 GB passes the 7.5 threshold, while
        // 3.4 GB falls below 3.5 and gets Problem.
        var gb = memory.TotalBytes / (1024.0 * 1024 * 1024);
        var details = $"{gb:0.#} GB installed, {memory.LoadPercent}% in use right now";
        if (gb < 3.5)
            return Result("memory", CheckStatus.Problem, "Very little memory",
                "Less than 4 GB is not enough for Windows 11 and a web browser. A memory upgrade would make a big difference.", details);
        // Either too little installed memory or a current load of at least 85% gives Warning. When
        // both apply, the summary names the high load.
        if (gb < 7.5 || memory.LoadPercent >= 85)
            return Result("memory", CheckStatus.Warning, memory.LoadPercent >= 85 ? "Memory is almost full" : "Memory is on the low side",
                "When memory runs out, Windows uses the much slower disk instead. Close unused programs, or consider adding RAM.", details);
        return Result("memory", CheckStatus.Good, "Enough memory",
            "This PC has enough memory for everyday use.", details);
    }

    private static CheckResult CheckProcessor(CheckContext context)
    {
        var load = SystemProbes.SampleCpuLoad(1500);
        var name = HardwareInfo.ProcessorName();
        var details = $"{name} — {load}% busy during the test";
        // A high load only ever produces Warning; this check has no Problem outcome.
        if (load >= 85)
            return Result("processor", CheckStatus.Warning, "Very busy",
                "The processor was very busy while the PC should be resting. See Background Activity for what's using it.", details);
        return Result("processor", CheckStatus.Good, "Running normally",
            "The processor isn't overloaded.", details);
    }

    private static CheckResult CheckErrors(CheckContext context)
    {
        var summary = context.Events = EventLogScanner.Read(7);
        // The level is matched as the exact, case-sensitive string "Critical". Every other level
        // counts as serious.
        var critical = summary.Problems.Where(p => p.Level == "Critical").ToList();
        var serious = summary.Problems.Where(p => p.Level != "Critical").ToList();
        // Details show only the first three problems, in the order the scanner returned them, with
        // the advice label in brackets when there is one.
        var details = summary.Problems.Take(3)
            .Select(p => $"{p.Source} {p.EventId} ×{p.Count}: {(p.Advice is { } a ? $"[{a.Label}] " : "")}{p.Message}").ToArray();
        // Critical events are weighed by their occurrence counts, while serious ones are counted
        // as distinct entries. Example: one critical entry with a count of 3 already gives
        // Problem.
        var criticalCount = critical.Sum(p => p.Count);

        if (criticalCount >= 3)
            return Result("errors", CheckStatus.Problem, $"{criticalCount} critical events this week",
                "Windows logged several critical events, such as unexpected shutdowns or crashes. This often points to power, driver or hardware problems.", details);
        if (criticalCount > 0 || serious.Count > 15)
            return Result("errors", CheckStatus.Warning, criticalCount > 0 ? $"{criticalCount} critical event(s) this week" : $"{serious.Count} kinds of errors this week",
                "Some problems were logged recently. One-off errors are normal; repeated ones are worth a look.", details);
        return Result("errors", CheckStatus.Good, "Nothing serious logged",
            $"No critical events in the last 7 days ({summary.TotalEvents} minor errors).", details);
    }

    private static CheckResult CheckSecurity(CheckContext context)
    {
        var security = SystemProbes.ReadSecurity();
        // Definitions are reported as out of date only for enabled products; a product that is off
        // just shows "off".
        var details = security.Antivirus.Select(a => a.Name + ": " + (a.Enabled ? "on" : "off") + (a.Enabled && !a.UpToDate ? ", definitions out of date" : "")).ToList();
        // A null firewall value prints "unknown". Only an explicit false counts as off anywhere
        // below, so unknown profiles never lower the rating.
        details.AddRange(security.Firewall.Select(f => "Firewall (" + f.Key + "): " + (f.Value is null ? "unknown" : f.Value == true ? "on" : "OFF")));
        var enabled = security.Antivirus.Where(a => a.Enabled).ToList();
        if (enabled.Count == 0)
            return Result("security", CheckStatus.Problem, "No active antivirus",
                "No antivirus is turned on. Turn on Microsoft Defender in Windows Security right away.", details.ToArray());
        // Only the Public profile being off is a Problem. Any other profile being off falls
        // through to Warning below.
        if (security.Firewall.TryGetValue("Public", out var publicFw) && publicFw == false)
            return Result("security", CheckStatus.Problem, "Firewall is off",
                "The Windows firewall is off for public networks, which leaves this PC exposed on café and hotel Wi-Fi.", details.ToArray());
        if (enabled.Any(a => !a.UpToDate) || security.Firewall.Values.Any(v => v == false))
            return Result("security", CheckStatus.Warning, "Protection needs attention",
                "Antivirus definitions are out of date or part of the firewall is off.", details.ToArray());
        // Names the first enabled antivirus in the order the probe listed them.
        return Result("security", CheckStatus.Good, "Protected",
            $"{enabled[0].Name} is on and the firewall is on.", details.ToArray());
    }

    private static CheckResult CheckNetwork(CheckContext context)
    {
        var internet = SystemProbes.CheckInternet();
        var wifi = SystemProbes.ReadWifi();
        var details = new List<string>
        {
            "DNS (name lookup): " + (internet.DnsWorks ? "working" : "not working"),
            "Internet: " + (internet.InternetWorks ? $"working ({internet.LatencyMs} ms)" : "not reachable")
        };
        if (wifi is not null) details.Add($"Wi-Fi \"{wifi.Ssid}\": {wifi.Authentication}, signal {wifi.SignalPercent}%");

        // Reachability is tested first, so no connection outranks any Wi-Fi finding. The summary
        // tells apart the case where name lookup still worked.
        if (!internet.InternetWorks)
            return Result("network", CheckStatus.Problem, internet.DnsWorks ? "Internet not reachable" : "No internet connection",
                "This PC could not reach the internet. Check the cable or Wi-Fi, then restart the router.", details.ToArray());
        // Case-insensitive substring tests on the authentication text. On a wired connection,
        // where wifi is null, this and the signal test are skipped.
        if (wifi is not null && (wifi.Authentication.Contains("Open", StringComparison.OrdinalIgnoreCase) ||
                                 wifi.Authentication.Contains("WEP", StringComparison.OrdinalIgnoreCase)))
            return Result("network", CheckStatus.Problem, "Unsecured Wi-Fi",
                "This Wi-Fi network has no (or very weak) encryption. Others nearby could see your traffic.", details.ToArray());
        // The signal is only judged after security, so an open network with a weak signal reports
        // Problem, not Warning.
        if (wifi is not null && wifi.SignalPercent < 40)
            return Result("network", CheckStatus.Warning, "Weak Wi-Fi signal",
                "The Wi-Fi signal is weak, which causes slow speeds and drop-outs. Move closer to the router or add a mesh point.", details.ToArray());
        return Result("network", CheckStatus.Good, "Connected", "The internet is working and the connection is secure.", details.ToArray());
    }

    private static CheckResult CheckStartup(CheckContext context)
    {
        var entries = SystemProbes.ReadStartupEntries();
        // At most eight names are listed, with an ellipsis when there are more.
        var details = entries.Count == 0 ? "No startup programs" : $"{entries.Count} programs: {string.Join(", ", entries.Take(8))}{(entries.Count > 8 ? ", …" : "")}";
        // More than 15 entries warns; exactly 15 still counts as Good.
        if (entries.Count > 15)
            return Result("startup", CheckStatus.Warning, $"{entries.Count} programs start with Windows",
                "That's a lot. Turning off ones you don't need will speed up startup (Cleanup → Storage → Startup programs).", details);
        return Result("startup", CheckStatus.Good, $"{entries.Count} startup programs",
            "A reasonable number of programs start with Windows.", details);
    }

    private static CheckResult CheckBattery(CheckContext context)
    {
        var battery = HardwareInfo.ReadBattery();
        // No battery gives Skipped, which the score ignores, and no details are attached.
        if (battery is null)
            return Result("battery", CheckStatus.Skipped, "No battery",
                "This looks like a desktop PC, so there's no battery to check.");
        // Stops with Unknown before WearFraction is used when the design capacity is zero or
        // negative.
        if (battery.DesignCapacity <= 0)
            return Result("battery", CheckStatus.Unknown, "Wear not reported",
                "The battery didn't report its design capacity.");
        // Both capacities are divided by 1000 and shown as Wh with one decimal.
        var details = $"Holds {battery.FullChargeCapacity / 1000.0:0.0} Wh of its original {battery.DesignCapacity / 1000.0:0.0} Wh ({battery.WearFraction:P0} wear)";
        // Above 40% wear is Problem and above 20% is Warning. Exactly 40% lands in Warning and
        // exactly 20% in Good.
        if (battery.WearFraction > 0.40)
            return Result("battery", CheckStatus.Problem, $"{battery.WearFraction:P0} worn",
                "The battery has lost a lot of capacity. A replacement will bring back proper unplugged run time.", details);
        if (battery.WearFraction > 0.20)
            return Result("battery", CheckStatus.Warning, $"{battery.WearFraction:P0} worn",
                "The battery is aging normally but holds noticeably less charge than new.", details);
        return Result("battery", CheckStatus.Good, $"{battery.WearFraction:P0} worn", "The battery is in good shape.", details);
    }

    private static CheckResult CheckBackup(CheckContext context)
    {
        // The estimate is stored on the context for the report. The time limit is passed to the
        // probe, and Partial marks an estimate that did not finish, which the text shows as "at
        // least".
        var backup = context.Backup = SystemProbes.EstimateBackup(TimeSpan.FromSeconds(25));
        var size = SystemProbes.FormatBytes(backup.Bytes);
        // Folders with zero bytes are left out of the details.
        List<string> details = [.. backup.Folders.Where(f => f.Bytes > 0).Select(f => $"{f.Folder}: {SystemProbes.FormatBytes(f.Bytes)}")];
        details.Add("Suggested backup drive: " + backup.SuggestedDrive + " or larger");
        // This check always returns Info, so it never changes the score.
        return Result("backup", CheckStatus.Info, $"About {(backup.Partial ? "at least " : "")}{size} to back up",
            $"Your personal folders hold about {(backup.Partial ? "at least " : "")}{size} in {backup.Files:N0} files. We recommend a full backup to an external drive of {backup.SuggestedDrive} or larger, plus an online copy of the most important files.", details.ToArray());
    }
}
