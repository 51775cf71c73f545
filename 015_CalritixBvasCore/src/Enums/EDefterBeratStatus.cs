/*
 * Two e-Defter states whose display names mark Taslak as an unsigned draft and Beratli as signed
 * and final.
 */
using System.ComponentModel.DataAnnotations;

namespace Calritix.Bvas.Core.Enums;

public enum EDefterBeratStatus
{
    [Display(Name = "Taslak (İmzasız)")]
    Taslak = 0,

    [Display(Name = "Beratlı (İmzalı/Kesinleşmiş)")]
    Beratli = 1,
}
