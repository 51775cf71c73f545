/*
 * ERP data source: Sql (0) for on-premise queries, Manual (1) for e-Defter.
 */
using System.ComponentModel.DataAnnotations;

namespace Calritix.Bvas.Core.Enums;

public enum ErpConnectionMode
{
    [Display(Name = "SQL (On-Premise)")]
    Sql = 0,

    [Display(Name = "Manuel (e-Defter)")]
    Manual = 1,
}
