/*
 * Supported ERP products; Netsis is zero, so it is the default value.
 */
namespace Calritix.Ded.Domain.Erp;

public enum ErpType
{
    Netsis = 0,
    Logo = 1,
    LogoBulutErp = 2,
    LogoJHR = 3,
    LogoJHROnPremise = 4,
    Dia = 5
}
