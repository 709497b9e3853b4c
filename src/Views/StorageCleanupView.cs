/*
 * The Storage page: the temporary-file card and the startup-programs card, read off the UI thread
 * from TempCleaner and StartupManager. Both change the PC, so without administrator rights a
 * banner says so and offers the restart. After a clean the page reads its figures again.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

internal sealed class StorageCleanupView : LoadingPage
{
    protected override string LoadingText => "Measuring temporary files and startup programs…";

    protected override async Task<List<(Control Card, bool Grow)>> BuildAsync()
    {
        var (locations, startup) = await Task.Run(() => (TempCleaner.Scan(), StartupManager.List()));
        var blocks = new List<(Control Card, bool Grow)>();

        if (!Elevation.IsAdministrator)
        {
            var banner = new Banner(BannerKind.Warning, Glyphs.Warning, "Restart as administrator to clear files or change startup programs",
                ["The figures below are read-only until then."]);
            banner.AddButton(ResultBlocks.Button("Restart as administrator", ButtonKind.Accent, Glyphs.Defender,
                () => Elevation.RestartAsAdministrator(FindForm())));
            blocks.Add((banner, false));
        }

        var temp = new TempFilesCard(locations);
        temp.Cleaned += () => _ = ReloadAsync();
        blocks.Add((temp, false));
        blocks.Add((new StartupCard(startup), false));
        return blocks;
    }
}
