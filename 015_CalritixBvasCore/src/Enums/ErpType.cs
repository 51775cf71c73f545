/*
 * Three ERP kinds numbered 0 to 2; the first is the default for an uninitialised value.
 */
using System.ComponentModel.DataAnnotations;

namespace Calritix.Bvas.Core.Enums;

public enum ErpType
{
    [Display(Name = "Netsis")]
    Netsis = 0,

    [Display(Name = "Logo")]
    Logo = 1,

    [Display(Name = "e-Defter")]
    EDefter = 2,
}
