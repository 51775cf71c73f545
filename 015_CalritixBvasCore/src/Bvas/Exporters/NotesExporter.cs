/*
 * Exports the financial statement notes (code 4.5) by copying the active stored notes file for the
 * fiscal year into the output folder instead of building rows. A missing active record, a blank
 * path or a file absent from disk gives a NoData result with a message, and nothing is written.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;

namespace Calritix.Bvas.Core.Bvas.Exporters;

/// <summary>
/// Mali Tablo Dipnot ve Açıklamaları (4.5) — aktif PDF revizyonu.
/// </summary>
public sealed class NotesExporter : IBvasTableExporter
{
    private readonly INotesDocumentRepository _notesRepository;
    private readonly ICurrentCompanyContext _companyContext;

    public string TableCode => "4.5";
    public string TableName => "Mali Tablo Dipnot ve Açıklamaları";

    public NotesExporter(INotesDocumentRepository notesRepository, ICurrentCompanyContext companyContext)
    {
        _notesRepository = notesRepository;
        _companyContext = companyContext;
    }

    public async Task<BvasExportResult> ExportAsync(int fiscalYear, string outputFolder, CancellationToken ct = default, int? donem = null)
    {
        var activeFile = await _notesRepository.GetActiveByFiscalYearAsync(_companyContext.CompanyId, fiscalYear);
        if (activeFile is null || string.IsNullOrWhiteSpace(activeFile.FilePath) || !File.Exists(activeFile.FilePath))
        {
            return new BvasExportResult
            {
                TableCode = TableCode,
                TableName = TableName,
                FileName = string.Empty,
                RowCount = 0,
                Status = BvasSubmissionItemStatus.NoData,
                ErrorMessage = $"{fiscalYear} mali yılı için Dipnotlar modülünde aktif bir PDF revizyonu bulunamadı."
            };
        }

        // The extension comes from the source file, so a .pdf source gives
        // "4.5_MaliTabloDipnotVeAciklamalari.pdf".
        var fileName = "4.5_MaliTabloDipnotVeAciklamalari" + Path.GetExtension(activeFile.FilePath);
        var destination = Path.Combine(outputFolder, fileName);
        // overwrite replaces a file left by an earlier export. RowCount 1 counts the copied
        // document, not table rows.
        File.Copy(activeFile.FilePath, destination, overwrite: true);
        return new BvasExportResult { TableCode = TableCode, TableName = TableName, FileName = fileName, RowCount = 1, Status = BvasSubmissionItemStatus.Success };
    }
}
