/*
 * The start-up settings that modern .NET generates from the project file, written out for the
 * .NET Framework build: visual styles, GDI text rendering by default, and system DPI awareness on
 * Windows so that Theme.S sees the real screen DPI instead of a stretched 96.
 */
using System.Runtime.InteropServices;

namespace WindowsRepairAssistant;

internal static class ApplicationConfiguration
{
    /// <summary>Call once, before the first window is created.</summary>
    public static void Initialize()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();
}
