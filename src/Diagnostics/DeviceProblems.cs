/*
 * Turns the error codes that Device Manager shows for a device (ConfigManagerErrorCode) into the
 * plain words a customer can act on.
 */
namespace WindowsRepairAssistant.Diagnostics;

internal static class DeviceProblems
{
    /// <summary>
    /// For example 28 gives "code 28: its driver is not installed". A code not listed still names
    /// its number, so it can be looked up.
    /// </summary>
    public static string Describe(int code) => $"code {code}: " + code switch
    {
        0 => "no error reported, but Windows doesn't list it as working",
        1 => "it isn't set up correctly",
        3 => "its driver may be damaged, or Windows is short of memory",
        10 => "it can't start",
        12 => "it can't find enough free resources",
        14 => "it needs the PC to restart",
        16 => "Windows can't identify all the resources it uses",
        18 => "its driver needs reinstalling",
        19 => "its settings in the registry are damaged",
        21 => "Windows is removing it",
        22 => "it is turned off",
        24 => "it isn't present or isn't working",
        28 => "its driver is not installed",
        29 => "it is turned off in the BIOS",
        31 => "Windows can't load its driver",
        32 => "its driver service is turned off",
        33 => "Windows can't tell which resources it needs",
        34 => "its settings must be made by hand",
        35 => "the BIOS doesn't describe it properly",
        36 => "it has an interrupt conflict",
        37 => "its driver failed to start",
        38 => "an earlier copy of its driver is still loaded",
        39 => "its driver is damaged or missing",
        40 => "its driver's registry entry is damaged",
        41 => "its driver loaded but can't find the hardware",
        42 => "a duplicate of it is already running",
        43 => "Windows stopped it because it reported problems",
        44 => "a program or service shut it down",
        45 => "it isn't connected",
        46 => "Windows is shutting down",
        47 => "it was prepared for safe removal",
        48 => "its driver is blocked because it's known to cause problems",
        49 => "the registry is too large to start more devices",
        50 => "Windows can't apply all of its settings",
        51 => "it is waiting for another device to start",
        52 => "its driver isn't signed",
        53 => "it is reserved for the Windows kernel debugger",
        54 => "it failed and is being reset",
        _ => "a problem Device Manager can show",
    };
}
