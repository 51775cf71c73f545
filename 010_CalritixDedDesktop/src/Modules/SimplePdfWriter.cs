/*
 * Writes a minimal single-page PDF of plain text lines. Write assembles five numbered objects
 * (catalog, page tree, page, Helvetica font, content stream) and records each object's byte offset
 * while writing. It then emits the cross-reference table and trailer that point back to those
 * offsets. Before drawing, each line passes through ToPdfText and Escape.
 */
using System.Text;

namespace Calritix.Ded.Desktop.Modules;

internal static class SimplePdfWriter
{
    public static void Write(string fileName, IReadOnlyList<string> lines)
    {
        var objects = new List<string>();
        var content = BuildContent(lines);
        objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
        objects.Add("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        // A MediaBox of 842 by 595 points is landscape A4.
        objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        objects.Add($"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}\nendstream");

        using var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
        using var writer = new StreamWriter(stream, Encoding.ASCII);
        writer.WriteLine("%PDF-1.4");
        // Index 0 is a placeholder for PDF object 0, the free entry; Skip(1) drops it when the
        // xref rows are written.
        var offsets = new List<long> { 0 };
        for (var i = 0; i < objects.Count; i++)
        {
            // Flushing before reading Position makes the offset include text still buffered in the
            // writer.
            writer.Flush();
            offsets.Add(stream.Position);
            writer.WriteLine($"{i + 1} 0 obj");
            writer.WriteLine(objects[i]);
            writer.WriteLine("endobj");
        }

        writer.Flush();
        var xref = stream.Position;
        writer.WriteLine($"xref\n0 {objects.Count + 1}");
        writer.WriteLine("0000000000 65535 f ");
        foreach (var offset in offsets.Skip(1))
        {
            writer.WriteLine($"{offset:0000000000} 00000 n ");
        }
        writer.WriteLine($"trailer << /Size {objects.Count + 1} /Root 1 0 R >>");
        writer.WriteLine("startxref");
        writer.WriteLine(xref);
        writer.WriteLine("%%EOF");
    }

    private static string BuildContent(IReadOnlyList<string> lines)
    {
        var sb = new StringBuilder();
        sb.AppendLine("BT");
        sb.AppendLine("/F1 8 Tf");
        sb.AppendLine("36 560 Td");
        // At most 34 lines are drawn, starting at y 560 and moving down 15 points each. The 34th
        // sits at 560 - 33*15 = 65, and later lines are dropped.
        foreach (var line in lines.Take(34))
        {
            sb.Append('(').Append(Escape(ToPdfText(line))).AppendLine(") Tj");
            sb.AppendLine("0 -15 Td");
        }
        sb.AppendLine("ET");
        return sb.ToString();
    }

    /// <summary>
    /// Turkish letters are folded to ASCII because the file is written with ASCII encoding, which
    /// would turn them into question marks.
    /// </summary>
    private static string ToPdfText(string value) =>
        value.Replace('ı', 'i')
            .Replace('İ', 'I')
            .Replace('ğ', 'g')
            .Replace('Ğ', 'G')
            .Replace('ü', 'u')
            .Replace('Ü', 'U')
            .Replace('ş', 's')
            .Replace('Ş', 'S')
            .Replace('ö', 'o')
            .Replace('Ö', 'O')
            .Replace('ç', 'c')
            .Replace('Ç', 'C');

    /// <summary>
    /// Backslashes are escaped first so the backslashes added for parentheses are not doubled.
    /// </summary>
    private static string Escape(string value) => value.Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("(", "\\(", StringComparison.Ordinal)
        .Replace(")", "\\)", StringComparison.Ordinal);
}
