/*
 * Exposes app-level restart-login and shutdown to core code through IApplicationService, using the
 * running WPF Application.
 */
using Calritix.Bvas.Core.Interfaces.Application;

namespace Calritix.Bvas.Ui.Services.Application;

public sealed class ApplicationService : IApplicationService
{
    /// <summary>
    /// This cast throws if the current Application is not the App class.
    /// </summary>
    public Task RestartLoginAsync()
        => ((App)System.Windows.Application.Current).RestartLoginAsync();

    public void Shutdown()
        => System.Windows.Application.Current.Shutdown();
}
