/*
 * Scans for browsers off the UI thread, then builds a header banner and one card per browser
 * found. Running browsers are named in the note and switch the banner from Success to Info. When
 * any card raises Changed, the whole page reloads, so sizes and running state are measured again.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>
/// Browser cleanup — finds the browsers on the computer and shows a card for each, where the
/// user picks what to clear.
/// </summary>
internal sealed class BrowserCleanupView : LoadingPage
{
    protected override string LoadingText => "Looking for browsers and measuring their data…";

    protected override async Task<List<(Control Card, bool Grow)>> BuildAsync()
    {
        // Task.Run keeps the scan off the UI thread; the rest continues on the UI context because
        // await captures it.
        var browsers = await Task.Run(BrowserCleaner.Scan);
        var open = browsers.Where(b => b.IsRunning).Select(b => b.Name).ToList();

        var blocks = new List<(Control Card, bool Grow)>();

        var note = new List<string>
        {
            "Pick what to clear for each browser. Only the cache is ticked to start with — clearing it is always safe.",
            "Passwords, autofill, bookmarks, extensions and open tabs are never touched. Clearing cookies signs you out of websites.",
            "Close the browser before cleaning it.",
        };
        if (open.Count > 0)
        {
            note.Add("Still open: " + string.Join(", ", open) + ".");
        }

        var header = new Banner(
            open.Count > 0 ? BannerKind.Info : BannerKind.Success,
            Glyphs.Globe,
            browsers.Count == 0
                ? "No supported browsers found (Chrome, Edge, Brave, Firefox)"
                : "Clean each browser separately",
            note);
        header.AddButton(RefreshButton("Check again"));
        blocks.Add((header, false));

        foreach (var browser in browsers)
        {
            // A card is marked open by matching its name against the running list.
            var card = new BrowserCard(browser, open.Contains(browser.Name));
            card.Changed += () => ReloadAsync();
            blocks.Add((card, true));
        }

        return blocks;
    }
}
