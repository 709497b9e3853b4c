/*
 * Holds the app's navigation data and page wording: the categories and pages of the side menu, two
 * pages kept out of the menu, intro text and shell-launch buttons for each page key, and the rule
 * that turns a check result into the page that explains it. Every lookup uses the same lowercase
 * page strings, which are collected as constants in Keys. DetailsPage's answer can therefore go
 * straight into GetIntro and GetActions.
 */
using WindowsRepairAssistant.Diagnostics;

namespace WindowsRepairAssistant;

/// <summary>
/// One button on a page. Target is anything the shell can start, such as an executable, a .msc
/// console, an ms-settings: URI or a web address. A null Arguments makes ShellLauncher.Open start
/// the target with no argument string.
/// </summary>
internal sealed record SectionAction(string Label, string Target, string? Arguments = null);

// Wording for each page lives here rather than on the pages, so changing what a page says does not mean
// touching its build code.
internal static class Navigation
{
    /// <summary>
    /// The key strings here are written out separately from the constants in Keys, so renaming a
    /// page means changing both. The switches in GetIntro and GetActions compare keys exactly and
    /// case-sensitively, and a key they don't list gets no intro and no buttons.
    /// </summary>
    public static readonly IReadOnlyList<CategoryInfo> Categories =
    [
        new("Home", Glyphs.Home,
            [new("home", "Home", "Your PC's health at a glance")]),
        new("Blue Screen", Glyphs.Warning,
            [new("crashes", "Blue Screen", "Crashes with their stop code, what it means and the likely driver")]),
        new("PC Info", Glyphs.Laptop,
            [new("hardware", "Hardware", "Processor, motherboard, memory, graphics, drives, sound, display and battery"),
             new("temps", "Temperatures", "Live CPU, graphics and drive temperatures"),
             new("diskhealth", "Disk health", "SMART health, life left, temperature, bad sectors and a speed test"),
             new("drive", "Drive space", "Used and free space on every drive"),
             new("ramtest", "RAM test", "Test your memory for errors without restarting"),
             new("apps", "Installed apps", "Programs installed on this PC"),
             new("activity", "Background activity", "Programs using CPU and memory right now")]),
        new("Cleanup", Glyphs.Broom,
            [new("cleanup", "Storage", "Clear temporary files and choose what starts with Windows"),
             new("browser", "Browser data", "Cache, history and cookies for each browser")]),
        new("Repair", Glyphs.Repair,
            [new("repair", "System repair", "DISM, SFC, CHKDSK and a network fix. Restore point optional."),
             new("errors", "Event errors", "Critical and Error events from the last 7 days"),
             new("logs", "Windows logs", "Windows event logs"),
             new("update", "Windows Update", "Check for updates in Windows Settings"),
             new("drivers", "Drivers", "Device and driver status"),
             new("clone", "Disk cloning", "Read-only disk check and the Clonezilla guide")]),
        new("Network", Glyphs.Network,
            [new("wifi", "Wi-Fi channels", "Nearby networks and the least crowded channel — advice only"),
             new("network", "Connections", "Active network adapters and their addresses")]),
        new("Backup", Glyphs.Backup,
            [new("backup", "Backup plan", "How much there is to back up, and what drive you need")]),
        new("Security", Glyphs.Defender,
            [new("security", "Protection", "Antivirus, firewall and Windows Update status")]),
        new("Tools", Glyphs.Tools,
            [new("tools", "Windows tools", "Shortcuts to built-in Windows tools"),
             new("accounts", "User accounts", "Built-in Administrator switch and local password change"),
             new("remote", "Remote support", "Consent-based, view-only screen sharing"),
             new("printing", "Remote printing", "Send a PDF to a helper's printer")])
    ];

    // Pages that are not listed in Categories.
    public static readonly PageInfo CheckupPage = new("checkup", "Step-by-step checkup",
        "One part at a time, in plain English — nothing is changed");

    /// <summary>
    /// Its key equals Keys.HardwareTest. Like CheckupPage, it has no case in GetIntro or
    /// GetActions, so it gets an empty intro and no buttons.
    /// </summary>
    public static readonly PageInfo HardwareTestPage = new("hardwaretest", "Full hardware test",
        "Processor, memory, disks, graphics, temperatures, battery and devices");

    /// <summary>
    /// Must stay identical to the Name of the Blue Screen category in Categories, because the
    /// compiler does not link the two strings.
    /// </summary>
    public const string BlueScreenCategory = "Blue Screen";

    /// <summary>
    /// Both the remote and the printing buttons in GetActions use this, so they open the same
    /// address.
    /// </summary>
    public const string RemoteSupportUrl = "https://helpdesk.example/";
    public const string ClonezillaGuideUrl =
        "https://clonezilla.org/show-live-doc-content.php?topic=clonezilla-live/doc/03_Disk_to_disk_clone";

    // The last lines of a placeholder intro.
    private const string ComingSoon =
        "\r\n\r\n" +
        "More tools are on the way for this section. Anything that changes your PC will first create a restore " +
        "point and ask you twice before doing anything.";

