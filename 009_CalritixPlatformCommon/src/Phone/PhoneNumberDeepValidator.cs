/*
 * Runs a second, metadata-based check on phone numbers. Input is first normalized to E.164 by
 * PhoneValidator, then parsed with libphonenumber to test validity or classify the line type.
 * Normalization failures and NumberParseException both map to the negative result, false or
 * UNKNOWN, rather than an exception.
 */
using PhoneNumbers;
using Calritix.Platform.Validation;

namespace Calritix.Platform.Common.Phone;

public static class PhoneNumberDeepValidator
{
    private const string FallbackRegion = "TR";
    private static readonly PhoneNumberUtil Util = PhoneNumberUtil.GetInstance();

    public static bool IsValid(string? value)
    {
        if (!PhoneValidator.TryNormalizeToE164(value, out var e164))
        {
            return false;
        }

        try
        {
            var parsed = Util.Parse(e164, FallbackRegion);
            return Util.IsValidNumber(parsed);
        }
        catch (NumberParseException)
        {
            return false;
        }
    }

    public static PhoneNumberType GetNumberType(string? value)
    {
        if (!PhoneValidator.TryNormalizeToE164(value, out var e164))
        {
            return PhoneNumberType.UNKNOWN;
        }

        try
        {
            var parsed = Util.Parse(e164, FallbackRegion);
            return Util.GetNumberType(parsed);
        }
        catch (NumberParseException)
        {
            return PhoneNumberType.UNKNOWN;
        }
    }
}
