/*
 * Reads the first worksheet of an Excel workbook into a DataTable whose columns follow a manual
 * ERP template. Row 1 must hold the template's headers in order. The first mismatch returns an
 * empty table with only a header error. Rows from 2 to the used range's last row are converted per
 * column: amount headers become decimals, the journal date header a DateTime, and the rest trimmed
 * text. Columns to the right of the template's count are never read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Calritix.Bvas.Core.Erp;
using Calritix.Bvas.Core.Models;
using Syncfusion.XlsIO;

namespace Calritix.Bvas.Ui.Common;

public sealed record ManualErpParseResult(
    DataTable Rows,
    List<ImportRowError> RowErrors,
    string? HeaderError);

public static class ManualErpExcelParser
{
    /// <summary>
    /// These names are matched ordinally against the template's header strings, not against the
    /// sheet's text.
    /// </summary>
    private static readonly HashSet<string> DecimalHeaders = new(StringComparer.Ordinal)
    {
        "BAKIYE", "TUTAR", "BORC_TOPLAM", "ALACAK_TOPLAM",
        "BORC_KALAN", "ALACAK_KALAN", "BORC", "ALACAK"
    };
    private const string DateHeader = "YEVMIYETARIHI";

    public static ManualErpParseResult Parse(string filePath, ManualErpTemplateDefinition template)
    {
        // The using declaration disposes the engine when Parse returns, on both return paths.
        using var excel = new ExcelEngine();
        var sheet = excel.Excel.Workbooks.Open(filePath).Worksheets[0];
        var headers = template.Headers;

        for (var i = 0; i < headers.Count; i++)
        {
            // Text is the displayed cell text, trimmed, so " TUTAR " in the sheet matches a
            // template header "tutar".
            var got = sheet.Range[1, i + 1].Text?.Trim();
            var expected = headers[i];
            if (!string.Equals(got, expected, StringComparison.OrdinalIgnoreCase))
            {
                return new ManualErpParseResult(
                    new DataTable(),
                    [],
                    $"Seçtiğiniz Excel dosyası \"{template.TableName}\" şablonuyla uyuşmuyor. " +
                    "Lütfen İçe Aktar menüsündeki \"Şablon İndir\" ile indirdiğiniz güncel şablonu kullanın.");
            }
        }

        var table = new DataTable();
        foreach (var header in headers)
            table.Columns.Add(header, typeof(object));

        var errors = new List<ImportRowError>();
        // If the sheet holds only the header row, the loop never runs and an empty table comes
        // back with no errors.
        var lastRow = sheet.UsedRange.LastRow;
        for (var row = 2; row <= lastRow; row++)
        {
            // A row that only held blank cells is dropped without an error before any conversion.
            // Emptiness is judged on displayed text, so a cell showing only spaces still counts
            // as blank.
            var empty = true;
            for (var col = 0; col < headers.Count && empty; col++)
                empty = string.IsNullOrWhiteSpace(sheet.Range[row, col + 1].Text);
            if (empty) continue;

            var values = new object[headers.Count];
            var skipRow = false;

            for (var col = 0; col < headers.Count; col++)
            {
                var cell = sheet.Range[row, col + 1];
                var header = headers[col];

                if (DecimalHeaders.Contains(header))
                {
                    if (!TryReadDecimal(cell, out var value))
                    {
                        // RowNumber is the sheet's own row, so the third data row is reported as
                        // 4. Only the first failing cell of a row is reported.
                        errors.Add(new ImportRowError { RowNumber = row, Message = $"{header} sayısal bir değer değil." });
                        skipRow = true;
                        break;
                    }

                    values[col] = value;
                }
                else if (header == DateHeader)
                {
                    if (!TryReadDate(cell, out var value))
                    {
                        errors.Add(new ImportRowError { RowNumber = row, Message = $"{header} geçerli bir tarih değil." });
                        skipRow = true;
                        break;
                    }

                    values[col] = value;
                }
                else values[col] = cell.Text?.Trim() ?? string.Empty;
            }

            // A row that failed conversion was already reported and is left out of the table.
            if (!skipRow) table.Rows.Add(values);
        }

        return new ManualErpParseResult(table, errors, null);
    }

    private static bool TryReadDecimal(IRange cell, out decimal value)
    {
        if (cell.HasNumber)
        {
            // Number is a double. One beyond decimal's range makes this cast throw
            // OverflowException instead of returning false.
            value = (decimal)cell.Number;
            return true;
        }

        var text = cell.Text?.Trim();
        // The current culture is tried first, so "12,5" reads as 12.5 and "1.234,50" as 1234.50
        // under Turkish settings; only if that fails does the invariant culture get a chance,
        // e.g. "1,234.50" as 1234.50.
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value)
            || decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryReadDate(IRange cell, out DateTime value)
    {
        if (cell.HasDateTime)
        {
            // Cells Excel already holds as dates are taken without any culture parsing.
            value = cell.DateTime;
            return true;
        }

        var text = cell.Text?.Trim();
        // As with decimals, the current culture is tried before the invariant one.
        return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
            || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }
}
