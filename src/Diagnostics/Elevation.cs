/*
 * Tells whether the app runs with administrator rights, and starts it again elevated when a page
 * needs them (SMART data, drive temperatures, crash dumps, startup changes).
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace WindowsRepairAssistant.Diagnostics;

internal static class Elevation
{
    /// <summary>
    /// Read once: a running process never gains or loses its token's rights.
    /// </summary>
    public static bool IsAdministrator { get; } = CheckAdministrator();

    private static bool CheckAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts this program again through the shell's "runas" verb, which brings up the Windows
    /// administrator prompt, and closes this copy once the new one has started. Saying no to the
    /// prompt leaves this copy running.
    /// </summary>
    public static void RestartAsAdministrator(IWin32Window? owner)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas" })?.Dispose();
            Application.Exit();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: the user said no to the administrator prompt.
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "Could not restart as administrator: " + ex.Message, "Restart as administrator");
        }
    }
}
