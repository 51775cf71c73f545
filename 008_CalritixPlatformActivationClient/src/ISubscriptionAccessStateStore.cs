namespace Calritix.Platform.ActivationClient;

/// <summary>
/// Abonelik doğrulama sonucu için kalıcı durum deposu.
/// </summary>
public interface ISubscriptionAccessStateStore
{
    /// <summary>
    /// Synchronous read and write of the last subscription access state.
    /// </summary>
    SubscriptionAccessState TryRead();
    void Save(SubscriptionAccessState state);
}
