/*
 * In-memory doubles for the settings, company, ERP, e-Defter import, aggregation and fiscal-year
 * interfaces the tests use, plus a temporary folder helper. Each double returns fixed or preloaded
 * data and records what a test needs to check: strings in call order, query ids with their
 * parameters, or replaced tables. Members these doubles don't model throw NotSupportedException,
 * so a call to one fails the test. The import repository double also imitates a database by
 * restoring deleted lines when the ambient System.Transactions transaction aborts.
 */
using System.Data;
using System.Transactions;
using Calritix.Bvas.Core.EDefter;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.EDefter;
using Calritix.Bvas.Core.Interfaces.Erp;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Settings;

namespace Calritix.Bvas.Tests;

internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The property is named Path, so System.IO.Path has to be written out here. The "N" format
    /// gives 32 hex digits without dashes, which makes each folder name unique.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bvas-tests-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    /// <summary>
    /// Only builds the path; the file exists once the test writes it.
    /// </summary>
    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // The existence check lets Dispose run twice, or after the folder is gone; the recursive
        // delete removes the test files too.
        if (Directory.Exists(Path)) Directory.Delete(Path, recursive: true);
    }
}

internal sealed class SettingsStoreDouble : IApplicationSettingsStore
{
    /// <summary>
    /// Read returns this same instance and Write discards its argument, so a test changes settings
    /// by editing Settings directly.
    /// </summary>
    public ApplicationSettings Settings { get; } = new() { BvasDecimalSeparator = ",", BvasDateFormat = "dd.MM.yyyy" };
    public string SettingsFilePath => "unused";
    public ApplicationSettings Read() => Settings;
    public void Write(ApplicationSettings settings) { }
}

internal sealed class CompanyContextDouble : ICurrentCompanyContext
{
    /// <summary>
    /// Id 7 matches the company the repository double holds and the id the e-Defter tests pass.
    /// </summary>
    public int CompanyId => 7;
    public string? CompanyName => "Örnek Belediyesi";
    /// <summary>
    /// The empty accessors drop subscribers, so Changed never fires; SetCurrentCompany changes
    /// nothing either.
    /// </summary>
    public event Action? Changed { add { } remove { } }
    public void SetCurrentCompany(int companyId, string? companyName = null) { }
}

internal sealed class CompanyRepositoryDouble : ICompanyRepository
{
    public Company Company { get; } = new()
    {
        Id = 7, CompanyName = "Örnek Belediyesi", InstitutionCode = "K01", AccountingUnitName = "Mali Hizmetler",
        AccountingUnitCode = "MB1", OfficerFullName = "Ayşe Yılmaz", OfficerTitle = "Müdür", OfficerEmail = "ayse@ornek.gov.tr",
        TaxId = "1234567890", DetsisNo = "1234567890123456", KepAddress = "ornek@hs01.kep.tr",
    };

    public Task<IReadOnlyList<Company>> GetAllAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<Company>>([Company]);
    /// <summary>
    /// Any other id gives null, as a missing company would.
    /// </summary>
    public Task<Company?> GetByIdAsync(int id, CancellationToken ct = default) => Task.FromResult(id == Company.Id ? Company : null);
    public Task<Company> AddAsync(Company company, CancellationToken ct = default) => throw new NotSupportedException();
    public Task UpdateAsync(Company company, CancellationToken ct = default) => throw new NotSupportedException();
}

/// <summary>ERP connectors per fiscal year; a year without one is unreachable, as the real factory reports it.</summary>
internal sealed class ErpConnectorFactoryDouble : IErpConnectorFactory
{
    /// <summary>
    /// Keyed by fiscal year; CreateAsync ignores the company id.
    /// </summary>
    public Dictionary<int, ErpConnectorDouble> Years { get; } = new();

