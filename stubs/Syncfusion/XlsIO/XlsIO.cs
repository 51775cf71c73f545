// Stand-in for Syncfusion XlsIO (part of Syncfusion WPF), which is not available here.
// The XlsIO-shaped API hands every call on to ClosedXML; an Excel 97-2003 (.xls) file is read
// through ExcelDataReader and its sheets' values copied into a ClosedXML workbook.
using System.IO;
using System.Text;
using ClosedXML.Excel;
using ExcelDataReader;
using DrawingColor = System.Drawing.Color;

namespace Syncfusion.XlsIO;

public enum ExcelVersion { Excel97to2003, Excel2007, Excel2010, Excel2013, Excel2016, Xlsx }
public enum ExcelLineStyle { None, Thin }
public enum ExcelVAlign { VAlignTop, VAlignCenter, VAlignBottom }
public enum ExcelPageOrientation { Portrait, Landscape }
public enum ExcelPaperSize { PaperA4 }

/// <summary>Owns the workbooks it creates or opens; disposing it releases them.</summary>
public sealed class ExcelEngine : IDisposable
{
    private readonly ExcelApplication _application = new();

    public IApplication Excel => _application;

    public void Dispose() => _application.Close();
}

public interface IApplication
{
    ExcelVersion DefaultVersion { get; set; }
    IWorkbooks Workbooks { get; }
}

public interface IWorkbooks
{
    IWorkbook this[int index] { get; }
    IWorkbook Create(int worksheetCount);
    IWorkbook Open(string fileName);
}

public interface IWorkbook
{
    IWorksheets Worksheets { get; }
    void SaveAs(string fileName);
}

public interface IWorksheets
{
    IWorksheet this[int index] { get; }
}

public interface IWorksheet
{
    string Name { get; set; }
    IRange Range { get; }
    IRange UsedRange { get; }
    IRange this[int row, int column] { get; }
    IAutoFilters AutoFilters { get; }
    IPageSetup PageSetup { get; }
    void SetRowHeight(int row, double height);
}

public interface IAutoFilters
{
    IRange? FilterRange { get; set; }
}

public interface IPageSetup
{
    ExcelPageOrientation Orientation { get; set; }
    ExcelPaperSize PaperSize { get; set; }
    int FitToPagesWide { get; set; }
    bool IsFitToPage { get; set; }
}

/// <summary>A cell or block of cells; the indexers address cells of the whole worksheet (1-based).</summary>
public interface IRange
{
    IRange this[string name] { get; }
    IRange this[int row, int column] { get; }
    IRange this[int row, int column, int lastRow, int lastColumn] { get; }
    string Text { get; set; }
    double Number { get; set; }
    DateTime DateTime { get; set; }
    bool HasNumber { get; }
    bool HasDateTime { get; }
    string NumberFormat { get; set; }
    IStyle CellStyle { get; }
    int LastRow { get; }
    void Merge();
    void AutofitColumns();
    void FreezePanes();
}

public interface IStyle
{
    IFont Font { get; }
    IBorders Borders { get; }
    DrawingColor Color { get; set; }
    ExcelVAlign VerticalAlignment { get; set; }
}

public interface IFont
{
    bool Bold { get; set; }
    bool Italic { get; set; }
    double Size { get; set; }
    DrawingColor RGBColor { get; set; }
}

public interface IBorders
{
    ExcelLineStyle LineStyle { get; set; }
}

internal sealed class ExcelApplication : IApplication, IWorkbooks
{
    private readonly List<ExcelWorkbook> _workbooks = new();

    /// <summary>
    /// The version is stored but nothing here reads it, and workbooks are created and saved through
    /// ClosedXML whatever it holds, unlike XlsIO, where it sets the version of new workbooks.
    /// </summary>
    public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Xlsx;

    public IWorkbooks Workbooks => this;

    public IWorkbook this[int index] => _workbooks[index];

    public IWorkbook Create(int worksheetCount)
    {
        var workbook = new XLWorkbook();
        for (var i = 1; i <= Math.Max(1, worksheetCount); i++) workbook.AddWorksheet($"Sheet{i}");
        return Add(workbook);
    }

