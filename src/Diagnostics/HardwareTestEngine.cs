/*
 * Runs a fixed sequence of hardware checks that change nothing, turns each into a CheckResult with
 * a plain-language verdict, and bundles them into a HardwareTestReport. Run walks Stages in order
 * and picks one test method per stage by its Id. It converts each test's 0–1 progress into an
 * overall percentage weighted by the stages' Weight values. A single TemperatureLog is shared
 * across the run: the processor stage fills it with resting and under-load readings, and the
 * temperature and graphics stages read its peaks later, so the processor stage must come before
 * them. Cancellation ends the run, while any other exception only turns the current stage into an
 * Unknown verdict.
 */
namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// Puts the easy-to-test parts of the PC through their paces — processor, memory,
/// disks, drives, temperatures, graphics, battery and devices — and reports what
/// it found. Nothing is changed; the worst a test can do is make the fans work
/// and the PC warm up briefly.
/// </summary>
internal static class HardwareTestEngine
{
    /// <summary>The tests, in the order they run.</summary>
    public static readonly IReadOnlyList<Stage> Stages =
    [
        new("cpu", "Processor under full load", PcPart.Processor, 25),
        new("temps", "Temperatures", PcPart.Cooling, 1),
        new("memory", "Memory (RAM)", PcPart.Memory, 25),
        new("disk", "Disk health", PcPart.DiskHealth, 8),
        new("speed", "System drive speed", PcPart.Storage, 12),
        new("graphics", "Graphics", PcPart.Graphics, 2),
        new("battery", "Battery", PcPart.Battery, 1),
        new("devices", "Devices", PcPart.Devices, 2)
    ];