    /// <summary>
    /// The exception is thrown by the call itself, not carried in a faulted task; awaiting the call
    /// directly surfaces it the same way.
    /// </summary>
    public Task<IErpConnector> CreateAsync(int companyId, int fiscalYear, CancellationToken ct = default) =>
        Years.TryGetValue(fiscalYear, out var connector)
            ? Task.FromResult<IErpConnector>(connector)
            : throw new InvalidOperationException("no setting");
}

internal sealed class ErpConnectorDouble(DataTable table) : IErpConnector
{
    /// <summary>
    /// Each query is recorded with its parameters in call order, so tests can check which queries
    /// ran.
    /// </summary>
    public List<(string QueryId, IReadOnlyDictionary<string, object>? Parameters)> Calls { get; } = [];
    public string ErpType => "Test";
    public Task<bool> TestConnectionAsync(CancellationToken ct = default) => Task.FromResult(true);

    public Task<DataTable> ExecuteQueryAsync(string queryId, IReadOnlyDictionary<string, object>? parameters = null, CancellationToken ct = default)
    {
        Calls.Add((queryId, parameters));
        // Every query id gets this same table instance, so edits made by a caller show up in later
        // results.
        return Task.FromResult(table);
    }

    public static ErpConnectorDouble With(string[] columns, params object?[][] rows)
    {
        var table = new DataTable();
        // Columns are typed object, so a cell accepts any value type.
        foreach (var column in columns) table.Columns.Add(column, typeof(object));
        // A null in the test rows becomes DBNull.Value, the value a database null reads as.
        foreach (var row in rows) table.Rows.Add(row.Select(v => v ?? DBNull.Value).ToArray());
        return new ErpConnectorDouble(table);
    }
}

internal sealed class EDefterImportRepositoryDouble : IEDefterImportRepository
{
    /// <summary>
    /// Returned for any company and year.
    /// </summary>
    public List<EDefterImportedDocumentSummary> Summaries { get; } = [];
    public List<EDefterLedgerLine> StoredLines { get; } = [];
    public List<string> Calls { get; } = [];
    public Exception? InsertLinesFailure { get; set; }

    public Task<int> InsertBatchAsync(int companyId, EDefterImportBatchRecord batch, CancellationToken ct = default)
    {
        // Only the status is recorded, and every batch gets id 42.
        Calls.Add($"InsertBatch:{batch.Status}");
        return Task.FromResult(42);
    }

