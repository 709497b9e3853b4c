/*
 * Holds the records a disk speed test passes around: the chosen drive, progress steps, each rate
 * graded against its drive type's normal band, and a result whose status is the worst grade among
 * its measurements.
 */
namespace WindowsRepairAssistant.Diagnostics;

internal sealed record SpeedTestDrive(string Root, string Label, string Kind, long FreeBytes, bool IsSystem)
{
    /// <summary>
    /// Trims the root's trailing backslash so "C:\" shows as "C:", and drops the label part when
    /// the label is empty.
    /// </summary>
    public string Display => $"{Root.TrimEnd('\\')}  {(Label.Length > 0 ? Label + " — " : "")}{Kind}, {SystemProbes.FormatBytes(FreeBytes)} free";
    public override string ToString() => Display;
}

internal sealed record SpeedTestProgress(double Percent, string Step);

/// <param name="NormalLow">Lower edge of this type's "normal" band (MB/s).</param>
internal sealed record SpeedMeasurement(string Name, double MegabytesPerSecond, double? Iops, double NormalLow, double NormalHigh)
{
    /// <summary>
    /// With NormalLow 400, a rate of 450 is Good, 250 is Warning (at least 200) and 150 is Problem.
    /// </summary>
    public CheckStatus Status =>
        MegabytesPerSecond >= NormalLow ? CheckStatus.Good
        : MegabytesPerSecond >= NormalLow * 0.5 ? CheckStatus.Warning
        : CheckStatus.Problem;

    public string Verdict => Status switch
    {
        CheckStatus.Good => MegabytesPerSecond > NormalHigh * 1.15 ? "Faster than typical" : "Normal",
        CheckStatus.Warning => "Slower than usual",
        _ => "Much slower than normal",
    };
}

internal sealed record SpeedTestResult(SpeedTestDrive Drive, string Category, long FileBytes, List<SpeedMeasurement> Results, string? Error, bool Cancelled)
{
    /// <summary>
    /// An error or an empty list gives Unknown; otherwise any Problem outranks any Warning.
    /// </summary>
    public CheckStatus Status =>
        Error is not null ? CheckStatus.Unknown
        : Results.Count == 0 ? CheckStatus.Unknown
        : Results.Max(r => r.Status switch { CheckStatus.Warning => 2, CheckStatus.Problem => 3, _ => 1 }) switch
        {
            >= 3 => CheckStatus.Problem,
            2 => CheckStatus.Warning,
            _ => CheckStatus.Good,
        };
}
