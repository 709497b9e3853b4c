using System.Text.Json.Nodes;
using System.Windows.Forms;
using WindowsRepairAssistant.Ui;
using WindowsRepairAssistant.Views;

namespace WindowsRepairAssistant.Tests;

/// <summary>
/// The full hardware test, Hardware, Temperatures, Disk health and speed, Drive space and the RAM test
/// (J6, J8–J12) over the stand-in machine, then the rules they rest on.
/// </summary>
public class HardwareJobsTests
{
    public HardwareJobsTests() => Environment.CurrentDirectory = Machine.Folder;

    [Fact]
    public void HardwareTestRunsEveryStageInOrderAndAStoppedRunReachesHome()
    {
        var reports = new List<HardwareTestProgress>();
        HardwareTestReport report;
        using (Memory(totalMb: 4096, freeMb: 1536))
            report = HardwareTestEngine.Run(new Collect<HardwareTestProgress>(reports.Add), CancellationToken.None);

        Assert.Equal(HardwareTestEngine.Stages.Select(s => s.Id), report.Results.Select(r => r.Id));
        Assert.False(report.Cancelled);
        var results = report.Results.ToDictionary(r => r.Id);
        Assert.Equal(
            [(CheckStatus.Good, "Stable at full load"), (CheckStatus.Good, "Temperatures normal"), (CheckStatus.Good, "No errors found"),
             (CheckStatus.Warning, "A disk needs watching"), (CheckStatus.Warning, "Graphics driver is old"),
             (CheckStatus.Warning, $"{0.26:P0} worn"), (CheckStatus.Warning, "1 device with problems")],
            new[] { "cpu", "temps", "memory", "disk", "graphics", "battery", "devices" }.Select(id => (results[id].Status, results[id].Summary)));
        Assert.StartsWith($"Tested {SystemProbes.FormatBytes(512L << 20)} of", results["memory"].Details[0]);
        Assert.Equal("/ — NVMe SSD", results["speed"].Details[0]);
        Assert.Contains("CPU (motherboard sensor): 55 °C at rest, 55 °C peak — Normal", results["temps"].Details);

        // Stage weights: each stage ends on its share of the 76 points.
        double done = 0;
        var ends = HardwareTestEngine.Stages.Select(s => 100 * (done += s.Weight) / 76).ToList();
        Assert.Equal(ends, reports.Where(p => p.Completed is not null).Select(p => p.Percent));

        // As MainForm runs it: closing asks first, Stop during the processor stage ends the run, and
        // its report becomes the results page and the banner on Home.
        Ui.Run(() =>
        {
            using var form = new MainForm();
            form.Show();
            var home = (DashboardView)Ui.Call(form, "GetPageView", "home")!;
            // As StartHardwareTestAsync does once the user has said yes.
            var view = (HardwareTestView)Ui.Call(form, "GetPageView", "hardwaretest")!;
            Ui.Call(form, "ShowHardwarePage");
            _ = view.RunAsync();
            Ui.WaitFor(() => Ui.Field<ProgressLine>(view, "progress").Value > 0);
            // Closing the window asks first; saying no keeps it open and the test running.
            using (var answers = Ui.Answer("No"))
            {
                form.Close();
                Assert.StartsWith("Test in progress:", Assert.Single(answers.Said));
            }
            Assert.True(view.IsRunning && form.Visible);
            Ui.Field<RoundedButton>(view, "stopButton").PerformClick();
            Ui.WaitFor(() => !view.IsRunning);

            var stopped = Ui.Field<HardwareTestReport>(form, "lastHardware");
            Assert.True(stopped.Cancelled);
            Assert.Empty(stopped.Results);
            Assert.Contains("stopped early", stopped.ToText());
            Assert.StartsWith("Hardware test stopped early", Ui.All(view).OfType<Banner>().Single().AccessibleName);
            Assert.Equal(["View results", "Export PDF report"], Ui.All(home).OfType<Banner>().Single().Controls.OfType<RoundedButton>().Select(b => b.Text));
        });
    }

