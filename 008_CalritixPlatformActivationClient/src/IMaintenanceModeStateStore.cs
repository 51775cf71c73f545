namespace Calritix.Platform.ActivationClient;

/// <summary>Bakım modu bayrağının kalıcı deposu.</summary>
public interface IMaintenanceModeStateStore
{
    /// <summary>
    /// Synchronous read and write of the maintenance mode state.
    /// </summary>
    MaintenanceModeState TryRead();
    void Save(MaintenanceModeState state);
}
