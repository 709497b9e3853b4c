/*
 * Interfaces that let a panel fetch the text a row copies, learn that a card already carries its
 * own Copy button, and ask a wrapping label how tall it must be at a given width.
 */

namespace WindowsRepairAssistant.Ui;

/// <summary>The plain text block a row copies when clicked anywhere along it.</summary>
internal interface ICopyText
{
    string CopyText { get; }
}

/// <summary>A copyable card that shows its own Copy button, so a stack doesn't add the corner
/// one <see cref="CopySupport.Enhance"/> would.</summary>
internal interface IOwnCopyButton
{
}

/// <summary>A wrapping label whose preferred height depends on its width, so a panel can ask it
/// to claim that height instead of clipping lines just below the space left over for it.</summary>
internal interface IHeightForWidth
{
    int PreferredHeightFor(int width);
}
