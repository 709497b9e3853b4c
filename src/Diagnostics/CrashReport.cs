namespace WindowsRepairAssistant.Diagnostics;

/// <summary>What Windows recorded about its own crashes.</summary>
internal sealed record CrashReport(
    List<CrashInfo> Crashes,
    List<string> Notes,
    bool DumpsReadable,
    int DumpFiles);
