/*
 * Writes a minimal PDF 1.4 file by hand: pages collect drawing operators as text, and the document
 * assembles them into numbered objects with a cross-reference table. Callers get pages from
 * AddPage and draw on them using coordinates measured from the top edge, which each page flips
 * into PDF's bottom-up space. They call Save once all drawing is done, because Save reads each
 * page's Content at that moment. Objects 1 to 4 are fixed: the catalog, the page tree, and regular
 * and bold Helvetica. Each page then adds a page object and a content stream, and a document info
 * object comes last.
 */
using System.Globalization;
using System.Text;

namespace HealthDesk.Infrastructure.Reporting;

/// <summary>
/// Holds pages in the order they were added, and that order becomes the page order of the saved
/// file.
/// </summary>
internal sealed class SimplePdfDocument
{
    /// <summary>
    /// Used for every page's MediaBox and handed to each new page for its coordinate flip.
    /// </summary>
    public const double PageWidth = 595.28; // A4 portrait in points.
    public const double PageHeight = 841.89;
    private readonly List<SimplePdfPage> _pages = [];

    public SimplePdfPage AddPage()
    {
        var page = new SimplePdfPage(PageWidth, PageHeight);
        _pages.Add(page);

        return page;
    }

    /// <summary>
    /// Creates the target folder if needed and overwrites any existing file; with no pages it still
    /// writes a catalog and an empty page tree with /Count 0.
    /// </summary>
    public void Save(string path, string title)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);

        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var stream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None);
        // offsets[n] is the byte position of object n; slot 0 stands for the free head entry of
        // the xref table, which has no object.
        var offsets = new List<long> { 0 };

        WriteAscii(stream, "%PDF-1.4\n");
        stream.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]);

        // Page and content ids are handed out in pairs after the four fixed objects. Example with
        // two pages: pages 5 and 7, contents 6 and 8, info 9, so size is 9 and the xref lists 10
        // entries.
        var pageIds = new int[_pages.Count];
        var contentIds = new int[_pages.Count];
        var nextObjectId = 5;
        for (var index = 0; index < _pages.Count; index++)
        {
            pageIds[index] = nextObjectId++;
            contentIds[index] = nextObjectId++;
        }

        var infoId = nextObjectId++;
        // The info object gets the highest id, so its id is also the number of real objects used
        // for the xref and /Size.
        var size = infoId;

        WriteObject(stream, offsets, 1, "<< /Type /Catalog /Pages 2 0 R >>");
        WriteObject(
            stream,
            offsets,
            2,
            $"<< /Type /Pages /Count {_pages.Count} /Kids [{string.Join(" ", pageIds.Select(id => $"{id} 0 R"))}] >>");
        // Both fonts use WinAnsiEncoding, which maps the octal escapes from EncodeText to glyphs;
        // /F1 and /F2 in each page's resources refer to these two objects.
        WriteObject(stream, offsets, 3, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        WriteObject(stream, offsets, 4, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");

        // Each page object is followed at once by its content stream, so object offsets are
        // recorded in ascending id order.
        for (var index = 0; index < _pages.Count; index++)
        {
            var page = _pages[index];
            WriteObject(
                stream,
                offsets,
                pageIds[index],
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(PageWidth)} {F(PageHeight)}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {contentIds[index]} 0 R >>");
            WriteStreamObject(stream, offsets, contentIds[index], page.Content);
        }

        var safeTitle = SimplePdfPage.EncodeText(title);
        // CreationDate uses local time without a zone offset.
        WriteObject(
            stream,
            offsets,
            infoId,
            $"<< /Title ({safeTitle}) /Producer ({SimplePdfPage.EncodeText("HealthDesk")}) /CreationDate (D:{DateTime.Now:yyyyMMddHHmmss}) >>");

        // startxref must give the byte position where the xref keyword begins, so it is taken
        // before the table is written.
        var startXref = stream.Position;
        // Each xref entry is exactly 20 bytes (10-digit offset, space, 5-digit generation, space,
        // flag, space, newline), and readers rely on that fixed width to find objects.
        WriteAscii(stream, $"xref\n0 {size + 1}\n");
        WriteAscii(stream, "0000000000 65535 f \n");
        for (var objectId = 1; objectId <= size; objectId++)
        {
            var offset = objectId < offsets.Count ? offsets[objectId] : 0;
            WriteAscii(stream, $"{offset:0000000000} 00000 n \n");
        }

        // /Size counts object 0 as well, hence size + 1.
        WriteAscii(stream, $"trailer\n<< /Size {size + 1} /Root 1 0 R /Info {infoId} 0 R >>\nstartxref\n{startXref}\n%%EOF\n");
    }

    private static void WriteObject(Stream stream, List<long> offsets, int id, string body)
    {
        // The position is taken before the header, so the xref points at the "id 0 obj" line
        // itself.
        EnsureOffset(offsets, id, stream.Position);
        WriteAscii(stream, $"{id} 0 obj\n{body}\nendobj\n");
    }

    private static void WriteStreamObject(Stream stream, List<long> offsets, int id, string content)
    {
        // /Length must equal the stream's byte count, so the content is encoded first; it is ASCII
        // because EncodeText and F emit only ASCII.
        var bytes = Encoding.ASCII.GetBytes(content);
        EnsureOffset(offsets, id, stream.Position);
        WriteAscii(stream, $"{id} 0 obj\n<< /Length {bytes.Length} >>\nstream\n");
        stream.Write(bytes);
        WriteAscii(stream, "\nendstream\nendobj\n");
    }

    private static void EnsureOffset(List<long> offsets, int id, long offset)
    {
        // Pads the list with zero placeholders so that any id can be set directly, even when ids
        // arrive out of order.
        while (offsets.Count <= id)
        {
            offsets.Add(0);
        }

        offsets[id] = offset;
    }

    private static void WriteAscii(Stream stream, string value)
    {
        var bytes = Encoding.ASCII.GetBytes(value);
        stream.Write(bytes);
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, as PDF syntax needs; at most three
    /// decimals are kept, e.g. 1.23456 becomes 1.235 and 2.0 becomes 2.
    /// </summary>
    private static string F(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>
/// Records drawing operators for one page; callers give y as a distance from the top edge, and each
/// method converts it with height minus top, because PDF's origin is the bottom-left corner.
/// </summary>
internal sealed class SimplePdfPage(double width, double height)
{
    private readonly double _width = width;
    private readonly double _height = height;
    private readonly StringBuilder _content = new();

    /// <summary>
    /// Read by SimplePdfDocument.Save, so drawing after Save does not reach the written file.
    /// </summary>
    public string Content => _content.ToString();

    public void Text(double x, double top, double size, string text, bool bold = false, PdfRgb? color = null)
    {
        var fill = color ?? PdfRgb.Text;
        // Td sets the text baseline, so the font size is also subtracted to place the line below
        // top; e.g. top 100 and size 12 on A4 give 841.89 - 100 - 12 = 729.89.
        var pdfY = _height - top - size;
        // Each drawing is wrapped in q/Q so that its colour and line width do not carry over to
        // later drawings.
        _content.AppendLine("q");
        _content.AppendLine($"{F(fill.R)} {F(fill.G)} {F(fill.B)} rg");
        _content.AppendLine($"BT /{(bold ? "F2" : "F1")} {F(size)} Tf {F(x)} {F(pdfY)} Td ({EncodeText(text)}) Tj ET");
        _content.AppendLine("Q");
    }

    public void Line(double x1, double top1, double x2, double top2, double width = 1, PdfRgb? color = null)
    {
        var stroke = color ?? PdfRgb.Border;
        _content.AppendLine("q");
        // RG sets the stroke colour and w the line width.
        _content.AppendLine($"{F(stroke.R)} {F(stroke.G)} {F(stroke.B)} RG {F(width)} w");
        _content.AppendLine($"{F(x1)} {F(_height - top1)} m {F(x2)} {F(_height - top2)} l S");
        _content.AppendLine("Q");
    }

    public void Rect(double x, double top, double width, double height, PdfRgb? fill = null, PdfRgb? stroke = null, double strokeWidth = 1)
    {
        // re takes the bottom-left corner, so the rectangle's height is subtracted as well as top.
        var pdfY = _height - top - height;
        _content.AppendLine("q");
        if (fill is not null)
        {
            _content.AppendLine($"{F(fill.Value.R)} {F(fill.Value.G)} {F(fill.Value.B)} rg");
        }

        if (stroke is not null)
        {
            _content.AppendLine($"{F(stroke.Value.R)} {F(stroke.Value.G)} {F(stroke.Value.B)} RG {F(strokeWidth)} w");
        }

        // B fills and strokes, f only fills, and S only strokes; with neither colour given, the
        // outline is stroked in the colour and width already in effect.
        var op = fill is not null && stroke is not null ? "B" : fill is not null ? "f" : "S";
        _content.AppendLine($"{F(x)} {F(pdfY)} {F(width)} {F(height)} re {op}");
        _content.AppendLine("Q");
    }

    public void Polyline(
        IEnumerable<(double X, double Top)> points,
        double width = 1.4,
        PdfRgb? color = null)
    {
        var list = points.ToList();

        // A path needs at least two points, so empty or single-point input draws nothing.
        if (list.Count < 2)
        {
            return;
        }

        var stroke = color ?? PdfRgb.Accent;
        _content.AppendLine("q");
        // 1 J and 1 j give round line caps and joins, so the corners of a chart line look smooth.
        _content.AppendLine($"{F(stroke.R)} {F(stroke.G)} {F(stroke.B)} RG {F(width)} w 1 J 1 j");
        _content.AppendLine($"{F(list[0].X)} {F(_height - list[0].Top)} m");
        for (var index = 1; index < list.Count; index++)
        {
            _content.AppendLine($"{F(list[index].X)} {F(_height - list[index].Top)} l");
        }

        // S strokes the path built by m and l; the embedded newline keeps Q on its own line.
        _content.AppendLine("S\nQ");
    }

    public void Circle(double cx, double topCy, double radius, PdfRgb fill)
    {
        var pdfCy = _height - topCy;
        _content.AppendLine("q");
        _content.AppendLine($"{F(fill.R)} {F(fill.G)} {F(fill.B)} rg");
        // approximate circle by four Bezier curves
        const double k = 0.5522847498;
        // Starts at the rightmost point and draws four quarter arcs counter-clockwise; each
        // control point lies k * radius from its end point along the tangent, and the closing f
        // fills the shape.
        _content.AppendLine($"{F(cx + radius)} {F(pdfCy)} m");
        _content.AppendLine($"{F(cx + radius)} {F(pdfCy + k * radius)} {F(cx + k * radius)} {F(pdfCy + radius)} {F(cx)} {F(pdfCy + radius)} c");
        _content.AppendLine($"{F(cx - k * radius)} {F(pdfCy + radius)} {F(cx - radius)} {F(pdfCy + k * radius)} {F(cx - radius)} {F(pdfCy)} c");
        _content.AppendLine($"{F(cx - radius)} {F(pdfCy - k * radius)} {F(cx - k * radius)} {F(pdfCy - radius)} {F(cx)} {F(pdfCy - radius)} c");
        _content.AppendLine($"{F(cx + k * radius)} {F(pdfCy - radius)} {F(cx + radius)} {F(pdfCy - k * radius)} {F(cx + radius)} {F(pdfCy)} c f");
        _content.AppendLine("Q");
    }

    /// <summary>
    /// Returns the body of a PDF literal string; callers add the surrounding parentheses
    /// themselves.
    /// </summary>
    public static string EncodeText(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Replaces characters that Latin-1 cannot hold with ASCII look-alikes before the byte
        // conversion.
        var normalized = value
            .Replace("–", "-")
            .Replace("—", "-")
            .Replace("→", "->")
            .Replace("↔", "<->")
            .Replace("₂", "2")
            .Replace("≥", ">=")
            .Replace("≤", "<=")
            .Replace("✓", "OK")
            .Replace("•", "-")
            .Replace("…", "...");

        var bytes = Encoding.Latin1.GetBytes(normalized);
        var builder = new StringBuilder(bytes.Length * 2);
        foreach (var code in bytes)
        {
            // Parentheses and the backslash would end or escape the literal string, so each one
            // gets a backslash in front.
            if (code is 40 or 41 or 92)
            {
                builder.Append('\\').Append((char)code);
                continue;
            }

            // Control bytes and non-ASCII bytes become three-digit octal escapes so the stream
            // stays ASCII; e.g. ä is byte 228, octal 344, written as \344.
            if (code < 32 || code >= 127)
            {
                builder.Append('\\').Append(Convert.ToString(code, 8).PadLeft(3, '0'));
                continue;
            }

            builder.Append((char)code);
        }

        return builder.ToString();
    }

    private static string F(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>
/// Colour components range from 0 to 1, as the rg and RG operators expect.
/// </summary>
internal readonly record struct PdfRgb(double R, double G, double B)
{
    public static PdfRgb Text { get; } = new(0.12, 0.16, 0.20);
    public static PdfRgb Muted { get; } = new(0.40, 0.47, 0.51);
    public static PdfRgb Border { get; } = new(0.86, 0.89, 0.91);
    public static PdfRgb Accent { get; } = new(0.91, 0.36, 0.41);
    public static PdfRgb SoftRose { get; } = new(1.0, 0.95, 0.96);
    public static PdfRgb SoftBlue { get; } = new(0.95, 0.97, 0.99);
    public static PdfRgb SoftGreen { get; } = new(0.95, 0.98, 0.96);
    public static PdfRgb SoftAmber { get; } = new(1.0, 0.98, 0.93);
    public static PdfRgb GridMinor { get; } = new(0.94, 0.94, 0.94);
    public static PdfRgb GridMajor { get; } = new(0.82, 0.82, 0.82);
}
