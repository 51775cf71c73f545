/*
 * Holds one parsed ledger file, meaning its header metadata plus all of its lines; both count
 * properties are derived from those lines each time they are read.
 */
using Calritix.Bvas.Core.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calritix.Bvas.Core.EDefter;

/// <summary>
/// Bir e-Defter Yevmiye dosyasının parse edilmiş üstverisi + satırları.
/// </summary>
public sealed class EDefterFileInfo
{
    public required string UniqueId { get; init; }

    public string? Vkn { get; init; }

    public DateOnly PeriodCoveredStart { get; init; }

    public DateOnly PeriodCoveredEnd { get; init; }

    public string? EntriesComment { get; init; }

    public EDefterBeratStatus BeratStatus { get; init; }

    public required IReadOnlyList<EDefterLedgerLine> Lines { get; init; }

    /// <summary>
    /// Counts distinct entry numbers by scanning Lines on every access, so three lines that share
    /// entry "12" add one to the count.
    /// </summary>
    public int EntryCount => Lines.Select(l => l.EntryNumber).Distinct().Count();
    public int LineCount => Lines.Count;
}
