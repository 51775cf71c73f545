namespace Calritix.Bvas.Core.Bvas;

/// <summary>
/// BVAS Mali Tablolar dönemi seçeneği (BVAS_FORMATLAR_v3.3.md §2.3.3) — sistem tarihine göre varsayılan
/// hesaplanan dönem için 4 sabit seçenek (Ocak–Mart / Ocak–Haziran / Ocak–Eylül / Ocak–Aralık).
/// </summary>
/// <param name="Value">Dönem sayısı (1-4) — <c>fn_DonemBaslangic</c>/<c>fn_DonemBitis</c> SQL fonksiyonlarına verilir.</param>
/// <param name="Display">Kullanıcının kendi ekranından bakınca anlayacağı, ay-gün bilgili metin.</param>
public sealed record DonemOption(int Value, string Display)
{
    /// <summary>Sistem tarihine göre varsayılan dönem.</summary>
    public static int GetDefault() => DateTime.Now.Month switch
    {
        <= 3 => 1,
        <= 6 => 2,
        <= 9 => 3,
        _ => 4
    };

    /// <summary>
    /// Periods are cumulative from January, so period 3 covers January to September, not July to
    /// September. The Value order matches GetDefault, which maps month 8 to 3.
    /// </summary>
    public static IReadOnlyList<DonemOption> All { get; } =
    [
        new DonemOption(1, "1. Dönem (Ocak - Mart)"),
        new DonemOption(2, "2. Dönem (Ocak - Haziran)"),
        new DonemOption(3, "3. Dönem (Ocak - Eylül)"),
        new DonemOption(4, "4. Dönem (Ocak - Aralık)")
    ];
}
