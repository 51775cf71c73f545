using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Calritix.Bvas.Core.Validation
{
    /// <summary>
    /// Kullanıcı kimlik alanları (TC Kimlik No, Vergi No, IBAN) için merkezî doğrulayıcı.
    /// Sert-hata (string?) sözleşmesi, klasik try-catch yok.
    /// Algoritmalar:
    ///  - TCKN: TC Kimlik No Algoritması (resmî)
    ///  - VKN (tüzel): Vergi Usul Kanunu Mod 10/9
    ///  - IBAN: ISO 13616 Modulus 97 (TR formatı: 'TR' + 24 hane = toplam 26)
    /// </summary>
    public static class IdentityFieldValidator
    {
        private static readonly Regex DigitsOnly = new(@"^\d+$", RegexOptions.Compiled);
        private static readonly Regex TrIbanRegex = new(@"^TR\d{24}$", RegexOptions.Compiled);

        /// <summary>
        /// IBAN'ı normalize et: boşlukları ve tireleri
        /// (ör. "TR33 0006..." → "TR330006...") kaldır + büyük harfe çevir.
        /// </summary>
        public static string NormalizeIban(string? value) =>
            (value ?? string.Empty).Replace(" ", "").Replace("-", "").Trim().ToUpperInvariant();

        // ---------- TCKN / VKN (Vergi Kimlik No tüzel 10 hane) ----------
        // TCKN = TC Kimlik No (11 hane). Boş değer kabul edilir (nullable alan — alanın ZORUNLU
        // olup olmaması çağıranda).

        public static string? ValidateTcknOrVkn(string? value)
        {
            value = value?.Trim();
            if (string.IsNullOrEmpty(value)) return null; // boş → hata DEĞİL (nullable alan)
            // Lengths are checked after the digit test, so "12a" gets the digits message, not the
            // length message.
            if (!DigitsOnly.IsMatch(value))
                return "TC Kimlik No (11 hane) veya Vergi Kimlik No (10 hane) yalnızca rakamlardan oluşmalıdır.";

            // Length alone picks the algorithm: 10 digits means corporate tax number, 11 means
            // personal ID.
            return value.Length switch
            {
                10 => IsValidVkn(value) ? null : "Vergi Kimlik No geçersiz (sağlama basamağı uyuşmuyor).",
                11 => IsValidTckn(value) ? null : "TC Kimlik No geçersiz (sağlama basamakları uyuşmuyor).",
                _ => "TC Kimlik No 11 hane, Vergi Kimlik No 10 hane olmalıdır.",
            };
        }

        // ---------- IBAN ----------

        public static string? ValidateIban(string? value)
        {
            var iban = NormalizeIban(value);
            // Normalizing before the empty test means input of only spaces or dashes counts as
            // empty.
            if (iban.Length == 0) return null; // boş → hata DEĞİL (nullable alan)
            if (!TrIbanRegex.IsMatch(iban)) return "IBAN 'TR' ile başlamalı ve toplam 26 karakter olmalıdır (örn. TR33 0006 1005 1978 6457 8413 26).";
            // The ISO 13616 rule: a valid IBAN leaves remainder 1 mod 97.
            if (Mod97(iban) != 1) return "IBAN geçersiz (sağlama basamakları uyuşmuyor).";
            return null;
        }

        private static int Mod97(string iban)
        {
            // Country code and check digits move to the end, e.g. "TR33ABC" becomes "ABCTR33".
            var rearranged = iban[4..] + iban[..4];
            var sb = new StringBuilder();
            foreach (var ch in rearranged)
                sb.Append(char.IsLetter(ch) ? (ch - 'A' + 10).ToString() : ch.ToString());

            int remainder = 0;
            // The remainder is reduced digit by digit so the long number never overflows an int;
            // the peak is 96 * 10 + 9.
            foreach (var ch in sb.ToString())
                remainder = (remainder * 10 + (ch - '0')) % 97;
            return remainder;
        }

        // ---------- TCKN ----------

        private static bool IsValidTckn(string v)
        {
            // The first digit cannot be 0; every other rule is still checked after this.
            if (v[0] == '0') return false; // TCKN ilk hanesi 0 olamaz

            var digits = v.Select(c => c - '0').ToArray();
            int oddSum = digits[0] + digits[2] + digits[4] + digits[6] + digits[8];
            int evenSum = digits[1] + digits[3] + digits[5] + digits[7];
            // Odd and even refer to 1-based positions: the first, third, fifth, seventh and ninth
            // digits, times 7, minus the second, fourth, sixth and eighth.
            int check10 = ((oddSum * 7) - evenSum) % 10;
            // C# % keeps the sign of the dividend, so a negative difference needs 10 added, e.g.
            // -3 becomes 7.
            if (check10 < 0) check10 += 10;
            if (check10 != digits[9]) return false;

            // The eleventh digit is the sum of the first ten digits, mod 10.
            return digits.Take(10).Sum() % 10 == digits[10];
        }

        // ---------- VKN ----------

        private static bool IsValidVkn(string vkn)
        {
            // Vergi Usul Kanunu Mod10/9
            int sum = 0;
            for (int i = 0; i < 9; i++)
            {
                int digit = (vkn[i] - '0' + (9 - i)) % 10;
                int val = (int)(digit * Math.Pow(2, 9 - i)) % 9;
                if (digit != 0 && val == 0) val = 9;
                sum += val;
            }
            int check = (10 - (sum % 10)) % 10;
            return check == vkn[9] - '0';
        }
    }
}
