/*
 * Plans and applies the import of an E-Defter XML file for one company and fiscal year.
 * PreviewAsync parses the file, looks among stored document summaries for one with the same start
 * and end dates, and returns a plan whose Kind decides what CommitAsync writes.
 * CompareAgainstBeratliAsync builds that plan line by line when neither the earlier document nor
 * the new file is Taslak. CommitAsync takes a plan that can proceed, records a batch row, writes
 * the lines in one transaction, rebuilds the year's aggregation and stores the batch outcome.
 */
using System.Transactions;
using Calritix.Bvas.Core.EDefter;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.EDefter;
using Calritix.Bvas.Core.Interfaces.Persistence;

namespace Calritix.Bvas.Services.EDefter;

/// <summary>
/// E-Defter (Muhasebe Defteri) hareketlerini içeri alma servisi. <c>PreviewAsync → CommitAsync</c>
/// şablonunu izler. Preview, aynı firma + mali yıl içinde aynı KapsamTarihBaslangic/Bitis'e sahip
/// daha önce içe aktarılmış belgeyi bulur:
/// <list type="bullet">
/// <item><description>Hiç yoksa → <see cref="EDefterImportPlanKind.YeniIceAktarim"/>.</description></item>
/// <item><description>Var ama önceki belge Beratsız → <see cref="EDefterImportPlanKind.TaslakDegistiriliyor"/>:
/// önceki belgenin satırları silinip yerine yeni dosya yazılır.</description></item>
/// <item><description>Önceki belge Beratlı, yeni dosya Beratsız → <see cref="EDefterImportPlanKind.Cakisma"/>.</description></item>
/// <item><description>İkisi de Beratlı → satır satır karşılaştırma: aynı Satır No + aynı içerik atlanır,
/// aynı Satır No ama farklı içerik çakışmadır, mevcutta olmayan satırlar eklenir.</description></item>
/// </list>
/// </summary>
public sealed class EDefterImportService : IEDefterImportService
{
    /// <summary>
    /// Caps the conflict messages kept in a Cakisma plan. For example, 120 mismatching lines still
    /// give Kind Cakisma, but only the first 50 messages are kept.
    /// </summary>
    private const int MaxConflictDetails = 50;

    private readonly IEDefterImportRepository _repository;
    /// <summary>
    /// Used only after the lines have been committed, to rebuild the year's aggregated figures.
    /// </summary>
    private readonly IEDefterErpAggregationService _aggregationService;

    public EDefterImportService(
        IEDefterImportRepository repository,
        IEDefterErpAggregationService aggregationService)
    {
        _repository = repository;
        _aggregationService = aggregationService;
    }

