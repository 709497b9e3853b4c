/*
 * Lists the Wi-Fi networks Windows can see with "netsh wlan show networks mode=bssid" and works out,
 * per band, how crowded each channel is. Every access point (BSSID) is one WifiNetwork. A
 * channel's occupancy adds up the signals of the other networks on it, and on 2.4 GHz also of those
 * up to four channels away, as those overlap; the user's own network is left out, since it doesn't
 * compete with itself. The least crowded recommended channel is suggested (1, 6 or 11 on 2.4 GHz;
 * the channels outside the radar-shared range on 5 GHz), and the current channel is judged against
 * it. It only reads: nothing on the PC or the router is changed.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace WindowsRepairAssistant.Diagnostics;

internal static class WifiScanner
{
    /// <summary>The 2.4 GHz channels that don't overlap one another.</summary>
    private static readonly int[] Recommended24 = [1, 6, 11];

    /// <summary>5 GHz channels that routers never have to leave for weather radar (no DFS).</summary>
    private static readonly int[] Recommended5 = [36, 40, 44, 48, 149, 153, 157, 161];

    /// <summary>
    /// Occupancy within this much of the best channel's counts as just as good: a fifth of one
    /// strong neighbour is no reason to change the router.
    /// </summary>
    private const double Margin = 0.2;

    public static WifiScanResult Scan()
    {
        var connection = SystemProbes.ReadWifi();
        string output;
        try
        {
            using var process = Process.Start(new ProcessStartInfo("netsh", "wlan show networks mode=bssid")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            });
            if (process is null)
            {
                return Failed("Windows' Wi-Fi scan (netsh) could not be started.", false);
            }
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
        }
        catch (Exception ex)
        {
            return Failed("Windows' Wi-Fi scan (netsh) could not be started: " + ex.Message, false);
        }

        // Windows 11 asks for location permission before it lists networks to any program.
        if (output.Contains("location permission", StringComparison.OrdinalIgnoreCase)
            || output.Contains("Location services", StringComparison.OrdinalIgnoreCase))
        {
            return Failed("Windows only shares nearby Wi-Fi networks with apps when location access is on. " +
                          "Turn on Location services (and \"Let desktop apps access your location\"), then scan again.", true);
        }
        if (output.Contains("wlansvc", StringComparison.OrdinalIgnoreCase)
            || output.Contains("no wireless interface", StringComparison.OrdinalIgnoreCase))
        {
            return Failed("Windows' Wi-Fi service isn't running, or this PC has no Wi-Fi adapter switched on, " +
                          "so no networks can be listed.", false);
        }

        var networks = Parse(output);
        return new WifiScanResult(networks, connection,
            Advise("2.4 GHz", networks, connection), Advise("5 GHz", networks, connection), null, false);

        WifiScanResult Failed(string problem, bool location) =>
            new([], connection, null, null, problem, location);
    }

    /// <summary>
    /// Reads netsh's blocks: an "SSID n : name" line with its Authentication, then one "BSSID n"
    /// line per access point followed by its Signal, Band (Windows 11) and Channel lines.
    /// </summary>
    private static List<WifiNetwork> Parse(string output)
    {
        var networks = new List<WifiNetwork>();
        string ssid = "", security = "", band = "";
        string? bssid = null;
        int signal = 0, channel = 0;

        void Flush()
        {
            if (bssid is not null && channel > 0)
            {
                networks.Add(new WifiNetwork(ssid.Length > 0 ? ssid : "(hidden network)", bssid, signal, BandOf(band, channel), channel, security));
            }
            bssid = null;
        }

        foreach (var raw in output.Split('\n'))
        {
            var m = Regex.Match(raw, @"^\s*([A-Za-z][A-Za-z ()]*?)(?:\s+\d+)?\s*:\s?(.*?)\s*$");
            if (!m.Success)
            {
                continue;
            }
            var value = m.Groups[2].Value;
            switch (m.Groups[1].Value)
            {
                case "SSID":
                    Flush();
                    ssid = value;
                    security = "";
                    break;
                case "Authentication":
                    security = value;
                    break;
                case "BSSID":
                    Flush();
                    bssid = value;
                    signal = channel = 0;
                    band = "";
                    break;
                case "Signal":
                    signal = int.TryParse(value.TrimEnd('%'), out var s) ? s : 0;
                    break;
                case "Band":
                    band = value;
                    break;
                case "Channel":
                    channel = int.TryParse(value, out var c) ? c : 0;
                    break;
            }
        }
        Flush();
        return networks;
    }

    /// <summary>Normalises the band as SystemProbes.ReadWifi does; without a Band line, the channel decides.</summary>
    private static string BandOf(string band, int channel) =>
        band.StartsWith("2.4", StringComparison.Ordinal) ? "2.4 GHz"
        : band.StartsWith("5", StringComparison.Ordinal) ? "5 GHz"
        : band.StartsWith("6", StringComparison.Ordinal) ? "6 GHz"
        : channel <= 14 ? "2.4 GHz" : "5 GHz";

    /// <summary>
    /// How much a network on one channel disturbs another channel. 2.4 GHz channels are 5 MHz apart
    /// and a signal is 20 MHz wide, so the share falls off over four channels each side. 5 GHz
    /// channels don't overlap, but a router using a wide (40 or 80 MHz) channel also covers the
    /// neighbours four channel numbers away, so those get half.
    /// </summary>
    private static double Weight(bool is24, int distance) => is24
        ? Math.Max(0, 1 - distance / 5.0)
        : distance == 0 ? 1 : distance == 4 ? 0.5 : 0;

    /// <summary>Channel advice for one band, or null when no network was seen on it.</summary>
    private static ChannelAdvice? Advise(string band, List<WifiNetwork> networks, WifiInfo? connection)
    {
        var onBand = networks.Where(n => n.Band == band).ToList();
        if (onBand.Count == 0)
        {
            return null;
        }
        var is24 = band == "2.4 GHz";
        var others = onBand.Where(n => n.Ssid != connection?.Ssid).ToList();
        double Occupancy(int channel) =>
            others.Sum(n => Weight(is24, Math.Abs(n.Channel - channel)) * n.Signal / 100.0);

        // 2.4 GHz shows the whole 1–13 range; 5 GHz only the channels in use, as the graph labels them.
        var shown = is24 ? Enumerable.Range(1, 13) : onBand.Select(n => n.Channel).Distinct().OrderBy(c => c);
        var channels = shown.Select(c => (c, Occupancy(c))).ToList();

        var candidates = is24 ? Recommended24 : Recommended5;
        // The first channel with the lowest occupancy wins a tie.
        var best = candidates.OrderBy(Occupancy).First();
        int? current = connection?.Band == band ? connection.Channel : null;

        if (current is not { } now)
        {
            return new ChannelAdvice(band, channels, best, null,
                $"Channel {best} is the least crowded here" + (is24 ? " (only 1, 6 and 11 don't overlap each other)." : "."), true);
        }
        var crowd = others.Count(n => Weight(is24, Math.Abs(n.Channel - now)) > 0);
        string advice;
        bool fine;
        if (now == best || (Occupancy(now) <= Occupancy(best) + Margin && (!is24 || Recommended24.Contains(now))))
        {
            fine = true;
            advice = now == best
                ? $"Your network is on channel {now}, the least crowded choice here. Nothing to change."
                : $"Your network's channel {now} is about as quiet as channel {best}, the least crowded one. No need to change it.";
        }
        else
        {
            fine = false;
            advice = is24 && !Recommended24.Contains(now)
                ? $"Channel {now} overlaps the channels around it; 1, 6 and 11 don't. Channel {best} is the least crowded — set it in your router's Wi-Fi settings."
                : $"Channel {now} is shared with {crowd} nearby network(s). Channel {best} is quieter — you can pick it in your router's Wi-Fi settings.";
        }
        return new ChannelAdvice(band, channels, best, now, advice, fine);
    }
}