    // ExcelDataReader needs the legacy code pages of .xls files.
    static ExcelApplication() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public IWorkbook Open(string fileName) =>
        Add(string.Equals(Path.GetExtension(fileName), ".xls", StringComparison.OrdinalIgnoreCase)
            ? ReadLegacyWorkbook(fileName)
            : new XLWorkbook(fileName));

    private static XLWorkbook ReadLegacyWorkbook(string fileName)
    {
        using var stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ExcelReaderFactory.CreateBinaryReader(stream);
        var workbook = new XLWorkbook();
        do
        {
            var sheet = workbook.AddWorksheet(reader.Name);
            for (var row = 1; reader.Read(); row++)
            {
                for (var column = 0; column < reader.FieldCount; column++)
                    sheet.Cell(row, column + 1).Value = XLCellValue.FromObject(reader.GetValue(column));
            }
        } while (reader.NextResult());
        return workbook;
    }

    internal ExcelWorkbook Add(XLWorkbook workbook)
    {
        var wrapper = new ExcelWorkbook(workbook);
        _workbooks.Add(wrapper);
        return wrapper;
    }

    internal void Close()
    {
        foreach (var workbook in _workbooks) workbook.Book.Dispose();
        _workbooks.Clear();
    }
}

internal sealed class ExcelWorkbook(XLWorkbook book) : IWorkbook, IWorksheets
{
    internal XLWorkbook Book { get; } = book;

    public IWorksheets Worksheets => this;

    public IWorksheet this[int index] => new ExcelWorksheet(Book.Worksheet(index + 1));

    public void SaveAs(string fileName) => Book.SaveAs(fileName);
}

internal sealed class ExcelWorksheet(IXLWorksheet sheet) : IWorksheet, IAutoFilters, IPageSetup
{
    public string Name { get => sheet.Name; set => sheet.Name = value; }

    public IRange Range => new ExcelRange(sheet.Cell(1, 1).AsRange());

    public IRange UsedRange => sheet.RangeUsed() is { } used ? new ExcelRange(used) : new ExcelRange(sheet.Cell(1, 1).AsRange(), isEmpty: true);

    public IRange this[int row, int column] => new ExcelRange(sheet.Cell(row, column).AsRange());

    public IAutoFilters AutoFilters => this;

    public IPageSetup PageSetup => this;

    public void SetRowHeight(int row, double height) => sheet.Row(row).Height = height;

    IRange? IAutoFilters.FilterRange
    {
        get => sheet.AutoFilter.IsEnabled ? new ExcelRange(sheet.AutoFilter.Range) : null;
        set
        {
            if (value is null) sheet.AutoFilter.Clear();
            else ((ExcelRange)value).XlRange.SetAutoFilter();
        }
    }

    ExcelPageOrientation IPageSetup.Orientation
    {
        get => sheet.PageSetup.PageOrientation == XLPageOrientation.Landscape ? ExcelPageOrientation.Landscape : ExcelPageOrientation.Portrait;
        set => sheet.PageSetup.PageOrientation = value == ExcelPageOrientation.Landscape ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
    }

    ExcelPaperSize IPageSetup.PaperSize
    {
        get => ExcelPaperSize.PaperA4;
        // The getter always reports A4 and the setter writes A4 whatever value it is given, unlike
        // XlsIO, which keeps the paper size that was set.
        set => sheet.PageSetup.PaperSize = XLPaperSize.A4Paper;
    }

    int IPageSetup.FitToPagesWide
    {
        get => sheet.PageSetup.PagesWide;
        set => sheet.PageSetup.FitToPages(value, sheet.PageSetup.PagesTall);
    }

    bool IPageSetup.IsFitToPage
    {
        get => sheet.PageSetup.PagesWide > 0 || sheet.PageSetup.PagesTall > 0;
        set
        {
            if (value) sheet.PageSetup.FitToPages(Math.Max(1, sheet.PageSetup.PagesWide), sheet.PageSetup.PagesTall);
            else sheet.PageSetup.AdjustTo(100);
        }
    }
}

internal sealed class ExcelRange(IXLRange range, bool isEmpty = false) : IRange, IStyle, IFont, IBorders
{
    internal IXLRange XlRange { get; } = range;