    /// <summary>
    /// Wall-clock length of the full-load phase in TestProcessor, and the denominator of that
    /// stage's progress fraction.
    /// </summary>
    private static readonly TimeSpan CpuStressTime = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Runs every test.
    /// </summary>
    /// <param name="progress">Told how far through we are whenever a test finishes.</param>
    /// <param name="token">Stops the run early.</param>
    public static HardwareTestReport Run(IProgress<HardwareTestProgress> progress, CancellationToken token)
    {
        DateTime startedAt = DateTime.Now;
        // Times the whole run for the report's Duration, separately from the stopwatch inside the
        // processor stage.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var results = new List<CheckResult>();

        // Sum of all stage weights, 76 for the list above. Every percentage is a share of this
        // sum, so the weights need not add up to 100.
        double total = Stages.Sum(s => s.Weight);
        // Weight of the stages already completed. It only advances after a stage produces a
        // result, so a cancelled stage never counts towards it.
        double before = 0;
        bool cancelled = false;

        // Created once per run and handed to the stages, so readings taken during the processor
        // test are still there for the temperature and graphics stages.
        var temperatures = new TemperatureLog();

        for (int index = 0; index < Stages.Count; index++)
        {
            Stage stage = Stages[index];
            // Checked before each stage, so a cancel that arrives between stages stops the loop
            // without starting the next test. The report then holds only the stages that
            // completed.
            if (token.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            // Maps a stage's own 0–1 fraction onto the whole run. Example with a total of 76: the
            // memory stage starts after 26 points (processor 25, temperatures 1), so halfway
            // through it reports 100 × (26 + 25 × 0.5) / 76 ≈ 50.7%. Clamping keeps an
            // overshooting fraction from spilling into the next stage's share. Completed is null
            // because the stage has not ended yet.
            void report(double fraction, string detail) =>
                progress.Report(new HardwareTestProgress(
                    index, Stages.Count, stage.Title, stage.Part,
                    100 * (before + stage.Weight * Math.Clamp(fraction, 0, 1)) / total, detail, null));

            // Reports the stage boundary right away, so the title and part appear before a long
            // test sends its first update.
            report(0, "Starting…");

            CheckResult result;
            try
            {
                // Any Id not named here falls through to TestDevices, which is also how the
                // "devices" stage is reached.
                result = stage.Id switch
                {
                    "cpu" => TestProcessor(stage, report, temperatures, token),
                    "temps" => TestTemperatures(stage, temperatures),
                    "memory" => TestMemory(stage, report, token),
                    "disk" => TestDiskHealth(stage),
                    "speed" => TestSpeed(stage, report, token),
                    "graphics" => TestGraphics(stage, temperatures),
                    "battery" => TestBattery(stage),
                    _ => TestDevices(stage)
                };
            }
            catch (OperationCanceledException)
            {
                // A cancel inside a test abandons that stage without adding a result, so the
                // report lists only stages that finished.
                cancelled = true;
                break;
            }
            catch (Exception ex)
            {
                // Any other failure costs only this stage: it gets an Unknown verdict carrying the
                // exception message, and the loop carries on with the next test.
                result = Make(stage, CheckStatus.Unknown, "Could not be tested",
                    $"This test could not run: {ex.Message}");
            }

            results.Add(result);
            before += stage.Weight;
            // Second report for the stage, carrying the finished result so a listener can show
            // each verdict as it arrives. The percentage lands exactly on the stage boundary.
            progress.Report(new HardwareTestProgress(index, Stages.Count, stage.Title, stage.Part,
                100 * before / total, result.Summary, result));
        }

        // The Windows details are read after the loop, so they appear whether the run completed or
        // was cancelled.
        return new HardwareTestReport(startedAt + clock.Elapsed, clock.Elapsed, results,
            SystemInfo.ReadOperatingSystem(), cancelled);
    }

    /// <summary>
    /// Builds the result of <paramref name="stage"/>: the <paramref name="status"/>
    /// it got, the one-line <paramref name="summary"/> and a plain-English
    /// <paramref name="explanation"/>.
    /// </summary>
    private static CheckResult Make(Stage stage, CheckStatus status, string summary,
        string explanation, IEnumerable<string>? details = null) =>
        new(stage.Id, stage.Title, stage.Part, status, summary, explanation,
            (details ?? Array.Empty<string>()).ToList());

    /// <summary>
    /// Passes each report straight to an action, on the thread that reports it.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> action) : IProgress<T>
    {
        /// <inheritdoc />
        public void Report(T value) => action(value);
    }

    // ---------------------------------------------------------------------
    // The individual tests.
    // ---------------------------------------------------------------------

    /// <summary>Runs <paramref name="seed"/> through a cheap hash-and-square-root loop so every core stays busy doing work whose answer can be checked afterwards.</summary>
    private static ulong Work(ulong seed)
    {
        // Everything in Work is pure arithmetic on the seed, so the same seed must always give the
        // same answer. That is what lets each worker compare its result with the value precomputed
        // before the load starts.
        ulong h = seed * 0x9E3779B97F4A7C15 + 1;
        double d = 1 + (seed % 7);
        // A fixed amount of work per call. The workers only check the stop flag between calls.
        for (int k = 0; k < 200_000; k++)
        {
            h = h * 6364136223846793005 + 1442695040888963407;
            // Integer and floating-point work feed each other: the top bits of h go into the
            // square root, and the result is folded back into h on the next line. An error in
            // either unit therefore changes the final value.
            d = Math.Sqrt(d * 1.0000001 + (h >> 44)) + Math.Sin(d) * 0.5;
            h ^= (ulong)(d * 1024);
        }
        // Combines the integer state with the exact bit pattern of d, so even a last-bit
        // floating-point difference shows up as a mismatch.
        return h ^ BitConverter.DoubleToUInt64Bits(d);
    }

    /// <summary>
    /// Keeps every core busy and checks the answers. The temperatures are sampled
    /// while the work is running, because that is when they matter.
    /// </summary>
    private static CheckResult TestProcessor(Stage stage, Action<double, string> report,
        TemperatureLog temperatures, CancellationToken token)
    {
        report(0, "Reading temperatures at rest…");
        // Unlike the samples taken under load, a failure here is not caught, so it turns the whole
        // processor stage into an Unknown result and leaves Idle null.
        temperatures.Idle = TemperatureReader.Read(includeDisks: true);
        // The resting readings also seed the peaks. A sensor that is only readable at rest still
        // appears in the temperature stage.
        temperatures.Add(temperatures.Idle);

        // The right answers, worked out once before the stress starts, so every
        // thread can check the answers it calculates.
        ulong[] references = Enumerable.Range(1, 16).Select(s => Work((ulong)s)).ToArray();

        // One worker per logical processor, as reported by Environment.ProcessorCount.
        int workers = Environment.ProcessorCount;
        // Every worker updates these counters at the same time, which is why all changes go
        // through Interlocked.
        long rounds = 0, errors = 0;
        // Written only once, in the finally block. The workers poll it with Volatile.Read so they
        // see the change.
        bool stop = false;

        var threads = new List<Thread>();
        for (int w = 0; w < workers; w++)
        {
            // Copied so each thread's lambda captures its own value. Capturing w directly would
            // share the single for-loop variable across all threads.
            int index = w;
            var thread = new Thread(() =>
            {
                // Each thread starts at its own offset into the 16 reference slots. Example:
                // thread 3 works through slots 3, 4, …, 15, 0, 1 and so on.
                int seed = index;
                while (!Volatile.Read(ref stop))
                {
                    int slot = seed % 16;
                    // Work is called with slot + 1 because the references hold the answers for
                    // seeds 1 to 16 at indexes 0 to 15.
                    if (Work((ulong)slot + 1) != references[slot])
                        Interlocked.Increment(ref errors);
                    Interlocked.Increment(ref rounds);
                    seed++;
                }
            })
            {
                // Background threads cannot keep the process alive if a join times out.
                // Below-normal priority lets other threads, such as the UI thread, still be
                // scheduled while every core is loaded.
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = $"CPU test {w}"
            };
            threads.Add(thread);
            thread.Start();
        }

        // How fast the processor ran compared with its rated speed — the giveaway
        // for throttling.
        var clocks = new List<double>();
        // Started after all workers are launched, so thread start-up is not counted in the runtime
        // used for the score.
        var clock = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            while (clock.Elapsed < CpuStressTime)
            {
                // Checked once per tick. Throwing here still runs the finally block, which stops
                // and joins the workers before the exception reaches Run.
                token.ThrowIfCancellationRequested();
                // Each one-second tick drives the progress report, the temperature sampling and
                // the clock reading.
                Thread.Sleep(1000);

                double seconds = clock.Elapsed.TotalSeconds;
                // On the last tick the fraction can pass 1; the clamp in Run's report keeps it at
                // the stage boundary.
                report(seconds / CpuStressTime.TotalSeconds,
                    $"All {workers} threads at 100% — {seconds:0} of {CpuStressTime.TotalSeconds:0} s");

                // Samples only when the whole number of elapsed seconds is a multiple of three,
                // which is roughly every third tick.
                if ((int)seconds % 3 == 0)
                {
                    // Reads without the drives and ignores failures, so a sensor problem never ends
                    // the stress phase.
                    try { temperatures.Add(TemperatureReader.Read(false)); } catch { }
                }

                // TryQuery plus the null check below leave clocks empty when the performance
                // counter is not available.
                var row = Wmi.TryQuery(
                    "SELECT PercentProcessorPerformance FROM Win32_PerfFormattedData_Counters_ProcessorInformation WHERE Name = '_Total'")
                    .FirstOrDefault();
                long? percent = row is null ? null : Wmi.Long(row, "PercentProcessorPerformance");
                // Keeps only values strictly between 0 and 400, and only once more than four
                // seconds have passed, so the first few ticks are left out.
                if (percent is > 0 and < 400 && seconds > 4)
                    clocks.Add(percent.Value);
            }
        }
        finally
        {
            // Runs on completion and on cancel alike. Join waits at most five seconds per thread,
            // and a thread still running cannot block exit because it is a background thread.
            Volatile.Write(ref stop, true);
            foreach (var thread in threads)
                thread.Join(5000);
        }

        // The real elapsed time, which overshoots 20 s by part of a tick plus the joins. It is
        // used as the score's divisor.
        double runtime = clock.Elapsed.TotalSeconds;

        string cpu = HardwareInfo.ProcessorName();
        // Calculations per second times ten. Example: 12,000 rounds in 20 s gives 6,000. It
        // depends on core count and speed, so it only means something when compared with the same
        // PC.
        double score = rounds / runtime * 10;

        var details = new List<string>
        {
            cpu,
            $"{workers} threads ran flat out for {runtime:0} seconds: {rounds:N0} calculations, {errors:N0} wrong answers",
            $"Speed score: {score:N0} (higher is faster; compare with the same PC later)"
        };
        // The clock line is added only when at least one reading passed the filter.
        if (clocks.Count > 0)
            details.Add($"Clock speed under load: {clocks.Average():0}% of the rated base speed (lowest {clocks.Min():0}%)");

        // Wrong answers outrank throttling: errors return Problem before the clock check is
        // reached.
        if (errors > 0)
        {
            return Make(stage, CheckStatus.Problem, $"{errors:N0} calculation errors under load",
                "The processor gave wrong answers while working hard. That points to overheating, an "
                + "unstable overclock, a weak power supply or a failing CPU.", details);
        }

        // Needs at least five clock readings and averages only the later half. Example: with 15
        // readings, Skip(7) averages the last 8. If their mean is below 55% of rated speed, the
        // stage reports throttling.
        if (clocks.Count >= 5 && clocks.Skip(clocks.Count / 2).Average() < 55)
        {
            return Make(stage, CheckStatus.Warning, "Slows down under load",
                "The processor stayed stable but slowed itself right down while working hard (throttling). "
                + "Usually heat — dust in the fans or old thermal paste — or a power-saving setting.", details);
        }

        return Make(stage, CheckStatus.Good, "Stable at full load",
            "Every core ran at 100% with no calculation errors.", details);
    }