    [Fact]
    public void HardwarePageFollowsTheMachineAndShowsASectionThatFailed()
    {
        using var change = Machine.Change("wmi.json", d =>
        {
            d["root\\wmi"]!["BatteryFullChargedCapacity"]![0]!["FullChargedCapacity"] = 28000;
            d["root\\cimv2"]!["Win32_Processor"] = new JsonArray();
        });
        Ui.Run(() =>
        {
            var page = new HardwareView();
            using var form = Host(page);
            page.EnsureLoaded();
            Ui.WaitFor(() => Ui.All(page).OfType<InfoCard>().Count() == 9);
            var cards = Ui.All(page).OfType<InfoCard>().ToDictionary(c => c.Title);

            Assert.Equal(new InfoRow("Wear", $"{0.5:P0}", Tone.Danger), cards["Battery"].Rows[0]);
            Assert.Equal(new UsageBar(0.5, Tone.Danger, "50% of original capacity left"), cards["Battery"].Bar);
            // No processor row: that section says so, and every other section still shows.
            Assert.Equal("Could not be read", cards["Processor"].Rows.Single().Value);
            Assert.Contains(new InfoRow("Installed", "16 GB"), cards["Memory (RAM)"].Rows);
            // The card reader is left out of the drives.
            Assert.Equal(["SAMSUNG MZVLB512HBJQ-000L2 — NVMe SSD, 512 GB", "WDC WD10SPZX-21Z10T0 — HDD, 1000 GB"], cards["Drives"].Rows.Select(r => r.Value));
        });
    }

    [Fact]
    public void TemperaturesRefreshWhileShownAndStopWhenLeft()
    {
        Ui.Run(() =>
        {
            using var form = new MainForm();
            form.Show();
            Ui.Call(form, "OpenPage", "temps");
            var page = (TemperatureView)Ui.Field<Dictionary<string, Control>>(form, "pages")["temps"];
            IEnumerable<TemperatureSensor> Sensors() => Ui.All(page).OfType<TemperatureCard>().Select(c => c.Sensor);
            Ui.WaitFor(() => Sensors().Count() == 5);
            Assert.Equal(
                ["CPU (motherboard sensor)", "System sensor 1", "Intel(R) Iris(R) Xe Graphics", "SAMSUNG MZVLB512HBJQ-000L2", "WDC WD10SPZX-21Z10T0"],
                Sensors().Select(s => s.Name));
            Assert.All(Sensors(), s => Assert.Equal(CheckStatus.Good, s.Status));

            using (Machine.Change("wmi.json", d => d["root\\cimv2"]!["Win32_PerfFormattedData_Counters_ThermalZoneInformation"] =
                       JsonNode.Parse("""[{"Name": "\\_TZ.CPUZ", "HighPrecisionTemperature": 3682}]""")))
            {
                Ui.WaitFor(() => Sensors().Count() == 4);
                Assert.Equal(("CPU (motherboard sensor)", "Hot"), Sensors().Where(s => s.Kind == SensorKind.Processor).Select(s => (s.Name, s.StatusWord)).Single());
            }

            Ui.Call(form, "OpenPage", "hardware");
            Assert.False(Ui.Field<System.Windows.Forms.Timer>(page, "timer").Enabled);
        });

        // What could not be read is noted.
        using var none = Machine.Change("wmi.json", d =>
        {
            d["root\\cimv2"]!["Win32_PerfFormattedData_Counters_ThermalZoneInformation"] = new JsonArray();
            d["root\\wmi"]!["MSAcpi_ThermalZoneTemperature"] = new JsonArray();
        });
        Assert.Contains(TemperatureReader.Read(false).Notes, n => n.StartsWith("This PC's motherboard doesn't report a CPU/system temperature"));
    }

