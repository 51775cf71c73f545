using System;
using System.Text.RegularExpressions;

namespace Calritix.Bvas.Core.Validation
{
    /// <summary>
    /// Firma yönetimi için merkezî alan doğrulayıcı. <see cref="IdentityFieldValidator"/> ile aynı sert-hata
    /// (string?) sözleşmesi; klasik try-catch yok. Boş değerler (null/boş) kabul edilir — ZORUNLULUK
    /// (opsiyonel vs required) çağıran tarafın işi.
    /// </summary>
    public static class CompanyFieldValidator
    {
        /// <summary>
        /// Shape check only, not full RFC: a dotted domain ending in a letters-only label of at
        /// least two characters; ASCII letters only, so addresses with non-ASCII characters are
        /// rejected.
        /// </summary>
        private static readonly Regex EmailRegex = new(
            @"^[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// IgnoreCase lets "KEP.TR" pass; the domain must still end exactly in ".kep.tr" after at
        /// least one label.
        /// </summary>
        private static readonly Regex KepRegex = new(
            @"^[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*\.kep\.tr$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Without RegexOptions.ECMAScript, \d also matches non-ASCII Unicode digits.
        /// </summary>
        private static readonly Regex DetsisRegex = new(@"^\d{16}$", RegexOptions.Compiled);

        private static readonly Regex VknRegex = new(@"^\d{10}$", RegexOptions.Compiled);

        /// <summary>
        /// E-posta basit biçim doğrulaması (tam RFC değil — yaygın kullanım için yeterli).
        /// Boş değer kabul edilir (nullable alan, alanın ZORUNLU olup olmaması çağıranda).
        /// </summary>
        public static string? ValidateEmail(string? value)
        {
            value = value?.Trim();
            // Trim runs first, so a value of only spaces counts as empty and passes; required
            // checks belong to the caller.
            if (string.IsNullOrEmpty(value)) return null; // boş → hata DEĞİL (nullable alan)
            if (!EmailRegex.IsMatch(value))
                return "Geçerli bir e-posta adresi girin (örn. ad@firma.com).";
            return null;
        }

        /// <summary>
        /// KEP adresi formatı: <c>*.kep.tr</c> uzantılı e-posta. Boş değer kabul edilir.
        /// </summary>
        public static string? ValidateKepAddress(string? value)
        {
            value = value?.Trim();
            if (string.IsNullOrEmpty(value)) return null; // boş → hata DEĞİL (nullable alan)
            if (!KepRegex.IsMatch(value))
                return "Geçerli bir KEP adresi girin (örn. firma@hs01.kep.tr).";
            return null;
        }

        /// <summary>
        /// Merkezi kayıt sicil (DETSİS) numarası: 16 haneli sayı. Boş değer kabul edilir.
        /// </summary>
        public static string? ValidateDetsisNo(string? value)
        {
            value = value?.Trim();
            if (string.IsNullOrEmpty(value)) return null; // boş → hata DEĞİL (nullable alan)
            if (!DetsisRegex.IsMatch(value))
                return "DETSİS No 16 haneli bir sayı olmalıdır.";
            return null;
        }

        /// <summary>
        /// Vergi Kimlik No (tüzel) — 10 hane + sağlama basamağı algoritması.
        /// TC Kimlik No (11 hane) için <see cref="IdentityFieldValidator.ValidateTcknOrVkn"/> kullanın.
        /// Boş değer kabul edilir.
        /// </summary>
        public static string? ValidateTaxId(string? value)
        {
            value = value?.Trim();
            if (string.IsNullOrEmpty(value)) return null; // boş → hata DEĞİL (nullable alan)
            // The regex check must come before IsValidVkn, which indexes positions 0 to 9 and
            // assumes each character is a digit.
            if (!VknRegex.IsMatch(value))
                return "Vergi Kimlik No (tüzel) 10 haneli bir sayı olmalıdır.";
            if (!IsValidVkn(value))
                return "Vergi Kimlik No geçersiz (sağlama basamağı uyuşmuyor).";
            return null;
        }

        // ---------- VKN ----------

        private static bool IsValidVkn(string vkn)
        {
            int sum = 0;
            // Only the first nine digits are weighted; the tenth is the check digit compared at
            // the end.
            for (int i = 0; i < 9; i++)
            {
                // Each digit is shifted by its distance from the end, mod 10: for i = 0 the first
                // digit gets +9.
                int digit = (vkn[i] - '0' + (9 - i)) % 10;
                // Math.Pow returns a double, so the cast is needed before % 9; the largest product
                // is 9 * 512 = 4608, exact in a double.
                int val = (int)(digit * Math.Pow(2, 9 - i)) % 9;
                // A nonzero shifted digit whose product is a multiple of 9 counts as 9, not 0;
                // only a zero digit contributes 0.
                if (digit != 0 && val == 0) val = 9;
                sum += val;
            }
            // The outer % 10 maps a sum ending in 0 to check 0 instead of 10.
            int check = (10 - (sum % 10)) % 10;
            return check == vkn[9] - '0';
        }
    }
}
