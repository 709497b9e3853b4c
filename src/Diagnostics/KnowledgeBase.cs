/*
 * Turns the raw facts of a crash into customer-facing text. StopCodes maps a numeric stop code to
 * its error name and a plain-English meaning by exact lookup in a fixed table. DriverNames maps
 * the module a crash names to a description of the component it belongs to, by matching the start
 * of the file name. Both classes are static, hold read-only tables filled once at type
 * initialisation, and return fallback text instead of failing. Callers therefore always get a
 * usable string and need no set-up or call order.
 */
namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// Translates Windows stop codes into the error name and a plain-English
/// meaning, so the diagnosis doesn't stop at "0x0000009F".
/// </summary>
internal static class StopCodes
{
    // Stop code -> (name, plain-English meaning).
    private static readonly Dictionary<uint, (string Name, string Meaning)> Known = new()
    {
        [0x0A] = ("IRQL_NOT_LESS_OR_EQUAL", "A driver touched memory it wasn't allowed to. Usually a faulty or outdated driver; sometimes bad RAM."),
        [0x1A] = ("MEMORY_MANAGEMENT", "Windows found its memory bookkeeping damaged. Very often a RAM problem — run the RAM test — or a bad driver."),
        [0x1E] = ("KMODE_EXCEPTION_NOT_HANDLED", "A driver or Windows component crashed with an error nothing could handle. Usually a driver."),
        [0x1000001E] = ("KMODE_EXCEPTION_NOT_HANDLED", "A driver or Windows component crashed with an error nothing could handle. Usually a driver."),
        [0x24] = ("NTFS_FILE_SYSTEM", "Problem reading or writing the NTFS file system. Check the drive's health and run CHKDSK."),
        [0x3B] = ("SYSTEM_SERVICE_EXCEPTION", "A driver or system service crashed while running. Often graphics, antivirus or other third-party drivers."),
        [0x3D] = ("INTERRUPT_EXCEPTION_NOT_HANDLED", "A hardware interrupt couldn't be handled. Usually a driver or a hardware fault."),
        [0x4E] = ("PFN_LIST_CORRUPT", "Windows' list of memory pages got damaged. Often bad RAM or a faulty driver."),
        [0x50] = ("PAGE_FAULT_IN_NONPAGED_AREA", "Something asked for memory that doesn't exist. Common causes: faulty RAM, a bad driver, antivirus or a failing drive."),
        [0x10000050] = ("PAGE_FAULT_IN_NONPAGED_AREA", "Something asked for memory that doesn't exist. Common causes: faulty RAM, a bad driver, antivirus or a failing drive."),
        [0x7A] = ("KERNEL_DATA_INPAGE_ERROR", "Windows couldn't read data back from the drive or page file. Usually a failing drive, loose cable or RAM."),
        [0x7B] = ("INACCESSIBLE_BOOT_DEVICE", "Windows lost access to the drive it starts from. Storage driver, BIOS setting (SATA mode) or drive failure."),
        [0x7E] = ("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "A system thread crashed. Usually a driver — the one listed is the best lead."),
        [0x1000007E] = ("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "A system thread crashed. Usually a driver — the one listed is the best lead."),
        [0x7F] = ("UNEXPECTED_KERNEL_MODE_TRAP", "The processor hit a trap it couldn't recover from. Often hardware: RAM, overheating or overclocking."),
        [0x8E] = ("KERNEL_MODE_EXCEPTION_NOT_HANDLED", "A kernel component crashed. Usually a driver; sometimes RAM."),
        [0x1000008E] = ("KERNEL_MODE_EXCEPTION_NOT_HANDLED", "A kernel component crashed. Usually a driver; sometimes RAM."),
        [0x9F] = ("DRIVER_POWER_STATE_FAILURE", "A driver didn't respond when the PC was going to sleep, waking or shutting down. Update that driver (often Wi-Fi, graphics or USB)."),
        [0xA0] = ("INTERNAL_POWER_ERROR", "Windows' power management hit a fatal error, often around sleep/hibernate."),
        [0xC2] = ("BAD_POOL_CALLER", "A driver used Windows' memory pool incorrectly. Driver problem."),
        [0xC4] = ("DRIVER_VERIFIER_DETECTED_VIOLATION", "Driver Verifier caught a driver misbehaving (only appears when Driver Verifier is turned on)."),
        [0xC5] = ("DRIVER_CORRUPTED_EXPOOL", "A driver damaged Windows' memory pool. Driver problem, occasionally RAM."),
        [0xD1] = ("DRIVER_IRQL_NOT_LESS_OR_EQUAL", "A driver tried to use memory at the wrong time. Classic faulty-driver crash — often network or graphics."),
        [0xD5] = ("DRIVER_PAGE_FAULT_IN_FREED_SPECIAL_POOL", "A driver used memory after giving it back. Driver bug."),
        [0xEF] = ("CRITICAL_PROCESS_DIED", "A process Windows can't live without stopped. Damaged system files, a failing drive or malware. Try DISM and SFC under System repair."),
        [0xF4] = ("CRITICAL_OBJECT_TERMINATION", "A critical Windows process ended unexpectedly. Often a failing drive or cable."),
        [0xF7] = ("DRIVER_OVERRAN_STACK_BUFFER", "A driver overflowed its memory buffer. Driver bug."),
        [0xFC] = ("ATTEMPTED_EXECUTE_OF_NOEXECUTE_MEMORY", "Code tried to run from memory marked 'no execute'. Driver bug or RAM."),
        [0x101] = ("CLOCK_WATCHDOG_TIMEOUT", "A processor core stopped responding. Often CPU/overclocking, overheating, BIOS or chipset driver issues."),
        [0x109] = ("CRITICAL_STRUCTURE_CORRUPTION", "Windows detected that its core code or data was modified. Faulty RAM, a bad driver or malware."),
        [0x113] = ("VIDEO_DXGKRNL_FATAL_ERROR", "The Windows graphics system hit a fatal error. Update or reinstall the graphics driver."),
        [0x116] = ("VIDEO_TDR_FAILURE", "The graphics card stopped responding and couldn't be reset. Graphics driver, overheating or a failing graphics card."),
        [0x117] = ("VIDEO_TDR_TIMEOUT_DETECTED", "The graphics card stopped responding for a while. Graphics driver or overheating."),
        [0x119] = ("VIDEO_SCHEDULER_INTERNAL_ERROR", "The graphics scheduler hit an error. Usually the graphics driver."),
        [0x124] = ("WHEA_UNCORRECTABLE_ERROR", "The hardware itself reported a fatal error. Usually CPU, RAM, overheating, power supply or overclocking."),
        [0x133] = ("DPC_WATCHDOG_VIOLATION", "A driver took too long to respond. Often storage (SSD firmware/SATA driver), network or graphics drivers."),
        [0x139] = ("KERNEL_SECURITY_CHECK_FAILURE", "Windows caught damaged data in the kernel. Driver, RAM or damaged system files."),
        [0x13A] = ("KERNEL_MODE_HEAP_CORRUPTION", "A driver damaged the kernel's memory heap. Driver problem."),
        [0x154] = ("UNEXPECTED_STORE_EXCEPTION", "Windows' memory store hit an error. Often a failing drive or SSD firmware, sometimes antivirus."),
        [0x15F] = ("CONNECTED_STANDBY_WATCHDOG_TIMEOUT_LIVEDUMP", "A device didn't respond during Modern Standby (sleep)."),
        [0x1D2] = ("WORKER_THREAD_INVALID_STATE", "A system worker thread was left in a bad state by a driver."),
        [0x1E1] = ("DRIVER_PNP_WATCHDOG", "A device driver took too long to start or stop."),
        [0xC000021A] = ("WINLOGON_FATAL_ERROR", "The Windows sign-in system failed. Damaged system files or a bad update."),
    };

    /// <summary>
    /// Looks up the exact code as a key, with no masking or normalising, so only codes listed in
    /// the table are recognised. For example, 0x9F yields "DRIVER_POWER_STATE_FAILURE", while any
    /// code not listed yields the generic "Uncommon stop code". Codes that appear under two keys in
    /// the table carry identical text, so both forms give the same answer.
    /// </summary>
    public static string Name(uint code) =>
        Known.TryGetValue(code, out var v) ? v.Name : "Uncommon stop code";

    /// <summary>
    /// Does its own lookup, separate from Name, against the same table with the same key. A caller
    /// that passes the same code to both always gets a matching name and meaning, or both fallbacks
    /// together. The fallback text asks the customer to search the code or call, so unknown codes
    /// still produce a next step.
    /// </summary>
    public static string Meaning(uint code) =>
        Known.TryGetValue(code, out var v)
            ? v.Meaning
            : "A less common crash. Search the stop code on Microsoft's site, or call us and we'll look at the crash dump.";
}

/// <summary>
/// Recognises the kernel modules a crash names, so the diagnosis says "the
/// graphics driver" instead of just "an .sys file".
/// </summary>
internal static class DriverNames
{
    // Matched case-insensitively against the start of the module name.
    private static readonly (string Prefix, string What)[] Known =
    {
        ("nvlddmkm", "NVIDIA graphics driver"),
        ("nvkflt", "NVIDIA graphics driver"),
        ("atikmdag", "AMD graphics driver"),
        ("amdkmdag", "AMD graphics driver"),
        ("atikmpag", "AMD graphics driver"),
        ("igdkmd", "Intel graphics driver"),
        ("igdkmdn", "Intel graphics driver"),
        ("dxgkrnl", "Windows graphics kernel (often a graphics-driver problem)"),
        ("dxgmms", "Windows graphics memory manager (often a graphics-driver problem)"),
        ("watchdog", "Windows graphics watchdog (graphics driver)"),
        ("ntoskrnl", "Windows kernel — usually a symptom; RAM or another driver is the real cause"),
        ("ntkrnlmp", "Windows kernel — usually a symptom; RAM or another driver is the real cause"),
        ("hal", "Windows hardware layer — often hardware, BIOS or chipset"),
        ("tcpip", "Windows networking (often a VPN, antivirus or network driver)"),
        ("netio", "Windows networking (often a VPN, antivirus or network driver)"),
        ("ndis", "Windows network driver interface (network card driver)"),
        ("netwtw", "Intel Wi-Fi driver"),
        ("netwbw", "Intel Wi-Fi driver"),
        ("rtwlan", "Realtek Wi-Fi driver"),
        ("rtwlane", "Realtek Wi-Fi driver"),
        ("athw", "Qualcomm Atheros Wi-Fi driver"),
        ("qcamain", "Qualcomm Atheros Wi-Fi driver"),
        ("bcmwl", "Broadcom Wi-Fi driver"),
        ("rt640x64", "Realtek network driver"),
        ("rt68", "Realtek network driver"),
        ("e1d", "Intel network driver"),
        ("e2f", "Intel network driver"),
        ("storport", "Windows storage driver (drive, SSD firmware or SATA/NVMe driver)"),
        ("stornvme", "Windows NVMe SSD driver"),
        ("storahci", "Windows SATA driver"),
        ("iastor", "Intel storage (RST) driver"),
        ("iaStorA", "Intel storage (RST) driver"),
        ("ntfs", "Windows file system (check the drive and run CHKDSK)"),
        ("fltmgr", "Windows file filter manager (often antivirus or backup software)"),
        ("wdf01000", "Windows driver framework (a device driver)"),
        ("usbxhci", "Windows USB driver"),
        ("usbhub", "Windows USB hub driver"),
        ("acpi", "Windows power/ACPI driver (BIOS or chipset)"),
        ("intelppm", "Intel processor power driver"),
        ("amdppm", "AMD processor power driver"),
        ("win32k", "Windows desktop and graphics subsystem"),
        ("ksec", "Windows kernel security (often damaged system files or antivirus)"),
        ("ks", "Windows audio/video streaming (webcam or audio driver)"),
        ("rtkvhd", "Realtek audio driver"),
        ("rtkvhd64", "Realtek audio driver"),
        ("nhi", "Thunderbolt driver"),
        ("wdfilter", "Microsoft Defender antivirus"),
        ("mfehidk", "McAfee antivirus"),
        ("aswsp", "Avast antivirus"),
        ("avgsp", "AVG antivirus"),
        ("bdselfpr", "Bitdefender antivirus"),
        ("klif", "Kaspersky antivirus"),
        ("epfw", "ESET antivirus"),
        ("vgk", "Riot Vanguard anti-cheat"),
        ("easyanticheat", "EasyAntiCheat (games)"),
        ("bedaisy", "BattlEye anti-cheat (games)"),
    };

    /// <summary>
    /// Accepts a bare module name or a full path and returns the description of the first table
    /// entry whose prefix begins the file's stem. It never returns null for a non-null input,
    /// because an unrecognised name falls through to generic advice.
    /// </summary>
    public static string Describe(string driver)
    {
        // Strips the directory and the last extension, so
        // "C:\Windows\System32\drivers\nvlddmkm.sys" and "nvlddmkm.sys" both become "nvlddmkm". An
        // empty input gives an empty stem, which no prefix in the table matches, so it ends in the
        // fallback.
        var stem = Path.GetFileNameWithoutExtension(driver);
        // Walks the array in declaration order and returns on the first hit. Which entry answers
        // therefore depends on the order of the table, not on which prefix is longest.
        foreach (var (prefix, what) in Known)
        {
            // Prefix matching lets versioned or suffixed file names still match, such as
            // "netwtw08" matching "netwtw". OrdinalIgnoreCase makes "NVLDDMKM" and "nvlddmkm"
            // equal, without culture-specific casing rules.
            if (stem.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return what;
        }
        // Reached only when no prefix matches, so every unrecognised module gets the same
        // update-the-driver advice.
        return "Third-party or device driver — check for an update from the device maker";
    }
}
