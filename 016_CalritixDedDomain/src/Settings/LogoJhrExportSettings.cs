/*
 * Numeric defaults for a Logo J-HR export, covering day counts, tax bases, period sequence and
 * hours; the day totals start at 30, period sequence at 1, overtime at 5, normal hours at 3 and
 * the others at 0.
 */
namespace Calritix.Ded.Domain.Settings;

public sealed class LogoJhrExportSettings
{
    public int SocialSecurityDays { get; set; } = 30;

    public int AbsenceReasonCode { get; set; }

    public int TaxPaymentDays { get; set; } = 30;

    public int TotalWorkingDays { get; set; } = 30;

    public int AdditionalTaxBase { get; set; }

    public int RdSgkDays { get; set; }

    public int RdIncomeTaxDays { get; set; }

    public int AdditionalMinWageBase { get; set; }

    public int PeriodSequenceNumber { get; set; } = 1;

    public int WorkingDays { get; set; }

    public int WorkingHours { get; set; }

    public int OvertimeHours { get; set; } = 5;

    public int NormalWorkingHours { get; set; } = 3;
}
