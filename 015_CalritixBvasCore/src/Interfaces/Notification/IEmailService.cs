using Calritix.Bvas.Core.Models.Notification;

namespace Calritix.Bvas.Core.Interfaces.Notification;

/// <summary>
/// Uygulama içi e-posta gönderim soyutlaması.
/// </summary>
public interface IEmailService
{
    bool CanSend { get; }

    Task SendAsync(EmailMessage message, CancellationToken ct = default);
}
