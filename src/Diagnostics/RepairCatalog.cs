/*
 * Defines the guided repairs as data. Each RepairAction groups one or more RepairSteps, and each
 * step names a Windows tool, its arguments, an output-encoding flag and a delegate that turns the
 * exit code and captured output into a plain-language StepOutcome. The step properties build a new
 * RepairStep on every read, and the Actions list reads them once when the class is initialised, so
 * the same step can appear in several actions. The interpreters look for known English phrases in
 * the output before falling back on the exit code, so the order of their checks decides which
 * outcome wins.
 */
namespace WindowsRepairAssistant.Diagnostics;

/// <summary>The guided fixes offered to the customer. Every one uses tools that ship
/// with Windows; they are explained in plain language before they run.</summary>
internal static class RepairCatalog
{
    /// <summary>
    /// Gives the drive letter without its trailing backslash. For example, a system directory of
    /// C:\Windows\System32 has root "C:\", which becomes "C:". If no root is returned, "C:" is
    /// used.
    /// </summary>
    private static string SystemDrive => (Path.GetPathRoot(SystemInfo.SystemDirectory) ?? @"C:\").TrimEnd('\\');

    /// <summary>
    /// CheckHealth and ScanHealth share InterpretDismScan, so both report results with the same
    /// wording.
    /// </summary>
    public static RepairStep DismCheck => new(
        "DISM — quick health check", "DISM.exe", "/Online /Cleanup-Image /CheckHealth",
        false, InterpretDismScan);

    public static RepairStep DismScan => new(
        "DISM — full scan", "DISM.exe", "/Online /Cleanup-Image /ScanHealth",
        false, InterpretDismScan);

    public static RepairStep DismRestore => new(
        "DISM — repair Windows image", "DISM.exe", "/Online /Cleanup-Image /RestoreHealth",
        false, InterpretDismRestore);

    /// <summary>
    /// Only exit code 0 counts as success, because this step's output is not searched.
    /// </summary>
    public static RepairStep DismCleanup => new(
        "DISM — clean up old update files", "DISM.exe", "/Online /Cleanup-Image /StartComponentCleanup",
        false, (code, _) => code == 0
            ? new StepOutcome(CheckStatus.Good, "Old Windows update files were cleaned up.")
            : new StepOutcome(CheckStatus.Problem, $"The cleanup stopped with error {code}. Restart the PC and try again."));

    /// <summary>
    /// This is the only step here whose UnicodeOutput flag is true.
    /// </summary>
    public static RepairStep Sfc => new(
        "System File Checker (sfc /scannow)", "sfc.exe", "/scannow", true, InterpretSfc);

    /// <summary>
    /// Produces arguments such as "C: /scan".
    /// </summary>
    public static RepairStep ChkdskScan => new(
        "CHKDSK — scan " + SystemDrive + " (read-only)", "chkdsk.exe", $"{SystemDrive} /scan",
        false, InterpretChkdskScan);

    /// <summary>
    /// Runs through cmd.exe so that "echo Y|" can pipe a Y into chkdsk's input, answering its
    /// confirmation prompt without the user.
    /// </summary>
    public static RepairStep ChkdskSchedule => new(
        "CHKDSK — schedule full repair of " + SystemDrive, "cmd.exe", $"/c echo Y| chkdsk {SystemDrive} /f /r",
        false, InterpretChkdskSchedule);

    /// <summary>The full guided fixes, in the suggested order.</summary>
    public static readonly IReadOnlyList<RepairAction> Actions =
    [
        new(
            "run-all",
            "Run all: DISM then SFC",
            Glyphs.Repair,
            "Checks and repairs Windows itself (DISM), cleans up old update files, then checks " +
            "every system file (SFC). The best first step for crashes, errors and odd behaviour.",
            "30–60 minutes",
            [DismCheck, DismScan, DismRestore, DismCleanup, Sfc],
            ConfirmText:
                "This runs five Windows repair tools one after another: " +
                "DISM CheckHealth, ScanHealth, RestoreHealth, StartComponentCleanup and then sfc /scannow.",
            Warning:
                "RestoreHealth may download files from Windows Update, so stay connected to the internet.",
            AfterNote: "When it's done, restart the PC so any repaired files are used."),
        new(
            "dism-check", "DISM: quick health check", Glyphs.Checklist,
            "A fast look at whether Windows has recorded any damage to its component store.",
            "Under 1 minute", [DismCheck],
            ConfirmText: "DISM /Online /Cleanup-Image /CheckHealth checks for damage Windows already knows about. It doesn't change anything."),
        new(
            "dism-scan", "DISM: full scan", Glyphs.Scan,
            "A thorough scan of Windows' component store for damage. Doesn't repair anything.",
            "5–15 minutes", [DismScan],
            ConfirmText: "DISM /Online /Cleanup-Image /ScanHealth scans every Windows component for damage."),
        new(
            "dism-restore", "DISM: repair Windows", Glyphs.Repair,
            "Repairs damaged Windows components, downloading clean copies from Windows Update if needed.",
            "10–30 minutes", [DismRestore],
            ConfirmText: "DISM /Online /Cleanup-Image /RestoreHealth repairs Windows' component store.",
            Warning: "Stay connected to the internet — DISM may download replacement files.",
            AfterNote: "Run the System File Checker afterwards, then restart."),
        new(
            "dism-cleanup", "DISM: clean up update files", Glyphs.Broom,
            "Removes superseded Windows update files to free space. Older updates can't be " +
            "uninstalled afterwards.",
            "5–20 minutes", [DismCleanup],
            ConfirmText: "DISM /Online /Cleanup-Image /StartComponentCleanup removes old versions of updated Windows components.",
            Warning: "After this, updates that were already replaced can no longer be uninstalled."),
        new(
            "sfc", "System File Checker", Glyphs.Defender,
            "Checks every protected Windows file and replaces damaged ones. Best run after DISM.",
            "10–20 minutes", [Sfc],
            ConfirmText: "sfc /scannow checks all protected system files and repairs any that are damaged.",
            AfterNote: "Restart the PC when it's done."),
        new(
            "chkdsk-scan", "CHKDSK: scan drive", Glyphs.HardDrive,
            $"Scans the {SystemDrive} drive's file system for errors while Windows keeps running. Scan only.",
            "5–20 minutes", [ChkdskScan],
            ConfirmText: $"chkdsk {SystemDrive} /scan looks for file-system errors on {SystemDrive} without taking the drive offline."),
        new(
            "chkdsk-full", "CHKDSK: full repair at next restart", Glyphs.Power,
            $"Schedules a complete check and repair of {SystemDrive}, including a surface scan for bad sectors, " +
            "the next time the PC restarts.",
            "Scheduling: seconds. The repair itself: 1–6 hours", [ChkdskSchedule],
            ConfirmText: $"chkdsk {SystemDrive} /f /r will be scheduled to run before Windows starts, the next time you restart.",
            Warning:
                "IMPORTANT: on the next restart the PC will be unusable while CHKDSK runs — this can take " +
                "several hours on a large or failing drive. Do not turn the PC off during the check. " +
                "Back up important files first. If the drive is failing, a long scan can make it worse — " +
                "when in doubt, call us first.",
            AfterNote: "Nothing runs until you restart. Restart when you can leave the PC alone for a few hours."),
        new(
            "netfix", "Network fix", Glyphs.Network,
            "Clears the DNS cache, gets a fresh IP address and resets Winsock. Fixes many " +
            "\"connected but no internet\" problems.",
            "About 1 minute",
            [
                Simple("Clear DNS cache (ipconfig /flushdns)", "ipconfig.exe", "/flushdns", "The DNS cache was cleared.", CheckStatus.Warning),
                Simple("Release IP address (ipconfig /release)", "ipconfig.exe", "/release", "The old IP address was released.", CheckStatus.Warning),
                Simple("Get a new IP address (ipconfig /renew)", "ipconfig.exe", "/renew", "A fresh IP address was requested.", CheckStatus.Warning),
                Simple("Reset Winsock (netsh winsock reset)", "netsh.exe", "winsock reset", "Winsock was reset.", CheckStatus.Problem)
            ],
            ConfirmText: "This runs ipconfig /flushdns, ipconfig /release, ipconfig /renew and netsh winsock reset.",
            Warning: "The internet will drop for a few seconds while the IP address is renewed.",
            AfterNote: "Restart the PC to finish the Winsock reset.")
    ];

    /// <summary>
    /// Builds a step with a generic interpreter. Exit code 0 reports the given success text, and
    /// any other code reports failStatus. The network fix uses this for its three ipconfig steps,
    /// which fail as Warning, and its Winsock reset, which fails as Problem.
    /// </summary>
    private static RepairStep Simple(string title, string file, string args, string success,
        CheckStatus failStatus = CheckStatus.Warning)
    {
        // Trim removes the trailing space when no meaningful line is found. For example, code 1
        // with empty output gives "Finished with code 1.".
        return new RepairStep(title, file, args, false,
            (code, output) => code == 0
                ? new StepOutcome(CheckStatus.Good, success)
                : new StepOutcome(failStatus, $"Finished with code {code}. {LastMeaningfulLine(output)}".Trim()));
    }

    // ----- interpreting tool output into plain-language outcomes -----

    private static StepOutcome InterpretDismScan(int code, string output)
    {
        // A clean-store message wins over everything else, including a non-zero exit code.
        if (output.Contains("No component store corruption detected", StringComparison.OrdinalIgnoreCase))
        {
            return new StepOutcome(CheckStatus.Good, "No damage found in Windows' component store.");
        }
        // This check must come before the plain "repairable" test, because "not repairable" also
        // contains "repairable".
        if (output.Contains("not repairable", StringComparison.OrdinalIgnoreCase))
        {
            return new StepOutcome(CheckStatus.Problem,
                "Damage was found that Windows can't repair by itself. Call us at 555-555-0100.");
        }
        if (output.Contains("repairable", StringComparison.OrdinalIgnoreCase))
        {
            return new StepOutcome(CheckStatus.Warning,
                "Damage was found that can be repaired. Run \"DISM: repair Windows\" next.");
        }
        // The exit code is consulted only when none of the phrases matched.
        if (code != 0)
        {
            return new StepOutcome(CheckStatus.Problem, $"DISM stopped with error {code}. {LastMeaningfulLine(output)}".Trim());
        }
        return new StepOutcome(CheckStatus.Good, "The check finished without reporting damage.");
    }

    private static StepOutcome InterpretDismRestore(int code, string output)
    {
        // The missing-source message is checked first, so it reports Problem even when the exit
        // code is 0.
        if (output.Contains("source files could not be found", StringComparison.OrdinalIgnoreCase))
        {
            return new StepOutcome(CheckStatus.Problem,
                "Windows couldn't download the files it needed. Check the internet connection and try again.");
        }
        // Either a zero exit code or the success phrase is enough on its own.
        if (code == 0 || output.Contains("restore operation completed successfully", StringComparison.OrdinalIgnoreCase))
        {
            return new StepOutcome(CheckStatus.Good, "Windows' component store is healthy (any damage was repaired).");
        }
        return new StepOutcome(CheckStatus.Problem, $"The repair stopped with error {code}. {LastMeaningfulLine(output)}".Trim());
    }

    private static StepOutcome InterpretSfc(int code, string output)
    {
        // Collapses every run of whitespace, line breaks included, into one space, so a phrase
        // split across lines or irregularly spaced still matches.
        var text = System.Text.RegularExpressions.Regex.Replace(output, @"\s+", " ");
        if (text.Contains("did not find any integrity violations", StringComparison.OrdinalIgnoreCase))
        {
            return new StepOutcome(CheckStatus.Good, "No damaged system files were found.");
        }
        // Coming before the "unable to fix" test, a successful repair reports Good even if both
        // phrases appear.
        if (text.Contains("successfully repaired", StringComparison.OrdinalIgnoreCase))
        {
            return new StepOutcome(CheckStatus.Good, "Damaged system files were found and repaired. Restart the PC.");
        }
        if (text.Contains("unable to fix", StringComparison.OrdinalIgnoreCase))
        {
            return new StepOutcome(CheckStatus.Problem,
                "Some damaged files couldn't be repaired. Run \"Run all\" again after a restart, or call us at 555-555-0100.");
        }
        // A pending repair is a Warning, not a Problem, because the advice is to restart and run
        // SFC again.
        if (text.Contains("repair pending", StringComparison.OrdinalIgnoreCase))
        {
            return new StepOutcome(CheckStatus.Warning,
                "A repair is waiting for a restart. Restart the PC, then run SFC again.");
        }
        if (text.Contains("could not perform the requested operation", StringComparison.OrdinalIgnoreCase))
        {
            return new StepOutcome(CheckStatus.Problem, "SFC couldn't run. Restart the PC and try again.");
        }
        // Unlike the other fallbacks, this message does not add a line from the output.
        if (code != 0)
        {
            return new StepOutcome(CheckStatus.Problem, $"SFC stopped with code {code}.");
        }
        return new StepOutcome(CheckStatus.Good, "The system file check finished.");
    }

    private static StepOutcome InterpretChkdskScan(int code, string output)
    {
        if (output.Contains("found no problems", StringComparison.OrdinalIgnoreCase))
        {
            return new StepOutcome(CheckStatus.Good, "No file-system problems were found.");
        }
        // Exit codes 2 and 3 count as problems found even when neither phrase is present.
        if (output.Contains("found problems", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("errors found", StringComparison.OrdinalIgnoreCase) ||
            code is 2 or 3)
        {
            return new StepOutcome(CheckStatus.Warning,
                "Problems were found. Back up your files, then schedule \"CHKDSK: full repair at next restart\".");
        }
        // Any other non-zero code is a Problem, and the message quotes a line from the output.
        if (code != 0)
        {
            return new StepOutcome(CheckStatus.Problem, $"CHKDSK stopped with code {code}. {LastMeaningfulLine(output)}".Trim());
        }
        return new StepOutcome(CheckStatus.Good, "The scan finished without problems.");
    }

    private static StepOutcome InterpretChkdskSchedule(int code, string output)
    {
        // Only the scheduling phrase counts as success; the exit code is never consulted here.
        if (output.Contains("next time the system restarts", StringComparison.OrdinalIgnoreCase))
        {
            return new StepOutcome(CheckStatus.Good, "Scheduled. The full check runs the next time you restart.");
        }
        return new StepOutcome(CheckStatus.Problem, $"CHKDSK could not be scheduled. {LastMeaningfulLine(output)}".Trim());
    }

    /// <summary>
    /// Splits the output on '\n' and trims each line, which also removes '\r'. It returns the last
    /// line longer than 8 characters that contains no '%' and does not start with '[', which
    /// excludes progress lines such as "[==== 20.0% ]". If no line qualifies, it returns "". For
    /// example, "Error: 87\r\n\r\nThe parameter is incorrect.\r\n" yields "The parameter is
    /// incorrect.".
    /// </summary>
    public static string LastMeaningfulLine(string output)
    {
        var lines = output.Split('\n').Select(l => l.Trim());
        return lines.LastOrDefault(l => l.Length > 8 && !l.Contains('%') && !l.StartsWith('[')) ?? "";
    }
}
