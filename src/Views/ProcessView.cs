/*
 * A live, read-only process table. A WinForms timer ticking every 2 seconds and the Refresh button
 * both call RefreshAsync, which samples on a worker thread and replaces every grid row. Start and
 * Stop, from ILivePage, run and halt the timer.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

internal sealed class ProcessView : UserControl, ILivePage
{
    private readonly DataGridView grid = new() { Dock = DockStyle.Fill };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 2000 };
    private readonly ProcessSampler sampler = new();
    /// <summary>
    /// Stops refreshes from overlapping: a tick or click that arrives during a sample is dropped,
    /// not queued.
    /// </summary>
    private bool refreshing;

    public ProcessView()
    {
        Dock = DockStyle.Fill;
        var head = new Panel { Dock = DockStyle.Top, Height = Theme.S(52) };
        var refreshNow = new RoundedButton("Refresh now", ButtonKind.Accent, Glyphs.Refresh) { Location = new Point(0, Theme.S(2)) };
        var note = new Label
        {
            Text = "Read-only • CPU refreshes every 2 seconds • Nothing is stopped automatically",
            Tag = "sub", AutoSize = true, Font = Theme.Ui(9.5f), Location = new Point(refreshNow.Right + Theme.S(14), Theme.S(11))
        };
        head.Controls.AddRange([refreshNow, note]);

        GridSetup.Configure(grid);
        Theme.AddColumn(grid, "Process", "Program / process", 160);
        Theme.AddColumn(grid, "Kind", "Type", 110);
        Theme.AddColumn(grid, "Cpu", "CPU %", 70);
        Theme.AddColumn(grid, "Memory", "Memory (MB)", 90);
        Theme.AddColumn(grid, "Pid", "PID", 70);
        var cardHost = new CardPanel { Dock = DockStyle.Fill, Inset = Theme.S(8) };
        cardHost.Controls.Add(grid);

        Controls.Add(cardHost);
        // The head is added after the card host so it claims the top strip first and the fill
        // control takes the rest.
        Controls.Add(head);

        refreshNow.Click += async (_, _) => await RefreshAsync();
        timer.Tick += async (_, _) => await RefreshAsync();
    }

    public void Start()
    {
        timer.Start();
        // Refreshes at once so the grid fills without waiting for the first 2-second tick.
        _ = RefreshAsync();
    }

    public void Stop() => timer.Stop();

    private async Task RefreshAsync()
    {
        if (refreshing) return;
        refreshing = true;
        try
        {
            // Sampling runs on the thread pool; the grid is updated after the await, back on the
            // UI thread.
            List<ProcessRow> rows = await Task.Run(sampler.Sample);
            if (IsDisposed) return;
            grid.SuspendLayout();
            // Rows are rebuilt from scratch each time, so selection is not kept between refreshes.
            grid.Rows.Clear();
            foreach (var row in rows)
                grid.Rows.Add(row.Name, row.Kind, row.Cpu < 0 ? "Sampling…" : $"{row.Cpu:N1}%",
                    $"{row.MemoryMb:N1}", row.Pid);
            grid.ResumeLayout();
        }
        catch { /* transient */ }
        finally { refreshing = false; }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not in Controls, so it is disposed here, which also stops further ticks.
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
