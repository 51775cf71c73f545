namespace Calritix.Bvas.Core.EDefter;

/// <summary>
/// TDHP (Tekdüzen Hesap Planı) sınıflandırması.
/// Hesap kodlarının bölüm, grup ve hesap tipi bilgilerini türetir.
/// </summary>
public static class TdhpClassifier
{
    public static string GetBolumKodu(string? hesapKodu)
    {
        // Null or empty gives an empty string; otherwise the first character, "120" gives "1".
        return string.IsNullOrEmpty(hesapKodu) ? string.Empty : hesapKodu[..1];
    }

    public static string GetGrupKodu(string hesapKodu)
    {
        // Codes shorter than two characters come back unchanged, and a null argument throws.
        return hesapKodu.Length < 2 ? hesapKodu : hesapKodu[..2];
    }

    /// <summary>
    /// 3 haneli TDHP hesaplarından aktif/pasif mizan tipini türetir.
    /// 100-299 aktif, 300-599 pasif. Diğer tüm değerlerde boş string döner.
    /// </summary>
    public static string GetHesapTipi(string hesapKodu)
    {
        if (!IsThreeDigitCode(hesapKodu, out var code))
        {
            return string.Empty;
        }

        // For example 120 gives AKTIF, 320 gives PASIF, and 600 gives an empty string.
        if (code is >= 100 and <= 299)
        {
            return "AKTIF";
        }

        if (code is >= 300 and <= 599)
        {
            return "PASIF";
        }

        return string.Empty;
    }

    private static bool IsThreeDigitCode(string hesapKodu, out int code)
    {
        code = 0;
        // int.TryParse accepts a sign, so "-12" is three characters and parses; it still falls
        // outside both ranges and yields an empty string.
        return hesapKodu.Length == 3
            && int.TryParse(hesapKodu, out code);
    }
}
