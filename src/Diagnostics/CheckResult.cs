/*
 * Outcome levels a health check can report, and the sensor kinds read.
 */
namespace WindowsRepairAssistant.Diagnostics;

internal enum CheckStatus { Good, Warning, Problem, Unknown, Info, Skipped }

internal enum SensorKind { Cpu, System, Gpu, Disk }