    /// <summary>
    /// The hottest each part got during the test, listed in the order of <see cref="SensorKind"/>.
    /// </summary>
    private static CheckResult TestTemperatures(Stage stage, TemperatureLog temperatures)
    {
        // Null when the processor stage never got its resting reading. The lines below then show
        // peaks only.
        TemperatureSnapshot? idle = temperatures.Idle;
        // The log is empty when no sensor ever reported, including when the processor stage failed
        // or was not reached. The resting snapshot's notes, if any, become the details.
        if (temperatures.Peak.Count == 0)
        {
            return Make(stage, CheckStatus.Unknown, "No temperature sensors available",
                "This PC doesn't share its temperatures with Windows without an extra driver.", idle?.Notes);
        }

        var details = new List<string>();
        // Sorted by Kind so the list follows SensorKind's order, not the order in which sensors
        // were first seen.
        foreach (TemperatureSensor peak in temperatures.Peak.Values.OrderBy(s => s.Kind))
        {
            // Matches the resting reading by sensor Id. A sensor missing at rest shows only its
            // peak.
            TemperatureSensor? before = idle?.Sensors.FirstOrDefault(s => s.Id == peak.Id);
            details.Add($"{peak.Name}: {(before is null ? "" : $"{before.Celsius:0} °C at rest, ")}"
                        + $"{peak.Celsius:0} °C peak — {peak.StatusWord}");
        }

        // Ranks each sensor's status 2, 1 or 0 and keeps the highest. Any status other than
        // Problem or Warning counts as normal.
        int worst = temperatures.Peak.Values.Max(s => s.Status switch
        {
            CheckStatus.Problem => 2,
            CheckStatus.Warning => 1,
            _ => 0
        });

        return worst switch
        {
            2 => Make(stage, CheckStatus.Problem, "Running hot",
                "A part got hot enough under load to slow down or shorten its life. Cleaning the fans "
                + "and vents usually fixes it — we can do that for you.", details),
            1 => Make(stage, CheckStatus.Warning, "Running warm",
                "Temperatures are on the high side under load. Make sure vents aren't blocked and fans aren't clogged with dust.",
                details),
            _ => Make(stage, CheckStatus.Good, "Temperatures normal",
                "Everything stayed at a comfortable temperature, even under full load.", details)
        };
    }

