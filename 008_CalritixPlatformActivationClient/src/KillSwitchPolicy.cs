/*
 * Fail-open or fail-closed choice for a kill switch, each with a display name.
 */
using System.ComponentModel.DataAnnotations;

namespace Calritix.Platform.ActivationClient;

public enum KillSwitchPolicy
{
    [Display(Name = "Açık Kal (varsayılan)")]
    FailOpen,
    [Display(Name = "Kapat")]
    FailClosed
}
