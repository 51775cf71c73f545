/*
 * Declares a single parameterless asynchronous initialization step for splash handling.
 */
namespace Calritix.Bvas.Core.Interfaces.Splash;

public interface ISplashService
{
    Task InitializeAsync();
}
