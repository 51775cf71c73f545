using Calritix.Bvas.Core.Enums;
using System;
namespace Calritix.Bvas.Core.EDefter;

/// <summary>
/// Bir dönemde zaten aktarılmış e-Defter dökümanlarının özeti.
/// </summary>
public sealed class EDefterImportedDocumentSummary
{
    /// <summary>
    /// Identifies a previously imported document in a period so a new file can be compared against
    /// it.
    /// </summary>
    public required string DocumentUniqueId { get; init; }

    public EDefterBeratStatus BeratStatus { get; init; }

    public DateOnly PeriodCoveredStart { get; init; }

    public DateOnly PeriodCoveredEnd { get; init; }

    /// <summary>
    /// Line count of the stored document, not of a new file.
    /// </summary>
    public int LineCount { get; init; }
}
