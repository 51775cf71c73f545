/*
 * Database provider choices; None is 0, so a default-initialised value means no provider is
 * selected.
 */
using System.ComponentModel.DataAnnotations;

namespace Calritix.Bvas.Core.Enums;

public enum DatabaseProvider
{
    [Display(Name = "Seçilmedi")]
    None = 0,

    [Display(Name = "MS SQL Server")]
    SqlServer = 1,

    [Display(Name = "PostgreSQL")]
    PostgreSql = 2,

    [Display(Name = "MySQL")]
    MySql = 3,
}
