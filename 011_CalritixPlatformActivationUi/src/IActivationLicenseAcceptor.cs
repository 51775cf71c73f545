/*
 * Defines how an activation license obtained by the UI is accepted and applied.
 */
using System.Threading;
using System.Threading.Tasks;
using Calritix.Platform.Common.Activation;

namespace Calritix.Platform.Activation.Ui;

public interface IActivationLicenseAcceptor
{
  Task AcceptAsync(ActivationLicense license, CancellationToken cancellationToken = default);
}
