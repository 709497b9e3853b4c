/*
 * The System repair page: one card per RepairCatalog action with what it does, how long it takes
 * and its warning. Running one asks first in the action's own words (Confirm.Risky), then offers a
 * restore point (Confirm.AskRestorePoint, which the setting can turn off) and creates it first when
 * asked. The steps then run one by one through RepairSession with a TaskProgressCard at the top of
 * the page, and afterwards a card shows each step's outcome and the action's after-note. Only one
 * repair runs at a time.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

internal sealed class RepairView : CardStack
{
    private readonly Banner intro;
    private readonly TaskProgressCard progress = new("Repair");
    private readonly List<RepairCard> cards;

    public RepairView()
    {
        intro = Elevation.IsAdministrator
            ? new Banner(BannerKind.Info, Glyphs.Repair, "Windows' own repair tools",
                ["Each repair is explained before it runs, and nothing starts until you say so.",
                 "Keep the PC plugged in while a repair runs."])
            : new Banner(BannerKind.Warning, Glyphs.Warning, "Restart as administrator to run repairs",
                ["Windows' repair tools only run with administrator rights."]);
        if (!Elevation.IsAdministrator)
            intro.AddButton(ResultBlocks.Button("Restart as administrator", ButtonKind.Accent, Glyphs.Defender,
                () => Elevation.RestartAsAdministrator(FindForm())));
        cards = [.. RepairCatalog.Actions.Select(a => new RepairCard(a, () => _ = RunAsync(a)))];
        Show();
    }

    /// <summary>The cards under whatever sits on top (the progress card or the last outcome).</summary>
    private void Show(Control? top = null)
    {
        var blocks = new List<(Control Control, bool Grow)> { (intro, false) };
        if (top is not null) blocks.Add((top, false));
        blocks.AddRange(cards.Select(c => ((Control)c, true)));
        SetBlocks(blocks, progress);
    }

    private async Task RunAsync(RepairAction action)
    {
        var owner = FindForm();
        if (RepairSession.Running)
        {
            MessageBox.Show(owner, "Another repair is still running. Wait for it to finish first.", "Repair in progress");
            return;
        }
        if (!Confirm.Risky(owner, action.Title, action.ConfirmText + (action.Warning is null ? "" : "\r\n\r\n" + action.Warning), "Run it"))
            return;
        var choice = Confirm.AskRestorePoint(owner, action.Title);
        if (choice == RestorePointChoice.Cancel)
            return;
        List<RepairStep> steps = [.. action.Steps];
        if (choice == RestorePointChoice.Create)
            steps.Insert(0, RepairSession.RestorePoint("Before " + action.Title));

        progress.Title = action.Title;
        progress.Set(0, $"Step 1 of {steps.Count}: {steps[0].Title}", "Starting…");
        cards.ForEach(c => c.Busy = true);
        Show(progress);
        // Each output line moves the bar to its step and shows the line as the status.
        var reporter = new Progress<(int Index, string Line)>(u =>
            progress.Set(100.0 * u.Index / steps.Count, $"Step {u.Index + 1} of {steps.Count}: {steps[u.Index].Title}", u.Line.Trim()));
        List<StepOutcome> outcomes;
        try
        {
            outcomes = await RepairSession.RunAsync(steps, reporter, CancellationToken.None);
        }
        finally
        {
            cards.ForEach(c => c.Busy = false);
        }
        if (IsDisposed) return;
        Show(Outcome(action, steps, outcomes));
    }

    private static InfoCard Outcome(RepairAction action, List<RepairStep> steps, List<StepOutcome> outcomes)
    {
        var worst = outcomes.Select(o => o.Status).DefaultIfEmpty(CheckStatus.Good).Max(s => s switch { CheckStatus.Problem => 2, CheckStatus.Warning => 1, _ => 0 });
        var card = new InfoCard($"{action.Title} — finished", worst == 0 ? Glyphs.Completed : Glyphs.Warning)
        {
            GlyphTone = worst switch { 2 => Tone.Danger, 1 => Tone.Caution, _ => Tone.Good },
            Footnote = action.AfterNote,
        };
        for (int i = 0; i < outcomes.Count; i++)
            card.ListItems.Add(($"{steps[i].Title}: {outcomes[i].Message}", outcomes[i].Status switch
            {
                CheckStatus.Good => Tone.Good,
                CheckStatus.Warning => Tone.Caution,
                CheckStatus.Problem => Tone.Danger,
                _ => Tone.Muted,
            }));
        return card;
    }
}

/// <summary>One guided fix: what it does, how long it takes, its warning and a Run button.</summary>
internal sealed class RepairCard : CardPanel, IHeightForWidth
{
    private readonly RepairAction action;
    private readonly RoundedButton run = new("Run", ButtonKind.Standard, "\uE768");

    public RepairCard(RepairAction action, Action onRun)
    {
        this.action = action;
        Title = action.Title;
        Glyph = action.Glyph;
        Inset = Theme.S(18);
        run.AccessibleName = "Run " + action.Title;
        run.Click += (_, _) => onRun();
        Controls.Add(run);
        AccessibleName = action.Title + ". " + action.Description;
    }

    /// <summary>While any repair runs, no card starts another.</summary>
    public bool Busy { set => run.Enabled = !value; }

    private int TextWidth(int width) => Math.Max(Theme.S(100), width - Theme.S(36));

    private int DescriptionHeight(int width) => Theme.MeasureWrappedHeight(action.Description, Theme.Ui(10f), TextWidth(width));

    private int WarningHeight(int width) =>
        action.Warning is null ? 0 : Theme.MeasureWrappedHeight(action.Warning, Theme.Ui(9.5f), TextWidth(width)) + Theme.S(6);

    public int PreferredHeightFor(int width) =>
        Theme.S(18 + 38) + DescriptionHeight(width) + Theme.S(28) + WarningHeight(width) + run.Height + Theme.S(30);

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        run.Location = new Point(Theme.S(18), Height - Theme.S(18) - run.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var p = Theme.Current;
        var g = e.Graphics;
        int pad = Theme.S(18), y = pad + Theme.S(38), width = TextWidth(Width);
        const TextFormatFlags wrap = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
        TextRenderer.DrawText(g, action.Description, Theme.Ui(10f), new Rectangle(pad, y, width, DescriptionHeight(Width)), p.Text, wrap);
        y += DescriptionHeight(Width) + Theme.S(4);
        Theme.DrawText(g, "Time needed: " + action.Duration, Theme.Ui(9.5f), new Rectangle(pad, y, width, Theme.S(22)), p.SubText,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        y += Theme.S(24);
        if (action.Warning is not null)
            TextRenderer.DrawText(g, action.Warning, Theme.Ui(9.5f), new Rectangle(pad, y, width, WarningHeight(Width)), Theme.ToneColor(Tone.Caution, p), wrap);
    }
}
