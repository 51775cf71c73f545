using System;

namespace Calritix.Platform.Validation;

public static class IbanValidator
{
    /// <summary>Removes whitespace and uppercases the result.</summary>
    public static string Normalize(string value)
    {
        var buffer = new char[value.Length];
        var n = 0;
        foreach (var ch in value)
        {
            if (char.IsWhiteSpace(ch))
            {
                continue;
            }

            buffer[n++] = char.ToUpperInvariant(ch);
        }

        return new string(buffer, 0, n);
    }

    /// <summary>Returns true when the IBAN conforms to ISO 13616 mod-97 rules for any country (2-letter country code, 2-digit checksum, alphanumeric BBAN).</summary>
    public static bool IsValid(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = Normalize(value);
        // The length range covers every country; the exact per-country length is checked only for
        // Turkey.
        if (normalized.Length is < 15 or > 34)
        {
            return false;
        }

        if (!char.IsLetter(normalized[0]) || !char.IsLetter(normalized[1]) || !char.IsDigit(normalized[2]) || !char.IsDigit(normalized[3]))
        {
            return false;
        }

        // Remaining characters must be alphanumeric (letters and/or digits only).
        for (var i = 4; i < normalized.Length; i++)
        {
            if (!char.IsLetterOrDigit(normalized[i]))
            {
                return false;
            }
        }

        // Mod-97 runs over the BBAN followed by the country code and check digits.
        var rearranged = normalized[4..] + normalized[..4];
        var remainder = 0;
        foreach (var c in rearranged)
        {
            if (char.IsDigit(c))
            {
                remainder = (remainder * 10 + (c - '0')) % 97;
            }
            else
            {
                // Letters become two-digit values (A=10, Z=35) and are folded in one digit at a
                // time, which keeps the running value below 970.
                var v = c - 'A' + 10; // 10..35
                remainder = (remainder * 10 + v / 10) % 97;
                remainder = (remainder * 10 + v % 10) % 97;
            }
        }

        // A correct IBAN leaves remainder 1, not 0.
        return remainder == 1;
    }

    /// <summary>Turkish IBAN: <see cref="IsValid"/> plus 26 characters starting with <c>TR</c>.</summary>
    public static bool IsValidTurkish(string value)
    {
        if (!IsValid(value))
        {
            return false;
        }

        // Normalizing again keeps the length check free of spaces, matching what IsValid measured.
        var normalized = Normalize(value);
        return normalized.Length == 26 && normalized.StartsWith("TR", StringComparison.Ordinal);
    }
}
