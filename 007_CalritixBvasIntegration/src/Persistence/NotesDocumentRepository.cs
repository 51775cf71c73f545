/*
 * Stores and reads uploaded notes-document revisions in dbo.NotesDocuments, with every query and
 * update limited to one company id. Each method gets its own open connection from the factory and
 * disposes it before returning. Revisions are grouped by fiscal year, and the IsActive flag marks
 * the current one. The two write paths that set that flag first clear it for the company and year,
 * then set it on a single row. Both steps run in one transaction, so a failure leaves the old
 * flags untouched.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration.Persistence
{
    public sealed class NotesDocumentRepository : INotesDocumentRepository
    {
        /// <summary>
        /// Supplies an already opened connection on each call, so no method here calls Open itself.
        /// </summary>
        private readonly IApplicationDbConnectionFactory _connectionFactory;

        public NotesDocumentRepository(IApplicationDbConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Returns active and inactive revisions alike, newest fiscal year first and the latest
        /// upload first within a year, or an empty list if the company has none.
        /// </summary>
        public async Task<List<NotesDocument>> GetAllAsync(int companyId)
        {
            var result = new List<NotesDocument>();
            const string sql = "SELECT Id, FiscalYear, FileName, FilePath, FileSizeBytes, UploadedAtUtc, IsActive FROM dbo.NotesDocuments WHERE CompanyId = @CompanyId ORDER BY FiscalYear DESC, UploadedAtUtc DESC";
            await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
            await using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@CompanyId", companyId);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) result.Add(Map(reader));
            return result;
        }

        /// <summary>
        /// Returns null when the year has no active row; with no ORDER BY, if several rows were
        /// flagged active, whichever the server reads first is returned.
        /// </summary>
        public async Task<NotesDocument> GetActiveByFiscalYearAsync(int companyId, int fiscalYear)
        {
            const string sql = "SELECT Id, FiscalYear, FileName, FilePath, FileSizeBytes, UploadedAtUtc, IsActive FROM dbo.NotesDocuments WHERE CompanyId = @CompanyId AND FiscalYear = @FiscalYear AND IsActive = 1";
            await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
            await using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@CompanyId", companyId);
            command.Parameters.AddWithValue("@FiscalYear", fiscalYear);
            await using var reader = await command.ExecuteReaderAsync();
            return await reader.ReadAsync() ? Map(reader) : null;
        }

        /// <summary>
        /// Mutates and returns the same document instance, filling in its new Id and setting
        /// IsActive. For example, if year 2023 has active row 5, afterwards row 5 is inactive and
        /// the new row is the only active one for 2023.
        /// </summary>
        public async Task<NotesDocument> AddRevisionAsync(int companyId, NotesDocument document)
        {
            await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
            await using var transaction = connection.BeginTransaction();
            try
            {
                // Deactivation must run before the insert, because the insert sets IsActive to 1
                // and would otherwise be cleared by this update too.
                await using var deactivateCmd = new SqlCommand(
                    @"UPDATE dbo.NotesDocuments SET IsActive = 0 WHERE CompanyId = @CompanyId AND FiscalYear = @FiscalYear AND IsActive = 1",
                    connection, transaction);
                deactivateCmd.Parameters.AddWithValue("@CompanyId", companyId);
                deactivateCmd.Parameters.AddWithValue("@FiscalYear", document.FiscalYear);
                await deactivateCmd.ExecuteNonQueryAsync();

                // The UploadedAtUtc value comes from the caller's document and is not set here.
                const string insertSql = @"
                INSERT INTO dbo.NotesDocuments (CompanyId, FiscalYear, FileName, FilePath, FileSizeBytes, UploadedAtUtc, IsActive)
                OUTPUT INSERTED.Id
                VALUES (@CompanyId, @FiscalYear, @FileName, @FilePath, @FileSizeBytes, @UploadedAtUtc, 1)";

                await using var insertCmd = new SqlCommand(insertSql, connection, transaction);
                insertCmd.Parameters.AddWithValue("@CompanyId", companyId);
                insertCmd.Parameters.AddWithValue("@FiscalYear", document.FiscalYear);
                insertCmd.Parameters.AddWithValue("@FileName", document.FileName);
                insertCmd.Parameters.AddWithValue("@FilePath", document.FilePath);
                insertCmd.Parameters.AddWithValue("@FileSizeBytes", document.FileSizeBytes);
                insertCmd.Parameters.AddWithValue("@UploadedAtUtc", document.UploadedAtUtc);
                // OUTPUT INSERTED.Id makes ExecuteScalarAsync return the generated key, and the
                // cast assumes an int identity column.
                document.Id = (int)(await insertCmd.ExecuteScalarAsync());
                document.IsActive = true;
                await transaction.CommitAsync();
                return document;
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Makes the row with this id the single active revision for its company and fiscal year,
        /// deactivating whichever row was active before.
        /// </summary>
        public async Task SetActiveAsync(int companyId, int id, int fiscalYear)
        {
            await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
            await using var transaction = connection.BeginTransaction();
            try
            {
                await using var deactivateCmd = new SqlCommand(
                    @"UPDATE dbo.NotesDocuments SET IsActive = 0 WHERE CompanyId = @CompanyId AND FiscalYear = @FiscalYear AND IsActive = 1",
                    connection, transaction);
                deactivateCmd.Parameters.AddWithValue("@CompanyId", companyId);
                deactivateCmd.Parameters.AddWithValue("@FiscalYear", fiscalYear);
                await deactivateCmd.ExecuteNonQueryAsync();

                // This matches on Id, CompanyId and FiscalYear. If no row matches, the deactivation
                // is rolled back and nothing changes.
                await using var activateCmd = new SqlCommand(
                    @"UPDATE dbo.NotesDocuments SET IsActive = 1 WHERE Id = @Id AND CompanyId = @CompanyId AND FiscalYear = @FiscalYear",
                    connection, transaction);
                activateCmd.Parameters.AddWithValue("@Id", id);
                activateCmd.Parameters.AddWithValue("@CompanyId", companyId);
                activateCmd.Parameters.AddWithValue("@FiscalYear", fiscalYear);
                // Zero rows means the id does not exist, belongs to another company, or is filed
                // under a different fiscal year.
                if (await activateCmd.ExecuteNonQueryAsync() == 0)
                {
                    await transaction.RollbackAsync();
                    return;
                }

                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Deletes active and inactive rows alike without promoting another revision, so deleting
        /// the active one leaves that year with none; a non-matching id is silently ignored.
        /// </summary>
        public async Task DeleteAsync(int companyId, int id)
        {
            const string sql = @"DELETE FROM dbo.NotesDocuments WHERE Id = @Id AND CompanyId = @CompanyId";
            await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
            await using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@Id", id);
            command.Parameters.AddWithValue("@CompanyId", companyId);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Reads columns by ordinal, so both SELECT lists must keep this exact column order, from
        /// Id at 0 to IsActive at 6.
        /// </summary>
        private static NotesDocument Map(SqlDataReader reader) => new NotesDocument
        {
            Id = reader.GetInt32(0),
            FiscalYear = reader.GetInt32(1),
            FileName = reader.GetString(2),
            FilePath = reader.GetString(3),
            FileSizeBytes = reader.GetInt64(4),
            UploadedAtUtc = reader.GetDateTime(5),
            IsActive = reader.GetBoolean(6),
        };
    }
}
