namespace Calritix.Platform.ActivationClient;

/// <summary>Global platform bakım bayrağının kalıcı deposu.</summary>
public interface IPlatformMaintenanceStateStore
{
    /// <summary>
    /// Holds the global flag, kept apart from IMaintenanceModeStateStore and its state type.
    /// </summary>
    PlatformMaintenanceState TryRead();
    void Save(PlatformMaintenanceState state);
}
