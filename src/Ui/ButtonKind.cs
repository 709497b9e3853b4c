/*
 * Defines the three visual styles a flat button can take.
 */
using System.Drawing.Drawing2D;

namespace WindowsRepairAssistant.Ui;

internal enum ButtonKind { Accent, Standard, Subtle }
