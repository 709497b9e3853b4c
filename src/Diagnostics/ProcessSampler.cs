/*
 * Lists running processes with a CPU percentage measured against the previous call, plus
 * working-set memory in megabytes. A single instance must be called repeatedly, because it keeps
 * the last processor times and timestamp between calls. On the first call there is nothing to
 * compare against, so every CPU value is -1.
 */
using System.Diagnostics;

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>Computes per-process CPU% between successive samples (Task Manager style).</summary>
internal sealed class ProcessSampler
{
    private readonly Dictionary<int, TimeSpan> cpuSamples = new();
    private DateTime sampleTime;

    public List<ProcessRow> Sample()
    {
        var now = DateTime.UtcNow;
        var elapsed = sampleTime == default ? 0 : (now - sampleTime).TotalSeconds;
        var cores = Math.Max(1, Environment.ProcessorCount);
        var rows = new List<ProcessRow>();
        var current = new Dictionary<int, TimeSpan>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                var cpu = process.TotalProcessorTime;
                // -1 marks a process with no earlier sample. Example: 2 s of processor time over 1
                // s elapsed on 4 cores gives 2 / 1 / 4 × 100 = 50%.
                double percent = cpuSamples.TryGetValue(process.Id, out var previous) && elapsed > 0
                    ? Math.Max(0, (cpu - previous).TotalSeconds / elapsed / cores * 100)
                    : -1;
                current[process.Id] = cpu;
                string kind = string.IsNullOrWhiteSpace(process.MainWindowTitle) ? "Background" : "App window";
                rows.Add(new ProcessRow(process.ProcessName, kind, percent,
                    process.WorkingSet64 / 1024d / 1024d, process.Id));
            }
            catch
            {
                // The process exited or access was denied.
            }
            finally
            {
                process.Dispose();
            }
        }
        // Replacing the stored samples with this pass's values drops processes that have exited
        // since the last call.
        cpuSamples.Clear();
        foreach (var entry in current)
        {
            cpuSamples[entry.Key] = entry.Value;
        }
        sampleTime = now;
        // Rows with -1 sort below every measured process.
        return rows.OrderByDescending(row => row.Cpu).ThenByDescending(row => row.MemoryMb).ToList();
    }
}

/// <summary>One running process: its name, whether it has a window, CPU % (-1 before a second sample) and memory.</summary>
internal sealed record ProcessRow(string Name, string Kind, double Cpu, double MemoryMb, int Pid);
