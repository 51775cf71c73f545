/*
 * Declares a factory that hands out SQL Server connections already opened, for async callers.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration.Persistence
{
    public interface IApplicationDbConnectionFactory
    {
        Task<SqlConnection> CreateOpenConnectionAsync(CancellationToken ct = default);
    }
}
