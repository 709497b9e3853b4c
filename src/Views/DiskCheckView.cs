/*
 * The Disk cloning page: a read-only check before a disk-to-disk clone. The physical disks are
 * read off the UI thread through DiskInventory, with the disk Windows runs from marked; choosing a
 * source and a destination shows DiskInventory.DescribeCheck's comparison. Nothing is written to
 * any disk. The Clonezilla guide is the page's own button below.
 */
using WindowsRepairAssistant.Diagnostics;
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

internal sealed class DiskCheckView : LoadingPage
{
    protected override string LoadingText => "Listing the physical disks…";

    protected override async Task<List<(Control Card, bool Grow)>> BuildAsync()
    {
        var disks = await Task.Run(DiskInventory.ReadPhysicalDisks);
        var banner = new Banner(BannerKind.Info, Glyphs.HardDrive, "Disk cloning — read-only check",
            ["Pick the disk to copy from and the disk to copy to. This page only compares them; it never writes to a disk.",
             "The clone itself is made with Clonezilla from its own USB stick: see the guide below."]);
        banner.AddButton(RefreshButton("Check again"));
        return [(banner, false), (new DiskPairCard(disks), false)];
    }
}

/// <summary>Two disk pickers and the comparison of the pair chosen.</summary>
internal sealed class DiskPairCard : CardPanel
{
    private readonly ComboBox source = Picker();
    private readonly ComboBox target = Picker();
    private readonly Label report = new() { AutoSize = false, Font = Theme.Ui(10f) };

    public DiskPairCard(List<PhysicalDisk> disks)
    {
        Title = "Compare two disks";
        Glyph = Glyphs.HardDrive;
        Inset = Theme.S(18);
        Height = Theme.S(470);
        var from = new Label { Text = "Copy from", Tag = "sub", AutoSize = true, Font = Theme.Ui(9.5f) };
        var to = new Label { Text = "Copy to", Tag = "sub", AutoSize = true, Font = Theme.Ui(9.5f) };
        Controls.AddRange([from, source, to, target, report]);
        foreach (var box in new[] { source, target })
        {
            box.Items.AddRange(disks.ToArray<object>());
            box.SelectedIndexChanged += (_, _) => Compare();
        }
        // The Windows disk is the usual source; the first other disk the usual destination.
        source.SelectedIndex = disks.Count == 0 ? -1 : Math.Max(0, disks.FindIndex(d => d.IsPrimary));
        target.SelectedIndex = disks.Count > 1 ? disks.FindIndex(d => d.Index != ((PhysicalDisk)source.SelectedItem!).Index) : -1;
        if (disks.Count < 2)
            report.Text = disks.Count == 0 ? "Windows didn't list any physical disks." : "Only one physical disk was found, so there is nothing to clone to.";

        Layout += (_, _) =>
        {
            int pad = Theme.S(18), y = pad + Theme.S(38), width = Width - pad * 2;
            from.Location = new Point(pad, y);
            source.Bounds = new Rectangle(pad, y + Theme.S(22), width, source.Height);
            to.Location = new Point(pad, y + Theme.S(60));
            target.Bounds = new Rectangle(pad, y + Theme.S(82), width, target.Height);
            report.Bounds = new Rectangle(pad, y + Theme.S(124), width, Height - y - Theme.S(124) - pad);
        };
    }

    private static ComboBox Picker() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Ui(10) };

    private void Compare()
    {
        if (source.SelectedItem is PhysicalDisk from && target.SelectedItem is PhysicalDisk to)
            report.Text = DiskInventory.DescribeCheck(from, to);
    }
}
