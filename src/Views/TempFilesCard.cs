/*
 * Shows a card summarising how much space each temporary-file location holds, with one button that
 * clears them all. The card keeps the location list it is given and sums every total from it on
 * demand: the header, the accessible name and the confirmation text. Clicking the button asks for
 * confirmation and disables the button. It then runs TempCleaner.Clean on a worker thread while
 * progress text replaces the footer note, reports the result and raises Cleaned. The card never
 * reloads its own figures.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>Frees useful space by deleting temporary files — always confirmed.</summary>
internal sealed class TempFilesCard : Control, IThemed
{
    private readonly List<TempLocation> locations;
    private readonly RoundedButton cleanButton;
    /// <summary>
    /// Progress text from the cleaner. While it is null the footer shows a default hint; once it is
    /// set, that text is drawn in the accent colour instead.
    /// </summary>
    private string? status;

    /// <summary>
    /// Raised after the result box is dismissed. It is not raised when the user declines or when
    /// the card was disposed while cleaning ran.
    /// </summary>
    public event Action? Cleaned;

    public TempFilesCard(List<TempLocation> locations)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        this.locations = locations;
        // A fixed allowance above the rows, 28 per location (the row step used in OnPaint) and an
        // allowance below for the button and note. Three locations give Theme.S(272).
        Height = Theme.S(96 + locations.Count * 28 + 92);

        // Enabled only for an administrator and only when some bytes are reported, so an empty
        // list (sum 0) leaves it disabled.
        cleanButton = new RoundedButton("Clear temporary files", ButtonKind.Accent, Glyphs.Broom) { Enabled = Elevation.IsAdministrator && locations.Sum(l => l.Bytes) > 0 };
        cleanButton.Click += async (_, _) => await CleanAsync();
        Controls.Add(cleanButton);

        AccessibleName = $"Temporary files: {SystemProbes.FormatBytes(locations.Sum(l => l.Bytes))} can be cleared";
    }

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();

        return palette.Surface;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);

        // Layout can run while the constructor is still executing, before cleanButton is assigned,
        // for example when Height is set.
        if (cleanButton is null)
        {
            return;
        }

        var padding = Theme.S(18);
        // Keeps an S(22) strip under the button for the note line drawn in OnPaint.
        cleanButton.Location = new Point(padding, Height - padding - cleanButton.Height - Theme.S(22));
    }

    private async Task CleanAsync()
    {
        var freeing = locations.Sum(l => l.Bytes);
        var files = locations.Sum(l => l.Files);

        // Declining returns before any state changes, so the button and note stay as they were.
        if (!Ui.Confirm.Risky(FindForm(),
            "Clear temporary files?",
            $"This permanently deletes {files:N0} temporary files ({SystemProbes.FormatBytes(freeing)}) — leftovers from Windows, installers and programs. Files from the last 24 hours and anything in use are skipped, so nothing you're working on is affected. Deleted temporary files can't be brought back.",
            "Delete them"))
        {
            return;
        }

        cleanButton.Enabled = false;
        cleanButton.Text = "Clearing…";
        status = "Clearing temporary files…";
        Invalidate();

        // Progress<T> captures the UI synchronization context here. Each report therefore sets
        // status and repaints on the UI thread even though Clean runs on a worker.
        var progress = new Progress<string>(text => { status = text; Invalidate(); });
        var result = await Task.Run(() => TempCleaner.Clean(progress));

        // The page may have been closed while cleaning ran, so nothing is shown or raised on a
        // disposed card.
        if (IsDisposed)
        {
            return;
        }

        MessageBox.Show(FindForm(), $"Done — freed {SystemProbes.FormatBytes(result.FreedBytes)}.\r\n\r\n{result.Deleted:N0} file(s) deleted.{(result.Skipped > 0 ? $" {result.Skipped:N0} were in use or protected and were left alone." : "")}", "Temporary files cleared", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Cleaned?.Invoke();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var palette = Theme.Current;
        var g = e.Graphics;
        g.Clear(BackColor);
        Theme.Prepare(g);

        Theme.FillRound(g, palette.Surface, palette.Border, Theme.Inner(this), Theme.S(8));

        var padding = Theme.S(18);
        var width = Width - padding * 2;
        var total = locations.Sum(l => l.Bytes);

        Theme.DrawText(g, Glyphs.Broom, Theme.Icon(13), new Rectangle(padding, padding, Theme.S(26), Theme.S(26)), palette.Accent, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
        Theme.DrawText(g, "Temporary files", Theme.Semibold(11.5f), new Rectangle(padding + Theme.S(32), padding, width - Theme.S(200), Theme.S(26)), palette.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        // Drawn across the full width but right-aligned. The title box above stops S(200) short,
        // so the two don't overlap.
        Theme.DrawText(g, $"{SystemProbes.FormatBytes(total)} can be freed", Theme.Semibold(11.5f), new Rectangle(padding, padding, width, Theme.S(26)), total > 0 ? palette.Accent : palette.SubText, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

        var y = padding + Theme.S(40);

        foreach (var location in locations)
        {
            Theme.DrawText(g, location.Name, Theme.Ui(10f), new Rectangle(padding, y, Theme.S(220), Theme.S(26)), palette.SubText, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            Theme.DrawText(g, $"{SystemProbes.FormatBytes(location.Bytes)} in {location.Files:N0} files", Theme.Ui(10f), new Rectangle(padding + Theme.S(220), y, Theme.S(220), Theme.S(26)), palette.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            Theme.DrawText(g, location.Folder, Theme.Ui(9f), new Rectangle(padding + Theme.S(440), y, width - Theme.S(440), Theme.S(26)), palette.SubText, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            y += Theme.S(28);
        }

        // Progress text wins. Otherwise the hint depends on elevation first, then on whether
        // anything is left to clear.
        var note = status ?? (Elevation.IsAdministrator
            ? (total > 0 ? "Files from the last 24 hours and files in use are skipped." : "Nothing to clear right now.")
            : "Restart as administrator to clear these.");
        Theme.DrawText(g, note, Theme.Ui(9f), new Rectangle(padding, Height - padding - Theme.S(18), width, Theme.S(18)), status is null ? palette.SubText : palette.Accent, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
