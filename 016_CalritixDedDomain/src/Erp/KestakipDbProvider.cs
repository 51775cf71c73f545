/*
 * Database engines the KESTAKIP connection can use; MSSQL is the zero value.
 */
namespace Calritix.Ded.Domain.Erp;

public enum KestakipDbProvider
{
    MSSQL,
    MySQL,
    PostgreSQL
}
