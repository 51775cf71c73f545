/*
 * How the application reaches an ERP: direct SQL or a web service.
 */
namespace Calritix.Ded.Domain.Erp;

public enum ErpConnectionMode
{
    Sql = 0,
    WebService = 1
}
