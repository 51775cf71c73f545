/*
 * Immutable option records for membership onboarding choices; each overrides ToString to give
 * ready-made display text, mostly a price line.
 */
namespace Calritix.Platform.Membership.Ui;

public sealed record MembershipStorageCapacityOption(
    Guid PriceId,
    int Gb,
    decimal Amount,
    string Currency)
{
    /// <summary>
    /// Gb 50, Amount 9.9 and Currency TRY give "50 GB - 9.90 TRY/ay", with separators from the
    /// current culture.
    /// </summary>
    public override string ToString() => $"{Gb} GB - {Amount:N2} {Currency}/ay";
}

public sealed record MembershipBillingCycleOption(
    string Value,
    string Label,
    decimal UnitAmount,
    string Currency)
{
    public override string ToString() => $"{Label} - {UnitAmount:N2} {Currency}/kullanıcı";
}

public sealed record MembershipRegionOption(Guid Id, string Name)
{
    public override string ToString() => Name;
}

public sealed record MembershipPaymentMethodOption(
    string Value,
    string Label,
    string? InstructionsText = null,
    string? IbanNumber = null)
{
    public override string ToString() => Label;
}
