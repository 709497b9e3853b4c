/*
 * Lists the sections a PC health assessment covers, and the Run registry keys and startup folders
 * that startup entries are read from.
 */
namespace WindowsRepairAssistant.Diagnostics;

/// <summary>A section of the PC health assessment.</summary>
internal enum PcPart
{
    Windows,
    Storage,
    DiskHealth,
    Memory,
    Processor,
    Errors,
    Security,
    Network,
    Startup,
    Battery,
    Backup,
    Graphics,
    Cooling,
    Devices,
}

internal enum StartupSource { UserRun, MachineRun, MachineRun32, UserFolder, CommonFolder }
