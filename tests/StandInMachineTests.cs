using System.Text.Json.Nodes;

namespace WindowsRepairAssistant.Tests;

/// <summary>
/// The engine's probes over the stand-in machine (stubs/machine, laid out afresh by the build):
/// each returns the facts that machine holds (and the Blue Screen page sums its crashes up).
/// </summary>
public class StandInMachineTests
{
    public StandInMachineTests() => Environment.CurrentDirectory = Environment.GetEnvironmentVariable("STANDIN_MACHINE")!;

    [Fact]
    public void SecurityReadsAntivirusStateBitsFirewallAndLastUpdate()
    {
        var security = SystemProbes.ReadSecurity();
        Assert.Equal(new AntivirusInfo("Windows Defender", true, true), Assert.Single(security.Antivirus));
        Assert.All(security.Firewall.Values, on => Assert.True(on));
        Assert.Equal(new DateTime(2026, 12, 10), security.LastUpdate);
    }

    [Fact]
    public void HardwareSectionsHoldTheMachinesParts()
    {
        var sections = HardwareInfo.ReadAll().ToDictionary(s => s.Title, s => s.Rows);
        Assert.Contains(("Model", "Intel(R) Core(TM) i5-1135G7 @ 2.40GHz"), sections["Processor (CPU)"]);
        Assert.Contains(("Installed", "16 GB"), sections["Memory (RAM)"]);
        Assert.Contains(("BIOS date", "2023-04-12"), sections["Motherboard"]);
        // The card reader is left out of the drives.
        Assert.Equal(["SAMSUNG MZVLB512HBJQ-000L2 — NVMe SSD, 512 GB", "WDC WD10SPZX-21Z10T0 — HDD, 1000 GB"], sections["Drives"].Select(r => r.Value));
        Assert.Contains(("Wear", 0.26.ToString("P0")), sections["Battery"]);
    }

    [Fact]
    public void EventLogGroupsTheWeeksErrorsCriticalFirst()
    {
        var summary = EventLogScanner.Read(7);
        var first = summary.Problems[0];
        Assert.Equal(("Critical", "Microsoft-Windows-Kernel-Power", 41, 2), (first.Level, first.Source, first.EventId, first.Count));
        Assert.Equal(10016, summary.Problems[1].EventId);
        Assert.True(summary.Problems[1].Advice!.Harmless);
        Assert.DoesNotContain(summary.Problems, p => p.Source == "Microsoft-Windows-Time-Service");
        // The filtered list the Event errors page opens from a result: critical only, newest first.
        var (events, _) = EventLogScanner.ReadEvents(new EventFilter("Critical", CriticalOnly: true));
        Assert.Equal(2, events.Count);
        Assert.True(events[0].Time > events[1].Time);
    }

    [Fact]
    public void CrashesMergeTheBugcheckWithItsDumpAndKeepUncoveredRestarts()
    {
        var report = CrashReader.Read();
        Assert.Equal(1, report.DumpFiles);
        Assert.Equal([0xD1u, 0x1Au, 0x116u], report.Crashes.Select(c => c.StopCode));
        var newest = report.Crashes[0];
        Assert.Equal("Windows crash report", newest.Source);
        Assert.Equal(("Netwtw10.sys", "high"), (newest.Driver, newest.DriverConfidence));
        Assert.Equal("Unexpected restart (no crash dump saved)", report.Crashes[1].Source);
    }

    [Fact]
    public void BlueScreenPageCountsTheCrashesAndNamesTheCommonStopCodeAndDriver()
    {
        Ui.Run(() =>
        {
            var page = Ui.Loaded(new Views.CrashView());
            var banner = Ui.All(page).OfType<WindowsRepairAssistant.Ui.Banner>().Single();
            var lines = Ui.Field<List<string>>(banner, "lines");
            Assert.Equal("3 blue-screen crashes in the last 12 months", Ui.Field<string>(banner, "title"));
            Assert.StartsWith("2 in the last 30 days.", lines[0]);
            Assert.Contains("Driver seen most often: Netwtw10.sys — Intel Wi-Fi driver.", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("Most common"));
            Assert.Equal(3, Ui.All(page).OfType<Views.CrashCard>().Count());

            using (Machine.Change("events.json", events =>
            {
                var again = JsonNode.Parse(events["System"]!.AsArray().First(e => (int)e!["id"]! == 1001)!.ToJsonString())!;
                again["ageMinutes"] = 100;
                events["System"]!.AsArray().Add(again);
            }))
                page = Ui.Loaded(new Views.CrashView());
            lines = Ui.Field<List<string>>(Ui.All(page).OfType<WindowsRepairAssistant.Ui.Banner>().Single(), "lines");
            Assert.StartsWith("3 in the last 30 days.", lines[0]);
            Assert.Contains("Most common: DRIVER_IRQL_NOT_LESS_OR_EQUAL (2 times).", lines);
        });
    }

    [Fact]
    public void MemoryTesterFindsNoErrorInASmallClaim()
    {
        var result = MemoryTester.Run(128L * 1024 * 1024, 1, thorough: true, null, CancellationToken.None);
        Assert.Equal((128L * 1024 * 1024, 1, 0L, false), (result.TestedBytes, result.PassesDone, result.Errors, result.Cancelled));
    }
}
