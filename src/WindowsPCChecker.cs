/*
 * Describes the side menu's data: a category has a name, a glyph and its pages; each page has a
 * key, title and subtitle.
 */
using System.Drawing.Drawing2D;
using System.Net.Http.Headers;
using Microsoft.Win32;
using WindowsRepairAssistant.Diagnostics;

namespace WindowsRepairAssistant;

// --- Navigation ---
// The menu on the left: categories, each holding one or more pages.
internal sealed record PageInfo(string Key, string Title, string Subtitle);

internal sealed record CategoryInfo(string Name, string Glyph, IReadOnlyList<PageInfo> Pages);
