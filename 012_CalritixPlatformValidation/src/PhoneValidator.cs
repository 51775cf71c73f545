/*
 * Turns phone input into E.164 text. Characters other than digits and '+' are stripped, and a
 * leading "00" becomes "+". A '+' number is kept when 8 to 15 digits follow and the first is not
 * 0. Bare national numbers of 10 digits, or 11 with a leading 0, get a "+90" prefix. IsValid runs
 * the same check and discards the output.
 */
using System;
using System.Text.RegularExpressions;

namespace Calritix.Platform.Validation;

public static class PhoneValidator
{
    private static readonly Regex NonDigitExceptPlus = new(@"[^\d+]", RegexOptions.Compiled);

    public static bool IsValid(string value)
    {
        return TryNormalizeToE164(value, out _);
    }

    /// <summary>
    /// Normalizes common Turkish phone inputs to E.164 (+90…) when possible.
    /// Plain international numbers may already be in E.164.
    /// </summary>
    public static bool TryNormalizeToE164(string value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Spaces, dashes and brackets vanish here, so "(0532) 123 45 67" becomes "05321234567".
        var digits = NonDigitExceptPlus.Replace(value.Trim(), string.Empty);
        if (digits.Length == 0)
        {
            return false;
        }

        if (digits.StartsWith("00", StringComparison.Ordinal))
        {
            digits = "+" + digits[2..];
        }

        if (digits.StartsWith('+'))
        {
            var rest = digits[1..];
            if (!IsAllDigits(rest) || rest.Length < 8 || rest.Length > 15 || rest[0] == '0')
            {
                return false;
            }

            normalized = "+" + rest;
            return true;
        }

        if (!IsAllDigits(digits))
        {
            return false;
        }

        string national;
        if (digits.Length == 11 && digits[0] == '0')
        {
            national = digits[1..];
        }
        else if (digits.Length == 10)
        {
            national = digits;
        }
        else
        {
            return false;
        }

        // Only national numbers starting with 2 to 5 pass; "05321234567" yields national
        // "5321234567" and output "+905321234567".
        if (national[0] is not ('2' or '3' or '4' or '5'))
        {
            return false;
        }

        normalized = "+90" + national;
        return true;
    }

    private static bool IsAllDigits(string value)
    {
        foreach (var c in value)
        {
            if (!char.IsDigit(c))
            {
                return false;
            }
        }

        return true;
    }
}
