/*
 * Puts text on the clipboard for the whole app. Copy retries a busy clipboard and tells the person
 * when it still fails. Button builds a Copy button that reads its text at click time; Enhance gives
 * a copyable card a small Copy button in its top-right corner (CornerReserve is the room cards
 * keep free for it) and a right-click Copy; AttachGrid gives a table a menu that copies its rows
 * as tab-separated text with the column headers. A successful copy shows a tick on the button for
 * a moment.
 */
using System.Runtime.InteropServices;

namespace WindowsRepairAssistant.Ui;

/// <summary>Clipboard copying and the Copy controls built on it.</summary>
internal static class CopySupport
{
    /// <summary>Width kept free at a card's top-right corner for the button Enhance adds.</summary>
    public static int CornerReserve => Theme.S(48);

    /// <summary>Puts <paramref name="text"/> on the clipboard. Returns false when there was nothing
    /// to copy or the clipboard stayed busy, which is then shown to the person.</summary>
    public static bool Copy(IWin32Window? owner, string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        try
        {
            // Another program may hold the clipboard for a moment: five tries, 100 ms apart.
            Clipboard.SetDataObject(text, true, 5, 100);
            return true;
        }
        catch (Exception ex) when (ex is ExternalException or ThreadStateException)
        {
            MessageBox.Show(owner, "Could not copy to the clipboard: " + ex.Message, "Copy",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>A Copy button that copies what <paramref name="text"/> returns when clicked.</summary>
    public static RoundedButton Button(Func<string> text, string caption = "Copy", ButtonKind kind = ButtonKind.Standard)
    {
        var button = new RoundedButton(caption, kind, Glyphs.Copy);
        button.Click += (_, _) => { if (Copy(button.FindForm(), text())) Tick(button); };
        return button;
    }

    /// <summary>Adds the corner Copy button and a right-click Copy to a copyable card. A second
    /// call on the same card changes nothing.</summary>
    public static void Enhance(Control card)
    {
        if (card is not ICopyText source || card.Controls.OfType<RoundedButton>().Any(b => Equals(b.Tag, nameof(Enhance)))) return;
        var button = new RoundedButton("", ButtonKind.Subtle, Glyphs.Copy) { Compact = true, Tag = nameof(Enhance) };
        button.AccessibleName = "Copy";
        button.Location = new Point(card.Width - button.Width - Theme.S(10), Theme.S(14));
        button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        button.Click += (_, _) => { if (Copy(card.FindForm(), source.CopyText)) Tick(button); };
        var tip = new ToolTip();
        tip.SetToolTip(button, "Copy");
        button.Disposed += (_, _) => tip.Dispose();
        card.Controls.Add(button);
        card.ContextMenuStrip ??= new ContextMenuStrip();
        card.ContextMenuStrip.Items.Add("Copy", null, (_, _) => Copy(card.FindForm(), source.CopyText));
    }

    /// <summary>Right-click Copy for a table: the selected rows or all of them, headers first.
    /// Ctrl+C copies the selection the same way.</summary>
    public static void AttachGrid(DataGridView grid)
    {
        if (grid.ContextMenuStrip is not null) return;
        grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Copy selected rows", null, (_, _) =>
            Copy(grid.FindForm(), RowsText(grid, grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index))));
        menu.Items.Add("Copy all rows", null, (_, _) => Copy(grid.FindForm(), RowsText(grid, grid.Rows.Cast<DataGridViewRow>())));
        menu.Items.Add("Select all", null, (_, _) => grid.SelectAll());
        grid.ContextMenuStrip = menu;
        // A right-click on a row outside the selection selects that row first, so the menu acts
        // on what was clicked.
        grid.CellMouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || grid.Rows[e.RowIndex].Selected) return;
            grid.ClearSelection();
            grid.Rows[e.RowIndex].Selected = true;
        };
    }

    /// <summary>The visible columns' headers, then one line per row, cells separated by tabs.</summary>
    private static string RowsText(DataGridView grid, IEnumerable<DataGridViewRow> rows)
    {
        var columns = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
        var lines = new List<string> { string.Join("\t", columns.Select(c => c.HeaderText)) };
        lines.AddRange(rows.Where(r => !r.IsNewRow)
            .Select(r => string.Join("\t", columns.Select(c => Convert.ToString(r.Cells[c.Index].FormattedValue)))));
        return lines.Count > 1 ? string.Join("\r\n", lines) : "";
    }

    /// <summary>Shows a tick in place of the button's glyph for 1.5 seconds.</summary>
    private static void Tick(RoundedButton button)
    {
        var glyph = button.Glyph;
        if (glyph == Glyphs.Completed) return;
        button.Glyph = Glyphs.Completed;
        var timer = new System.Windows.Forms.Timer { Interval = 1500 };
        timer.Tick += (_, _) =>
        {
            timer.Dispose();
            if (!button.IsDisposed) button.Glyph = glyph;
        };
        timer.Start();
    }
}
