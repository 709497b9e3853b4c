/*
 * Outcome levels a health check can report, and one check's graded result.
 */
namespace WindowsRepairAssistant.Diagnostics;

internal enum CheckStatus { Good, Warning, Problem, Unknown, Info, Skipped }

/// <summary>One check's verdict: which part it looked at, how it went, and the facts behind it.</summary>
internal sealed record CheckResult(
    string Id,
    string Title,
    PcPart Part,
    CheckStatus Status,
    string Summary,
    string Explanation,
    IReadOnlyList<string> Details);
