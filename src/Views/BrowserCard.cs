/*
 * Builds one browser's card: three checkboxes for cache, history and cookies, each labelled with
 * its size from browser.Sizes, plus a Clean button and a Close button that shows only if the
 * browser was running when the card was built. Both actions ask the user first, then do the work
 * on a worker thread through BrowserCleaner and raise Changed. The card never updates its running
 * flag or its sizes itself, so Changed is its only way to signal that what it shows may be out of
 * date.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>
/// One browser: tick what to clear, then Clean selected. Confirms first — history in
/// particular can't be undone.
/// </summary>
internal sealed class BrowserCard : Control, IThemed
{
    private readonly BrowserInfo browser;
    private readonly bool running;
    private readonly CheckBox cache;
    private readonly CheckBox history;
    private readonly CheckBox cookies;
    private readonly RoundedButton cleanButton = new("Clean selected", ButtonKind.Accent, Glyphs.Broom);
    private readonly RoundedButton closeButton;

    /// <summary>
    /// Raised after a close attempt, after a clean, and when a clean is refused because the browser
    /// is open: each case where the card's figures or running state may no longer hold.
    /// </summary>
    public event Action? Changed;

    public BrowserCard(BrowserInfo browser, bool running)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        this.browser = browser;
        this.running = running;
        Height = Theme.S(262);

        // Only cache starts ticked; history and cookies start unticked because clearing them loses
        // data or signs the user out.
        cache = Box($"Cache — {SystemProbes.FormatBytes(browser.Sizes[BrowserData.Cache])} (always safe)", true);
        history = Box($"Clear history — {SystemProbes.FormatBytes(browser.Sizes[BrowserData.History])}" + (browser.IsFirefox ? " (bookmarks are kept)" : ""), false);
        cookies = Box($"Cookies — {SystemProbes.FormatBytes(browser.Sizes[BrowserData.Cookies])} (signs you out of websites)", false);

        closeButton = new RoundedButton($"Close {ShortName} for me", ButtonKind.Standard, Glyphs.Back) { Visible = running };

        Controls.AddRange(new Control[] { cache, history, cookies, cleanButton, closeButton });
        cleanButton.Click += async (_, _) => await CleanAsync();
        closeButton.Click += async (_, _) => await CloseAsync();

        AccessibleName = browser.Name + (running ? ", running" : "");
    }

    private string ShortName => browser.Name.Split(' ').Last();

    private static CheckBox Box(string text, bool isChecked) => new()
    {
        Text = text,
        Checked = isChecked,
        AutoSize = false,
        Font = Theme.Ui(10f),
        Height = Theme.S(28),
        Cursor = Cursors.Hand,
    };

    /// <summary>
    /// BackColor stays the parent's colour so the corners outside the rounded surface blend in,
    /// while the return value is palette.Surface, the fill behind the checkboxes.
    /// </summary>
    public Color ApplyTheme(Palette palette, Color parentBackground)
    {
        BackColor = parentBackground;
        Invalidate();
        return palette.Surface;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Height is set in the constructor before the checkboxes are created, which can trigger
        // layout early; until they exist there is nothing to place.
        if (cache is null || cleanButton is null || closeButton is null) return;
        int pad = Theme.S(18);
        int y = Theme.S(82);
        foreach (CheckBox box in new[] { cache, history, cookies })
        {
            box.Bounds = new Rectangle(pad, y, Width - pad * 2, Theme.S(28));
            y += Theme.S(32);
        }
        cleanButton.Location = new Point(pad, Height - pad - cleanButton.Height);
        closeButton.Location = new Point(cleanButton.Right + Theme.S(8), cleanButton.Top);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Palette p = Theme.Current;
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        Theme.Prepare(g);

        Theme.FillRound(g, p.Surface, p.Border, Theme.Inner(this), Theme.S(8));

        int pad = Theme.S(18);
        Theme.DrawText(g, Glyphs.Globe, Theme.Icon(13f), new Rectangle(pad, pad, Theme.S(26), Theme.S(26)), p.Accent,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        CheckStatus status = running ? CheckStatus.Info : CheckStatus.Good;
        string label = running ? "Open — close it first" : "Closed — ready";
        // The pill is measured first so the name gets what is left: its box ends pillW plus
        // Theme.S(40) short of the padded width, and a long name ends in an ellipsis.
        int pillW = TextRenderer.MeasureText(label, Theme.Semibold(9f)).Width + Theme.S(14);
        Theme.DrawText(g, browser.Name, Theme.Semibold(11.5f),
            new Rectangle(pad + Theme.S(32), pad, Width - pad * 2 - pillW - Theme.S(40), Theme.S(26)), p.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        Theme.DrawPill(g, label, new Point(Width - pad - pillW, pad + Theme.S(2)), status, p);

        // The total sums every entry in Sizes, not just the three shown; the line says "1 profile"
        // only for exactly one profile and "profiles" for any other count, zero included.
        long total = browser.Sizes.Values.Sum();
        Theme.DrawText(g, $"{browser.Profiles.Count} profile{(browser.Profiles.Count == 1 ? "" : "s")} • {SystemProbes.FormatBytes(total)} of browsing data",
            Theme.Ui(9.5f), new Rectangle(pad, pad + Theme.S(32), Width - pad * 2, Theme.S(20)), p.SubText,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    private async Task CloseAsync()
    {
        if (MessageBox.Show(FindForm(),
            $"Close {browser.Name} now?\r\n\r\nAll its windows will close. Save anything you're typing in it first. It usually reopens your tabs next time.",
            $"Close {ShortName}", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
        {
            return;
        }
        closeButton.Enabled = false;
        // Changed is raised after the close whatever happened, because the result is not
        // inspected, and the Close button stays disabled.
        await Task.Run(() => BrowserCleaner.CloseBrowser(browser));
        Changed?.Invoke();
    }

    private async Task CleanAsync()
    {
        var chosen = new List<string>();
        if (cache.Checked) chosen.Add("cache (" + SystemProbes.FormatBytes(browser.Sizes[BrowserData.Cache]) + ")");
        if (history.Checked) chosen.Add("history (" + SystemProbes.FormatBytes(browser.Sizes[BrowserData.History]) + ")");
        if (cookies.Checked) chosen.Add("cookies (" + SystemProbes.FormatBytes(browser.Sizes[BrowserData.Cookies]) + ")");
        if (chosen.Count == 0)
        {
            MessageBox.Show(FindForm(), "Tick at least one thing to clear.", browser.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Tests browser.IsRunning rather than the running field, and raises Changed before
        // returning because the card cannot change its own running state.
        if (browser.IsRunning)
        {
            MessageBox.Show(FindForm(),
                $"{browser.Name} is still open. Close it (or use \"Close {ShortName} for me\"), then try again.",
                browser.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Changed?.Invoke();
            return;
        }

        // One warning per risky choice: with cache and cookies ticked, chosen holds two entries
        // and warnings only the cookie sentence, placed between the list and the closing line.
        var warnings = new List<string>();
        if (history.Checked) warnings.Add("History can't be brought back once cleared.");
        if (cookies.Checked) warnings.Add("Clearing cookies signs you out of websites — make sure you know your passwords.");

        if (!Confirm.Risky(FindForm(),
            $"Clear data from {browser.Name}?",
            $"This clears {string.Join(", ", chosen)} from {browser.Name}.\r\n\r\n" +
            (warnings.Count > 0 ? string.Join(" ", warnings) + "\r\n\r\n" : "") +
            "Passwords, autofill, bookmarks and extensions are not touched.",
            "Clear it"))
        {
            return;
        }

        cleanButton.Enabled = false;
        cleanButton.Text = "Cleaning…";
        // Checkbox states are copied to locals because the lambda runs on a pool thread, which
        // must not read WinForms controls.
        bool wantCache = cache.Checked, wantHistory = history.Checked, wantCookies = cookies.Checked;
        CleanResult result = await Task.Run(() => BrowserCleaner.Clean(browser, wantCache, wantHistory, wantCookies));

        // The card may be disposed while the clean runs; then no message is shown and Changed is
        // not raised.
        if (IsDisposed) return;
        // With no Error the message lists result.Done and the bytes freed; with an Error it shows
        // the error and what was freed before stopping. In both cases a note on skipped in-use
        // files is added when LockedFiles is above zero.
        string message = result.Error is null
            ? $"Done. Cleared {string.Join(", ", result.Done)} and freed {SystemProbes.FormatBytes(result.FreedBytes)}."
            : result.Error + "\r\n\r\nFreed " + SystemProbes.FormatBytes(result.FreedBytes) + " before stopping.";
        if (result.LockedFiles > 0)
        {
            message += $"\r\n\r\n{result.LockedFiles} file(s) were in use and were skipped. Close the browser fully and " +
                       "try again to remove them.";
        }
        MessageBox.Show(FindForm(), message, browser.Name, MessageBoxButtons.OK,
            result.Error is null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        Changed?.Invoke();
    }
}
