using System;
namespace Calritix.Bvas.Core.EDefter;

/// <summary>
/// E-Defter karşılaştırma + aktarım sırasında geçen anlık ilerleme durumu: hem yüzde bilgisi
/// (UI progress bar beslemek için), hem fiş numarası + cari kodu + cari ünvanı (operatörün
/// satır satır aktarılan veriyi görmesi için).
/// </summary>
public sealed class EDefterImportProgress
{
    public required EDefterImportPhase Phase { get; init; }

    public int Processed { get; init; }

    public int Total { get; init; }

    /// <summary>
    /// A zero or negative total yields 0 instead of dividing by zero; the result is clamped to
    /// 0..100, e.g. 150 of 100 shows 100.
    /// </summary>
    public double PercentComplete =>
        Total <= 0 ? 0 : Math.Clamp(Processed * 100d / Total, 0, 100);

    public string? CurrentEntryNumber { get; init; }

    public string? CurrentAccountCode { get; init; }

    public string? CurrentAccountName { get; init; }

    public string BuildStatusText()
    {
        var phaseLabel = Phase switch
        {
            EDefterImportPhase.Okunuyor => "Okunuyor",
            EDefterImportPhase.Karsilastiriliyor => "Karşılaştırılıyor",
            EDefterImportPhase.Aktariliyor => "Aktarılıyor",
            _ => Phase.ToString(),
        };
        // Without a known total only the processed count is shown, e.g. "12" instead of "12/40".
        var countLabel = Total > 0 ? $"{Processed}/{Total}" : $"{Processed}";
        // The account part is omitted when the code is blank; TrimEnd removes the trailing space
        // when the name is null.
        var accountLabel = string.IsNullOrWhiteSpace(CurrentAccountCode)
            ? string.Empty
            : $" — {CurrentAccountCode} {CurrentAccountName}".TrimEnd();
        var entryLabel = string.IsNullOrWhiteSpace(CurrentEntryNumber)
            ? string.Empty
            : $" (Fiş No: {CurrentEntryNumber})";
        // Example result: "Aktarılıyor (12/40) (Fiş No: 7) — 100.01 Kasa".
        return $"{phaseLabel} ({countLabel}){entryLabel}{accountLabel}";
    }
}
