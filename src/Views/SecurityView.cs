/*
 * Reads antivirus, firewall and update status on a worker thread, then turns that one snapshot
 * into a list of cards that BuildAsync hands back to the LoadingPage base. Each entry pairs a
 * control with a flag: the notice banner is passed false and the three status cards true. Each
 * card picks its glyph tone from the same data its rows use.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

internal sealed class SecurityView : LoadingPage
{
    protected override string LoadingText => "Checking antivirus, firewall and updates…";

    protected override async Task<List<(Control, bool)>> BuildAsync()
    {
        // The probe runs through Task.Run so a slow read does not block the form; the code after
        // the await builds controls back on the UI context.
        var security = await Task.Run(SystemProbes.ReadSecurity);
        var blocks = new List<(Control, bool)>();

        // transparency notice
        var notice = new Banner(BannerKind.Info, Glyphs.Defender, "Protection status — read-only",
            "Defender scans and trusted second-opinion scanners (Sophos, Emsisoft, Microsoft Safety Scanner) are coming in the Security update.");
        notice.AddButton(ResultBlocks.Button("Open Windows Security", ButtonKind.Accent, Glyphs.Defender,
            () => ShellLauncher.Open("windowsdefender:")));
        notice.AddButton(RefreshButton("Refresh"));
        blocks.Add((notice, false));

        var av = new InfoCard("Antivirus", Glyphs.Shield);
        // An empty antivirus list still gets a danger row, so the card is never blank.
        if (security.Antivirus.Count == 0)
            av.Rows.Add(new InfoRow("Status", "No antivirus reported", Tone.Danger));
        foreach (var item in security.Antivirus)
            av.Rows.Add(new InfoRow(item.Name, item.Enabled ? (item.UpToDate ? "On, up to date" : "On, definitions out of date") : "Off",
                item.Enabled ? (item.UpToDate ? Tone.Good : Tone.Caution) : Tone.Muted));
        // The glyph is green if any product is enabled, even one with out-of-date definitions;
        // with no products Any is false and it shows danger.
        av.GlyphTone = security.Antivirus.Any(a => a.Enabled) ? Tone.Good : Tone.Danger;
        blocks.Add((av, true));

        var fw = new InfoCard("Windows Firewall", Glyphs.Shield);
        foreach (var (profile, on) in security.Firewall)
            fw.Rows.Add(new InfoRow($"{profile} networks", on is null ? "Unknown" : on == true ? "On" : "Off",
                on is null ? Tone.Muted : on == true ? Tone.Good : Tone.Danger));
        // Unknown profiles count as fine, so only a profile reported off turns the glyph red; an
        // empty map also gives success because All on nothing is true.
        fw.GlyphTone = security.Firewall.Values.All(v => v != false) ? Tone.Good : Tone.Danger;
        blocks.Add((fw, true));

        var upd = new InfoCard("Windows Update", Glyphs.Update);
        if (security.LastUpdate is { } last)
        {
            // The cast truncates, so 45.9 days counts as 45. Over 90 is danger, 46 to 90 is
            // warning and the rest is success; for example, 60 days gives warning.
            var days = (int)(DateTime.Now - last).TotalDays;
            upd.Rows.Add(new InfoRow("Last update", last.ToString("MMMM d, yyyy"), Tone.Normal));
            upd.Rows.Add(new InfoRow("Days ago", days.ToString(),
                days > 90 ? Tone.Danger : days > 45 ? Tone.Caution : Tone.Good));
            // The glyph stops at warning and never reaches danger, even past 90 days.
            upd.GlyphTone = days > 45 ? Tone.Caution : Tone.Good;
        }
        else upd.Rows.Add(new InfoRow("Last update", "Not reported", Tone.Muted));
        blocks.Add((upd, true));

        return blocks;
    }
}
