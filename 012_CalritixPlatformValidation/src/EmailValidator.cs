/*
 * Accepts an email address only if it passes a chain of checks. The trimmed text must be at most
 * 254 characters, with no leading, trailing or doubled dots. It must then parse with
 * System.Net.Mail.MailAddress and meet the local-part and domain limits. Any failed check, or a
 * FormatException from parsing, yields false.
 */
using System;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Calritix.Platform.Validation;

public static class EmailValidator
{
    private const int MaxTotalLength = 254;
    private const int MaxLocalPartLength = 64;

    private static readonly Regex DomainHasDotAndTld = new(@"\.[A-Za-z]{2,}$", RegexOptions.Compiled);
    private static readonly Regex ConsecutiveDots = new(@"\.\.", RegexOptions.Compiled);

    public static bool IsValid(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        if (trimmed.Length > MaxTotalLength)
        {
            return false;
        }

        if (ConsecutiveDots.IsMatch(trimmed) || trimmed.StartsWith('.') || trimmed.EndsWith('.'))
        {
            return false;
        }

        try
        {
            var addr = new MailAddress(trimmed);
            if (!string.Equals(addr.Address, trimmed, StringComparison.Ordinal))
            {
                return false;
            }

            if (addr.User.Length == 0 || addr.User.Length > MaxLocalPartLength)
            {
                return false;
            }

            // The host must end in a dot plus two or more ASCII letters, so "x.com" passes while
            // "localhost" or "x.c1" fail.
            if (!DomainHasDotAndTld.IsMatch(addr.Host))
            {
                return false;
            }

            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
