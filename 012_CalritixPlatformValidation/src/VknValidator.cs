/*
 * Checks a 10-digit trimmed number whose last digit is a check digit derived from the first nine.
 */
using System;

namespace Calritix.Platform.Validation;

/// <summary>Vergi Kimlik Numarası — 10 hane (şirket / tüzel).</summary>
public static class VknValidator
{
    public static bool IsValid(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var s = value.Trim();
        if (s.Length != 10)
        {
            return false;
        }

        Span<int> d = stackalloc int[10];
        for (var i = 0; i < 10; i++)
        {
            if (!char.IsDigit(s[i]))
            {
                return false;
            }

            d[i] = s[i] - '0';
        }

        var total = 0;
        for (var i = 0; i < 9; i++)
        {
            // Each digit is shifted by (9 − position) mod 10. A shifted value of 9 counts as 9;
            // any other value is weighted by 2^(9−i) mod 9. For example, digit 0 at i = 0
            // contributes 9.
            var digitAdjusted = ((d[i] + 9) - i) % 10;
            int contribution;
            if (digitAdjusted == 9)
            {
                contribution = digitAdjusted;
            }
            else
            {
                var mulBit = 1 << (9 - i);
                contribution = (digitAdjusted * mulBit) % 9;
            }

            total += contribution;
        }

        // Picks the digit that lifts total to a multiple of 10: a total of 47 gives 3, and 50
        // gives 0.
        var checkDigit = (10 - (total % 10)) % 10;
        return checkDigit == d[9];
    }
}
