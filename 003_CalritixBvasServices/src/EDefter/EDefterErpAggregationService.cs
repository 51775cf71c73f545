using System.Data;
using Calritix.Bvas.Core.Bvas;
using Calritix.Bvas.Core.EDefter;
using Calritix.Bvas.Core.Erp;
using Calritix.Bvas.Core.Interfaces.EDefter;
using Calritix.Bvas.Core.Interfaces.Persistence;

namespace Calritix.Bvas.Services.EDefter;

/// <summary>
/// Derives the manual ERP report tables (bilanço, gelir tablosu, geçici/kesin mizan, birleştirilmiş
/// veriler) of a fiscal year from its stored e-Defter ledger lines. Accounts are summed on their
/// 3-digit TDHP main account; each table is written as a new batch, so the newest import wins.
/// </summary>
public sealed class EDefterErpAggregationService : IEDefterErpAggregationService
{
    private const string SourceLabel = "e-Defter (XML)";

    private readonly IEDefterImportRepository _importRepository;
    private readonly IManualErpDataRepository _manualErpDataRepository;

    public EDefterErpAggregationService(
        IEDefterImportRepository importRepository,
        IManualErpDataRepository manualErpDataRepository)
    {
        _importRepository = importRepository;
        _manualErpDataRepository = manualErpDataRepository;
    }

    public async Task<EDefterAggregationResult> RebuildAsync(int companyId, int fiscalYear, CancellationToken ct = default)
    {
        var lines = await _importRepository.GetLinesAsync(companyId, fiscalYear, null, ct).ConfigureAwait(false);
        var accounts = Summarize(lines);

        var balanceSheet = NewTable(ManualErpTemplateDefinitions.BalanceSheet);
        var incomeStatement = NewTable(ManualErpTemplateDefinitions.IncomeStatement);
        foreach (var account in accounts)
        {
            var hesapTipi = TdhpClassifier.GetHesapTipi(account.Code);
            if (hesapTipi.Length > 0)
            {
                // Stored as debit minus credit; the balance sheet export turns PASIF balances positive.
                balanceSheet.Rows.Add(account.Code, account.Name, hesapTipi,
                    TdhpClassifier.GetBolumKodu(account.Code), TdhpClassifier.GetGrupKodu(account.Code),
                    account.Debit - account.Credit);
            }
            else if (account.Code.Length == 3 && TdhpClassifier.GetBolumKodu(account.Code) == "6")
            {
                // Income accounts show their credit balance, deductions and expenses their debit
                // balance; the group name is left blank for the export's configured group names.
                var tutar = IsCreditNatureIncomeAccount(account.Code) ? account.Credit - account.Debit : account.Debit - account.Credit;
                incomeStatement.Rows.Add(account.Code, account.Name, DBNull.Value, tutar);
            }
        }

        var finalTrialBalance = BuildTrialBalance(accounts);
        var journal = BuildJournal(lines);

        await ReplaceAsync(companyId, fiscalYear, ManualErpTemplateDefinitions.BalanceSheet, null, balanceSheet, ct).ConfigureAwait(false);
        await ReplaceAsync(companyId, fiscalYear, ManualErpTemplateDefinitions.IncomeStatement, null, incomeStatement, ct).ConfigureAwait(false);
        await ReplaceAsync(companyId, fiscalYear, ManualErpTemplateDefinitions.FinalTrialBalance, null, finalTrialBalance, ct).ConfigureAwait(false);

        // Interim trial balances are cumulative from January to the quarter's end; a quarter the
        // ledger has not reached yet is written empty.
        for (var donem = 1; donem <= 4; donem++)
        {
            var lastMonth = donem * 3;
            var reached = lines.Any(l => l.PostingDate.Month > lastMonth - 3 && l.PostingDate.Month <= lastMonth);
            var quarterAccounts = reached ? Summarize(lines.Where(l => l.PostingDate.Month <= lastMonth)) : [];
            await ReplaceAsync(companyId, fiscalYear, ManualErpTemplateDefinitions.InterimTrialBalance, donem,
                BuildTrialBalance(quarterAccounts), ct).ConfigureAwait(false);
        }

        // The journal is written for the whole year; the repository stores it per posting month.
        await ReplaceAsync(companyId, fiscalYear, ManualErpTemplateDefinitions.CombinedJournal, null, journal, ct).ConfigureAwait(false);

        return new EDefterAggregationResult(
            lines.Count,
            balanceSheet.Rows.Count,
            incomeStatement.Rows.Count,
            finalTrialBalance.Rows.Count,
            journal.Rows.Count);
    }

