using Calritix.Bvas.Core.Bvas;
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Services.Bvas;

/// <summary>
/// Henüz gerçek üreticisi yazılmamış bir tablo için yer tutucu. XML üretmez; sonucu
/// "Hata" olarak döndürür.
/// </summary>
public sealed class NotImplementedBvasTableExporter : IBvasTableExporter
{
    public string TableCode { get; }

    public string TableName { get; }

    public NotImplementedBvasTableExporter(string tableCode, string tableName)
    {
        TableCode = tableCode;
        TableName = tableName;
    }

    /// <summary>
    /// Always returns Error with an empty file name and zero rows. fiscalYear, outputFolder, donem
    /// and ct are ignored, and nothing is written to disk.
    /// </summary>
    public Task<BvasExportResult> ExportAsync(int fiscalYear, string outputFolder,
        CancellationToken ct = default, int? donem = null)
    {
        return Task.FromResult(new BvasExportResult
        {
            TableCode = TableCode,
            TableName = TableName,
            FileName = string.Empty,
            RowCount = 0,
            Status = BvasSubmissionItemStatus.Error,
            ErrorMessage = "Bu veri için üretici henüz yazılmadı."
        });
    }
}
