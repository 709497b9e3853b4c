/*
 * Shows a backup intro and, on request, an estimate of personal-file size; every change of state
 * rebuilds the whole page through ShowIntro. The estimating flag is shared state: it sets the
 * button label, adds the loader and blocks a second scan. EstimateAsync sets the flag and redraws,
 * then scans on a worker with a 60-second limit, and finally redraws with the result.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>
/// The Backup page. Real backup/restore is a future feature; what's honest and useful now is a
/// look at what a backup needs: an estimate of personal file size and a suggested drive.
/// </summary>
internal sealed class BackupView : CardStack
{
    private readonly AppCommands commands;
    /// <summary>
    /// ShowIntro reads this flag to choose the label and the loader, so it must be set before each
    /// ShowIntro call.
    /// </summary>
    private bool estimating;

    public BackupView(AppCommands commands)
    {
        this.commands = commands;
        ShowIntro(null);
    }

    private void ShowIntro(BackupEstimate? estimate)
    {
        var intro = new Banner(BannerKind.Info, Glyphs.Backup, "Protect your files with a backup",
            "Drives fail without warning. A backup on an external drive (and an online copy of the most important files) keeps your photos and documents safe.",
            "Automatic full, selective and scheduled backups are coming in the Backup update. Need one set up now? We can do it for you.");
        intro.AddButton(ResultBlocks.Button(estimating ? "Estimating…" : "Estimate my backup size",
            ButtonKind.Accent, Glyphs.Scan, () => _ = EstimateAsync()));
        intro.AddButton(ResultBlocks.Button("Call us 555-010-0199", ButtonKind.Standard, Glyphs.Phone, commands.CallUs));

        var blocks = new List<(Control, bool)> { (intro, false) };
        if (estimating) blocks.Add((new MascotLoader(LoadingKind.Searching, "Calculating backup size…"), false));

        if (estimate is not null)
        {
            var card = new InfoCard("Your backup size", Glyphs.Backup);
            // When the estimate is marked Partial, the size gets an "at least" prefix, so a value
            // of 12 GB reads "at least 12 GB".
            card.Rows.Add(new InfoRow("Personal files", (estimate.Partial ? "at least " : "") + SystemProbes.FormatBytes(estimate.Bytes), Tone.Normal));
            card.Rows.Add(new InfoRow("Files", $"{estimate.Files:N0}", Tone.Normal));
            card.Rows.Add(new InfoRow("Suggested drive", estimate.SuggestedDrive + " or larger", Tone.Accent));
            foreach (var (folder, size) in estimate.Folders)
                card.Rows.Add(new InfoRow(folder, SystemProbes.FormatBytes(size), Tone.Muted));
            card.Footnote = "Online-only OneDrive files are not counted (they're already in the cloud).";
            blocks.Add((card, false));
        }

        SetBlocks(blocks);
    }

    private async Task EstimateAsync()
    {
        // Drops repeat clicks while a scan is already running.
        if (estimating) return;
        estimating = true;
        // Redraws with no estimate so the label changes to "Estimating…" and the loader appears.
        ShowIntro(null);
        try
        {
            BackupEstimate? estimate = await Task.Run(() => SystemProbes.EstimateBackup(TimeSpan.FromSeconds(60)));
            // Cleared before the redraw so ShowIntro drops the loader and restores the label; the
            // finally also clears it if the scan throws.
            estimating = false;
            // Skips the redraw when the page was disposed during the scan.
            if (!IsDisposed) ShowIntro(estimate);
        }
        finally { estimating = false; }
    }
}
