/*
 * Collects startup entries from three Run registry locations and two Startup folders, and turns
 * each one on or off by writing a marker under Explorer's StartupApproved keys rather than
 * removing the entry. List gathers items through two local functions that append to one shared
 * list, asks IsEnabled for each item's state, then sorts the result. ApprovedKey maps each source
 * to the hive and StartupApproved subkey that holds its markers. IsEnabled and SetEnabled both go
 * through ApprovedKey, so a source is always read and written under the same key. SetEnabled
 * writes a marker and then reads it back through IsEnabled to confirm it.
 */
using System.Linq;
using Microsoft.Win32;

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>Reading and toggling things that start with Windows.</summary>
internal static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// This is the 32-bit registry view of the machine Run key; its markers are kept under a
    /// separate Run32 subkey.
    /// </summary>
    private const string Run32Key = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The path ends with a backslash so that ApprovedKey can append the subkey names directly.
    /// </summary>
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    public static List<StartupItem> List()
    {
        var items = new List<StartupItem>();

        // Each source is read inside its own try, so an unreadable key or folder adds no items and
        // the remaining sources are still read.
        void FromRegistry(RegistryKey hive, string path, StartupSource source)
        {
            try
            {
                using (RegistryKey? key = hive.OpenSubKey(path))
                {
                    if (key is null)
                    {
                        return;
                    }

                    // The unnamed default value has an empty name and is skipped, as are
                    // whitespace-only names.
                    foreach (string name in key.GetValueNames().Where(static n => !string.IsNullOrWhiteSpace(n)))
                    {
                        items.Add(new StartupItem(name, key.GetValue(name)?.ToString() ?? "", source,
                            IsEnabled(source, name)));
                    }
                }
            }
            catch
            {
            }
        }

        void FromFolder(Environment.SpecialFolder folder, StartupSource source)
        {
            try
            {
                string path = Environment.GetFolderPath(folder);
                // Mono has no Startup folder; Windows keeps the user's in the roaming application data.
                if (path.Length == 0 && folder == Environment.SpecialFolder.Startup)
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
                if (!Directory.Exists(path))
                {
                    return;
                }

                // Every file except desktop.ini counts as an item. The file name with its
                // extension is both the shown name and the value looked up under
                // StartupApproved\StartupFolder.
                foreach (string file in Directory.EnumerateFiles(path)
                    .Where(static f => !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                {
                    string name = Path.GetFileName(file);
                    items.Add(new StartupItem(name, file, source, IsEnabled(source, name)));
                }
            }
            catch
            {
            }
        }

        FromRegistry(Registry.CurrentUser, RunKey, StartupSource.UserRun);
        FromRegistry(Registry.LocalMachine, RunKey, StartupSource.MachineRun);
        FromRegistry(Registry.LocalMachine, Run32Key, StartupSource.MachineRun32);
        FromFolder(Environment.SpecialFolder.Startup, StartupSource.UserFolder);
        FromFolder(Environment.SpecialFolder.CommonStartup, StartupSource.CommonFolder);

        // Items are sorted case-insensitively by DisplayName, so entries from different sources
        // end up mixed together.
        return items.OrderBy(static i => i.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The mark that StartupApproved keeps per item. First byte: 2 means enabled, 3 means disabled.
    /// </summary>
    private static (RegistryKey hive, string path) ApprovedKey(StartupSource source) => source switch
    {
        StartupSource.UserRun => (Registry.CurrentUser, Approved + "Run"),
        StartupSource.MachineRun => (Registry.LocalMachine, Approved + "Run"),
        StartupSource.MachineRun32 => (Registry.LocalMachine, Approved + "Run32"),
        StartupSource.UserFolder => (Registry.CurrentUser, Approved + "StartupFolder"),
        _ => (Registry.LocalMachine, Approved + "StartupFolder"),
    };

    /// <summary>
    /// A missing key, a missing value, a non-binary value or an empty blob counts as enabled.
    /// Otherwise the low bit of the first byte decides, so 2 reads as enabled and 3 as disabled.
    /// Any exception also yields enabled.
    /// </summary>
    private static bool IsEnabled(StartupSource source, string name)
    {
        try
        {
            (RegistryKey hive, string path) = ApprovedKey(source);
            using (RegistryKey? key = hive.OpenSubKey(path))
            {
                return key?.GetValue(name) is not byte[] blob || blob.Length == 0 || (blob[0] & 1) == 0;
            }
        }
        catch
        {
            return true;
        }
    }

    /// <summary>Returns a message for the user on failure. Null on success.</summary>
    public static string? SetEnabled(StartupItem item, bool enabled)
    {
        // This check runs before any write for every source, including the current-user ones.
        if (!Elevation.IsAdministrator)
        {
            return "This needs administrator rights.";
        }

        try
        {
            (RegistryKey hive, string path) = ApprovedKey(item.Source);
            // CreateSubKey opens the key for writing and creates it when the entry has never had a
            // marker.
            using (RegistryKey key = hive.CreateSubKey(path, true))
            {
                // 12 bytes: on/off marker plus a timestamp.
                var blob = new byte[12];
                blob[0] = enabled ? (byte)2 : (byte)3;
                // Enabling leaves bytes 1 to 11 at zero. Disabling stores the current UTC time as
                // an 8-byte FILETIME in bytes 4 to 11.
                if (!enabled)
                {
                    BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(blob, 4);
                }

                key.SetValue(item.Name, blob, RegistryValueKind.Binary);
                // The marker is read back through the same path IsEnabled uses, so a change that
                // did not stick is reported instead of assumed.
                return IsEnabled(item.Source, item.Name) == enabled ? null : "Windows didn't keep the change.";
            }
        }
        catch (UnauthorizedAccessException)
        {
            return "Access denied. Restart the app as administrator and try again.";
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}

/// <summary>One program that starts with Windows: its entry name, command, where it is kept and whether it is on.</summary>
internal sealed record StartupItem(string Name, string Command, StartupSource Source, bool Enabled)
{
    /// <summary>The entry name as shown; a startup-folder item keeps its file name with the extension.</summary>
    public string DisplayName => Name;

    public string Where => Source switch
    {
        StartupSource.UserRun => "Registry (this user)",
        StartupSource.MachineRun => "Registry (all users)",
        StartupSource.MachineRun32 => "Registry (all users, 32-bit)",
        StartupSource.UserFolder => "Startup folder (this user)",
        _ => "Startup folder (all users)",
    };
}
