/*
 * Top card of the home page: the mascot bubble and score ring sit above a row of four scan
 * buttons, with a progress line and status text along the bottom. The buttons only forward clicks
 * to AppCommands; the owner then drives the card through SetReport, SetBusy and ShowProgress.
 * SetBusy swaps the ring for the motherboard picture and calls PerformLayout, because OnLayout
 * sizes the bubble against whichever of the two is visible and places the status text after the
 * progress line only while that line shows.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>Mascot plus health ring plus the scan actions.</summary>
internal sealed class HeroCard : CardPanel
{
    /// <summary>
    /// Long and short checkup labels; OnLayout falls back to the short one when the button row is
    /// too wide for the card.
    /// </summary>
    private const string CheckupLong = "Step-by-step Checkup (Recommended)";
    private const string CheckupShort = "Step-by-step Checkup";

    private readonly MascotBubble bubble = new MascotBubble();
    private readonly ScoreRing ring = new ScoreRing();
    private readonly RoundedButton checkupButton = new RoundedButton(CheckupLong, ButtonKind.Accent, Glyphs.Checklist) { Large = true };
    private readonly RoundedButton quickButton = new RoundedButton("Quick Scan", ButtonKind.Standard, Glyphs.Scan) { Large = true };
    private readonly RoundedButton hardwareButton = new RoundedButton("Full Hardware Test", ButtonKind.Standard, Glyphs.Processor) { Large = true };
    private readonly RoundedButton blueScreenButton = new RoundedButton("Blue Screen", ButtonKind.Standard, Glyphs.Warning) { Large = true };
    /// <summary>
    /// Hidden until SetBusy(true) and hidden again when the scan ends.
    /// </summary>
    private readonly ProgressLine progress = new ProgressLine { Visible = false };
    private readonly Label status = new Label
    {
        AutoSize = false,
        AutoEllipsis = true,
        UseMnemonic = false,
        Tag = "sub",
        Font = Theme.Ui(9.5f)
    };

    /// <summary>The motherboard that appears in place of the ring while something is checked.</summary>
    public MotherboardIllustration Board { get; } = new MotherboardIllustration { Visible = false };

    public HeroCard(AppCommands commands)
    {
        // Fixed card height; OnLayout fits the bubble, ring and board into the space left above
        // the buttons.
        Height = Theme.S(372);
        Inset = Theme.S(24);
        bubble.MascotWidth = Theme.S(170);
        bubble.Heading = "Hi! I'm your Brightside Tech helper.";
        bubble.Message = "Let's give your PC a checkup. I'll look at each part one by one and explain what I find in plain English. Nothing is changed.";
        status.Text = "Checkup and Quick Scan are read-only • nothing on this PC is changed";

        Controls.AddRange(new Control[] { bubble, ring, Board, checkupButton, quickButton, hardwareButton, blueScreenButton, progress, status });

        checkupButton.Click += (_, _) => commands.StartCheckup();
        quickButton.Click += (_, _) => commands.QuickScan();
        hardwareButton.Click += (_, _) => commands.HardwareTest();
        blueScreenButton.Click += (_, _) => commands.ShowBlueScreens();
    }

    public void SetReport(CheckupReport? report)
    {
        // A null report clears the rating and score and restores the read-only status text, while
        // the bubble keeps whatever it said before.
        ring.Rating = report?.Rating;
        ring.Caption = "Health score";
        ring.Score = report?.Score;
        status.Text = report is null
            ? "Checkup and Quick Scan are read-only • nothing on this PC is changed"
            : $"Last checked {report.CreatedAt:MMMM d 'at' h:mm tt} • read-only";

        if (report is not null)
        {
            // The bubble wording depends only on whether any issue was found, not on the score.
            bubble.Heading = report.Issues.Any()
                ? "Here's your PC's health."
                : "Your PC looks healthy!";
            bubble.Message = report.Issues.Any()
                ? "I found a few things worth fixing — see them below. Brightside Tech can take care of them: call 555-0100."
                : "Everything I checked looks good. Run a checkup again any time.";
        }
    }

    public void SetBusy(bool busy)
    {
        checkupButton.Enabled = !busy;
        quickButton.Enabled = !busy;
        hardwareButton.Enabled = !busy;
        blueScreenButton.Enabled = !busy;
        progress.Visible = busy;
        // While busy, the board replaces the ring and starts from a reset. When done, the
        // highlight is cleared, the ring returns and progress goes back to zero.
        if (busy)
        {
            Board.Reset();
            Board.Visible = true;
            ring.Visible = false;
            bubble.Heading = "Scanning…";
            bubble.Message = "Watch the board — each part lights up while I check it. Nothing is changed.";
        }
        else
        {
            progress.Value = 0;
            Board.ClearHighlight();
            Board.Visible = false;
            ring.Visible = true;
            // The greeting comes back only when no score has been shown yet.
            if (ring.Score is null)
            {
                bubble.Heading = "Hi! I'm your Brightside Tech helper.";
                bubble.Message = "Let's give your PC a checkup. I'll look at each part one by one and explain what I find in plain English. Nothing is changed.";
            }
        }

        // Needed so the bubble and status text resize for the board or ring and for the progress
        // line just shown or hidden.
        PerformLayout();
    }

    public void ShowProgress(string text, int step, int total)
    {
        // Maximum is set before Value so each step is measured against this call's total; step 3
        // of 12 fills a quarter.
        progress.Maximum = total;
        progress.Value = step;
        status.Text = text;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        int pad = Inset;
        int gap = Theme.S(10);

        int RowWidth() =>
            checkupButton.Width + quickButton.Width + hardwareButton.Width + blueScreenButton.Width + gap * (4 - 1);

        int buttonsY = Height - pad - checkupButton.Height - Theme.S(30);
        int buttonsWidth = Width - pad * 2;
        // Full labels are restored first on every layout, so a card that widens gets them back. If
        // the row still overflows, the checkup label is shortened; only if RowWidth overflows
        // after that is the Blue Screen label dropped to its icon, with its accessible name kept.
        checkupButton.Text = CheckupLong;
        blueScreenButton.Text = "Blue Screen";
        if (RowWidth() > buttonsWidth)
        {
            checkupButton.Text = CheckupShort;
        }

        if (RowWidth() > buttonsWidth)
        {
            blueScreenButton.Text = "";
        }

        blueScreenButton.AccessibleName = "Blue Screen";
        checkupButton.Location = new Point(pad, buttonsY);
        quickButton.Location = new Point(checkupButton.Right + gap, buttonsY);
        hardwareButton.Location = new Point(quickButton.Right + gap, buttonsY);
        blueScreenButton.Location = new Point(hardwareButton.Right + gap, buttonsY);

        // panel is the height above the buttons; the ring is square and at most Theme.S(220)
        // across.
        int panel = buttonsY - pad - Theme.S(12);
        int ringSize = Math.Min(panel, Theme.S(220));
        ring.Bounds = new Rectangle(Width - pad - ringSize, pad, ringSize, ringSize);
        // The motherboard is wider than it is tall; it takes at most half the card.
        int boardWidth = Math.Min((int)(panel * 1.36f), Width / 2);
        Board.Bounds = new Rectangle(Width - pad - boardWidth, pad - Theme.S(8), boardWidth, panel + Theme.S(8));
        // The bubble ends Theme.S(20) left of whichever picture is visible but never gets narrower
        // than Theme.S(200).
        int bubbleRight = (Board.Visible ? Board.Left : ring.Left) - Theme.S(20);
        bubble.Bounds = new Rectangle(pad, pad - Theme.S(6),
            Math.Max(Theme.S(200), bubbleRight - pad), panel);
        progress.Bounds = new Rectangle(pad, Height - pad - Theme.S(14), Theme.S(220), Theme.S(4));
        // The status text's width always leaves out Theme.S(232) for the progress line and its
        // gap; only its start moves when progress is shown.
        status.Bounds = new Rectangle(progress.Visible ? progress.Right + Theme.S(12) : pad,
            Height - pad - Theme.S(22), Width - (pad * 2) - Theme.S(232), Theme.S(20));
    }
}
