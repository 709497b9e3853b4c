/*
 * Turns a checkup report into an ordered list of (control, grow) blocks for a results page, with
 * every button routed through an AppCommands object from the caller. The order is the optional
 * score header, then an issues or success banner carrying the same five buttons, then one tile per
 * result that wasn't skipped, then a backup card when the report has one. Only result tiles are
 * marked to grow. ScoreHeader pairs a score ring with a mascot bubble whose wording depends on the
 * issue count.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>
/// The actions every results screen wires its buttons to.
/// </summary>
internal sealed class AppCommands
{
    /// <summary>
    /// Every member is required, so an AppCommands can't be built without an action for each
    /// button.
    /// </summary>
    public required Action CallUs { get; init; }
    public required Action Book { get; init; }
    public required Action StartCheckup { get; init; }
    public required Action QuickScan { get; init; }
    public required Action HardwareTest { get; init; }
    public required Action ShowHardwareResults { get; init; }
    public required Action GoHome { get; init; }
    public required Action ExportPdf { get; init; }
    public required Action SaveText { get; init; }
    public required Action CopyReport { get; init; }
    public required Action ShowBlueScreens { get; init; }
    public required Action<CheckResult> ShowDetails { get; init; }
}

/// <summary>
/// Builds the blocks that make up a results page.
/// </summary>
internal static class ResultBlocks
{
    /// <summary>
    /// The score (optional), the issues banner with its service actions, a tile per result
    /// that wasn't skipped, and the backup recommendation when there is one.
    /// </summary>
    public static List<(Control Control, bool Grow)> Build(
        CheckupReport report, AppCommands commands, bool includeScore = false)
    {
        var blocks = new List<(Control, bool)>();

        if (includeScore)
        {
            blocks.Add((new ScoreHeader(report), false));
        }

        // The issues are materialised once, so the count test and the index-based bullet wiring
        // see the same snapshot.
        var issues = report.Issues.ToList();

        var issuesBanner = issues.Count > 0
            ? IssuesBanner(issues, commands)
            : new Banner(BannerKind.Success, Glyphs.Completed,
                "No major issues found",
                [
                    "Everything we checked looks healthy.",
                    "Something still not right? Brightline Tech Help can help — call 555-010-0199.",
                ]);
        // The call button is the accent button only when issues were found, and standard on the
        // success banner.
        issuesBanner.AddButton(Button(
            "Call us 555-010-0199", issues.Count > 0 ? ButtonKind.Accent : ButtonKind.Standard,
            Glyphs.Phone, commands.CallUs));
        issuesBanner.AddButton(Button("Book a technician", ButtonKind.Standard, Glyphs.Calendar, commands.Book));
        issuesBanner.AddButton(Button("Export PDF report", ButtonKind.Standard, Glyphs.Pdf, commands.ExportPdf));
        issuesBanner.AddButton(Button("Save as text", ButtonKind.Subtle, Glyphs.Save, commands.SaveText));
        issuesBanner.AddButton(Button("Copy report", ButtonKind.Subtle, Glyphs.Copy, commands.CopyReport));
        blocks.Add((issuesBanner, false));

        // Only Warning and Problem tiles get a click action that opens details; other statuses pass
        // null.
        blocks.AddRange(report.Results
            .Where(r => r.Status != CheckStatus.Skipped)
            .Select(r => ((Control)new ResultTile(r, r.Status is CheckStatus.Warning or CheckStatus.Problem
                ? () => commands.ShowDetails(r) : null), true)));

        if (report.Backup is { } backup)
        {
            var card = new InfoCard("Backup recommendation", Glyphs.Backup)
            {
                GlyphTone = Tone.Accent,
            };

            // Files uses N0, so 12345 files shows as "12,345" in an English culture; Partial adds
            // "at least" before the size.
            card.Rows.Add(new InfoRow("Personal files",
                $"{(backup.Partial ? "at least " : "")}{SystemProbes.FormatBytes(backup.Bytes)} in {backup.Files:N0} files",
                Tone.Normal));
            card.Rows.Add(new InfoRow("Suggested drive", backup.SuggestedDrive + " or larger",
                Tone.Accent));

            // Folders with zero size are dropped, and at most the first six remaining ones are
            // listed, in the order the report gives; nothing is sorted here.
            foreach (var (folder, size) in backup.Folders.Where(f => f.Bytes > 0).Take(6))
            {
                card.Rows.Add(new InfoRow(folder, SystemProbes.FormatBytes(size), Tone.Muted));
            }

            card.Footnote = "Keep one copy on an external drive and one online. We can set this up for you.";
            blocks.Add((card, false));
        }

        return blocks;
    }

    private static Banner IssuesBanner(List<CheckResult> issues, AppCommands commands)
    {
        var banner = new Banner(
            BannerKind.Warning,
            Glyphs.Warning,
            "We found some issues. Brightline Tech Help can fix this for you — call 555-010-0199.",
            issues.Select(i => i.Title + ": " + i.Summary));

        // Each bullet opens that item's full details.
        for (var i = 0; i < issues.Count; i++)
        {
            // A for loop has a single i for all its iterations, so each lambda captures its own
            // issue copy; capturing i would make every bullet use the last value of i.
            var issue = issues[i];
            banner.SetBulletAction(i, () => commands.ShowDetails(issue), "View details");
        }

        return banner;
    }

    /// <summary>A rounded button wired to a command, so call sites stay on one line.</summary>
    public static RoundedButton Button(string text, ButtonKind kind, string glyph, Action onClick)
    {
        var b = new RoundedButton(text, kind, glyph);
        b.Click += (_, _) => onClick();
        return b;
    }
}

/// <summary>
/// The score ring with the summary beside it — the top of the results screen.
/// </summary>
internal sealed class ScoreHeader : Panel
{
    public ScoreHeader(CheckupReport report)
    {
        Height = Theme.S(230);

        var ring = new ScoreRing { Rating = report.Rating };
        var issues = report.Issues.Count();

        var bubble = new MascotBubble
        {
            Heading = issues == 0 ? "Great news!" : $"I found {issues} thing{(issues == 1 ? "" : "s")} to look at",
            Message = issues == 0
                ? "Your PC passed the checkup. Keep Windows updated and keep a backup, and it should stay that way."
                : "Nothing has been changed on your PC. Brightline Tech Help can fix these for you — call 555-010-0199, or book a technician online.",
        };

        Controls.Add(ring);
        Controls.Add(bubble);

        Layout += (_, _) =>
        {
            // The ring is a square of the smaller of Height and S(220), centred vertically; at the
            // fixed Height S(230) it is S(220) with S(5) above. The bubble starts S(24) past the
            // ring and is never narrower than S(200), even if that runs past the edge.
            var ringSize = Math.Min(Height, Theme.S(220));
            ring.Bounds = new(0, (Height - ringSize) / 2, ringSize, ringSize);

            bubble.MascotWidth = Theme.S(150);
            bubble.Bounds = new(ring.Right + Theme.S(24), 0,
                Math.Max(Theme.S(200), Width - ring.Right - Theme.S(24)), Height);
        };

        // Rating is set up front, but Score is assigned only once the window handle exists, and
        // again each time the handle is recreated.
        HandleCreated += (_, _) => ring.Score = report.Score;
    }
}
