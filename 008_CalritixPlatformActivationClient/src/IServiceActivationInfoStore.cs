namespace Calritix.Platform.ActivationClient;

/// <summary>Servis aktivasyon bilgisinin kalıcı deposu.</summary>
public interface IServiceActivationInfoStore
{
    /// <summary>
    /// Synchronous pair; there is no cancellation token on either call.
    /// </summary>
    ServiceActivationInfo TryRead();
    void Save(ServiceActivationInfo info);
}
