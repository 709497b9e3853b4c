namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// One block of the Hardware section: a heading plus its facts.
/// </summary>
internal sealed record HardwareSection(string Title, string Glyph, List<(string Label, string Value)> Rows, string? Note = null);
