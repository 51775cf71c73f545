/*
 * Refreshes tenant admin status, which may come back as true, false or null.
 */
using System.Threading.Tasks;
using System.Threading;

namespace Calritix.Platform.Activation.Ui;

public interface ITenantAdminStatusRefresher
{
  Task<bool?> RefreshAsync(CancellationToken cancellationToken = default);
}