    private IXLWorksheet Sheet => XlRange.Worksheet;

    private IXLCell FirstCell => XlRange.FirstCell();

    public IRange this[string name] => new ExcelRange(Sheet.Range(name));

    public IRange this[int row, int column] => new ExcelRange(Sheet.Cell(row, column).AsRange());

    public IRange this[int row, int column, int lastRow, int lastColumn] => new ExcelRange(Sheet.Range(row, column, lastRow, lastColumn));

    public string Text
    {
        get => FirstCell.Value.IsText ? FirstCell.GetString() : FirstCell.GetFormattedString();
        set => SetValue(value ?? string.Empty);
    }

    public double Number
    {
        get => FirstCell.Value.IsNumber ? FirstCell.Value.GetNumber() : double.NaN;
        set => SetValue(value);
    }

    public DateTime DateTime
    {
        get => FirstCell.Value.IsDateTime ? FirstCell.Value.GetDateTime() : DateTime.MinValue;
        set => SetValue(value);
    }

    public bool HasNumber => FirstCell.Value.IsNumber;

    public bool HasDateTime => FirstCell.Value.IsDateTime;

    public string NumberFormat
    {
        get => FirstCell.Style.NumberFormat.Format;
        set => XlRange.Style.NumberFormat.Format = value;
    }

    public IStyle CellStyle => this;

    public int LastRow => isEmpty ? 0 : XlRange.RangeAddress.LastAddress.RowNumber;

    public void Merge() => XlRange.Merge();

    public void AutofitColumns()
    {
        foreach (var column in XlRange.Columns()) column.WorksheetColumn().AdjustToContents();
    }

    private void SetValue(XLCellValue value)
    {
        foreach (var cell in XlRange.Cells()) cell.Value = value;
    }

    // Freezes the rows above and the columns left of this range's first cell, as Excel's "Freeze Panes" does.
    public void FreezePanes() => Sheet.SheetView.Freeze(FirstCell.Address.RowNumber - 1, FirstCell.Address.ColumnNumber - 1);

    IFont IStyle.Font => this;

    IBorders IStyle.Borders => this;

    DrawingColor IStyle.Color
    {
        get => FirstCell.Style.Fill.BackgroundColor.Color;
        set => XlRange.Style.Fill.BackgroundColor = XLColor.FromColor(value);
    }

    ExcelVAlign IStyle.VerticalAlignment
    {
        get => FirstCell.Style.Alignment.Vertical switch
        {
            XLAlignmentVerticalValues.Top => ExcelVAlign.VAlignTop,
            XLAlignmentVerticalValues.Center => ExcelVAlign.VAlignCenter,
            _ => ExcelVAlign.VAlignBottom
        };
        set => XlRange.Style.Alignment.Vertical = value switch
        {
            ExcelVAlign.VAlignTop => XLAlignmentVerticalValues.Top,
            ExcelVAlign.VAlignCenter => XLAlignmentVerticalValues.Center,
            _ => XLAlignmentVerticalValues.Bottom
        };
    }

    bool IFont.Bold { get => FirstCell.Style.Font.Bold; set => XlRange.Style.Font.Bold = value; }

    bool IFont.Italic { get => FirstCell.Style.Font.Italic; set => XlRange.Style.Font.Italic = value; }

    double IFont.Size { get => FirstCell.Style.Font.FontSize; set => XlRange.Style.Font.FontSize = value; }

    DrawingColor IFont.RGBColor
    {
        get => FirstCell.Style.Font.FontColor.Color;
        set => XlRange.Style.Font.FontColor = XLColor.FromColor(value);
    }

    ExcelLineStyle IBorders.LineStyle
    {
        get => FirstCell.Style.Border.TopBorder == XLBorderStyleValues.None ? ExcelLineStyle.None : ExcelLineStyle.Thin;
        set
        {
            var style = value == ExcelLineStyle.Thin ? XLBorderStyleValues.Thin : XLBorderStyleValues.None;
            XlRange.Style.Border.SetTopBorder(style).Border.SetBottomBorder(style).Border.SetLeftBorder(style).Border.SetRightBorder(style);
        }
    }
}
