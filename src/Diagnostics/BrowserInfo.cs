/*
 * Records that carry a browser's data folder, profiles and per-kind byte sizes, and the outcome of
 * a cleanup: bytes freed, a count of locked files, completed steps and an optional error.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>A browser's footprint: where its data lives, its profiles and the size of each kind of data.</summary>

internal sealed record BrowserInfo(
    string Name, string ProcessName, bool IsFirefox,
    string? DataFolder, List<string> Profiles,
    Dictionary<BrowserData, long> Sizes)
{
    /// <summary>
    /// True when at least one process has this name. All disposes every returned Process and always
    /// yields true, and each read queries the system again.
    /// </summary>
    public bool IsRunning => Process.GetProcessesByName(ProcessName) is { Length: > 0 } p && p.All(d => { d.Dispose(); return true; });
}

internal sealed record CleanResult(long FreedBytes, int LockedFiles, List<string> Done, string? Error);
