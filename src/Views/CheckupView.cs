/*
 * Runs the checkup one check at a time. BeginAsync resets the shared state, and each Next click
 * runs the next entry of CheckupEngine.Checks on a worker thread. Each check is shown first as
 * checking and then with its result, in a StepCard, the machine illustration and the progress
 * line. Results are kept in run order, and one CheckContext goes to every check and to the final
 * report. After the last check, Finish builds the report, swaps the step panel for the results
 * stack and raises Completed, while a generation counter drops results from checks that end after
 * a restart or stop.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>
/// The walk-through: each part of the computer gets its own page, watched in a picture of
/// the machine itself, with an explanation beside it.
/// </summary>
internal sealed class CheckupView : UserControl
{
    private readonly AppCommands commands;

    public event Action<CheckupReport>? Completed;

    private readonly Panel stepPanel = new() { Dock = DockStyle.Fill };
    private readonly CardStack resultsStack = new() { Visible = false };

    private readonly Label stepLabel = new() { AutoSize = true, Font = Theme.Semibold(10.5f), Tag = "accent" };
    private readonly ProgressLine progress = new();
    private readonly MotherboardIllustration illustration = new();
    private readonly StepCard card = new();
    private readonly MascotBubble tip = new() { MascotWidth = Theme.S(96) };
    private readonly RoundedButton nextButton = new("Next", ButtonKind.Accent, Glyphs.Next) { Large = true };
    private readonly RoundedButton stopButton = new("Stop checkup", ButtonKind.Subtle, Glyphs.Back);
    private readonly CardPanel illustrationCard = new() { Inset = Theme.S(12) };

    /// <summary>
    /// One context is shared by all checks of a run and handed to BuildReport at the end, so a new
    /// run replaces it.
    /// </summary>
    private CheckContext context = new();
    private List<CheckResult> results = new();
    private int index = -1;
    /// <summary>
    /// True from the start of a check until its result is shown, so Next clicks during a check do
    /// nothing.
    /// </summary>
    private bool running;
    /// <summary>Bumped every time the walk restarts or stops, so a check still running in the
    /// background can't put its finished page back onscreen.</summary>
    private int generation;

    public bool IsRunning => running;

    public CheckupView(AppCommands commands)
    {
        this.commands = commands;
        Dock = DockStyle.Fill;

        illustration.Dock = DockStyle.Fill;
        illustrationCard.Controls.Add(illustration);

        stepPanel.Controls.AddRange(new Control[] { stepLabel, progress, illustrationCard, card, tip, nextButton, stopButton });
        stepPanel.Layout += (_, _) => LayoutStep();
        CopySupport.Enhance(card);

        Controls.Add(stepPanel);
        Controls.Add(resultsStack);

        nextButton.Click += async (_, _) => await NextAsync();
        // Stopping only bumps generation and leaves; a check still running finishes in the
        // background and its result is discarded.
        stopButton.Click += (_, _) =>
        {
            generation++;
            commands.GoHome();
        };
    }

    public async Task BeginAsync()
    {
        generation++;
        // Cleared here because a run stopped mid-check never reaches the line that clears running.
        running = false;
        context = new CheckContext();
        results = new List<CheckResult>();
        index = -1;
        illustration.Reset();

        resultsStack.Visible = false;
        stepPanel.Visible = true;
        await NextAsync();
    }

    private async Task NextAsync()
    {
        if (running) return;

        // With five checks, the fifth runs at index 4; the next click finds index + 1 equal to 5
        // and finishes instead of running a check.
        if (index + 1 >= CheckupEngine.Checks.Count)
        {
            Finish();
            return;
        }

        index++;
        CheckDefinition check = CheckupEngine.Checks[index];
        // Captured before the await and compared after it, so a restart or stop in between
        // discards this result.
        int myGeneration = generation;
        running = true;
        nextButton.Enabled = false;

        stepLabel.Text = $"Step {index + 1} of {CheckupEngine.Checks.Count}";
        progress.Maximum = CheckupEngine.Checks.Count;
        // Progress shows index checks done while this one runs and index + 1 once it finishes, so
        // step 1 of 5 moves it from 0 to 1.
        progress.Value = index;

        card.Show(check, null);
        tip.Heading = "Tip";
        tip.Message = check.Tip;
        illustration.SetChecking(check.Part);
        nextButton.Text = index + 1 == CheckupEngine.Checks.Count ? "See my results" : "Next";
        LayoutStep();

        var started = DateTime.Now;
        CheckResult result = await Task.Run(() => CheckupEngine.Run(check, context));

        // Let the "checking" view breathe, so it doesn't flash past.
        TimeSpan wait = TimeSpan.FromMilliseconds(700) - (DateTime.Now - started);
        if (wait > TimeSpan.Zero) await Task.Delay(wait);

        // When this returns early, running stays true until BeginAsync resets it.
        if (IsDisposed || myGeneration != generation) return;

        results.Add(result);
        card.Show(check, result);
        illustration.SetResult(check.Part, result.Status);
        progress.Value = index + 1;

        running = false;
        nextButton.Enabled = true;
        nextButton.Focus();
    }

    private void Finish()
    {
        illustration.ClearHighlight();
        CheckupReport report = CheckupEngine.BuildReport(results, context);

        resultsStack.SetBlocks(ResultBlocks.Build(report, commands, includeScore: true), null);
        stepPanel.Visible = false;
        resultsStack.Visible = true;
        Completed?.Invoke(report);
    }

    private void LayoutStep()
    {
        int width = stepPanel.ClientSize.Width, height = stepPanel.ClientSize.Height;
        // Layout can run before the panel has a size; with no area there is nothing to place.
        if (width <= 0 || height <= 0) return;

        int pad = Theme.S(16);

        stepLabel.Location = new Point(0, 0);
        progress.Bounds = new Rectangle(stepLabel.Right + Theme.S(14), Theme.S(9),
            Math.Max(Theme.S(100), width - stepLabel.Right - Theme.S(14)), Theme.S(5));

        int top = Theme.S(34);
        int buttonRow = nextButton.Height;
        // rest is the height between the top row and the button row, minus pad, and is shared by
        // the illustration and by the card and tip beside it.
        int rest = height - top - buttonRow - pad;

        // The illustration gets a fixed share of the width so a half-finished machine reads
        // properly even while only the first step has run.
        int illustrationWidth = (int)(width * 0.44);
        illustrationCard.Bounds = new Rectangle(0, top, illustrationWidth, rest);

        // At a width of 1000 the illustration card takes 440, and the text column starts pad to
        // its right and runs to the edge.
        int textLeft = illustrationWidth + pad;
        int textWidth = width - textLeft;
        // The tip takes a third of rest, capped at Theme.S(150): with rest at 300 that is 100
        // unless the cap is lower. The card gets the remaining height minus a Theme.S(8) gap.
        int tipHeight = Math.Min(Theme.S(150), rest / 3);
        card.Bounds = new Rectangle(textLeft, top, textWidth, rest - tipHeight - Theme.S(8));
        tip.Bounds = new Rectangle(textLeft, card.Bottom + Theme.S(8), textWidth, tipHeight);

        int buttonY = height - buttonRow;
        nextButton.Location = new Point(width - nextButton.Width, buttonY);
        stopButton.Location = new Point(0, buttonY + (buttonRow - stopButton.Height) / 2);
    }
}

/// <summary>One explained part of the walk-through — title, what was found, and why it matters.</summary>
internal sealed class StepCard : Control, IThemed, ICopyText
{
    /// <summary>
    /// Both stay null until Show is first called; a set check with a null result means the check is
    /// still running.
    /// </summary>
    private CheckDefinition? check;
    private CheckResult? result;

    public StepCard()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
    }

    /// <summary>What to put on the clipboard: the step being checked and, once there is one, its
    /// result and the details behind it.</summary>
    public string CopyText
    {
        get
        {
            if (check is null) return "";
            if (result is null) return "Checking " + check.Title + "…";
            // Joins the title with its status, the summary, the explanation and one bulleted line
            // per detail, skipping blank pieces, so an empty summary leaves no empty line.
            return string.Join("\r\n", new[] { check.Title + ": " + Theme.StatusLabel(result.Status), result.Summary, result.Explanation }
                .Concat(result.Details.Select(d => "• " + d))
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }

    public void Show(CheckDefinition definition, CheckResult? checkResult)
    {
        check = definition;
        result = checkResult;
        AccessibleName = checkResult is null
            ? $"Checking {definition.Title}"
            : $"{definition.Title}: {Theme.StatusLabel(checkResult.Status)}. {checkResult.Summary}. {checkResult.Explanation}";
        Invalidate();
    }

    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();
        return parentBackground;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Palette p = Theme.Current;
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        Theme.Prepare(g);

        var status = result?.Status ?? CheckStatus.Unknown;
        // Before a result exists the accent bar uses the accent colour, and after it the status
        // colour; the pill shows Info while checking, although status defaults to Unknown.
        Color accent = result is null ? p.Accent : Theme.StatusColor(status, p);
        Theme.FillRound(g, p.Surface, p.Border, Theme.Inner(this), Theme.S(10));
        Theme.FillRound(g, accent, null, new RectangleF(Theme.S(1), Theme.S(18), Theme.S(4), Theme.S(40)), Theme.S(2));

        if (check is null) return;

        int pad = Theme.S(26);
        int w = Width - pad * 2;
        int y = Theme.S(20);

        TextFormatFlags singleLine = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;

        // The title stops CopySupport.CornerReserve short of the text width to keep that corner
        // free; CheckupView calls CopySupport.Enhance on this card.
        Theme.DrawText(g, check.Title, Theme.Display(17f), new Rectangle(pad, y, w - CopySupport.CornerReserve, Theme.S(36)), p.Text, singleLine);
        y += Theme.S(44);

        string statusText = result is null ? "Checking…" : Theme.StatusLabel(status);
        Theme.DrawPill(g, statusText, new Point(pad, y), result is null ? CheckStatus.Info : status, p);
        y += Theme.S(36);

        if (result is null)
        {
            Theme.DrawText(g, "Looking at this part of your PC. This only takes a moment…",
                Theme.Ui(11f), new Rectangle(pad, y, w, Theme.S(26)), p.SubText, singleLine);
            return;
        }

        TextFormatFlags wrap = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix;

        // Summary and explanation are measured at the text width first, so each is drawn in a box
        // exactly its wrapped height and y moves past it.
        int summaryH = Theme.MeasureWrappedHeight(result.Summary, Theme.Semibold(13f), w);
        TextRenderer.DrawText(g, result.Summary, Theme.Semibold(13f), new Rectangle(pad, y, w, summaryH), accent, wrap);
        y += summaryH + Theme.S(8);

        int explainH = Theme.MeasureWrappedHeight(result.Explanation, Theme.Ui(11f), w);
        TextRenderer.DrawText(g, result.Explanation, Theme.Ui(11f), new Rectangle(pad, y, w, explainH), p.Text, wrap);
        y += explainH + Theme.S(14);

        foreach (string line in result.Details)
        {
            // Details stop once y passes Theme.S(30) above the bottom; those not drawn still
            // appear in CopyText.
            if (y > Height - Theme.S(30)) break;
            int lineH = Theme.MeasureWrappedHeight(line, Theme.Ui(9.5f), w - Theme.S(16));
            using (var bullet = new SolidBrush(p.SubText))
            {
                g.FillEllipse(bullet, pad + Theme.S(2), y + Theme.S(7), Theme.S(5), Theme.S(5));
            }
            TextRenderer.DrawText(g, line, Theme.Ui(9.5f), new Rectangle(pad + Theme.S(14), y, w - Theme.S(16), lineH), p.SubText, wrap);
            y += lineH + Theme.S(4);
        }
    }
}
