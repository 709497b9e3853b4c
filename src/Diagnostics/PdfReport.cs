/*
 * Saves the last checkup and hardware test as a PDF through PDFsharp. The pages hold the same text
 * as the saved text report (each report's ToText, checkup first, the hardware test on a page of its
 * own), word-wrapped onto A4 pages, with the mascot at the top right of the first page. A report's
 * title line, its section headings in capitals and each result's "[STATUS] title: summary" line
 * are set in bold. PDFsharp needs the font files themselves, so ReportFonts hands it Segoe UI or
 * Arial from Windows' Fonts folder, or DejaVu Sans where those don't exist (Mono on Linux).
 */
using System.Drawing.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace WindowsRepairAssistant.Diagnostics;

internal static class PdfReport
{
    private const double Margin = 50, FontSize = 10, TitleSize = 14, Indent = 18, MascotHeight = 72;

    /// <summary>The font resolver is set once for the process, before the first font is made.</summary>
    static PdfReport() => GlobalFontSettings.FontResolver = new ReportFonts();

    /// <summary>Writes the PDF to path; either report may be null, not both.</summary>
    public static void Save(CheckupReport? checkup, HardwareTestReport? hardware, Image? mascot, string path)
    {
        using var document = new PdfDocument();
        document.Info.Title = "PC Health Report";
        var regular = new XFont(ReportFonts.Family, FontSize, XFontStyleEx.Regular);
        var bold = new XFont(ReportFonts.Family, FontSize, XFontStyleEx.Bold);
        var title = new XFont(ReportFonts.Family, TitleSize, XFontStyleEx.Bold);

        XGraphics? gfx = null;
        PdfPage? page = null;
        double y = 0, mascotBottom = 0, mascotWidth = 0;

        void NewPage()
        {
            gfx?.Dispose();
            page = document.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            gfx = XGraphics.FromPdfPage(page);
            y = Margin;
        }

        NewPage();
        if (mascot is not null)
        {
            // PDFsharp reads the image from a PNG copy; the mascot keeps its proportions.
            var stream = new MemoryStream();
            mascot.Save(stream, ImageFormat.Png);
            stream.Position = 0;
            var image = XImage.FromStream(stream);
            mascotWidth = MascotHeight * image.PixelWidth / Math.Max(1, image.PixelHeight);
            gfx!.DrawImage(image, page!.Width.Point - Margin - mascotWidth, Margin, mascotWidth, MascotHeight);
            mascotBottom = Margin + MascotHeight;
        }

        void Write(string text)
        {
            var lines = text.Replace("\r", "").TrimEnd('\n').Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                var font = i == 0 ? title
                    : line.StartsWith("[", StringComparison.Ordinal) || IsHeading(line) ? bold : regular;
                var left = Margin + (line.StartsWith(" ", StringComparison.Ordinal) ? Indent : 0);
                var height = font.Size * 1.4;
                if (line.Trim().Length == 0)
                {
                    y += height / 2;
                    continue;
                }
                foreach (var part in Wrap(line.Trim(), font, () => (page!.Width.Point - Margin - left)
                             - (document.PageCount == 1 && y < mascotBottom ? mascotWidth + 12 : 0)))
                {
                    if (y + height > page!.Height.Point - Margin)
                    {
                        NewPage();
                    }
                    gfx!.DrawString(part, font, XBrushes.Black, new XPoint(left, y), XStringFormats.TopLeft);
                    y += height;
                }
            }
        }

        // Breaks a line into pieces that fit the width at the current height, word by word; a
        // single word wider than the page is left whole.
        IEnumerable<string> Wrap(string line, XFont font, Func<double> width)
        {
            var current = "";
            foreach (var word in line.Split(' '))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && gfx!.MeasureString(candidate, font).Width > width())
                {
                    yield return current;
                    current = word;
                }
                else
                {
                    current = candidate;
                }
            }
            yield return current;
        }

        if (checkup is not null)
        {
            Write(checkup.ToText());
        }
        if (hardware is not null)
        {
            if (checkup is not null)
            {
                NewPage();
            }
            Write(hardware.ToText());
        }
        gfx?.Dispose();
        document.Save(path);
    }

    /// <summary>A line in capitals, such as "HEALTH SCORE: 82/100 — Good" or "LIMITS".</summary>
    private static bool IsHeading(string line)
    {
        var head = line.Split(':')[0];
        return head.Any(char.IsLetter) && head == head.ToUpperInvariant() && !line.StartsWith(" ", StringComparison.Ordinal);
    }

    /// <summary>Gives PDFsharp the regular and bold faces of the first font found on this machine.</summary>
    private sealed class ReportFonts : IFontResolver
    {
        public const string Family = "Report";

        private static readonly string WindowsFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
            new(bold ? "bold" : "regular");

        public byte[] GetFont(string faceName)
        {
            string[] files = faceName == "bold"
                ? ["segoeuib.ttf", "arialbd.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"]
                : ["segoeui.ttf", "arial.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"];
            // Path.Combine keeps the rooted DejaVu paths as they are.
            var found = files.Select(f => WindowsFonts.Length > 0 || Path.IsPathRooted(f) ? Path.Combine(WindowsFonts, f) : "")
                .FirstOrDefault(File.Exists);
            return found is not null
                ? File.ReadAllBytes(found)
                : throw new FileNotFoundException("No font for the PDF was found (Segoe UI, Arial or DejaVu Sans).");
        }
    }
}
