/*
 * Describes the side menu's data: a category has a name, a glyph and its pages; each page has a
 * key, title and subtitle.
 */
namespace WindowsRepairAssistant;

// The menu on the left: categories, each holding one or more pages.
internal sealed record PageInfo(string Key, string Title, string Subtitle);

internal sealed record CategoryInfo(string Name, string Glyph, IReadOnlyList<PageInfo> Pages);
