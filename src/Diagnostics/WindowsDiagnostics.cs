/*
 * Immutable records hold the results of the security, Wi-Fi, internet and backup checks; only
 * BackupEstimate computes anything, turning its byte total into a suggested drive size.
 */
using System;
using System.Collections.Generic;

namespace WindowsRepairAssistant.Diagnostics;

internal sealed record AntivirusInfo(string Name, bool Enabled, bool UpToDate);

internal sealed record SecurityInfo(
    List<AntivirusInfo> Antivirus,
    Dictionary<string, bool?> Firewall,
    DateTime? LastUpdate);

internal sealed record WifiInfo(
    string Ssid,
    string Authentication,
    int SignalPercent,
    int? Channel = null,
    string Band = "");

internal sealed record InternetInfo(bool DnsWorks, bool InternetWorks, long? LatencyMs);

internal sealed record BackupEstimate(long Bytes, int Files, bool Partial, List<(string Folder, long Bytes)> Folders)
{
    public string SuggestedDrive
    {
        get
        {
            // Adds 50% headroom in decimal gigabytes; for example, 200,000,000,000 bytes becomes
            // 300 GB.
            double neededGb = Bytes * 1.5 / 1_000_000_000.0;
            int[] options = [64, 128, 256, 500, 1_000, 2_000, 4_000, 8_000];
            foreach (int option in options)
            {
                if (neededGb <= option)
                {
                    // Returns the first size at or above the need, so 300 GB yields "500 GB";
                    // sizes from 1,000 up print as whole terabytes.
                    return option < 1_000 ? $"{option} GB" : $"{option / 1_000} TB";
                }
            }
            // Reached only when the need exceeds 8,000 GB.
            return "8 TB";
        }
    }
}
