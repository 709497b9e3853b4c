/*
 * Maps each interface concept to a one-character string from an icon font, so controls can draw
 * icons as text and refer to them by meaning instead of by code point.
 */
namespace WindowsRepairAssistant;

/// <summary>Fluent (Segoe Fluent Icons) glyphs used across the interface.</summary>
internal static class Glyphs
{
    /// <summary>
    /// Each value is a single UTF-16 character. It only shows as an icon when it is drawn in a font
    /// that has a glyph at that code point; in other fonts it may appear as a box or nothing.
    /// </summary>
    public const string Home = "\uE80F";
    public const string Warning = "\uE7BA";
    public const string HardDrive = "\uEDA2";
    public const string Network = "\uE968";
    public const string Apps = "\uE71D";
    public const string Repair = "\uE90F";
    public const string Update = "\uE895";
    public const string Broom = "\uEA99";
    public const string History = "\uE81C";
    public const string Document = "\uE8A5";
    public const string Devices = "\uE772";
    public const string Activity = "\uE9D9";
    public const string Copy = "\uE8C8";
    public const string Headset = "\uE95B";
    public const string Print = "\uE749";
    public const string Phone = "\uE717";
    public const string Calendar = "\uE787";
    public const string Globe = "\uE774";
    public const string Moon = "\uE708";
    public const string Sun = "\uE706";
    public const string Scan = "\uE721";
    public const string Save = "\uE74E";
    public const string Refresh = "\uE72C";
    public const string OpenExternal = "\uE8A7";
    public const string Shield = "\uEA18";
    public const string Completed = "\uE930";
    public const string Info = "\uE946";
    public const string System = "\uE7F8";
    public const string Laptop = "\uE770";
    public const string Processor = "\uE950";
    public const string Board = "\uEEA1";
    public const string Memory = "\uEEA0";
    public const string Display = "\uE964";
    public const string Monitor = "\uE7F4";
    public const string Sound = "\uE767";
    public const string Battery = "\uE83F";
    public const string Defender = "\uE83D";
    public const string Backup = "\uEBC4";
    public const string Tools = "\uE9E9";
    public const string Checklist = "\uEE92";
    public const string Power = "\uE7E8";
    public const string Temperature = "\uE9CA";
    /// <summary>
    /// Pdf shares its code point with Document, so both draw the identical icon, and changing one
    /// doesn't change the other.
    /// </summary>
    public const string Pdf = "\uE8A5";
    public const string Next = "\uE72A";
    public const string Back = "\uE72B";
}
