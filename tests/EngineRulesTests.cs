using System.Text;

namespace WindowsRepairAssistant.Tests;

/// <summary>The rules the checkup, the reports and the crash pages rest on.</summary>
public class EngineRulesTests
{
    private static CheckResult Result(CheckStatus status, string title = "Title") =>
        new("id", title, PcPart.Windows, status, "summary", "explanation", ["a detail"]);

    [Fact]
    public void ScoreTakesPenaltiesAndClampsAtZero()
    {
        Assert.Equal(64, CheckupEngine.Score([Result(CheckStatus.Warning), Result(CheckStatus.Warning), Result(CheckStatus.Problem), Result(CheckStatus.Info)]));
        Assert.Equal(0, CheckupEngine.Score(Enumerable.Repeat(Result(CheckStatus.Problem), 6)));
    }

    [Fact]
    public void SuggestedDriveAddsHeadroomAndRoundsUpToASize()
    {
        Assert.Equal("500 GB", new BackupEstimate(200_000_000_000, 1, false, []).SuggestedDrive);
        Assert.Equal("2 TB", new BackupEstimate(1_000_000_000_000, 1, false, []).SuggestedDrive);
        Assert.Equal("8 TB", new BackupEstimate(6_000_000_000_000, 1, false, []).SuggestedDrive);
    }

    [Fact]
    public void CheckupReportTextRatesTheScoreAndListsEveryCheck()
    {
        var report = new CheckupReport(DateTime.Now, 55, [Result(CheckStatus.Warning, "Disk health"), Result(CheckStatus.Skipped, "Battery wear")], null, null, null);
        string text = report.ToText();
        Assert.Contains("HEALTH SCORE: 55/100 — Needs attention", text);
        Assert.Contains("[ATTENTION] Disk health: summary", text);
        Assert.Contains("[N/A] Battery wear: summary", text);
        Assert.Contains("    • a detail", text);
        Assert.DoesNotContain("No major issues found.", text);
        Assert.Equal("At risk", report with { Score = 54 } is { } low ? low.Rating : "");
    }

    [Fact]
    public void HardwareReportCountsOnlyProblemsAndWarnings()
    {
        var report = new HardwareTestReport(DateTime.Now, TimeSpan.FromSeconds(90),
            [Result(CheckStatus.Good), Result(CheckStatus.Warning, "Battery"), Result(CheckStatus.Problem, "Memory"), Result(CheckStatus.Unknown)],
            new OsSnapshot("Windows 11 Pro", "23H2", "22631", "PC", true), Cancelled: true);
        Assert.Equal(2, report.ProblemCount);
        Assert.Equal("Memory", report.Worst!.Title);
        Assert.Contains("took 1.5 minutes • stopped early", report.ToText());
    }

    [Fact]
    public void EventAdvisorKnowsRoutineNoiseAndUncleanShutdowns()
    {
        Assert.True(EventAdvisor.For("Microsoft-Windows-DistributedCOM", 10016, "", null)!.Harmless);
        Assert.False(EventAdvisor.For("Microsoft-Windows-Kernel-Power", 41, "", null)!.Harmless);
        Assert.True(EventAdvisor.For("HAL", 20, "status 0xc00000bb", null)!.Harmless);
        Assert.Null(EventAdvisor.For("HAL", 20, "another status", null));
        Assert.Null(EventAdvisor.For("Disk", 7, "", null));
    }

    [Fact]
    public void TemperatureLimitsDependOnThePart()
    {
        Assert.Equal(CheckStatus.Problem, new TemperatureSensor("d", "HDD", SensorKind.Disk, 62, "", IsHdd: true).Status);
        Assert.Equal(CheckStatus.Good, new TemperatureSensor("d", "SSD", SensorKind.Disk, 62, "").Status);
        Assert.Equal("Warm", new TemperatureSensor("g", "GPU", SensorKind.Gpu, 80, "").StatusWord);
        Assert.Equal("Hot", new TemperatureSensor("c", "CPU", SensorKind.Processor, 90, "").StatusWord);
    }

    [Fact]
    public void SpeedIsGradedAgainstTheDriveClass()
    {
        Assert.Equal(CheckStatus.Warning, new SpeedMeasurement("Sequential read", 250, null, 400, 560).Status);
        Assert.Equal("Faster than typical", new SpeedMeasurement("Sequential read", 700, null, 400, 560).Verdict);
        var result = new SpeedTestResult(new SpeedTestDrive("C:\\", "", "SATA SSD", 0, true), "SATA SSD", 0,
            [new("a", 450, null, 400, 560), new("b", 150, null, 400, 560)], null, false);
        Assert.Equal(CheckStatus.Problem, result.Status);
    }

    [Fact]
    public void MinidumpNamesTheDriverTheParametersPointInto()
    {
        var dump = new byte[0x3000];
        Encoding.ASCII.GetBytes("PAGEDU64").CopyTo(dump, 0);
        BitConverter.GetBytes(0xD1u).CopyTo(dump, 0x38);
        BitConverter.GetBytes(0xFFFFF80100001234UL).CopyTo(dump, 0x58); // parameter 4: the faulting address
        // The module table: two entries of 64 bytes, each naming its counted UTF-16 name, base and size.
        BitConverter.GetBytes(0x2100u).CopyTo(dump, 0x2030);
        BitConverter.GetBytes(2u).CopyTo(dump, 0x2034);
        BitConverter.GetBytes(0x2800u).CopyTo(dump, 0x2038);
        BitConverter.GetBytes(0x200u).CopyTo(dump, 0x203C);
        (string Name, ulong Base)[] modules = [("ntoskrnl.exe", 0xFFFFF80000000000UL), ("netwtw10.sys", 0xFFFFF80100000000UL)];
        for (int i = 0; i < modules.Length; i++)
        {
            int entry = 0x2100 + i * 64, name = 0x2800 + i * 0x40;
            BitConverter.GetBytes((uint)name).CopyTo(dump, entry);
            BitConverter.GetBytes(modules[i].Base).CopyTo(dump, entry + 8);
            BitConverter.GetBytes(0x10000u).CopyTo(dump, entry + 24);
            BitConverter.GetBytes((uint)modules[i].Name.Length).CopyTo(dump, name);
            Encoding.Unicode.GetBytes(modules[i].Name).CopyTo(dump, name + 4);
        }
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, dump);

        var result = MinidumpParser.Parse(path)!;
        File.Delete(path);

        Assert.Equal(0xD1u, result.StopCode);
        Assert.Equal("netwtw10.sys", result.Driver);
        Assert.Equal("high", result.Confidence);
        Assert.Equal("Intel Wi-Fi driver", DriverNames.Describe(result.Driver!));
        Assert.Equal("DRIVER_IRQL_NOT_LESS_OR_EQUAL", StopCodes.Name(result.StopCode));
    }
}
