/*
 * Gathers one-shot readings for the diagnostics report. Each probe stands alone and returns a
 * plain result record. Memory and CPU come from kernel32 calls, security and updates from WMI and
 * the firewall registry keys, Wi-Fi from parsing netsh text, reachability from a DNS lookup plus
 * an HTTP fetch, and the backup size from walking the user's folders under a time budget. No state
 * is shared, so the probes can run in any order. CPU sampling, the fetch, netsh and the folder
 * walk all block the calling thread.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// Read-only probes the diagnostics deck runs: memory, CPU, startup, security, updates,
/// internet reachability, Wi-Fi and a backup estimate. They query Windows (WMI, netsh, the
/// file system) but never change anything.
/// </summary>
internal static class SystemProbes
{
    // ---- Memory & CPU (Windows kernel, no admin needed) ----
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        /// <summary>
        /// The field order and widths must match the native structure, because the sequential
        /// layout is passed by reference and the API reads and writes it by position.
        /// </summary>
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    public static MemoryStatus ReadMemoryStatus()
    {
        // The API requires Length to hold the structure's size before the call. If it is not set,
        // the call fails and this method throws.
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref status))
        {
            throw new InvalidOperationException("Memory status unavailable.");
        }

        return new MemoryStatus((long)status.TotalPhys, (long)status.AvailPhys, (int)status.MemoryLoad);
    }

    /// <summary>Current CPU load, 0–100, measured over a short interval.</summary>
    public static int SampleCpuLoad(int milliseconds = 1500)
    {
        // Cumulative system times are read before and after the sleep, so the caller is blocked
        // for the whole interval.
        GetSystemTimes(out var idle1, out var kernel1, out var user1);
        System.Threading.Thread.Sleep(milliseconds);
        GetSystemTimes(out var idle2, out var kernel2, out var user2);

        // Kernel time as reported here already includes idle time, so kernel plus user is all
        // elapsed CPU time and busy time is that total minus idle. Example: kernel delta 600, user
        // 200 and idle 500 give a total of 800 and busy time of 300, which is 37.5 and rounds to
        // 38. A zero total returns 0 instead of dividing by zero.
        var totalTicks = (kernel2 - kernel1) + (user2 - user1);
        if (totalTicks <= 0)
        {
            return 0;
        }

        var idleTicks = idle2 - idle1;
        return (int)Math.Round(100.0 * (totalTicks - idleTicks) / totalTicks);
    }

    // ---- Startup ----
    /// <summary>Enabled startup programs, by display name.</summary>
    public static List<string> ReadStartupEntries() =>
        StartupManager.List()
            .Where(i => i.Enabled)
            .Select(i => i.DisplayName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

    // ---- Security ----
    public static SecurityInfo ReadSecurity()
    {
        var products = new List<AntivirusInfo>();
        foreach (var p in Wmi.TryQuery("SELECT displayName, productState FROM AntiVirusProduct", @"root\SecurityCenter2"))
        {
            // A missing productState reads as 0, which gives enabled false and up-to-date true.
            var state = Wmi.Long(p, "productState") ?? 0;
            // Enabled comes from bits 12–13 being 1 or 3, and up-to-date from bit 4 being clear.
            // Example: state 0x61000 shifted by 12 is 0x61, and masking with 3 gives 1, so it
            // counts as enabled; bit 4 is 0, so it counts as up to date.
            var enabled = ((state >> 12) & 0x3) is 0x1 or 0x3;
            var upToDate = ((state >> 4) & 0x1) == 0;
            products.Add(new AntivirusInfo(Wmi.Str(p, "displayName"), enabled, upToDate));
        }

        var firewall = new Dictionary<string, bool?>();
        foreach (var (label, profile) in new[] { ("Domain", "DomainProfile"), ("Private", "StandardProfile"), ("Public", "PublicProfile") })
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\{profile}");
            // A missing key, or a value that is not an int, leaves the profile as null, meaning
            // unknown rather than off. Only 1 counts as on.
            firewall[label] = key?.GetValue("EnableFirewall") is int enabled ? enabled == 1 : null;
        }

        return new SecurityInfo(products, firewall, ReadLastUpdate());
    }

    /// <summary>Most recent installed Windows update.</summary>
    public static DateTime? ReadLastUpdate()
    {
        DateTime? latest = null;
        foreach (var row in Wmi.TryQuery("SELECT InstalledOn FROM Win32_QuickFixEngineering", @"root\cimv2"))
        {
            var raw = Wmi.Str(row, "InstalledOn");
            // InstalledOn arrives as text. The US month-first order is tried before the machine's
            // culture, so an ambiguous day/month value is read month-first. Rows that neither
            // culture can parse are skipped.
            if (!DateTime.TryParse(raw, System.Globalization.CultureInfo.GetCultureInfo("en-US"),
                    System.Globalization.DateTimeStyles.None, out var date)
                && !DateTime.TryParse(raw, System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.None, out date))
            {
                continue;
            }

            // Dates more than a day after the current time are never taken as the latest.
            if (date <= DateTime.Now.AddDays(1) && (latest is null || date > latest))
            {
                latest = date;
            }
        }

        return latest;
    }

    // ---- Internet reachability ----
    /// <summary>
    /// Checks name resolution and whether Microsoft's connectivity-check page answers, with
    /// the time it took.
    /// </summary>
    public static InternetInfo CheckInternet()
    {
        var dnsOk = false;
        try
        {
            // Any exception here, including a failed lookup, leaves dnsOk false.
            dnsOk = System.Net.Dns.GetHostAddresses("www.msftconnecttest.com").Length > 0;
        }
        catch
        {
            // unreachable
        }

        var pageOk = false;
        long? latencyMs = null;
        try
        {
            // The six-second timeout bounds the blocking wait. Latency is recorded only after the
            // whole body has arrived and stays null on any failure.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Microsoft's connectivity-check page answers with a tiny body containing this text.
            var body = http.GetStringAsync("http://www.msftconnecttest.com/connecttest.txt").GetAwaiter().GetResult();
            latencyMs = sw.ElapsedMilliseconds;
            // Only an exact ordinal match counts. A page that answers with other content sets the
            // latency but leaves pageOk false.
            pageOk = body.Contains("Microsoft Connect Test", StringComparison.Ordinal);
        }
        catch
        {
            // no web access
        }

        return new InternetInfo(dnsOk, pageOk, latencyMs);
    }

    // ---- Wi-Fi ----
    public static WifiInfo? ReadWifi()
    {
        string output;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", "wlan show interfaces")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            using var process = System.Diagnostics.Process.Start(psi);
            if (process is null)
            {
                return null;
            }

            // Reading all output before waiting keeps the child process from stalling on a full
            // pipe.
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
        }
        catch
        {
            return null;
        }

        string Field(string name)
        {
            // Multiline anchors match a single "name : value" line, and the first match wins. A
            // missing field gives an empty string. The leading ^\s* keeps "SSID" from matching the
            // "BSSID" line.
            var m = Regex.Match(output, $@"^\s*{name}\s*:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }

        // "disconnected" contains "connected", so both tests are needed. A missing State line also
        // returns null.
        if (!Field("State").Contains("connected", StringComparison.OrdinalIgnoreCase)
            || Field("State").Contains("disconnected", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // "85%" parses to 85. A missing or unreadable signal becomes 0, while an unreadable
        // channel stays null.
        var signal = int.TryParse(Field("Signal").TrimEnd('%'), out var pct) ? pct : 0;
        int? channel = int.TryParse(Field("Channel"), out var ch) ? ch : null;
        var band = Field("Band");
        // With no Band line, the channel decides: 1–14 is 2.4 GHz and anything higher is 5 GHz, so
        // channel 36 gives "5 GHz". Otherwise the reported band is normalised by its leading
        // digits, and any other text is kept as given.
        if (band.Length == 0 && channel is { } c)
        {
            band = c <= 14 ? "2.4 GHz" : "5 GHz";
        }
        else if (band.StartsWith("2.4", StringComparison.Ordinal))
        {
            band = "2.4 GHz";
        }
        else if (band.StartsWith('5'))
        {
            band = "5 GHz";
        }
        else if (band.StartsWith('6'))
        {
            band = "6 GHz";
        }

        return new WifiInfo(Field("SSID"), Field("Authentication"), signal, channel, band);
    }

    // ---- Backup estimate ----
    /// <summary>
    /// Estimates how much of the user's folders a "Back up all" would copy, stopping early
    /// once the time budget runs out.
    /// </summary>
    public static BackupEstimate EstimateBackup(TimeSpan budget)
    {
        var folders = new List<(string Label, string Path)>
        {
            ("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            ("Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
            ("Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
            ("Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
            ("Downloads", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
        };

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            // Skip system files and links.
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
        };

        var watch = System.Diagnostics.Stopwatch.StartNew();
        var capped = false;
        long total = 0;
        var fileCount = 0;
        var breakdown = new List<(string Label, long Bytes)>();
        // OneDrive can map Documents/Pictures/etc. onto the same place; count each folder once.
        var counted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (label, path) in folders)
        {
            // Empty, missing or already-counted paths are skipped and get no breakdown entry.
            // HashSet.Add returns false for a path seen before.
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path) || !counted.Add(path))
            {
                continue;
            }

            long folderBytes = 0;
            try
            {
                foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", options))
                {
                    if ((file.Attributes & FileAttributes.Offline) != 0)
                    {
                        continue;
                    }

                    folderBytes += file.Length;
                    fileCount++;

                    // The budget is checked after each file is added, so the file in hand is
                    // always counted. Crossing the budget stops this folder and, through capped,
                    // every later one.
                    if (watch.Elapsed > budget)
                    {
                        capped = true;
                        break;
                    }
                }
            }
            catch
            {
                // folder went away or we lost access mid-walk — report what we did count
            }

            // A folder cut short by the budget or by an exception is still listed with its partial
            // total.
            breakdown.Add((label, folderBytes));
            total += folderBytes;

            if (capped)
            {
                break;
            }
        }

        return new BackupEstimate(total, fileCount, capped, breakdown);
    }

    /// <summary>Human-readable size for the report.</summary>
    public static string FormatBytes(long bytes)
    {
        // Units are decimal, with one decimal place for GB and TB and whole numbers below that.
        // Example: 1_500_000_000 gives "1.5 GB", 999 gives "1 KB", and a negative value gives "0
        // KB".
        if (bytes >= 1_000_000_000_000L)
        {
            return $"{bytes / 1_000_000_000_000.0:0.0} TB";
        }

        if (bytes >= 1_000_000_000L)
        {
            return $"{bytes / 1_000_000_000.0:0.0} GB";
        }

        if (bytes >= 1_000_000L)
        {
            return $"{bytes / 1_000_000.0:0} MB";
        }

        return $"{Math.Max(0, bytes) / 1_000.0:0} KB";
    }
}
