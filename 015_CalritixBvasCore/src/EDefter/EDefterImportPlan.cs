/*
 * Describes what importing one ledger file will do before anything is written. Kind selects one of
 * four outcomes: a new import, a draft replacement, an addition to signed data, or a conflict. The
 * counts and conflict details only feed the summary text. LinesToInsert holds the rows to write.
 * CanProceed blocks only the conflict kind, and BuildSummaryText builds a multi-line message whose
 * wording depends on Kind.
 */
using Calritix.Bvas.Core.Enums;
using System;
using System.Collections.Generic;

namespace Calritix.Bvas.Core.EDefter;

/// <summary>
/// E-Defter dosyası içe aktarım öncesi oluşturulan plan — kullanıcıya önce dosyanın
/// ne yapacağı gösterilir; DB'ye yazılacak satırlar <c>LinesToInsert</c> içindedir.
/// </summary>
public sealed class EDefterImportPlan
{
    public required EDefterImportPlanKind Kind { get; init; }

    public required EDefterFileInfo FileInfo { get; init; }

    public required int FiscalYear { get; init; }

    public required string FileName { get; init; }

    public string? PreviousDocumentUniqueId { get; init; }

    public int PreviousLineCount { get; init; }

    public int NewLineCount { get; init; }

    public int SkippedIdenticalLineCount { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a plan built without lines reads as zero rows instead of
    /// null.
    /// </summary>
    public IReadOnlyList<EDefterLedgerLine> LinesToInsert { get; init; }
        = Array.Empty<EDefterLedgerLine>();

    public IReadOnlyList<string> ConflictDetails { get; init; }
        = Array.Empty<string>();

    /// <summary>
    /// True for every kind except Cakisma, so any kind other than the conflict counts as allowed.
    /// </summary>
    public bool CanProceed => Kind != EDefterImportPlanKind.Cakisma;

    public string BuildSummaryText()
    {
        var periodLabel = $"{FileInfo.PeriodCoveredStart:dd.MM.yyyy} - {FileInfo.PeriodCoveredEnd:dd.MM.yyyy}";
        // Any status other than Beratli gets the draft label.
        var stateLabel = FileInfo.BeratStatus == EDefterBeratStatus.Beratli ? "Beratlı (İmzalı/Kesinleşmiş)" : "Taslak (İmzasız)";

        // Every branch opens with the same period and status line. The draft case reports
        // PreviousLineCount as fully replaced, and the signed case reports skipped identical lines
        // against new ones. A conflict lists each detail on its own line, and an unhandled kind
        // yields an empty string.
        return Kind switch
        {
            EDefterImportPlanKind.YeniIceAktarim =>
                $"Dönem: {periodLabel} ({stateLabel})\n" +
                $"Bu dönem için daha önce içe aktarılmış veri yok.\n{NewLineCount} satır ({FileInfo.EntryCount} fiş) içe aktarılacak.",
            EDefterImportPlanKind.TaslakDegistiriliyor =>
                $"Dönem: {periodLabel} ({stateLabel})\n" +
                $"Bu dönem için daha önce içe aktarılmış TASLAK veri bulundu ({PreviousLineCount} satır) — TAMAMEN silinip yerine yenisi yazılacak.\n" +
                $"Yeni: {NewLineCount} satır ({FileInfo.EntryCount} fiş).",
            EDefterImportPlanKind.BeratliEkYukleme =>
                $"Dönem: {periodLabel} ({stateLabel})\n" +
                $"Bu dönem için daha önce içe aktarılmış BERATLI veri bulundu.\n" +
                $"{SkippedIdenticalLineCount} satır zaten mevcut (değiştirilmeyecek), {NewLineCount} satır yeni eklenecek.",
            EDefterImportPlanKind.Cakisma =>
                $"Dönem: {periodLabel} ({stateLabel})\n" +
                $"ÇAKIŞMA — bu dosya içe aktarılamaz:\n{string.Join('\n', ConflictDetails)}",
            _ => string.Empty,
        };
    }
}
