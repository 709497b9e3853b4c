/*
 * Defines the three visual styles a flat button can take.
 */

namespace WindowsRepairAssistant.Ui;

internal enum ButtonKind { Accent, Standard, Subtle }