    [Fact]
    public void DiskHealthComesFromSmartctlOrElseFromWindowsCounters()
    {
        static object Facts(DiskHealthReport r) => r.Disks.Select(d => (d.Model, d.Type, d.Status, d.StatusText, d.HealthPercent, d.TemperatureC, d.PowerOnHours, d.BadSectors, d.Source)).ToList();

        var smart = DiskHealthReader.Read();
        Assert.Equal((true, true), (smart.SmartctlFound, smart.SmartctlUsable));
        Assert.Equal(new[]
        {
            ("SAMSUNG MZVLB512HBJQ-000L2", "NVMe SSD", CheckStatus.Good, "Healthy", (int?)93, (int?)41, (long?)5210, (long?)0, "smartmontools (SMART)"),
            ("WDC WD10SPZX-21Z10T0", "HDD", CheckStatus.Warning, "Bad sectors or heavy use", 66, 38, 31200, 16, "smartmontools (SMART)"),
        }.ToList(), Facts(smart));

        using (Machine.Change("smartctl.json", d =>
               {
                   foreach (var drive in d.AsObject()) drive.Value!["smartctl"]!["exit_status"] = 2;
               }))
        {
            var windows = DiskHealthReader.Read();
            Assert.Equal((true, false), (windows.SmartctlFound, windows.SmartctlUsable));
            Assert.Single(windows.Notes);
            Assert.Equal(new[]
            {
                ("SAMSUNG MZVLB512HBJQ-000L2", "NVMe SSD", CheckStatus.Good, "Healthy", (int?)93, (int?)41, (long?)5210, (long?)0, "Windows storage counters"),
                ("WDC WD10SPZX-21Z10T0", "HDD", CheckStatus.Warning, "Bad sectors or heavy use", 74, 38, 31200, 12, "Windows storage counters"),
            }.ToList(), Facts(windows));
        }

        // A failing NVMe drive raises a critical warning too; the note doesn't soften the verdict.
        using (Machine.Change("smartctl.json", d =>
               {
                   d["/dev/sda"]!["smart_status"]!["passed"] = false;
                   d["/dev/sda"]!["nvme_smart_health_information_log"]!["critical_warning"] = 4;
               }))
            Assert.Equal((CheckStatus.Problem, "Failing"), DiskHealthReader.Read().Disks.Select(d => (d.Status, d.StatusText)).First());

        // The page: a card per drive, then the speed card with the drives it can test, system drive first.
        Ui.Run(() =>
        {
            var page = new DiskHealthView();
            using var form = Host(page);
            page.EnsureLoaded();
            var drives = Ui.All(page).OfType<ComboBox>();
            Ui.WaitFor(() => drives.SingleOrDefault()?.Items.Count > 0);
            Assert.Equal(2, Ui.All(page).OfType<InfoCard>().Count());
            Assert.Equal(("/", true), drives.Single().Items.Cast<SpeedTestDrive>().Select(d => (d.Root, d.IsSystem)).First());
        });
    }

    [Fact]
    public void SpeedTestMeasuresASmallFileAgainstTheDriveClass()
    {
        var drive = DiskSpeedTest.ListDrives()[0];
        Assert.Equal(("/", "NVMe SSD", true), (drive.Root, drive.Kind, drive.IsSystem));

        var result = DiskSpeedTest.Run(drive, 64L << 20, 0.2, null!, CancellationToken.None);
        Assert.Equal((null, false, "NVMe SSD", 64L << 20), (result.Error, result.Cancelled, result.Category, result.FileBytes));
        // Each figure is graded against its own test's band for the class.
        Assert.Equal([("Sequential write", 1000.0, 6500.0), ("Sequential read", 1500, 7000), ("Random 4 KB read", 35, 90), ("Random 4 KB write", 90, 260)],
            result.Results.Select(m => (m.Name, m.NormalLow, m.NormalHigh)));
        Assert.All(result.Results, m => Assert.True(m.MegabytesPerSecond > 0));

        // Too little free space for a 64 MB file, or a stop before the first test, writes nothing.
        Assert.StartsWith("There isn't enough free space", DiskSpeedTest.Run(drive with { FreeBytes = 600L << 20 }, 64L << 20, 0.2, null!, CancellationToken.None).Error);
        var stopped = DiskSpeedTest.Run(drive, 64L << 20, 0.2, null!, new CancellationToken(true));
        Assert.Equal((true, 0), (stopped.Cancelled, stopped.Results.Count));
    }

    [Fact]
    public void DriveSpaceShowsAPieCardPerDriveSystemDriveFirstAndFlagsLowSpace()
    {
        Ui.Run(() =>
        {
            var page = new DriveSpaceView();
            using var form = Host(page);
            page.EnsureLoaded();
            Ui.WaitFor(() => Ui.All(page).OfType<DrivePieCard>().Any());
            var drives = Ui.All(page).OfType<DrivePieCard>().Select(c => Ui.Field<DriveSpace>(c, "drive")).ToList();
            Assert.Equal(("/", true, new DriveInfo("/").TotalSize), (drives[0].Name, drives[0].IsSystem, drives[0].Total));
            Assert.Single(drives, d => d.IsSystem);
        });

        // Under a tenth free, and on the Windows drive also under 10 GB free.
        Assert.Equal([true, false, true],
            new[] { (500e9, 40e9, false), (50e9, 9e9, false), (50e9, 9e9, true) }
                .Select(d => new DriveSpace("C:\\", "", "NTFS", "Internal drive", (long)d.Item1, (long)d.Item2, d.Item3).IsLow));
    }

