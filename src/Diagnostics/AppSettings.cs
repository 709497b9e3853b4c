/*
 * The app's own settings, kept between runs as values under the current user's registry key
 * HKCU\Software\Bluepine PC Checker. Each read goes to the registry, so a value never goes stale;
 * a value that is missing or can't be read gives its default.
 */
using Microsoft.Win32;

namespace WindowsRepairAssistant.Diagnostics;

internal static class AppSettings
{
    private const string KeyPath = @"Software\" + BusinessInfo.AppName;

    /// <summary>Whether repairs offer a System Restore point first. On by default.</summary>
    public static bool AskRestorePoint
    {
        get => Read(nameof(AskRestorePoint), true);
        set => Write(nameof(AskRestorePoint), value);
    }

    private static bool Read(string name, bool fallback)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            return key?.GetValue(name) is int value ? value != 0 : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>A value that can't be saved is dropped without an error, so reads keep giving the stored one.</summary>
    private static void Write(string name, bool value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key?.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
        }
        catch
        {
        }
    }
}