    /// <summary>Tests up to 2 GB of the free memory for one pass.</summary>
    private static CheckResult TestMemory(Stage stage, Action<double, string> report, CancellationToken token)
    {
        // Used only for the free and installed figures shown in the details.
        MemoryStatus status = SystemProbes.ReadMemoryStatus();
        // Asks MemoryTester for a test size capped at 2 GB, and that size is then tested exactly.
        long bytes = MemoryTester.SuggestedBytes(2L * 1024 * 1024 * 1024);
        // Below 256 MB nothing is tested. The stage reports Unknown, with the free and installed
        // amounts as its only detail.
        if (bytes < 256L * 1024 * 1024)
        {
            return Make(stage, CheckStatus.Unknown, "Not enough free memory to test",
                "Close some programs and run the test again, or use PC Info → RAM test.",
                new[] { $"{SystemProbes.FormatBytes(status.AvailableBytes)} free of {SystemProbes.FormatBytes(status.TotalBytes)}" });
        }

        // One pass without large steps. SyncProgress calls report directly on the tester's thread,
        // turning its 0–100 percent into the 0–1 fraction Run expects.
        MemoryTestResult result = MemoryTester.Run(bytes, passes: 1, thorough: false,
            progress: new SyncProgress<MemoryTestProgress>(p =>
                report(p.Percent / 100, $"{p.Step} — {SystemProbes.FormatBytes(bytes)}")),
            token: token);

        // If the tester returned normally after a cancel, this raises the cancellation Run
        // handles, so a partial pass is never reported as clean.
        token.ThrowIfCancellationRequested();

        var details = new List<string>
        {
            $"Tested {SystemProbes.FormatBytes(result.TestedBytes)} of {SystemProbes.FormatBytes(status.TotalBytes)} installed "
              + $"(the free part), in {Math.Max(1, (int)Math.Round(result.Duration.TotalSeconds))} s",
            $"For the most thorough check, run the full test under PC Info > RAM test."
        };
        // At most three error lines are listed, followed by the tester's notes.
        details.AddRange(result.ErrorDetails.Take(3));
        details.AddRange(result.Notes);

        // Any nonzero error count is a Problem; memory has no Warning level.
        return result.Errors > 0
            ? Make(stage, CheckStatus.Problem, $"{result.Errors:N0} memory errors",
                "Some memory gave back different data than was written. Faulty RAM causes crashes, "
                + "freezes and damaged files — it should be replaced.", details)
            : Make(stage, CheckStatus.Good, "No errors found",
                "Every block of memory tested returned exactly what was written.", details);
    }

