/*
 * Home page that stacks the hero card, an optional hardware-test banner and the checkup result
 * blocks. ShowReport and ShowHardwareReport each store their result and call Rebuild, which
 * rebuilds the whole block list from both stored results, so showing one keeps the other. Scan
 * progress, busy state and motherboard highlights pass straight through to the hero card.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>Home: the mascot ring, the scan buttons, and the checkup results.</summary>
internal sealed class DashboardView : CardStack
{
    private readonly HeroCard hero;
    private readonly AppCommands commands;

    public DashboardView(AppCommands commands)
    {
        this.commands = commands;
        // The hero card is created before Rebuild because Rebuild puts it first; with no results
        // stored yet, the page holds only the hero.
        this.hero = new HeroCard(commands);
        Rebuild();
    }

    private CheckupReport? report;

    /// <summary>Refill the dashboard with this checkup's results.</summary>
    public void ShowReport(CheckupReport checkup)
    {
        report = checkup;
        Rebuild();
    }

    private HardwareTestReport? hardware;

    /// <summary>Show a completed full hardware test here, where the user is looking.</summary>
    public void ShowHardwareReport(HardwareTestReport test)
    {
        hardware = test;
        Rebuild();
    }

    private void Rebuild()
    {
        hero.SetReport(report);
        // The same hero is reused on every rebuild and only refreshed from the current report, so
        // it keeps its state between rebuilds.
        var blocks = new List<(Control block, bool grow)> { (hero, false) };

        if (hardware is not null)
        {
            // One issue gives "1 thing to look at" and three give "3 things". With none, the
            // banner is a success and the list after the run time is empty.
            int issues = hardware.Issues.Count();
            var banner = new Banner(issues > 0 ? BannerKind.Warning : BannerKind.Success, Glyphs.Processor,
                issues > 0
                    ? $"Full hardware test: {issues} thing{(issues == 1 ? "" : "s")} to look at"
                    : "Full hardware test: all hardware passed",
                $"Ran {hardware.CreatedAt:MMMM d 'at' h:mm tt}. " +
                string.Join(" • ", hardware.Issues.Select(i => i.Title + ": " + i.Summary)));
            banner.AddButton(ResultBlocks.Button("View results", ButtonKind.Standard, Glyphs.Checklist,
                commands.ShowHardwareResults));
            // Export PDF is offered here only while no checkup report is stored.
            if (report is null)
            {
                banner.AddButton(ResultBlocks.Button("Export PDF report", ButtonKind.Standard, Glyphs.Pdf,
                    commands.ExportPdf));
            }
            blocks.Add((banner, false));
        }

        if (report is not null)
        {
            blocks.AddRange(ResultBlocks.Build(report, commands));
        }

        SetBlocks(blocks, hero);
    }

    /// <summary>Show local progress while a scan is running.</summary>
    public void ShowProgress(string text, int step, int total)
    {
        hero.ShowProgress(text, step, total);
    }

    /// <summary>Lock the action buttons while a scan is running.</summary>
    public void SetBusy(bool busy)
    {
        hero.SetBusy(busy);
    }

    /// <summary>Light up this part's spot on the motherboard.</summary>
    public void ShowChecking(PcPart part) => hero.Board.SetChecking(part);

    /// <summary>Colour this part's spot by how the check went.</summary>
    public void ShowResult(PcPart part, CheckStatus status) => hero.Board.SetResult(part, status);
}
