// Stand-in for Syncfusion WPF (Syncfusion.UI.Xaml.Grid.Converter, SfDataGrid to Excel export), which is not available here.
// Writes the grid's visible columns and rows through the XlsIO stand-in.
using System.Globalization;
using System.Windows.Media;
using Syncfusion.XlsIO;

namespace Syncfusion.UI.Xaml.Grid.Converter;

public delegate void GridExcelExportingEventHandler(object sender, GridExcelExportingEventArgs e);

public enum ExportCellType { HeaderCell, RecordCell }

/// <summary>
/// Only ExcelVersion, StartRowIndex and ExportingEventHandler exist in this stub; Syncfusion's
/// options also offer settings such as ExcludeColumns and ExportMode.
/// </summary>
public class ExcelExportingOptions
{
    public ExcelVersion ExcelVersion { get; set; } = ExcelVersion.Xlsx;

    /// <summary>Worksheet row (1-based) that receives the header row; rows above it stay free.</summary>
    public int StartRowIndex { get; set; }

    /// <summary>Called for every exported cell; a handler that sets Handled has its <see cref="ExportCellStyle"/> applied.</summary>
    public GridExcelExportingEventHandler? ExportingEventHandler { get; set; }
}

public class ExportFontInfo
{
    public bool Bold { get; set; }
}

public class ExportCellStyle
{
    public Brush? BackGroundBrush { get; set; }
    public Brush? ForeGroundBrush { get; set; }
    public ExportFontInfo FontInfo { get; } = new();
}

public class GridExcelExportingEventArgs : EventArgs
{
    internal GridExcelExportingEventArgs(ExportCellType cellType) => CellType = cellType;

    public ExportCellType CellType { get; }
    public ExportCellStyle CellStyle { get; } = new();
    public bool Handled { get; set; }
}

public static class GridExcelExportExtension
{
    /// <summary>
    /// Writes a header row of the visible columns at <see cref="ExcelExportingOptions.StartRowIndex"/> and one row per item
    /// of <paramref name="view"/> below it, into the first sheet of a new workbook owned by the returned engine.
    /// </summary>
    public static ExcelEngine ExportToExcel(this SfDataGrid grid, ICollectionViewAdv? view, ExcelExportingOptions options)
    {
        var engine = new ExcelEngine();
        engine.Excel.DefaultVersion = options.ExcelVersion;
        var sheet = engine.Excel.Workbooks.Create(1).Worksheets[0];
        var columns = grid.Columns.Where(c => !c.IsHidden).ToList();
        var row = Math.Max(1, options.StartRowIndex);

        for (var c = 0; c < columns.Count; c++)
        {
            var cell = sheet[row, c + 1];
            cell.Text = columns[c].HeaderText;
            if (!Raise(grid, options, cell, ExportCellType.HeaderCell)) cell.CellStyle.Font.Bold = true;
        }

        // The stub writes only the header row and one row per record, with no group caption,
        // stacked header or summary rows, which Syncfusion's export can include.
        foreach (var item in (System.Collections.IEnumerable?)view ?? (System.Collections.IEnumerable?)grid.View ?? Array.Empty<object>())
        {
            row++;
            for (var c = 0; c < columns.Count; c++)
            {
                var value = columns[c].ValueOf(item);
                var cell = sheet[row, c + 1];
                Write(cell, columns[c], value);
                Raise(grid, options, cell, ExportCellType.RecordCell);
            }
        }

        sheet.UsedRange.AutofitColumns();
        return engine;
    }

    private static void Write(IRange cell, GridColumn column, object? value)
    {
        switch (value)
        {
            case null or DBNull:
                return;
            case DateTime date:
                cell.DateTime = date;
                cell.NumberFormat = column is GridDateTimeColumn { Pattern: Windows.Shared.DateTimePattern.LongDate }
                    ? CultureInfo.CurrentCulture.DateTimeFormat.LongDatePattern
                    : CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + (date.TimeOfDay == TimeSpan.Zero || column is GridDateTimeColumn ? string.Empty : " HH:mm");
                return;
            case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                cell.Number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (column is GridNumericColumn numeric)
                    cell.NumberFormat = numeric.NumberDecimalDigits > 0 ? "#,##0." + new string('0', numeric.NumberDecimalDigits) : "#,##0";
                return;
            default:
                cell.Text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
                return;
        }
    }

    private static bool Raise(SfDataGrid grid, ExcelExportingOptions options, IRange cell, ExportCellType cellType)
    {
        if (options.ExportingEventHandler is null) return false;
        var args = new GridExcelExportingEventArgs(cellType);
        options.ExportingEventHandler(grid, args);
        if (!args.Handled) return false;

        var style = args.CellStyle;
        if (style.BackGroundBrush is SolidColorBrush back) cell.CellStyle.Color = ToDrawing(back.Color);
        if (style.ForeGroundBrush is SolidColorBrush fore) cell.CellStyle.Font.RGBColor = ToDrawing(fore.Color);
        cell.CellStyle.Font.Bold = style.FontInfo.Bold;
        return true;
    }

    private static System.Drawing.Color ToDrawing(Color color) => System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
}
