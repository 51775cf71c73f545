/*
 * Application lifetime hooks: restart the login flow asynchronously, or shut down synchronously.
 */
namespace Calritix.Bvas.Core.Interfaces.Application;

public interface IApplicationService
{
    Task RestartLoginAsync();

    void Shutdown();
}
