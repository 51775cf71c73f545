/*
 * Tests the input validators for Turkish identity and tax numbers, IBANs, e-mail addresses and
 * phone numbers. TaxIdentityValidator must agree with TcknValidator for individuals and with
 * VknValidator for companies, and IsValidEither with VknValidator on these ten-character inputs.
 * Phone input is checked at two levels. PhoneValidator normalizes to E.164 by shape alone, and
 * PhoneNumberDeepValidator uses libphonenumber to reject numbers it does not accept and to
 * classify the rest.
 */
using Calritix.Platform.Common.Phone;
using Calritix.Platform.Validation;
using PhoneNumbers;

namespace Calritix.Platform.Tests;

public class ValidatorTests
{
    [Theory]
    [InlineData("10000000146", true)]
    [InlineData(" 10000000146 ", true)]
    [InlineData("19090909018", true)] // odd*7 - even is negative (-29)
    [InlineData("10000000147", false)] // 11th digit wrong
    [InlineData("10000000156", false)] // 10th digit wrong
    [InlineData("01000000146", false)] // leading zero
    [InlineData("1000000014", false)]
    [InlineData("1000000014a", false)]
    [InlineData("", false)]
    public void Tckn(string value, bool expected)
    {
        // Worked case 10000000146: the odd-position digits give 1+0+0+0+1 = 2 and the even ones 0,
        // so 2×7−0 = 14 gives the tenth digit 4, and the first ten digits sum to 6, the eleventh.
        // For 19090909018, −29 matches the tenth digit 1 only when the remainder is taken as
        // non-negative.
        Assert.Equal(expected, TcknValidator.IsValid(value));
        Assert.Equal(expected, TaxIdentityValidator.IsValid(value, isIndividual: true));
    }

    [Theory]
    [InlineData("1234567890", true)]
    [InlineData("0123456789", true)] // every adjusted digit is 9
    [InlineData("9876543217", true)]
    [InlineData("1234567891", false)]
    [InlineData("123456789", false)]
    [InlineData("12345678a0", false)]
    [InlineData("   ", false)]
    public void Vkn(string value, bool expected)
    {
        // The last digit is the check digit: changing only it, as in 1234567891, fails, and inputs
        // that are not exactly ten digits fail without a checksum.
        Assert.Equal(expected, VknValidator.IsValid(value));
        Assert.Equal(expected, TaxIdentityValidator.IsValid(value, isIndividual: false));
        Assert.Equal(expected, TaxIdentityValidator.IsValidEither(value));
    }

    [Theory]
    [InlineData("TR330006100519786457841326", true, true)]
    [InlineData("tr33 0006 1005 1978 6457 8413 26", true, true)]
    [InlineData("GB82WEST12345698765432", true, false)]
    [InlineData("TR23000610051978645784132", true, false)] // mod-97 fine, 25 characters
    [InlineData("TR340006100519786457841326", false, false)] // check digits wrong
    [InlineData("TR33000610051978645784132-", false, false)]
    [InlineData("1R330006100519786457841326", false, false)]
    [InlineData("TR3X0006100519786457841326", false, false)]
    [InlineData("TR3300061005", false, false)]
    public void Iban(string value, bool valid, bool validTurkish)
    {
        // IsValid checks shape and the mod-97 check digits for any country. IsValidTurkish also
        // needs the TR prefix and 26 characters. Spaces and lowercase letters are accepted.
        Assert.Equal(valid, IbanValidator.IsValid(value));
        Assert.Equal(validTurkish, IbanValidator.IsValidTurkish(value));
    }

    [Theory]
    [InlineData("user@example.com", true)]
    [InlineData(" first.last+tag@mail.example.co ", true)]
    [InlineData("a..b@example.com", false)]
    [InlineData(".user@example.com", false)]
    [InlineData("user@example.com.", false)]
    [InlineData("user@localhost", false)]
    [InlineData("Ad Soyad <user@example.com>", false)]
    [InlineData("user@@example.com", false)]
    [InlineData("user", false)]
    [InlineData("", false)]
    public void Email(string value, bool expected)
    {
        // Dots may not lead, trail or repeat, a domain without a dot such as localhost is
        // rejected, and so are display-name forms; surrounding spaces are trimmed.
        Assert.Equal(expected, EmailValidator.IsValid(value));
    }

    [Fact]
    public void EmailLengthLimits()
    {
        // 64 is the longest local part accepted and 65 the shortest rejected.
        Assert.True(EmailValidator.IsValid(new string('a', 64) + "@example.com"));
        Assert.False(EmailValidator.IsValid(new string('a', 65) + "@example.com"));
        // This address is 256 characters long with a 254-character domain, and it is rejected.
        Assert.False(EmailValidator.IsValid("a@" + new string('b', 250) + ".com"));
    }

    [Theory]
    [InlineData("0532 123 45 67", "+905321234567")]
    [InlineData("5321234567", "+905321234567")]
    [InlineData("0090 532 123 45 67", "+905321234567")]
    [InlineData("+44 20 7946 0958", "+442079460958")]
    [InlineData("06321234567", null)] // national number must start with 2-5
    [InlineData("53212345678", null)] // 11 digits without trunk 0
    [InlineData("532123456", null)]
    [InlineData("+0532123456", null)] // country code starting with 0
    [InlineData("+1234567", null)] // fewer than 8 digits after '+'
    [InlineData("+1234567890123456", null)] // more than 15
    [InlineData("+90532+1234567", null)]
    [InlineData("telefon", null)]
    [InlineData("", null)]
    public void Phone(string value, string? expected)
    {
        // On failure the out value is the empty string, not null. A 0090 or trunk 0 prefix is
        // dropped, and +90 goes before ten-digit Turkish numbers that start with 2 to 5.
        Assert.Equal(expected is not null, PhoneValidator.TryNormalizeToE164(value, out var normalized));
        Assert.Equal(expected ?? string.Empty, normalized);
        Assert.Equal(expected is not null, PhoneValidator.IsValid(value));
    }

    [Theory]
    [InlineData("0532 123 45 67", true, PhoneNumberType.MOBILE)]
    [InlineData("0212 123 45 67", true, PhoneNumberType.FIXED_LINE)]
    [InlineData("+1 000 000 0000", false, PhoneNumberType.UNKNOWN)] // passes PhoneValidator, not libphonenumber
    [InlineData("06321234567", false, PhoneNumberType.UNKNOWN)]
    [InlineData(null, false, PhoneNumberType.UNKNOWN)]
    public void PhoneDeep(string? value, bool valid, PhoneNumberType type)
    {
        // A null input is invalid with type UNKNOWN rather than throwing.
        Assert.Equal(valid, PhoneNumberDeepValidator.IsValid(value));
        Assert.Equal(type, PhoneNumberDeepValidator.GetNumberType(value));
    }
}
