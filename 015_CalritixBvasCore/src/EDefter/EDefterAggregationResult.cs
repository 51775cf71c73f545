namespace Calritix.Bvas.Core.EDefter;

/// <summary>
/// E-Defter kalem satırı → BVAS aggregation pipeline sonucu. Ham satır sayısı,
/// sınıflandırılan hesap sayıları ve konsolide veri satır sayısını içerir.
/// </summary>
public sealed record EDefterAggregationResult(
    int TotalLinesProcessed,
    int BilancoHesapSayisi,
    int GelirTablosuHesapSayisi,
    int KesinMizanHesapSayisi,
    int BirlestirilmisVerilerSatirSayisi)
{
    /// <summary>
    /// Builds one summary sentence, with the warning appended only in that unclassified case.
    /// </summary>
    public string BuildSummaryText()
    {
        var text =
            $"Sınıflandırma: {TotalLinesProcessed} ham satırdan — Bilanço {BilancoHesapSayisi} hesap, " +
            $"Gelir Tablosu {GelirTablosuHesapSayisi} hesap, Kesin Mizan {KesinMizanHesapSayisi} hesap, " +
            $"Konsolide Veri {BirlestirilmisVerilerSatirSayisi} satır üretildi.";

        // Warns when raw lines exist yet neither balance sheet nor final trial balance received
        // any account; the income statement count is not checked, and zero input lines never warn.
        var sonuclanmayan = BilancoHesapSayisi == 0 && KesinMizanHesapSayisi == 0 && TotalLinesProcessed > 0;

        return text + (sonuclanmayan ? " UYARI: Ham satır var ama hiçbir hesap sınıflandırılamadı — hesap kodu formatı beklenenden farklı olabilir." : string.Empty);
    }
}
