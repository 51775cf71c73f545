using System.Globalization;
namespace Calritix.Bvas.Core.Bvas;

/// <summary>
/// e-Defter ham metinlerini BVAS rapor export için Türkçe Title Case normalizasyonuna tabi tutar.
/// Her zaman tr-TR kültürü kullanılır ("i"/"I" Türkçe karşılıkları doğru çevrilir).
/// </summary>
public static class AccountTextNormalizer
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Hesap adını Title Case'e çevirir: önce lower(tr-TR), sonra her kelimenin ilk harfi büyük.
    /// <c>"DİĞER TİCARİ ALACAKLAR"</c> → <c>"Diğer Ticari Alacaklar"</c>.
    /// </summary>
    public static string NormalizeName(string? value)
    {
        // Null, empty and whitespace inputs are returned as they are, so callers may get null
        // back.
        if (string.IsNullOrWhiteSpace(value)) return value!;
        var lower = value.ToLower(Turkish);
        // Lowering first is required because ToTitleCase leaves words written fully in capitals
        // unchanged.
        return Turkish.TextInfo.ToTitleCase(lower);
    }

    /// <summary>
    /// Hesap tipini tam Title Case'e normalize eder: "AKTIF" → "Aktif", "PASIF"/"PASİF" → "Pasif".
    /// Bilinmeyen değerler için <see cref="NormalizeName"/> mantığı uygulanır; boş/null olduğu gibi döner.
    /// </summary>
    public static string NormalizeHesapTipi(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return value!;
        // Upper-casing under tr-TR turns "aktif" into "AKTİF", which is why both dotted and
        // dotless forms are matched.
        return value.Trim().ToUpper(Turkish) switch
        {
            "AKTIF" or "AKTİF" => "Aktif",
            "PASIF" or "PASİF" => "Pasif",
            _ => NormalizeName(value),
        };
    }
}