    /// <summary>The drives' own SMART reading of their condition; the verdict follows the worst drive.</summary>
    private static CheckResult TestDiskHealth(Stage stage)
    {
        DiskHealthReport report = DiskHealthReader.Read();
        // No disks at all gives Unknown, with the reader's notes as details.
        if (report.Disks.Count == 0)
            return Make(stage, CheckStatus.Unknown, "No disk data", "Disk health information was not available.", report.Notes);

        // Health, temperature and bad-sector parts are appended only when present, and bad sectors
        // only when there are more than zero.
        var details = report.Disks.Select(d =>
            $"{d.Model} ({d.Type}): {d.StatusText}"
            + (d.HealthPercent is { } h ? $", health {h}%" : "")
            + (d.TemperatureC is { } t ? $", {t} °C" : "")
            + (d.BadSectors is > 0 ? $", {d.BadSectors} bad sectors" : ""))
            .Concat(report.Notes).ToList();

        // Ranks Problem 3, Warning 2, Good 1 and anything else 0, then takes the highest. One
        // healthy drive among drives with no known status therefore yields "Disks look healthy";
        // Unknown remains only when no drive reported a known status.
        int worst = report.Disks.Max(d => d.Status switch
        {
            CheckStatus.Problem => 3, CheckStatus.Warning => 2, CheckStatus.Good => 1, _ => 0
        });

        return worst switch
        {
            3 => Make(stage, CheckStatus.Problem, "A disk may be failing",
                "At least one drive reports serious wear or errors. Back up your files now.", details),
            2 => Make(stage, CheckStatus.Warning, "A disk needs watching",
                "A drive shows early warning signs. Make sure your backup is current.", details),
            1 => Make(stage, CheckStatus.Good, "Disks look healthy",
                "All drives report healthy status.", details),
            _ => Make(stage, CheckStatus.Unknown, "Status unknown",
                "Drives did not report their health.", details)
        };
    }