    /// <summary>
    /// Picks the page that explains a check result from its Id, and for two Ids also from its
    /// Summary. Ids are compared exactly. A memory result whose Summary contains "full" in any
    /// case, such as "Memory is 92% FULL", goes to Background activity; any other memory result
    /// goes to Hardware. A network result whose Summary mentions "Wi-Fi" goes to Wi-Fi channels;
    /// any other network result goes to Connections. Any Id not listed lands on Home.
    /// </summary>
    public static string DetailsPage(CheckResult result)
    {
        if (result.Id == "windows") return Navigation.Keys.Update;
        if (result.Id == "storage") return Navigation.Keys.Drive;
        if (result.Id == "diskhealth") return Navigation.Keys.DiskHealth;
        if (result.Id == "memory")
            return result.Summary.Contains("full", StringComparison.OrdinalIgnoreCase)
                ? Navigation.Keys.Activity : Navigation.Keys.Hardware;
        // Sent to Background activity, the page listing programs using CPU right now.
        if (result.Id == "processor") return Navigation.Keys.Activity;
        if (result.Id == "errors") return Navigation.Keys.Errors;
        if (result.Id == "security") return Navigation.Keys.Security;
        if (result.Id == "network")
            return result.Summary.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase)
                ? Navigation.Keys.Wifi : Navigation.Keys.Network;
        // Startup items are handled on the Storage page, whose subtitle covers choosing what
        // starts with Windows.
        if (result.Id == "startup") return Navigation.Keys.Cleanup;
        // Battery has no page of its own; its details are part of the Hardware page, whose
        // subtitle lists battery.
        if (result.Id == "battery") return Navigation.Keys.Hardware;
        if (result.Id == "backup") return Navigation.Keys.Backup;
        return Navigation.Keys.Home;
    }

    // The line a page shows under its heading.
    public static string GetIntro(string key) => key switch
    {
        "logs" => "Review recent Windows errors in Event Viewer. This app does not change or delete event logs.",
        "update" => "Open Windows Update settings to review available updates." +
                    "\r\n\r\n" +
                    "System file repair (DISM and SFC) is under Repair → System repair. Coming next: a Windows Update reset." +
                    ComingSoon,
        "drivers" => "Open Device Manager to review device and driver status. This app does not install or remove drivers." +
                     "\r\n\r\n" +
                     "Coming next: signed drivers through Windows Update, or the manufacturer's official tool (Dell, HP, Lenovo, Intel, AMD, NVIDIA)." +
                     ComingSoon,
        "tools" => "Shortcuts to built-in Windows tools. These tools may offer actions that change your device; review each action before using it.",
        "remote" => "Consent-based remote support uses a short-lived session invitation. Screen sharing is view-only and starts only after the customer approves it. Either participant can stop the session. Remote mouse and keyboard control are not implemented.",
        "printing" => "Remote print handoff sends a customer-selected PDF only after the customer chooses it and the helper accepts it. The helper opens the PDF and selects a local printer. This does not install a virtual printer driver.",
        _ => ""
    };

    /// <summary>
    /// Builds a new array of buttons on each call. Keys without a case, including home and checkup,
    /// get an empty array rather than null. Errors and logs share one button that opens Event
    /// Viewer on the System log. The tools page is the only one with several buttons.
    /// </summary>
    public static SectionAction[] GetActions(string key) => key switch
    {
        "remote" => [new("Open Remote Support", RemoteSupportUrl)],
        "printing" => [new("Open PDF Print Handoff", RemoteSupportUrl)],
        "errors" or "logs" => [new("Open Event Viewer (System log)", ShellLauncher.EventViewer, ShellLauncher.EventViewerSystemLog)],
        "tools" => [new("Task Manager", "taskmgr.exe"), new("Device Manager", "devmgmt.msc"),
                    new("Disk Management", "diskmgmt.msc"), new("System Configuration", "msconfig.exe"),
                    new("Services", "services.msc"), new("Event Viewer", "eventvwr.exe", "/c:System"),
                    new("Task Scheduler", "taskschd.msc"), new("Storage settings", "ms-settings:storagesense")],
        "update" => [new("Open Windows Update", "ms-settings:windowsupdate")],
        "drivers" => [new("Open Device Manager", "devmgmt.msc")],
        "clone" => [new("Open Clonezilla disk-to-disk guide", ClonezillaGuideUrl)],
        "network" => [new("Network settings", "ms-settings:network")],
        _ => []
    };

    /// <summary>
    /// Constants for every page key, including the two pages outside the menu. Each value must
    /// equal the Key of its PageInfo, because DetailsPage returns these constants while Categories
    /// and the extra pages carry their own literals.
    /// </summary>
    public static class Keys
    {
        public const string Home = "home";
        public const string Checkup = "checkup";
        public const string HardwareTest = "hardwaretest";
        public const string Hardware = "hardware";
        public const string Temperatures = "temps";
        public const string RamTest = "ramtest";
        public const string Crashes = "crashes";
        public const string Accounts = "accounts";
        public const string DiskHealth = "diskhealth";
        public const string Drive = "drive";
        public const string Apps = "apps";
        public const string Activity = "activity";
        public const string Cleanup = "cleanup";
        public const string Browser = "browser";
        public const string Errors = "errors";
        public const string Logs = "logs";
        public const string Update = "update";
        public const string Drivers = "drivers";
        public const string Clone = "clone";
        public const string Network = "network";
        public const string Wifi = "wifi";
        public const string Repair = "repair";
        public const string Backup = "backup";
        public const string Security = "security";
        public const string Tools = "tools";
        public const string Remote = "remote";
        public const string Printing = "printing";
    }
}