    public Task<IReadOnlyList<EDefterImportedDocumentSummary>> GetDocumentSummariesAsync(int companyId, int fiscalYear, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<EDefterImportedDocumentSummary>>(Summaries);

    public Task<IReadOnlyList<EDefterLedgerLine>> GetLinesAsync(int companyId, int fiscalYear, string? documentUniqueId = null, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<EDefterLedgerLine>>(StoredLines.Where(l => documentUniqueId == null || l.DocumentUniqueId == documentUniqueId).ToList());

    public Task UpdateBatchResultAsync(int companyId, int batchId, EDefterImportBatchStatus status, int entryCount, int lineCount, string? summary, string? errorMessage, CancellationToken ct = default)
    {
        // The error message replaces the summary when present, so one string shows either the
        // failure or the success summary.
        Calls.Add($"UpdateBatch:{batchId}:{status}:{lineCount}:{errorMessage ?? summary}");
        return Task.CompletedTask;
    }

    public Task DeleteLinesByDocumentAsync(int companyId, string documentUniqueId, CancellationToken ct = default)
    {
        Calls.Add($"DeleteLines:{documentUniqueId}");
        // The removed lines are kept so the rollback handler can put them back.
        var removed = StoredLines.Where(l => l.DocumentUniqueId == documentUniqueId).ToList();
        StoredLines.RemoveAll(removed.Contains);
        // Like the database, a delete inside an ambient transaction is undone when it rolls back.
        if (Transaction.Current is { } transaction)
            transaction.TransactionCompleted += (_, e) =>
            {
                // Only an aborted transaction restores the lines, and they go back at the end of
                // the list; a committed one leaves them deleted.
                if (e.Transaction!.TransactionInformation.Status == TransactionStatus.Aborted) StoredLines.AddRange(removed);
            };
        return Task.CompletedTask;
    }

    public Task InsertLinesAsync(int companyId, int fiscalYear, EDefterBeratStatus beratStatus, int? importBatchId, IReadOnlyList<EDefterLedgerLine> lines, CancellationToken ct = default)
    {
        // The failure is thrown before the call is recorded, so a failed insert leaves no
        // InsertLines entry. Successful inserts are recorded but not added to StoredLines.
        if (InsertLinesFailure is not null) throw InsertLinesFailure;
        Calls.Add($"InsertLines:{importBatchId}:{beratStatus}:{lines.Count}");
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<EDefterImportBatchRecord>> GetBatchHistoryAsync(int companyId, int fiscalYear, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<HashSet<(string DocumentUniqueId, string LineIdentity)>> GetExistingLineKeysAsync(int companyId, int fiscalYear, CancellationToken ct = default) => throw new NotSupportedException();
    public Task DeleteBatchAsync(int companyId, int batchId, string documentUniqueId, CancellationToken ct = default) => throw new NotSupportedException();
}

internal sealed class AggregationDouble : IEDefterErpAggregationService
{
    public int Calls { get; private set; }

    public Task<EDefterAggregationResult> RebuildAsync(int companyId, int fiscalYear, CancellationToken ct = default)
    {
        // Counts rebuilds and returns the same fixed result each time.
        Calls++;
        return Task.FromResult(new EDefterAggregationResult(3, 1, 1, 2, 3));
    }
}

internal sealed class ManualErpDataRepositoryDouble : IManualErpDataRepository
{
    public List<(string QueryId, int FiscalYear, int? Donem, DataTable Rows, string SourceLabel)> Replaced { get; } = [];

    public Task ReplaceAsync(int companyId, string queryId, int fiscalYear, int? donem, DataTable rows, string sourceLabel = "", CancellationToken ct = default)
    {
        // Each replace is kept in call order, together with its table and source label.
        Replaced.Add((queryId, fiscalYear, donem, rows, sourceLabel));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the rows of the latest replace for the query id and period; fiscal year isn't
    /// matched, and Last throws InvalidOperationException when nothing matches.
    /// </summary>
    public DataTable Get(string queryId, int? donem = null) => Replaced.Last(r => r.QueryId == queryId && r.Donem == donem).Rows;

    public Task<bool> ExistsAsync(int companyId, string queryId, int fiscalYear, int? donem = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<DataTable> GetAsync(int companyId, string queryId, int fiscalYear, int? donem = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<ImportBatch>> GetBatchHistoryAsync(int companyId, string queryId, int fiscalYear, int? donem = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task SealBatchAsync(int batchId, CancellationToken ct = default) => throw new NotSupportedException();
}

internal sealed class FiscalYearErpSettingRepositoryDouble : IFiscalYearErpSettingRepository
{
    public List<FiscalYearErpSetting> Settings { get; } = [];

    public Task<FiscalYearErpSetting?> GetByFiscalYearAsync(int companyId, int fiscalYear, CancellationToken ct = default) =>
        Task.FromResult(Settings.FirstOrDefault(s => s.FiscalYear == fiscalYear));

    /// <summary>
    /// Hands out the live list itself, so changes by the caller reach the double.
    /// </summary>
    public Task<List<FiscalYearErpSetting>> GetAllAsync(int companyId, CancellationToken ct = default) => Task.FromResult(Settings);
    public Task<FiscalYearErpSetting> AddAsync(int companyId, FiscalYearErpSetting setting, CancellationToken ct = default) => throw new NotSupportedException();
    public Task UpdateAsync(int companyId, FiscalYearErpSetting setting, CancellationToken ct = default) => throw new NotSupportedException();
    public Task DeleteAsync(int companyId, int id, CancellationToken ct = default) => throw new NotSupportedException();
}
