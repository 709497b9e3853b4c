/*
 * Themed prompts that stand in for message boxes. ChoiceDialog builds a fixed-size window with a
 * glyph badge on the left, a heading and a wrapped message beside it, and a row of buttons
 * underneath. Show runs it modally and returns the zero-based index of the clicked button, or -1
 * when it is dismissed another way. Confirm wraps it for two prompts: a warning that returns true
 * only for its first button, and a restore point question whose index is mapped to a
 * RestorePointChoice. The restore point question is skipped when the setting is off.
 */
using System.Drawing;
using System.Windows.Forms;
using WindowsRepairAssistant.Diagnostics;

namespace WindowsRepairAssistant.Ui;

/// <summary>
/// A dialog with real paddings that asks a question and lets the person answer
/// with one of several buttons, returning the index they chose.
///
/// This replaces <see cref="MessageBox"/> for the app's own prompts, so they
/// get an inset, themed colours and buttons that don't sit flush against the
/// edges.
/// </summary>
internal sealed class ChoiceDialog : Form
{
    /// <summary>
    /// This stays -1 when the window closes without a button click, for example through the title
    /// bar close box, so callers get -1 in that case.
    /// </summary>
    private int result = -1;

    private ChoiceDialog(string title, string message, BannerKind kind, (string Caption, ButtonKind Kind)[] buttons, int defaultIndex)
    {
        Text = title;
        if (AppImages.AppIcon is { } icon) Icon = icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        Font = Theme.Ui(10f);

        var pad = Theme.S(22);
        var gap = Theme.S(46);
        var clientWidth = Theme.S(500);
        // The text column starts at pad + gap and ends one pad before the right edge, so the
        // heading and body wrap inside it instead of running to the border.
        var textWidth = clientWidth - pad * 2 - gap;

        // Every kind other than Warning and Success falls through to the default glyph and the
        // accent tone.
        var glyph = kind switch
        {
            BannerKind.Warning => Glyphs.Warning,
            BannerKind.Success => Glyphs.Completed,
            _ => Glyphs.Info,
        };
        var glyphTone = kind switch
        {
            BannerKind.Warning => Theme.StatusColor(CheckStatus.Warning, Theme.Current),
            BannerKind.Success => Theme.StatusColor(CheckStatus.Good, Theme.Current),
            _ => Theme.Current.Accent,
        };

        var badge = new Label
        {
            Text = glyph, Font = Theme.Icon(22f), AutoSize = true,
            Location = new Point(pad, pad),
        };
        var heading = new Label
        {
            Text = title, Font = Theme.Semibold(13f), AutoSize = true,
            MaximumSize = new Size(textWidth, 0),
            Margin = new Padding(0, 0, 0, Theme.S(10)),
        };
        var body = new Label
        {
            Text = message, Font = Theme.Ui(10.5f), AutoSize = true,
            MaximumSize = new Size(textWidth, 0),
            Margin = Padding.Empty,
        };
        var text = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Location = new Point(pad + gap, pad), Margin = Padding.Empty,
        };
        text.Controls.Add(heading);
        text.Controls.Add(body);

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(pad, Theme.S(14), pad, Theme.S(16)),
            WrapContents = false,
        };
        // If defaultIndex matches no button, def stays null and no AcceptButton is set.
        RoundedButton? def = null;
        for (var i = 0; i < buttons.Length; i++)
        {
            // A for loop shares one variable across all iterations. Capturing i directly would
            // make every button report buttons.Length, for example 2 for a two-button prompt, so
            // each handler captures its own copy instead.
            var index = i;
            var button = new RoundedButton(buttons[i].Caption, buttons[i].Kind)
            {
                Margin = new Padding(Theme.S(8), 0, 0, 0),
            };
            button.Click += (_, _) => { result = index; DialogResult = DialogResult.OK; Close(); };
            // In right-to-left flow the first button added sits rightmost, so in Risky Continue is
            // on the right and Cancel is to its left.
            bottom.Controls.Add(button);
            if (i == defaultIndex) def = button;
        }

        Controls.Add(bottom);
        Controls.Add(badge);
        Controls.Add(text);
        // Forcing layout here makes text.Height reflect the wrapped labels before it is used to
        // size the window.
        text.PerformLayout();
        // Mono sizes the column from the labels' unwrapped heights; it must reach the body's end.
        text.MinimumSize = new Size(0, body.Bottom);

        // The content area is as tall as the taller of the badge and the text column. If the text
        // column is 80 high, the client height is pad + 80 + pad + the height of the button row.
        var contentHeight = Math.Max(badge.Height, text.Height);
        ClientSize = new Size(clientWidth, pad + contentHeight + pad + bottom.Height);
        if (def is not null) AcceptButton = def;
        Theme.Apply(this);
        // The glyph colour is set after Theme.Apply, so it is the last colour assigned to the
        // badge.
        badge.ForeColor = glyphTone;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.ApplyTitleBar(this);
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        // No CancelButton is set, so Escape is handled here explicitly: it reports -1 and closes
        // with Cancel.
        if (keyData == Keys.Escape) { result = -1; DialogResult = DialogResult.Cancel; Close(); return true; }
        return base.ProcessDialogKey(keyData);
    }

    public static int Show(IWin32Window? owner, string title, string message, BannerKind kind, int defaultIndex, params (string Caption, ButtonKind Kind)[] buttons)
    {
        // The dialog is disposed when Show returns, and the chosen index is read from the field
        // before that happens.
        using var dialog = new ChoiceDialog(title, message, kind, buttons, defaultIndex);
        dialog.ShowDialog(owner);
        return dialog.result;
    }
}

internal static class Confirm
{
    /// <summary>
    /// Asks before a riskier fix, with the consequence spelled out. Continue is
    /// offered first, but Cancel is the default, so pressing Enter doesn't
    /// start the fix.
    /// </summary>
    public static bool Risky(IWin32Window? owner, string title, string whatWillHappen, string continueLabel = "Continue") =>
        ChoiceDialog.Show(owner, title, whatWillHappen, BannerKind.Warning, defaultIndex: 1,
            (continueLabel, ButtonKind.Accent), ("Cancel", ButtonKind.Subtle)) == 0;

    /// <summary>
    /// Offers a System Restore point ahead of a repair, unless the person has
    /// turned this question off in the settings.
    /// </summary>
    /// <remarks>
    /// Asked from our own <see cref="ChoiceDialog"/> rather than the system
    /// message box, so it follows the app's theme and padding.
    /// </remarks>
    public static RestorePointChoice AskRestorePoint(IWin32Window? owner, string forTool)
    {
        // When the setting is off, nothing is shown and Skip is returned, so the repair goes ahead
        // without a restore point.
        if (!AppSettings.AskRestorePoint) return RestorePointChoice.Skip;
        var answer = ChoiceDialog.Show(owner, $"{forTool} — create a restore point first?",
            "A System Restore point is a snapshot of Windows you can roll back to if this repair causes a problem. Creating one takes a minute or two.\r\n\r\nYou can turn this question off in Tools → Settings.",
            BannerKind.Info, defaultIndex: 0,
            ("Yes, create one", ButtonKind.Accent), ("Skip", ButtonKind.Standard), ("Cancel", ButtonKind.Subtle));
        // Index 0 maps to Create and 1 to Skip. Anything else maps to Cancel, including the -1
        // from Escape or the close box.
        return answer switch { 0 => RestorePointChoice.Create, 1 => RestorePointChoice.Skip, _ => RestorePointChoice.Cancel };
    }
}
