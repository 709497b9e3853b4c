/*
 * Holds every interface colour for one theme in one immutable record, so a whole light or dark set
 * passes around as one value.
 */
using System.Drawing;

namespace WindowsRepairAssistant;

/// <summary>
/// Positional record: callers must pass the colours in exactly this order.
/// </summary>
sealed record Palette(
    bool IsDark,
    Color Background, Color Surface, Color Border, Color Text, Color SubText, Color Accent,
    Color AccentHover, Color AccentText, Color ControlFill, Color ControlHover, Color ControlPressed,
    Color ControlBorder, Color InfoBack, Color InfoBorder, Color WarningBack, Color WarningBorder,
    Color SuccessBack, Color SuccessBorder, Color Danger, Color Good, Color Caution,
    Color CriticalRow, Color Selection, Color SelectionText);