    /// <summary>How fast the Windows drive writes and reads, compared with what a drive of its type should manage.</summary>
    private static CheckResult TestSpeed(Stage stage, Action<double, string> report, CancellationToken token)
    {
        // Only the first drive flagged as the system drive is tested.
        SpeedTestDrive? drive = DiskSpeedTest.ListDrives().FirstOrDefault(d => d.IsSystem);
        if (drive is null)
            return Make(stage, CheckStatus.Unknown, "System drive not found", "The Windows drive could not be tested.");

        // Runs with a 256 MB size and secondsPerTest of 2.5. Progress is forwarded the same way as in
        // the memory test.
        SpeedTestResult result = DiskSpeedTest.Run(drive, 256L * 1024 * 1024, secondsPerTest: 2.5,
            progress: new SyncProgress<SpeedTestProgress>(p => report(p.Percent / 100, p.Step)),
            token: token);

        // Same reason as in the memory test: a cancelled run must not be scored.
        token.ThrowIfCancellationRequested();

        // A reported error ends the stage as Unknown, with the error text as the explanation.
        if (result.Error is not null)
            return Make(stage, CheckStatus.Unknown, "Speed test didn't run", result.Error);

        var details = result.Results.Select(r =>
            $"{r.Name}: {r.MegabytesPerSecond:N1} MB/s — {r.Verdict} (typical {r.NormalLow:0.#}–{r.NormalHigh:0.#} MB/s for {result.Category})")
            .ToList();
        // The drive line goes first, with the trailing backslash removed, so "C:\" shows as "C:".
        details.Insert(0, $"{drive.Root.TrimEnd('\\')} — {drive.Kind}");

        // The verdict follows the speed test's own status; anything other than Problem or Warning
        // reports as Good.
        return result.Status switch
        {
            CheckStatus.Problem => Make(stage, CheckStatus.Problem, "Much slower than it should be",
                "The Windows drive is far slower than normal for its type. That makes the whole PC feel "
                + "slow — it may be failing, nearly full, or set up wrong.", details),
            CheckStatus.Warning => Make(stage, CheckStatus.Warning, "A bit slower than usual",
                "The Windows drive is slower than typical for its type. Background activity during the "
                + "test can also cause this.", details),
            _ => Make(stage, CheckStatus.Good, "Normal speed",
                "The Windows drive is as fast as it should be for its type.", details)
        };
    }

