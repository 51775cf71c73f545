namespace Calritix.Bvas.Core.Bvas;

/// <summary>
/// Implementations take the company from the current company context, not from a parameter, so each
/// call exports whichever company is current when it runs.
/// </summary>
public interface IBvasTableExporter
{
    string TableCode { get; }
    string TableName { get; }

    /// <summary>
    /// <paramref name="donem"/> (1-4): dönem-bazlı dökümanlar için dönem filtresi bitiş tarihi
    /// (fn_DonemBitis). Mali-yıl tabanlı dökümanlarda yok sayılır.
    /// </summary>
    Task<BvasExportResult> ExportAsync(int fiscalYear, string outputFolder, CancellationToken ct = default, int? donem = null);

    /// <summary>
    /// Ekran önizlemesi için aynı tabloyu dosyaya yazmadan üretir — bkz. <see cref="BvasTableData"/>.
    /// Varsayılan uygulama önizlemeyi desteklemediğini bildirir.
    /// </summary>
    Task<BvasTableData> GetDataAsync(int fiscalYear, CancellationToken ct = default, int? donem = null) =>
        throw new NotSupportedException(GetType().Name + " ekran önizlemesini desteklemiyor.");
}