    private Task ReplaceAsync(int companyId, int fiscalYear, ManualErpTemplateDefinition template, int? donem, DataTable rows, CancellationToken ct) =>
        _manualErpDataRepository.ReplaceAsync(companyId, template.QueryId, fiscalYear, donem, rows, SourceLabel, ct);

    private static List<AccountTotal> Summarize(IEnumerable<EDefterLedgerLine> lines) =>
        lines.GroupBy(l => l.AccountMainId.Trim())
            .Where(g => g.Key.Length > 0)
            .Select(g => new AccountTotal(
                g.Key,
                AccountTextNormalizer.NormalizeName(g.Select(l => l.AccountMainDescription).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d))) ?? string.Empty,
                g.Where(l => l.IsDebit).Sum(l => l.Amount),
                g.Where(l => !l.IsDebit).Sum(l => l.Amount)))
            .OrderBy(a => a.Code, StringComparer.Ordinal)
            .ToList();

    private static DataTable BuildTrialBalance(IEnumerable<AccountTotal> accounts)
    {
        var table = NewTable(ManualErpTemplateDefinitions.FinalTrialBalance);
        foreach (var account in accounts)
        {
            var net = account.Debit - account.Credit;
            table.Rows.Add(account.Code, account.Name, account.Debit, account.Credit, Math.Max(net, 0m), Math.Max(-net, 0m));
        }

        return table;
    }

    private static DataTable BuildJournal(IEnumerable<EDefterLedgerLine> lines)
    {
        var table = NewTable(ManualErpTemplateDefinitions.CombinedJournal);
        foreach (var line in lines.OrderBy(l => l.PostingDate))
        {
            var hesapAdi = string.IsNullOrWhiteSpace(line.AccountSubId) ? line.AccountMainDescription : line.AccountSubDescription ?? line.AccountMainDescription;
            // The counterparty columns stay empty; the export fills them from the running accounts.
            table.Rows.Add(
                line.PostingDate.ToDateTime(TimeOnly.MinValue),
                line.EntryNumber,
                (object?)hesapAdi ?? DBNull.Value,
                line.HesapKodu,
                line.IsDebit ? line.Amount : 0m,
                line.IsDebit ? 0m : line.Amount,
                DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value,
                (object?)(line.DetailComment ?? line.EntryComment) ?? DBNull.Value,
                (object?)(line.DocumentTypeDescription ?? line.DocumentType) ?? DBNull.Value);
        }

        return table;
    }

    private static DataTable NewTable(ManualErpTemplateDefinition template)
    {
        var table = new DataTable(template.QueryId);
        foreach (var header in template.Headers)
        {
            table.Columns.Add(header, typeof(object));
        }

        return table;
    }

    /// <summary>
    /// TDHP groups 60 (brüt satışlar), 64 and 67 (other ordinary and extraordinary income) and the
    /// profit accounts 690/692 carry credit balances; every other class-6 account is a deduction or expense.
    /// </summary>
    private static bool IsCreditNatureIncomeAccount(string code) =>
        TdhpClassifier.GetGrupKodu(code) is "60" or "64" or "67" || code is "690" or "692";

    private sealed record AccountTotal(string Code, string Name, decimal Debit, decimal Credit);
}