    /// <summary>The graphics adapters Windows sees, their drivers, their resolution, and their temperature under load.</summary>
    private static CheckResult TestGraphics(Stage stage, TemperatureLog temperatures)
    {
        // Query rather than TryQuery, so a WMI failure throws and Run records this stage as
        // Unknown.
        var gpus = Wmi.Query("SELECT Name, Status, ConfigManagerErrorCode, DriverVersion, DriverDate, "
                           + "CurrentHorizontalResolution, CurrentVerticalResolution FROM Win32_VideoController");

        if (gpus.Count == 0)
            return Make(stage, CheckStatus.Unknown, "No graphics adapter found", "Windows didn't report a graphics adapter.");

        var details = new List<string>();
        // Starts as Good. Each branch below overwrites the status, summary and explanation, so
        // with several adapters the last match wins, except that the basic-driver branch leaves a
        // Problem in place and the old-driver branch applies only while nothing worse has been found.
        var worst = CheckStatus.Good;
        string summary = "Working normally";
        string explanation = "The graphics hardware and its driver are working.";

        foreach (var gpu in gpus)
        {
            string name = Wmi.Str(gpu, "Name");

            // WMI datetimes begin with yyyyMMdd, and only those first eight characters are parsed.
            // For example, "20210315000000.000000+000" gives 15 March 2021. Shorter or unparsable
            // values give null, which skips the age check.
            DateTime? driverDate =
                Wmi.Str(gpu, "DriverDate") is { Length: >= 8 } d
                && DateTime.TryParseExact(d[..8], "yyyyMMdd", null,
                    System.Globalization.DateTimeStyles.None, out DateTime parsed)
                    ? parsed : null;

            string line = $"{name}: driver {Wmi.Str(gpu, "DriverVersion")}" + (driverDate is { } dd ? $" ({dd:MMM yyyy})" : "");
            long? width = Wmi.Long(gpu, "CurrentHorizontalResolution");
            // Resolution is added only when the horizontal value is present and above zero.
            if (width is { } w && w > 0)
                line += $", {w}×{Wmi.Long(gpu, "CurrentVerticalResolution")}";

            // The peak reading of this adapter's own sensor, if one matches it.
            TemperatureSensor? temp = temperatures.Peak.Values.FirstOrDefault(s =>
                s.Kind == SensorKind.Gpu && name.Contains(s.Name, StringComparison.OrdinalIgnoreCase)
                || (s.Kind == SensorKind.Gpu && s.Name.Contains(name, StringComparison.OrdinalIgnoreCase)));
            // A temperature is appended only when a GPU sensor's name contains, or is contained
            // in, the adapter name, ignoring case.
            if (temp is not null)
                line += $", {temp.Celsius:0} °C";

            details.Add(line);

            // A missing error code is treated as 0, meaning no error.
            long code = Wmi.Long(gpu, "ConfigManagerErrorCode") ?? 0;
            bool usingBasicDriver = name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)
                                    || name.Contains("Basic Render", StringComparison.OrdinalIgnoreCase);

            // Checked first, so an adapter running the basic driver gets the driver advice even if
            // it also reports an error code.
            if (usingBasicDriver)
            {
                // A problem an earlier adapter reported stays the verdict.
                if (worst == CheckStatus.Problem) continue;
                worst = CheckStatus.Warning;
                summary = "No proper graphics driver";
                explanation = "Windows is using its basic display driver, so graphics are slow and the "
                              + "screen resolution may be wrong. Install the graphics driver from the PC "
                              + "or chip maker.";
            }
            else if (code != 0 || !Wmi.Str(gpu, "Status").Equals("OK", StringComparison.OrdinalIgnoreCase))
            {
                worst = CheckStatus.Problem;
                summary = "Graphics adapter has a problem";
                // DeviceProblems.Describe turns the error code into words for the message.
                explanation = $"{name} reports a problem ({DeviceProblems.Describe((int)code)}). "
                              + "Reinstalling the graphics driver usually fixes it.";
            }
            else if (driverDate is { } old && (DateTime.Now - old).TotalDays > 365 * 3 && worst == CheckStatus.Good)
            {
                // Older than 3 × 365 days counts as old, and only while the verdict is still Good.
                worst = CheckStatus.Warning;
                summary = "Graphics driver is old";
                explanation = "The graphics driver is more than three years old. A newer one from the "
                              + "PC or chip maker can fix glitches and crashes.";
            }
        }

