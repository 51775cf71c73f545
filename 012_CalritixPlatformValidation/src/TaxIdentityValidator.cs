namespace Calritix.Platform.Validation;

public static class TaxIdentityValidator
{
    public static bool IsValid(string value, bool isIndividual)
    {
        return isIndividual ? TcknValidator.IsValid(value) : VknValidator.IsValid(value);
    }

    /// <summary>True if value passes either TCKN or VKN checksum (use when individual vs company is unknown).</summary>
    public static bool IsValidEither(string value)
    {
        // A TCKN needs 11 characters and a VKN needs 10, so at most one of the two checks can pass
        // for a given input.
        return TcknValidator.IsValid(value) || VknValidator.IsValid(value);
    }
}
