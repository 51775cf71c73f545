/*
 * Checks an 11-digit number with two check digits; the first digit must not be 0. Digit 10 must
 * equal (7 × sum of digits 1, 3, 5, 7, 9 − sum of digits 2, 4, 6, 8) mod 10. Digit 11 must equal
 * the sum of the first ten mod 10.
 */
using System;

namespace Calritix.Platform.Validation;

/// <summary>Türkiye Cumhuriyeti Kimlik Numarası (11 hane).</summary>
public static class TcknValidator
{
    public static bool IsValid(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var s = value.Trim();
        if (s.Length != 11)
        {
            return false;
        }

        Span<int> d = stackalloc int[11];
        for (var i = 0; i < 11; i++)
        {
            if (!char.IsDigit(s[i]))
            {
                return false;
            }

            d[i] = s[i] - '0';
        }

        if (d[0] == 0)
        {
            return false;
        }

        var oddSum = d[0] + d[2] + d[4] + d[6] + d[8];
        var evenSum = d[1] + d[3] + d[5] + d[7];
        // C# % keeps the dividend's sign, so a difference of −13 gives −3, which is lifted to 7.
        var c10 = (oddSum * 7 - evenSum) % 10;
        if (c10 < 0)
        {
            c10 += 10;
        }

        if (c10 != d[9])
        {
            return false;
        }

        var firstTenSum = 0;
        for (var i = 0; i < 10; i++)
        {
            firstTenSum += d[i];
        }

        return firstTenSum % 10 == d[10];
    }
}
