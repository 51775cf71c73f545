/*
 * Writes a pipe-delimited text file with an optional header line and one line per row, returning
 * how many data rows were written; the header is not counted, so an empty row set returns 0.
 * BvasExportResult holds the outcome of one table export.
 */
using System.Text;
using Calritix.Bvas.Core.Entities;
namespace Calritix.Bvas.Core.Bvas;

/// <summary>
/// BVAS raporu CSV çıktı motoru.
/// - Kodlama: UTF-8, BOM'suz.
/// - Ayraç: pipe ('|').
/// - Satır sonu: WriteLineAsync ile Environment.NewLine.
/// - Tırnak/escape uygulanmaz; null değerler boş yazılır.
/// </summary>
public static class BvasCsvWriter
{
    private const char Delimiter = '|';

    public static async Task<int> WriteAsync(
        string filePath,
        IReadOnlyList<string> headers,
        IEnumerable<IReadOnlyList<string>> rows,
        CancellationToken ct = default,
        bool includeHeader = true)
    {
        // With the BOM turned off, the file's first bytes are the header text itself.
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        // append: false overwrites any existing file at this path.
        await using var writer = new StreamWriter(filePath, append: false, encoding);

        if (includeHeader)
        {
            await writer.WriteLineAsync(string.Join(Delimiter, headers));
        }
        int count = 0;
        foreach (var row in rows)
        {
            // Cancellation is checked once per row, before that row is written.
            ct.ThrowIfCancellationRequested();
            // Values are written without quoting, and null becomes empty, so ["A", null, "B"]
            // gives "A||B".
            await writer.WriteLineAsync(string.Join(Delimiter, row.Select(v => v ?? string.Empty)));
            count++;
        }
        return count;
    }
}

public class BvasExportResult
{
    public required string TableCode { get; init; }
    public required string TableName { get; init; }
    public string FileName { get; init; } = string.Empty;
    public int RowCount { get; init; }
    public BvasSubmissionItemStatus Status { get; init; }
    public string? ErrorMessage { get; init; }
}
