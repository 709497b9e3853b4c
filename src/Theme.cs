/*
 * Declares the contract by which controls recolor themselves from a palette while handing each
 * child the background behind it, and the Tone set of semantic color roles.
 */
using System.Drawing.Drawing2D;

namespace WindowsRepairAssistant;

/// <summary>Anything that paints itself with colors looks them up from the active palette here, so
/// switching light/dark mode means telling every control in that tree.</summary>
internal interface IThemed
{
    /// <summary>Looks the control's colors up in <paramref name="palette"/> and applies them (recursing
    /// over any children), passing along the background this control should paint behind itself.
    /// Returns this control's own visible background for that to count as its parent's, or
    /// <see cref="Color.Empty"/> if the control is transparent.</summary>
    Color ApplyTheme(Palette palette, Color parentBackground);
}

/// <summary>
/// Semantic roles a control can be given instead of a fixed color.
/// </summary>
internal enum Tone { Normal, Accent, Good, Caution, Danger, Muted }
