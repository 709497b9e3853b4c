/*
 * Gives a DataGridView the shared read-only table setup in one call: no adding, deleting or row
 * resizing, multi-row full-row selection, columns filling the width, the current theme, and copy
 * support.
 */
using System.Windows.Forms;

namespace WindowsRepairAssistant.Ui;

/// <summary>
/// Shared setup for the read-only table pages: themed, full-row selection,
/// no row headers, and the common copy/export context menu.
/// </summary>
internal static class GridSetup
{
    public static void Configure(DataGridView grid)
    {
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.MultiSelect = true;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.RowHeadersVisible = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.ShowCellToolTips = true;
        Theme.StyleGrid(grid, Theme.Current);
        CopySupport.AttachGrid(grid);
    }
}
