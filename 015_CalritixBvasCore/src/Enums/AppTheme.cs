/*
 * Light and dark themes with Turkish display names; Light is 0 and so the default.
 */
using System.ComponentModel.DataAnnotations;

namespace Calritix.Bvas.Core.Enums;

public enum AppTheme
{
    [Display(Name = "Açık")]
    Light = 0,

    [Display(Name = "Koyu")]
    Dark = 1,
}
