/*
 * Runs a RAM pattern test on a page whose content ShowState always rebuilds from two fields:
 * cancel, which is non-null exactly while a run is active, and lastResult, the latest finished
 * run. RunAsync checks free memory and asks for confirmation. It then creates the token source,
 * redraws to show the Stop button and the progress card, runs MemoryTester on a worker thread
 * while feeding progress into one reused card, and redraws with the result. The Stop button only
 * signals the token; RunAsync's completion path disposes the source and resets the page.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>
/// RAM testing page. The test itself cannot run on memory Windows is using, so it
/// claims free memory, works through it with pattern tests, and gives it back afterwards.
/// Because parts of memory really are being used by the test, confirmation is required and the
/// PC stays usable (responses slow down) while it's running.
/// </summary>
internal sealed class MemoryTestView : CardStack
{
    /// <summary>
    /// Doubles as the running flag behind IsRunning and ShowState; it is created when a run starts
    /// and disposed and nulled in RunAsync's finally.
    /// </summary>
    private CancellationTokenSource? cancel;
    private MemoryTestResult? lastResult;
    /// <summary>
    /// A single instance is kept so progress updates reach the same control across every rebuild.
    /// </summary>
    private readonly TaskProgressCard progressCard = new("Testing memory");

    public MemoryTestView()
    {
        ShowState();
    }

    public bool IsRunning => cancel is not null;

    private void ShowState()
    {
        bool running = cancel is not null;
        var banner = new Banner(BannerKind.Info, Glyphs.Memory,
            "Test your RAM without restarting",
            "The test fills free memory with patterns (addresses, checkerboards, random data, moving inversions) and checks every bit comes back the same. Faulty RAM causes blue screens, freezes and damaged files.",
            "Quick test: 1 pass, 4 patterns. Full test: 3 passes, 7 patterns — the most thorough. Close other programs first so more memory can be tested.",
            "It runs inside Windows, so memory Windows is using right now can't be tested. For a check of every byte, Windows Memory Diagnostic (needs a restart) is also available.");
        // While a run is active only Stop is offered; RunAsync also returns early if cancel is
        // set.
        if (running)
        {
            banner.AddButton(ResultBlocks.Button("Stop test", ButtonKind.Accent, Glyphs.Back, () => cancel?.Cancel()));
        }
        else
        {
            banner.AddButton(ResultBlocks.Button("Start quick test", ButtonKind.Accent, Glyphs.Scan,
                () => _ = RunAsync(thorough: false)));
            banner.AddButton(ResultBlocks.Button("Start full test", ButtonKind.Standard, Glyphs.Memory,
                () => _ = RunAsync(thorough: true)));
            banner.AddButton(ResultBlocks.Button("Windows Memory Diagnostic", ButtonKind.Subtle, Glyphs.OpenExternal,
                () => ShellLauncher.Open("mdsched.exe")));
        }

        var blocks = new List<(Control, bool)> { (banner, false) };
        // The memory card is best effort: if a probe throws, the card is left out and the banner
        // still shows.
        try
        {
            var status = SystemProbes.ReadMemoryStatus();
            long suggested = MemoryTester.SuggestedBytes();
            var card = new InfoCard("Your memory", Glyphs.Memory);
            card.Rows.Add(new InfoRow("Installed", SystemProbes.FormatBytes(status.TotalBytes)));
            card.Rows.Add(new InfoRow("Free right now", SystemProbes.FormatBytes(status.AvailableBytes)));
            card.Rows.Add(new InfoRow("Can be tested now",
                suggested > 0 ? SystemProbes.FormatBytes(suggested) : "Too little free memory — close some programs",
                suggested > 0 ? Tone.Accent : Tone.Caution));
            // Both values guard against a zero total. The percent uses integer math and truncates:
            // 3 GiB testable of 16 GiB gives 300 / 16 = 18, not 18.75.
            card.Bar = new UsageBar(status.TotalBytes > 0 ? (double)suggested / status.TotalBytes : 0,
                Tone.Accent, $"{(status.TotalBytes > 0 ? suggested * 100 / status.TotalBytes : 0)}% of installed memory can be tested at the moment");
            blocks.Add((card, false));
        }
        catch { }

        if (running) blocks.Add((progressCard, false));

        if (lastResult is { } result)
            blocks.Add((ResultCard(result), false));

        SetBlocks(blocks, progressCard);
    }

    private static InfoCard ResultCard(MemoryTestResult result)
    {
        // Errors outrank cancellation, so a stopped run that found errors still shows danger; the
        // title follows the same order.
        var tone = result.Errors > 0 ? Tone.Danger : result.Cancelled ? Tone.Caution : Tone.Good;
        var card = new InfoCard(result.Errors > 0 ? $"{result.Errors:N0} memory errors found" : result.Cancelled ? "Test stopped" : "No memory errors found",
            result.Errors > 0 ? Glyphs.Warning : Glyphs.Completed) { GlyphTone = tone };
        card.Rows.Add(new InfoRow("Memory tested", SystemProbes.FormatBytes(result.TestedBytes)));
        card.Rows.Add(new InfoRow("Passes", $"{result.PassesDone} of {result.Passes}"));
        card.Rows.Add(new InfoRow("Errors", result.Errors.ToString("N0"), result.Errors > 0 ? Tone.Danger : Tone.Good));
        card.Rows.Add(new InfoRow("Time", $"{result.Duration.TotalMinutes:0.0} minutes"));
        if (result.ErrorDetails.Count > 0) card.ListTitle = "First errors";
        // At most ten error details are listed, whatever the count.
        foreach (string detail in result.ErrorDetails.Take(10))
            card.ListItems.Add((detail, Tone.Danger));
        foreach (string note in result.Notes)
            card.ListItems.Add((note, Tone.Muted));
        card.Footnote = result.Errors > 0
            ? "Faulty RAM should be replaced. Brightdesk Repair can find the bad stick and replace it — call 555-010-0199."
            : "Every byte tested came back exactly as written.";
        return card;
    }

    private async Task RunAsync(bool thorough)
    {
        if (cancel is not null) return;
        long bytes = MemoryTester.SuggestedBytes();
        // Below 256 MiB of testable memory, the method shows a message and stops before asking for
        // confirmation.
        if (bytes < 256L * 1024 * 1024)
        {
            MessageBox.Show(FindForm(), "There isn't enough free memory to test right now. Close some programs and try again.",
                "RAM test", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        int passes = thorough ? 3 : 1;
        // Rough per-GB-per-pass estimate so the user knows what they're signing up for.
        int minutes = Math.Max(1, (int)Math.Ceiling(bytes / (1024.0 * 1024 * 1024) * (thorough ? 0.9 : 0.15)));
        var answer = MessageBox.Show(FindForm(),
            $"Test {SystemProbes.FormatBytes(bytes)} of memory with the {(thorough ? "full" : "quick")} test ({passes} pass{(passes == 1 ? "" : "es")})?\r\n\r\n" +
            $"It takes about {minutes} minute{(minutes == 1 ? "" : "s")}. The PC will be slow while it runs. Nothing is changed or saved — the memory is given back afterwards.\r\n\r\n" +
            "Save your work in other programs first.",
            "Start RAM test?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        if (answer != DialogResult.OK) return;

        // Set before ShowState so the rebuilt page shows Stop and the progress card.
        cancel = new CancellationTokenSource();
        progressCard.Set(0, "Claiming free memory…", "");
        ShowState();
        // Created on the UI thread, Progress captures its synchronization context, so the callback
        // updates the card on the UI thread even though reports come from the worker.
        var reporter = new Progress<MemoryTestProgress>(p =>
        {
            // A report for pass 0 still reads "Pass 1", and any error count switches the status
            // line to alert colour.
            progressCard.Set(p.Percent, $"Pass {Math.Max(1, p.Pass)} of {p.Passes}: {p.Step}",
                $"{p.Errors:N0} errors so far", p.Errors > 0);
        });
        try
        {
            // The token is copied into a local so the worker never reads the field that the
            // finally sets to null.
            var token = cancel.Token;
            lastResult = await Task.Run(() => MemoryTester.Run(bytes, passes, thorough, reporter, token));
        }
        catch (Exception ex)
        {
            // On failure no result is shown, so an earlier run's result isn't taken for this one's.
            lastResult = null;
            MessageBox.Show(FindForm(), "The RAM test could not run: " + ex.Message, "RAM test");
        }
        finally
        {
            // Runs on every path, so a failed or cancelled run still returns the page to its idle
            // state.
            cancel.Dispose();
            cancel = null;
        }
        // If the page was disposed while testing, no UI is touched.
        if (IsDisposed) return;
        ShowState();
        // The warning dialog appears only for runs that found errors, on top of the result card.
        if (lastResult is { Errors: > 0 } errResult)
        {
            MessageBox.Show(FindForm(),
                $"The RAM test found {errResult.Errors:N0} error(s). Faulty memory should be replaced.\r\n\r\nBrightdesk Repair can help — call 555-010-0199.",
                "Memory errors found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
