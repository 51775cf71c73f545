namespace Calritix.Platform.ActivationClient;

/// <summary>
/// Aktif lisansın çalışma zamanı durumunun kalıcı deposu.
/// </summary>
public interface IActivationRuntimeStateStore
{
    /// <summary>
    /// Both calls are synchronous and take no cancellation token.
    /// </summary>
    ActivationRuntimeState TryRead();
    void Save(ActivationRuntimeState state);
}
