/*
 * Shows a fixed-size dialog with a heading, the support number in large type, a clickable web
 * address and two buttons: one copies the number to the clipboard, the other closes the dialog.
 */
using WindowsRepairAssistant.Ui;

namespace WindowsRepairAssistant.Views;

/// <summary>Shows the support phone number in big type, with a copy button.</summary>
internal sealed class CallUsDialog : Form
{
    public CallUsDialog()
    {
        Text = "Phone Brightpath Tech Help";
        // All sizes come from Theme.S values set directly, not from form autoscaling.
        AutoScaleMode = AutoScaleMode.None;
        if (AppImages.AppIcon is Icon icon) Icon = icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Theme.S(440), Theme.S(300));
        Font = Theme.Ui(10f);

        var card = new CardPanel { Dock = DockStyle.Fill };

        var phoneGlyph = new Label { Text = Glyphs.Phone, Font = Theme.Icon(22f), Tag = "accent", AutoSize = true, Location = new Point(Theme.S(8), Theme.S(10)) };
        var head = new Label { Text = "Need help? Call us", Font = Theme.Semibold(13f), AutoSize = true, Location = new Point(Theme.S(56), Theme.S(12)) };
        var sub = new Label { Text = "Brightpath Tech Help", Font = Theme.Ui(10f), Tag = "sub", AutoSize = true, Location = new Point(Theme.S(57), Theme.S(42)) };

        var phone = new Label
        {
            Text = "555-010-0199",
            Font = Theme.Display(28f),
            AutoSize = true,
            Location = new Point(Theme.S(4), Theme.S(82)),
        };

        var site = new LinkLabel
        {
            Text = "brightpath.example",
            Font = Theme.Ui(10.5f),
            AutoSize = true,
            Location = new Point(Theme.S(8), Theme.S(140)),
            LinkBehavior = LinkBehavior.HoverUnderline,
        };
        site.LinkClicked += (_, _) => ShellLauncher.Open("https://brightpath.example");

        var copy = new RoundedButton("Copy number", ButtonKind.Standard, Glyphs.Copy);
        var close = new RoundedButton("Close", ButtonKind.Accent) { DialogResult = DialogResult.OK };
        copy.Location = new Point(Theme.S(4), Theme.S(196));
        close.Location = new Point(copy.Right + Theme.S(8), Theme.S(196));

        // Clipboard.SetText can throw when another program holds the clipboard, so a failure
        // becomes a message box. On success the button shows "Copied" with a new glyph and never
        // switches back.
        copy.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText("555-010-0199");
                copy.Text = "Copied";
                copy.Glyph = Glyphs.Completed;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not copy the number: " + ex.Message, Text);
            }
        };

        card.Controls.AddRange(new Control[] { phoneGlyph, head, sub, phone, site, copy, close });

        // The card fills a panel padded by Theme.S(16) on every side, which gives the card its
        // margin from the dialog's edges.
        var padHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Theme.S(16)) };
        padHost.Controls.Add(card);
        Controls.Add(padHost);

        // Close is both the accept and the cancel button, so Enter and Escape both click it and
        // end the dialog with DialogResult.OK.
        AcceptButton = close;
        CancelButton = close;
        Theme.Apply(this);
    }

    /// <summary>
    /// Title bar theming runs here because the window handle the form needs only exists once it has
    /// been created, not during the constructor.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.ApplyTitleBar(this);
    }
}
