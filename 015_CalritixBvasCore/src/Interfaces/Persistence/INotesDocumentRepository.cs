/*
 * Keeps notes document revisions per company. SetActiveAsync marks a revision for a fiscal year,
 * and GetActiveByFiscalYearAsync, which NotesExporter uses, may return null.
 */
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Core.Interfaces.Persistence;

public interface INotesDocumentRepository
{
    Task<List<NotesDocument>> GetAllAsync(int companyId);

    Task<NotesDocument?> GetActiveByFiscalYearAsync(int companyId, int fiscalYear);

    Task<NotesDocument> AddRevisionAsync(int companyId, NotesDocument document);

    Task SetActiveAsync(int companyId, int id, int fiscalYear);

    Task DeleteAsync(int companyId, int id);
}
