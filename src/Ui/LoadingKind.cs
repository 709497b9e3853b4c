/*
 * Defines which activity a loading indicator describes while work runs.
 */
using System.Drawing.Drawing2D;

namespace WindowsRepairAssistant.Ui;

internal enum LoadingKind { Searching, Repairing, Working }
