/*
 * Records one import of a ledger file for a fiscal year: its period, signed or draft status, entry
 * and line counts, outcome status, summary or error text, and who ran it. Every field except Id is
 * set only at creation.
 */
using Calritix.Bvas.Core.Enums;
using System;

namespace Calritix.Bvas.Core.EDefter;

/// <summary>
/// Bir e-Defter dosyası için import geçmişi özeti — kimin ne zaman hangi dönemde aktardığı.
/// </summary>
public sealed class EDefterImportBatchRecord
{
    /// <summary>
    /// Unlike the init-only fields, Id can be assigned after the object is constructed.
    /// </summary>
    public int Id { get; set; }

    public required int FiscalYear { get; init; }

    public required string FileName { get; init; }

    public required string DocumentUniqueId { get; init; }

    public DateOnly PeriodCoveredStart { get; init; }

    public DateOnly PeriodCoveredEnd { get; init; }

    public EDefterBeratStatus BeratStatus { get; init; }

    public int EntryCount { get; init; }

    public int LineCount { get; init; }

    public EDefterImportBatchStatus Status { get; init; }

    public string? Summary { get; init; }

    public string? ErrorMessage { get; init; }

    public string? ImportedBy { get; init; }

    /// <summary>
    /// Takes the UTC clock reading when the object is created, unless an object initializer
    /// supplies another value.
    /// </summary>
    public DateTime ImportedAtUtc { get; init; }
        = DateTime.UtcNow;}
