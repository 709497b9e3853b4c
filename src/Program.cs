/*
 * Starts the Windows Forms app on a single-threaded apartment thread with MainForm as its window.
 * ShellLauncher starts the targets behind the pages' buttons and shows a message box instead of
 * throwing when a start fails.
 */
using System.Diagnostics;

namespace WindowsRepairAssistant;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}

internal static class ShellLauncher
{
    public const string EventViewer = "eventvwr.exe";
    public const string EventViewerSystemLog = "/c:System";

    /// <summary>
    /// Starts the target through the shell. A failure is shown to the user rather than thrown.
    /// </summary>
    public static void Open(string target, string? arguments = null)
    {
        try
        {
            ProcessStartInfo startInfo = arguments == null
                ? new(target) { UseShellExecute = true }
                : new(target, arguments) { UseShellExecute = true };
            // Start can return null when the shell hands the target to a process that is already
            // running; otherwise the returned handle is released at once.
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open {target}: {ex.Message}", "Seltavan PC Checker");
        }
    }
}
