namespace WindowsRepairAssistant.Diagnostics;

/// <summary>The outcome of running one repair step.</summary>
internal sealed record StepOutcome(CheckStatus Status, string Message);

/// <summary>One command-line tool run as part of a guided fix.</summary>
internal sealed record RepairStep(
    string Title,
    string FileName,
    string Arguments,
    bool UnicodeOutput,
    Func<int, string, StepOutcome> Interpret);

/// <summary>A guided fix: a sequence of steps shown to the customer before anything runs.</summary>
internal sealed record RepairAction(
    string Id,
    string Title,
    string Glyph,
    string Description,
    string Duration,
    IReadOnlyList<RepairStep> Steps,
    string ConfirmText,
    string? Warning = null,
    string? AfterNote = null);