    [Fact]
    public void RamTestRunsAfterConfirmingAndSaysWhenTooLittleIsFree()
    {
        Ui.Run(() =>
        {
            using (Memory(totalMb: 4096, freeMb: 1280))
            {
                var page = new MemoryTestView();
                using var form = Host(page);
                Assert.Contains(new InfoRow("Can be tested now", SystemProbes.FormatBytes(256L << 20), Tone.Accent), Card(page, "Your memory").Rows);

                using (var answers = Ui.Answer("OK"))
                {
                    Click(page, "Start quick test");
                    Assert.StartsWith("Start RAM test?:", Assert.Single(answers.Said));
                }
                Assert.True(page.IsRunning);
                Ui.WaitFor(() => !page.IsRunning);
                var result = Card(page, "No memory errors found");
                Assert.Equal([SystemProbes.FormatBytes(256L << 20), "1 of 1", "0"], result.Rows.Take(3).Select(r => r.Value));

                Click(page, "Windows Memory Diagnostic");
                Ui.WaitFor(() => File.Exists("opened.log") && File.ReadAllText("opened.log").Contains("mdsched.exe"));
            }

            using (Memory(totalMb: 4096, freeMb: 1000))
            {
                var page = new MemoryTestView();
                using var form = Host(page);
                Assert.Equal("Too little free memory — close some programs", Card(page, "Your memory").Rows[2].Value);
                using (var answers = Ui.Answer("OK"))
                {
                    Click(page, "Start full test");
                    Assert.StartsWith("RAM test:", Assert.Single(answers.Said));
                }
                Assert.False(page.IsRunning);
            }
        });
    }

    [Fact]
    public void SuggestedMemoryKeepsAReserveAndWholeChunks()
    {
        // The reserve is the larger of 1 GB and an eighth of the memory; the rest rounds down to 128 MB.
        using (Memory(totalMb: 16384, freeMb: 10240))
            Assert.Equal((8192L << 20, 2048L << 20), (MemoryTester.SuggestedBytes(), MemoryTester.SuggestedBytes(2L << 30)));
        using (Memory(totalMb: 4096, freeMb: 1100))
            Assert.Equal(0, MemoryTester.SuggestedBytes());

        // Wear is measured against the design capacity; a battery that never said it reads as new.
        Assert.Equal([0.25, 0, 0], new[] { new BatteryInfo(40000, 30000, null), new BatteryInfo(40000, 44000, 90), new BatteryInfo(0, 30000, 50) }.Select(b => b.WearFraction));
    }

    /// <summary>A window holding one page, shown as MainForm shows its pages.</summary>
    private static Form Host(Control page)
    {
        var form = new Form { Width = 1200, Height = 900 };
        page.Dock = DockStyle.Fill;
        form.Controls.Add(page);
        form.Show();
        Application.DoEvents();
        return form;
    }

    private static InfoCard Card(Control page, string title) => Ui.All(page).OfType<InfoCard>().Single(c => c.Title == title);

    private static void Click(Control page, string text) => Ui.All(page).OfType<RoundedButton>().Single(b => b.Text == text).PerformClick();

    /// <summary>The stand-in machine's memory status for the length of a test (the host's otherwise).</summary>
    private static IDisposable Memory(long totalMb, long freeMb)
    {
        string path = Path.Combine(Machine.Folder, "meminfo");
        File.WriteAllText(path, $"MemTotal: {totalMb * 1024} kB\nMemAvailable: {freeMb * 1024} kB\n");
        return new Machine.Restore(() => File.Delete(path));
    }

    /// <summary>Takes reports as they come, from whichever thread sends them.</summary>
    private sealed class Collect<T>(Action<T> add) : IProgress<T>
    {
        public void Report(T value)
        {
            lock (this) add(value);
        }
    }
}
