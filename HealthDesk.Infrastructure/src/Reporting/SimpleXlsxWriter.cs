/*
 * Writes an .xlsx workbook straight into a zip archive, without any spreadsheet library.
 * Worksheets are written first, one entry per sheet. Meanwhile three builders collect the matching
 * content-type overrides, workbook sheet entries and relationships, all keyed by the same 1-based
 * index. The package files that list them are added once the loop ends. Each cell carries its own
 * explicit reference, so gaps in a row still leave later cells in their correct columns.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace HealthDesk.Infrastructure.Reporting;

/// <summary>
/// Minimal .xlsx writer: an Open XML zip with one worksheet per sheet in order; numbers become
/// numeric cells, other values inline strings, and null a blank cell.
/// </summary>
internal static class SimpleXlsxWriter
{
    /// <summary>
    /// Creates the folder if needed and overwrites an existing file.
    /// </summary>
    public static void Write(string filePath, IReadOnlyList<XlsxSheet> sheets)
    {
        var fullPath = Path.GetFullPath(filePath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        using var stream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        var overrides = new StringBuilder();
        var sheetList = new StringBuilder();
        var relations = new StringBuilder();
        // Index n links the sheet entry, relationship rIdn and part worksheets/sheetn.xml, so all
        // four appends must use the same index.
        for (var index = 1; index <= sheets.Count; index++)
        {
            overrides.Append($"<Override PartName=\"/xl/worksheets/sheet{index}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            sheetList.Append($"<sheet name=\"{SecurityElement.Escape(SheetName(sheets[index - 1].Name))}\" sheetId=\"{index}\" r:id=\"rId{index}\"/>");
            relations.Append($"<Relationship Id=\"rId{index}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{index}.xml\"/>");
            Add(zip, $"xl/worksheets/sheet{index}.xml", SheetXml(sheets[index - 1]));
        }

        Add(zip, "[Content_Types].xml",
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
            + overrides + "</Types>");
        Add(zip, "_rels/.rels",
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>"
            + "</Relationships>");
        Add(zip, "xl/workbook.xml",
            "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
            + "<sheets>" + sheetList + "</sheets></workbook>");
        Add(zip, "xl/_rels/workbook.xml.rels",
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + relations + "</Relationships>");
    }

    private static string SheetXml(XlsxSheet sheet)
    {
        var xml = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        for (var row = 0; row < sheet.Rows.Count; row++)
        {
            xml.Append($"<row r=\"{row + 1}\">");
            for (var column = 0; column < sheet.Rows[row].Count; column++)
            {
                // The reference comes from the column position, so a skipped null cell leaves the
                // following cells in their own columns.
                var reference = ColumnName(column) + (row + 1);
                switch (sheet.Rows[row][column])
                {
                    case null:
                        break;
                    // Only finite numbers become numeric cells; NaN and infinities fall through to
                    // the text branch and appear as their invariant text.
                    case double or float or decimal or int or long when Convert.ToDouble(sheet.Rows[row][column], CultureInfo.InvariantCulture) is var number && double.IsFinite(number):
                        // The R format writes a string that round-trips to the same double, with a
                        // dot as the separator.
                        xml.Append($"<c r=\"{reference}\"><v>{number.ToString("R", CultureInfo.InvariantCulture)}</v></c>");
                        break;
                    case var value:
                        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                        // xml:space preserve keeps leading and trailing spaces, and Escape turns
                        // &, <, > and quotes into entities.
                        xml.Append($"<c r=\"{reference}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{SecurityElement.Escape(text)}</t></is></c>");
                        break;
                }
            }

            xml.Append("</row>");
        }

        return xml.Append("</sheetData></worksheet>").ToString();
    }

    /// <summary>0 is A, 25 is Z, 26 is AA.</summary>
    private static string ColumnName(int index)
    {
        var name = string.Empty;
        // Works like base 26 without a zero digit. Example: index 27 becomes 28; (28 - 1) % 26 = 1
        // gives B, then (28 - 1) / 26 = 1 gives A in front, so the result is AB.
        for (index++; index > 0; index = (index - 1) / 26)
            name = (char)('A' + (index - 1) % 26) + name;
        return name;
    }

    /// <summary>Spreadsheet programs allow at most 31 characters and none of []:*?/\ in a sheet name.</summary>
    private static string SheetName(string name)
    {
        // Forbidden characters become hyphens, and names longer than 31 characters are cut at that
        // length.
        var cleaned = string.Concat(name.Select(c => "[]:*?/\\".Contains(c) ? '-' : c));
        return cleaned.Length > 31 ? cleaned[..31] : cleaned;
    }

    private static void Add(ZipArchive zip, string name, string xml)
    {
        // Disposing the writer closes the entry, which a create-mode archive needs before it can
        // open the next one; UTF8Encoding(false) writes no byte-order mark ahead of the XML
        // declaration.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        writer.Write(xml);
    }
}