    public async Task<EDefterImportPlan> PreviewAsync(
        int companyId,
        int fiscalYear,
        string filePath,
        IProgress<EDefterImportProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Parsing runs first, so the file's period dates and Berat status are known before the
        // stored summaries are searched.
        EDefterFileInfo fileInfo = await EDefterXmlParser.ParseAsync(filePath, progress, ct)
            .ConfigureAwait(false);
        string fileName = Path.GetFileName(filePath);

        IReadOnlyList<EDefterImportedDocumentSummary> summaries = await _repository
            .GetDocumentSummariesAsync(companyId, fiscalYear, ct)
            .ConfigureAwait(false);

        EDefterImportedDocumentSummary? samePeriodMatch =
            FindMatchingPeriodSummary(summaries, fileInfo, progress, ct);

        // No earlier document has these dates, so every parsed line goes into the plan.
        if (samePeriodMatch == null)
        {
            return new EDefterImportPlan
            {
                Kind = EDefterImportPlanKind.YeniIceAktarim,
                FileInfo = fileInfo,
                FiscalYear = fiscalYear,
                FileName = fileName,
                NewLineCount = fileInfo.Lines.Count,
                LinesToInsert = fileInfo.Lines
            };
        }

        // An earlier Taslak document is replaced whatever the new file's status. CommitAsync later
        // uses PreviousDocumentUniqueId to delete that document's lines.
        if (samePeriodMatch.BeratStatus == EDefterBeratStatus.Taslak)
        {
            return new EDefterImportPlan
            {
                Kind = EDefterImportPlanKind.TaslakDegistiriliyor,
                FileInfo = fileInfo,
                FiscalYear = fiscalYear,
                FileName = fileName,
                PreviousDocumentUniqueId = samePeriodMatch.DocumentUniqueId,
                PreviousLineCount = samePeriodMatch.LineCount,
                NewLineCount = fileInfo.Lines.Count,
                LinesToInsert = fileInfo.Lines
            };
        }

        // Beratlı bir dönemin üzerine imzasız (taslak) dosya yüklenemez.
        if (fileInfo.BeratStatus == EDefterBeratStatus.Taslak)
        {
            return new EDefterImportPlan
            {
                Kind = EDefterImportPlanKind.Cakisma,
                FileInfo = fileInfo,
                FiscalYear = fiscalYear,
                FileName = fileName,
                ConflictDetails =
                [
                    "Bu dönem zaten BERATLI (imzalı/kesinleşmiş) olarak içeri alınmış. " +
                    "Beratlı bir dönemin üzerine taslak (imzasız) bir dosya yüklenemez."
                ]
            };
        }

        // Reached only when the earlier document is not Taslak and the new file is not Taslak
        // either, so the outcome now depends on the individual lines.
        return await CompareAgainstBeratliAsync(
            companyId, fiscalYear, fileName, fileInfo, samePeriodMatch.DocumentUniqueId, progress, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Aynı tarih aralığına sahip belgelerden son eşleşeni döndürür; bulunamazsa
    /// <see langword="null"/> olur.
    /// </summary>
    private static EDefterImportedDocumentSummary? FindMatchingPeriodSummary(
        IReadOnlyList<EDefterImportedDocumentSummary> summaries,
        EDefterFileInfo fileInfo,
        IProgress<EDefterImportProgress>? progress,
        CancellationToken ct)
    {
        // With nothing to compare, a single 1-of-1 progress report is still sent so a progress
        // display reaches its end.
        if (summaries.Count == 0)
        {
            progress?.Report(new EDefterImportProgress
            {
                Phase = EDefterImportPhase.Karsilastiriliyor,
                Processed = 1,
                Total = 1
            });
            return null;
        }

        EDefterImportedDocumentSummary? sameRangeMatch = null;
        int processed = 0;
        // The loop does not stop at the first match. When several summaries share the same start
        // and end dates, the last one in the list wins.
        foreach (EDefterImportedDocumentSummary summary in summaries)
        {
            ct.ThrowIfCancellationRequested();
            processed++;
            if (summary.PeriodCoveredStart == fileInfo.PeriodCoveredStart &&
                summary.PeriodCoveredEnd == fileInfo.PeriodCoveredEnd)
                sameRangeMatch = summary;

            if (progress != null)
            {
                progress.Report(new EDefterImportProgress
                {
                    Phase = EDefterImportPhase.Karsilastiriliyor,
                    Processed = processed,
                    Total = summaries.Count,
                    CurrentEntryNumber = summary.DocumentUniqueId
                });
            }
        }
        return sameRangeMatch;
    }

    /// <summary>
    /// Beratlı dönemin mevcut satırlarını yeni dosyadaki satırlarla Satır No üzerinden karşılaştırır:
    /// <list type="bullet">
    ///   <item><b>Aynı (Satır No + içerik eşleşir)</b> → yazılmaz (SkippedIdenticalLineCount).</item>
    ///   <item><b>Değişmiş (Satır No eşleşir, içerik farklı)</b> → ÇAKIŞMA (en fazla 50 ayrıntı).</item>
    ///   <item><b>Eksik (mevcutta yok)</b> → yeni satır olarak eklenir.</item>
    /// </list>
    /// </summary>
    private async Task<EDefterImportPlan> CompareAgainstBeratliAsync(
        int companyId,
        int fiscalYear,
        string fileName,
        EDefterFileInfo fileInfo,
        string existingDocumentUniqueId,
        IProgress<EDefterImportProgress>? progress,
        CancellationToken ct)
    {
        var existingLines = await _repository
            .GetLinesAsync(companyId, fiscalYear, existingDocumentUniqueId, ct)
            .ConfigureAwait(false);
        // Keys on LineNumber. ToDictionary throws ArgumentException if two stored lines share a
        // number, and that exception ends the preview.
        Dictionary<string, EDefterLedgerLine> existingByLineNumber =
            existingLines.ToDictionary(l => l.LineNumber, l => l);

        List<EDefterLedgerLine> toInsert = new();
        List<string> conflictDetails = new();
        int identicalSkipped = 0;

        int comparedCount = 0;
        int linesTotal = fileInfo.Lines.Count;

        foreach (var incoming in fileInfo.Lines)
        {
            ct.ThrowIfCancellationRequested();
            comparedCount++;
            if (existingByLineNumber.TryGetValue(incoming.LineNumber, out EDefterLedgerLine? existing))
            {
                if (LinesHaveSameContent(existing, incoming))
                    identicalSkipped++;
                else
                    conflictDetails.Add(
                        $"Fiş {incoming.EntryNumber} / Satır {incoming.LineNumber}: mevcut kesinleşmiş kayıt " +
                        $"({existing.AccountMainId} — {existing.Amount:N2} {existing.DebitCreditCode}) " +
                        $"yeni dosyadakiyle uyuşmuyor ({incoming.AccountMainId} — " +
                        $"{incoming.Amount:N2} {incoming.DebitCreditCode}).");
            }
            else
            {
                toInsert.Add(incoming);
            }

            progress?.Report(new EDefterImportProgress
            {
                Phase = EDefterImportPhase.Karsilastiriliyor,
                Processed = comparedCount,
                Total = linesTotal,
                CurrentEntryNumber = incoming.EntryNumber,
                CurrentAccountCode = incoming.HesapKodu,
                CurrentAccountName = incoming.AccountMainDescription
            });
        }

        // A single conflict blocks the whole file. Lines that would otherwise have been inserted
        // are not carried into this plan.
        if (conflictDetails.Count > 0)
        {
            return new EDefterImportPlan
            {
                Kind = EDefterImportPlanKind.Cakisma,
                FileInfo = fileInfo,
                FiscalYear = fiscalYear,
                FileName = fileName,
                ConflictDetails = conflictDetails.Take(MaxConflictDetails).ToList()
            };
        }

        // Without conflicts, only the missing lines are kept. A re-import of an identical file
        // therefore yields NewLineCount 0, with every line counted as skipped.
        return new EDefterImportPlan
        {
            Kind = EDefterImportPlanKind.BeratliEkYukleme,
            FileInfo = fileInfo,
            FiscalYear = fiscalYear,
            FileName = fileName,
            NewLineCount = toInsert.Count,
            SkippedIdenticalLineCount = identicalSkipped,
            LinesToInsert = toInsert
        };
    }

    /// <summary>
    /// EntryNumber and descriptions are not compared. AccountMainId must match exactly, including
    /// case, while DebitCreditCode ignores case, so codes "A" and "a" count as equal.
    /// </summary>
    private static bool LinesHaveSameContent(EDefterLedgerLine existing, EDefterLedgerLine incoming)
    {
        // Tutar, Borç/Alacak kodu, hesap ve tarih aynıysa içerik aynı kabul edilir.
        return string.Equals(existing.AccountMainId, incoming.AccountMainId, StringComparison.Ordinal)
               && string.Equals(existing.DebitCreditCode, incoming.DebitCreditCode, StringComparison.OrdinalIgnoreCase)
               && existing.Amount == incoming.Amount
               && existing.PostingDate == incoming.PostingDate;
    }

    /// <summary>
    /// The batch row is inserted as Basarili before any line is written. It is then updated with
    /// the real outcome, so a failed import still leaves a batch row behind.
    /// </summary>
    public async Task<EDefterImportBatchRecord> CommitAsync(
        int companyId,
        EDefterImportPlan plan,
        string importedBy,
        IProgress<EDefterImportProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The plan is used as PreviewAsync built it, without re-reading stored lines. A plan that
        // cannot proceed is rejected before any row is written.
        if (!plan.CanProceed)
            throw new InvalidOperationException(
                "Çakışma (Cakisma) durumundaki bir plan içe aktarılamaz — önce çakışma giderilmeli.");

        // LineCount is the number of lines this import writes. For a BeratliEkYukleme plan it can
        // be smaller than the file's own line count.
        var batch = new EDefterImportBatchRecord
        {
            FiscalYear = plan.FiscalYear,
            FileName = plan.FileName,
            DocumentUniqueId = plan.FileInfo.UniqueId,
            PeriodCoveredStart = plan.FileInfo.PeriodCoveredStart,
            PeriodCoveredEnd = plan.FileInfo.PeriodCoveredEnd,
            BeratStatus = plan.FileInfo.BeratStatus,
            EntryCount = plan.FileInfo.EntryCount,
            LineCount = plan.LinesToInsert.Count,
            Status = EDefterImportBatchStatus.Basarili,
            ImportedBy = importedBy
        };
        // The batch insert happens before the transaction below opens, so its id exists even if
        // the line writes are rolled back.
        int batchId = await _repository.InsertBatchAsync(companyId, batch, ct).ConfigureAwait(false);

        try
        {
            IReadOnlyList<EDefterLedgerLine> lines = plan.LinesToInsert;
            // The earlier unsigned document's lines are deleted before the new ones are inserted.
            // This keeps two versions of the same period from being stored together. The delete
            // and the insert share one transaction, so a failed insert leaves the earlier lines.
            using (var scope = new TransactionScope(TransactionScopeOption.Required,
                       new TransactionOptions { IsolationLevel = IsolationLevel.ReadCommitted },
                       TransactionScopeAsyncFlowOption.Enabled))
            {
                // Only a TaslakDegistiriliyor plan that carries a previous id deletes anything;
                // every other kind only adds lines.
                if (plan.Kind == EDefterImportPlanKind.TaslakDegistiriliyor && plan.PreviousDocumentUniqueId != null)
                {
                    await _repository.DeleteLinesByDocumentAsync(companyId, plan.PreviousDocumentUniqueId, ct)
                        .ConfigureAwait(false);
                }

                // This loop only reports progress and checks cancellation. The lines are written
                // afterwards in a single InsertLinesAsync call, so progress reaches the total
                // before the write starts.
                int total = lines.Count;
                for (int i = 0; i < total; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    EDefterLedgerLine line = lines[i];
                    progress?.Report(new EDefterImportProgress
                    {
                        Phase = EDefterImportPhase.Aktariliyor,
                        Processed = i + 1,
                        Total = total,
                        CurrentEntryNumber = line.EntryNumber,
                        CurrentAccountCode = line.HesapKodu,
                        CurrentAccountName = line.AccountMainDescription
                    });
                }

                await _repository.InsertLinesAsync(companyId, plan.FiscalYear, plan.FileInfo.BeratStatus,
                    batchId, lines, ct).ConfigureAwait(false);
                // Complete is reached only if both the delete and the insert succeed; leaving the
                // using block without it rolls both back. The async flow option lets the ambient
                // transaction follow the awaits inside the block.
                scope.Complete();
            }

            // The rebuild runs after the transaction has committed. If it throws, the lines stay
            // stored while the catch marks the batch Hata.
            EDefterAggregationResult aggregation = await _aggregationService
                .RebuildAsync(companyId, plan.FiscalYear, ct)
                .ConfigureAwait(false);
            // The stored summary joins the plan's text and the aggregation's text with a single
            // space.
            string summary = plan.BuildSummaryText() + " " + aggregation.BuildSummaryText();

            await _repository.UpdateBatchResultAsync(companyId, batchId, EDefterImportBatchStatus.Basarili,
                plan.FileInfo.EntryCount, lines.Count, summary, null, ct).ConfigureAwait(false);

            // The returned record is the object built before the insert, now given its database
            // id. Its Status stays Basarili, as set when it was created.
            batch.Id = batchId;
            return batch;
        }
        catch (Exception ex)
        {
            // CancellationToken.None keeps the Hata update off the token that may have caused the
            // failure. The line count is recorded as 0, and the original exception is rethrown
            // unchanged.
            await _repository.UpdateBatchResultAsync(companyId, batchId, EDefterImportBatchStatus.Hata,
                plan.FileInfo.EntryCount, 0, null, ex.Message, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
