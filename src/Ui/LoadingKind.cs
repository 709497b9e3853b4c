/*
 * Defines which activity a loading indicator describes while work runs.
 */

namespace WindowsRepairAssistant.Ui;

internal enum LoadingKind { Searching, Repairing, Working }
