/*
 * The speed-test card that Disk health keeps across refreshes. It lists the drives DiskSpeedTest
 * can test (the system drive first), runs the test on the chosen one off the UI thread with a
 * progress line, and paints each figure against the normal range for that drive's class, coloured
 * by its grade. The same button stops a running test; what finished before the stop is kept.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

internal sealed class DiskSpeedCard : CardPanel
{
    /// <summary>The largest test file and the time each of the four tests runs.</summary>
    private const long MaxFileBytes = 1024L * 1024 * 1024;
    private const double SecondsPerTest = 5;

    private readonly ComboBox drives = new() { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Ui(10) };
    private readonly RoundedButton runButton = new("Test speed", ButtonKind.Accent, Glyphs.Activity);
    private readonly ProgressLine progress = new();
    private CancellationTokenSource? cancel;
    private SpeedTestResult? result;
    private string status = "Writes and reads a temporary file on the chosen drive, then deletes it. Nothing else is changed.";
    private bool listed;

    private static int RowHeight => Theme.S(26);
    /// <summary>Where the painted status line and result rows begin, below the drive picker.</summary>
    private static int ResultsTop => Theme.S(18) + Theme.S(38) + Theme.S(56);

    public DiskSpeedCard()
    {
        Title = "Drive speed test";
        Glyph = Glyphs.Activity;
        Inset = Theme.S(18);
        Height = ResultsTop + Theme.S(30) + 4 * RowHeight + Theme.S(18);
        runButton.Click += async (_, _) => await RunOrStopAsync();
        Controls.AddRange([drives, runButton, progress]);
        AccessibleName = "Drive speed test";
    }

    /// <summary>The drive list is read the first time the card is shown.</summary>
    protected override async void OnCreateControl()
    {
        base.OnCreateControl();
        if (listed) return;
        listed = true;
        var list = await Task.Run(DiskSpeedTest.ListDrives);
        if (IsDisposed) return;
        drives.Items.AddRange(list.ToArray<object>());
        if (drives.Items.Count > 0) drives.SelectedIndex = 0;
        runButton.Enabled = drives.Items.Count > 0;
        if (drives.Items.Count == 0) status = "No drive that can be tested was found.";
        Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        int pad = Theme.S(18), top = pad + Theme.S(38);
        runButton.Location = new Point(Width - pad - runButton.Width, top);
        drives.Bounds = new Rectangle(pad, top + Theme.S(4), Math.Max(Theme.S(120), runButton.Left - pad - Theme.S(12)), drives.Height);
        progress.Bounds = new Rectangle(pad, top + Theme.S(44), Width - pad * 2, Theme.S(4));
    }

    private async Task RunOrStopAsync()
    {
        if (cancel is not null)
        {
            cancel.Cancel();
            return;
        }
        if (drives.SelectedItem is not SpeedTestDrive drive) return;

        cancel = new CancellationTokenSource();
        var token = cancel.Token;
        drives.Enabled = false;
        runButton.Text = "Stop";
        result = null;
        var reporter = new Progress<SpeedTestProgress>(p =>
        {
            progress.Value = (int)p.Percent;
            status = $"{p.Step}…";
            Invalidate();
        });
        try
        {
            result = await Task.Run(() => DiskSpeedTest.Run(drive, MaxFileBytes, SecondsPerTest, reporter, token));
            status = result.Error ?? (result.Cancelled ? "Stopped — the tests that finished are shown." : $"Compared with a typical {result.Category}.");
        }
        catch (Exception ex)
        {
            status = "The speed test could not run: " + ex.Message;
        }
        finally
        {
            cancel.Dispose();
            cancel = null;
        }
        if (IsDisposed) return;
        progress.Value = result is { Cancelled: false, Error: null } ? 100 : 0;
        drives.Enabled = true;
        runButton.Text = "Test speed";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var p = Theme.Current;
        var g = e.Graphics;
        int pad = Theme.S(18), width = Width - pad * 2, y = ResultsTop;
        const TextFormatFlags line = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
        Theme.DrawText(g, status, Theme.Ui(9.5f), new Rectangle(pad, y, width, Theme.S(24)),
            result is { Error: not null } ? Theme.StatusColor(CheckStatus.Problem, p) : p.SubText, line);
        y += Theme.S(30);
        foreach (var m in result?.Results ?? [])
        {
            // Name, then the measured speed (and IOPS for the random tests), then the verdict
            // against this drive class's normal band.
            Theme.DrawText(g, m.Name, Theme.Ui(10f), new Rectangle(pad, y, Theme.S(150), RowHeight), p.SubText, line);
            var speed = $"{m.MegabytesPerSecond:N1} MB/s" + (m.Iops is { } iops ? $" ({iops:N0} IOPS)" : "");
            Theme.DrawText(g, speed, Theme.Semibold(10f), new Rectangle(pad + Theme.S(150), y, Theme.S(190), RowHeight), p.Text, line);
            Theme.DrawText(g, $"{m.Verdict} (normal {m.NormalLow:0.#}–{m.NormalHigh:0.#} MB/s)", Theme.Ui(10f),
                new Rectangle(pad + Theme.S(340), y, Math.Max(0, width - Theme.S(340)), RowHeight), Theme.StatusColor(m.Status, p), line);
            y += RowHeight;
        }
    }
}
