/*
 * Shows report text in a resizable themed window where any part of it can be selected and copied.
 * The constructor builds a read-only rich text box inside a card and puts a bottom row under it
 * holding Close, a copy button and a hint. The copy button copies the current selection if there
 * is one and the whole text otherwise, and its caption changes to match. The title bar is themed
 * once the window handle exists.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WindowsRepairAssistant.Ui;

/// <summary>
/// A simple, resizable window that shows a report as plain text.
///
/// This exists so people can copy text out of the app: the labels used
/// elsewhere can't be selected. A <see cref="RichTextBox"/> gives native
/// selection, Ctrl+C, Ctrl+A and the right-click menu with no code of our own.
/// </summary>
internal sealed class TextViewerDialog : Form
{
    public TextViewerDialog(string title, string text)
    {
        // Titles over 80 characters are cut to their first 77 plus an ellipsis, so a 100-character
        // title shows as 78 characters.
        Text = title.Length > 80 ? title[..77] + "…" : title;
        AutoScaleMode = AutoScaleMode.None;
        if (AppImages.AppIcon is { } icon) Icon = icon;
        ShowInTaskbar = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Theme.S(680), Theme.S(460));
        MinimumSize = new Size(Theme.S(420), Theme.S(300));
        Font = Theme.Ui(10f);

        // Leaving the padding at its default (zero) lets the text run into the
        // border. The card's own inset carries the gap instead, so a scrollbar
        // on one edge and text on the other can't leave half a frame.
        var box = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            Font = Theme.Ui(10.5f),
            Text = text.Replace("\r\n", "\n"),
            DetectUrls = false,
            ShortcutsEnabled = true,
        };
        // The callback reads the selection when the button is clicked, not when the button is
        // built, so it always copies what is selected at that moment.
        var copy = CopySupport.Button(() => box.SelectionLength > 0
            ? box.SelectedText : box.Text, "Copy all");
        copy.Margin = new Padding(Theme.S(8), 0, 0, 0);
        box.SelectionChanged += (_, _) =>
            copy.Text = box.SelectionLength > 0 ? "Copy selection" : "Copy all";

        var frame = new CardPanel { Dock = DockStyle.Fill, Inset = Theme.S(16) };
        frame.Controls.Add(box);

        // Close is both AcceptButton and CancelButton (below), so Enter and Escape each close the
        // window with OK.
        var close = new RoundedButton("Close", ButtonKind.Accent) { DialogResult = DialogResult.OK, Margin = new Padding(Theme.S(8), 0, 0, 0) };
        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, Theme.S(12), 0, 0),
        };
        var hint = new Label
        {
            Text = "Select any part of the text, then press Ctrl+C or use the button.",
            Tag = "sub",
            AutoSize = true,
            Font = Theme.Ui(9f),
            Margin = new Padding(0, Theme.S(10), Theme.S(12), 0),
        };
        // With right-to-left flow the first control added sits at the right edge: Close is
        // rightmost, Copy is to its left, and the hint is to the left of both.
        bottom.Controls.AddRange([close, copy, hint]);

        var outer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Theme.S(16)) };
        // Docking runs in reverse order of the Controls collection, so the bottom row, added
        // second, takes its strip first and the frame fills what is left. Adding them the other
        // way round would let the frame cover the buttons.
        outer.Controls.Add(frame);
        outer.Controls.Add(bottom);
        Controls.Add(outer);
        AcceptButton = close;
        CancelButton = close;
        Theme.Apply(this);

        // Focus goes to the text and the caret moves to the start with nothing selected, so the
        // button starts as "Copy all" and Ctrl+A or Ctrl+C act on the report straight away.
        Shown += (_, _) => { box.Focus(); box.Select(0, 0); };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // This runs after the base call because styling the title bar needs the window handle,
        // which only exists from this point on.
        Theme.ApplyTitleBar(this);
    }
}
