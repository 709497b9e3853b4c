/*
 * Runs a guided fix: each RepairStep's tool in turn, hidden, with its output read as it comes and
 * passed on line by line, then handed whole to the step's interpreter. Running is true for the
 * whole run, so the main window can warn before it closes. A tool that can't start becomes a
 * Problem outcome and the run goes on. Cancelling takes effect between steps: a running Windows
 * repair tool is never stopped halfway. RestorePoint builds the step that creates a System Restore
 * point before a repair.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace WindowsRepairAssistant.Diagnostics;

internal static class RepairSession
{
    private static volatile bool running;

    /// <summary>True while a repair runs.</summary>
    public static bool Running => running;

    /// <summary>
    /// A step that creates a System Restore point through PowerShell's Checkpoint-Computer. Windows
    /// makes at most one restore point a day this way and says so when it declines, which counts as
    /// fine: a recent one exists.
    /// </summary>
    public static RepairStep RestorePoint(string description)
    {
        // Single quotes are doubled inside PowerShell's single-quoted string; double quotes would
        // end the command-line argument, so they go.
        var text = description.Replace("\"", "").Replace("'", "''");
        return new RepairStep(
            "Create a System Restore point", "powershell.exe",
            $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Checkpoint-Computer -Description '{text}' -RestorePointType MODIFY_SETTINGS\"",
            false,
            (code, output) =>
            {
                if (output.Contains("already been created within the past", StringComparison.OrdinalIgnoreCase))
                {
                    return new StepOutcome(CheckStatus.Good, "A restore point was already made in the last day, so Windows kept that one.");
                }
                return code == 0
                    ? new StepOutcome(CheckStatus.Good, "A restore point was created.")
                    : new StepOutcome(CheckStatus.Problem,
                        $"Windows couldn't create a restore point — System Restore may be turned off for this drive. {RepairCatalog.LastMeaningfulLine(output)}".Trim());
            });
    }

    /// <summary>
    /// Runs the steps one after another and returns one outcome per step that ran. Output lines are
    /// reported with the index of their step.
    /// </summary>
    public static async Task<List<StepOutcome>> RunAsync(IReadOnlyList<RepairStep> steps,
        IProgress<(int Index, string Line)>? progress, CancellationToken token)
    {
        running = true;
        try
        {
            var outcomes = new List<StepOutcome>();
            for (var i = 0; i < steps.Count && !token.IsCancellationRequested; i++)
            {
                var index = i;
                outcomes.Add(await Task.Run(() => Run(steps[index], line => progress?.Report((index, line)))));
            }
            return outcomes;
        }
        finally
        {
            running = false;
        }
    }

    private static StepOutcome Run(RepairStep step, Action<string> report)
    {
        // Console tools write in the console's OEM code page; sfc writes UTF-16.
        Encoding encoding;
        try
        {
            encoding = step.UnicodeOutput ? Encoding.Unicode : Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        }
        catch
        {
            encoding = Encoding.Default;
        }
        var output = new StringBuilder();
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(step.FileName, step.Arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = encoding,
                    StandardErrorEncoding = encoding,
                    CreateNoWindow = true,
                },
            };
            void Received(object sender, DataReceivedEventArgs e)
            {
                // Blank lines are kept in the whole output but not forwarded; sfc's UTF-16 output
                // may carry stray NULs, which are dropped.
                var line = e.Data?.Replace("\0", "");
                if (line is null)
                {
                    return;
                }
                lock (output)
                {
                    output.AppendLine(line);
                }
                if (line.Trim().Length > 0)
                {
                    report(line);
                }
            }
            process.OutputDataReceived += Received;
            process.ErrorDataReceived += Received;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Without a timeout this also waits until both streams have been read to the end.
            process.WaitForExit();
            lock (output)
            {
                return step.Interpret(process.ExitCode, output.ToString());
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new StepOutcome(CheckStatus.Problem, $"{step.FileName} could not be started: {ex.Message}");
        }
    }
}