        return Make(stage, worst, summary, explanation, details);
    }

    /// <summary>Whether the battery still holds most of its charge — <see cref="BatteryInfo.WearFraction"/> is how much less than new.</summary>
    private static CheckResult TestBattery(Stage stage)
    {
        // Null means no battery, which is reported as Skipped rather than as a fault.
        BatteryInfo? battery = HardwareInfo.ReadBattery();
        if (battery is null)
            return Make(stage, CheckStatus.Skipped, "No battery",
                "This looks like a desktop PC, so there's no battery to test.");

        // WearFraction is measured against the design capacity, so without a positive design
        // capacity the wear can't be judged.
        if (battery.DesignCapacity <= 0)
            return Make(stage, CheckStatus.Unknown, "Wear not reported", "The battery didn't report its original capacity.");

        // Capacities are divided by 1000 for display in Wh, so 45000 shows as 45.0 Wh.
        var details = new List<string>
        {
            $"Holds {battery.FullChargeCapacity / 1000.0:0.0} Wh of its original {battery.DesignCapacity / 1000.0:0.0} Wh ({battery.WearFraction:P0} wear)"
        };
        if (battery.ChargePercent is { } charge)
            details.Add($"Charged to {charge}% right now");

        // Above 0.40 is a Problem, above 0.20 up to 0.40 a Warning, and anything else Good.
        // Example: 0.25 gives Warning, "25% worn"; exactly 0.40 is still a Warning.
        return battery.WearFraction switch
        {
            > 0.40 => Make(stage, CheckStatus.Problem, $"{battery.WearFraction:P0} worn",
                "The battery has lost a lot of capacity. A replacement brings back proper unplugged run time.", details),
            > 0.20 => Make(stage, CheckStatus.Warning, $"{battery.WearFraction:P0} worn",
                "The battery is aging normally but holds noticeably less charge than new.", details),
            _ => Make(stage, CheckStatus.Good, $"{battery.WearFraction:P0} worn",
                "The battery is in good shape.", details)
        };
    }

    /// <summary>Anything Device Manager would flag (<see cref="DeviceProblems"/>); devices turned off on purpose are listed but not counted as faults.</summary>
    private static CheckResult TestDevices(Stage stage)
    {
        // Only devices reporting a nonzero error code are fetched; codes 24 and 45 are then
        // dropped entirely.
        var problems = Wmi.Query("SELECT Name, ConfigManagerErrorCode, PNPClass FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0")
            .Select(d => (Name: Wmi.Str(d, "Name"), Code: (int)(Wmi.Long(d, "ConfigManagerErrorCode") ?? 0)))
            .Where(d => d.Code != 24 && d.Code != 45) // not present, or a cable left unplugged
            .ToList();

        // Code 22 is treated as turned off: such devices are listed but never affect the verdict.
        var disabled = problems.Where(p => p.Code == 22).ToList();
        var faults = problems.Where(p => p.Code != 22).ToList();

        // A blank name shows as "Unknown device" for faults. The turned-off lines use the name as
        // it is.
        var details = faults.Select(p => $"{(p.Name.Length > 0 ? p.Name : "Unknown device")}: {DeviceProblems.Describe(p.Code)}")
            .ToList();
        details.AddRange(disabled.Select(p => $"{p.Name}: turned off in Device Manager"));

        // Device faults give a Warning at most, never a Problem.
        if (faults.Count > 0)
        {
            return Make(stage, CheckStatus.Warning,
                $"{faults.Count} device{(faults.Count == 1 ? "" : "s")} with problems",
                "Some hardware isn't working because of a missing or broken driver, or a hardware fault. "
                + "See the list, or open Device Manager under Repair → Drivers.", details);
        }

        // The explanation mentions turned-off devices only when there are some.
        return Make(stage, CheckStatus.Good, "All devices working",
            disabled.Count > 0
                ? "Every connected device has a working driver (some are turned off on purpose)."
                : "Every connected device has a working driver.", details);
    }

    /// <summary>One of the tests <see cref="Run"/> puts a PC through, and its
    /// share of the whole run when reporting progress.</summary>
    public sealed record Stage(string Id, string Title, PcPart Part, double Weight);

    /// <summary>
    /// Keeps, for every part, the hottest reading seen across all samples plus the
    /// readings taken at rest.
    /// </summary>
    private sealed class TemperatureLog
    {
        /// <summary>The hottest reading each part had during the test.</summary>
        public readonly Dictionary<string, TemperatureSensor> Peak = new();

        /// <summary>The readings taken before the test stressed the PC, for comparison.</summary>
        public TemperatureSnapshot? Idle;

        /// <summary>Folds a new set of readings into the running maxima.</summary>
        public void Add(TemperatureSnapshot snapshot)
        {
            // Called with the resting snapshot and then with every sample taken under load. An
            // empty snapshot leaves the peaks unchanged.
            foreach (var sensor in snapshot.Sensors)
            {
                // Replaces only on a strictly higher reading, so ties keep the earlier one. The
                // whole sensor is stored, so the name and status shown later come from the hottest
                // reading.
                if (!Peak.TryGetValue(sensor.Id, out var best) || sensor.Celsius > best.Celsius)
                    Peak[sensor.Id] = sensor;
            }
        }
    }
}
