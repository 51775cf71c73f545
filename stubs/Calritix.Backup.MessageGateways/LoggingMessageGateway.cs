// Stand-in for the SMS and WhatsApp delivery gateways. The code names no SMS or WhatsApp provider,
// so no message leaves this machine: each message is written to the log with its recipient.
using Calritix.Backup.Application.Notifications;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Calritix.Backup.MessageGateways;

public sealed class LoggingMessageGateway : ISmsGateway, IWhatsAppGateway
{
    private readonly ILogger logger;

    public LoggingMessageGateway(ILogger<LoggingMessageGateway>? logger = null)
    {
        this.logger = (ILogger?)logger ?? NullLogger.Instance;
    }

    public Task SendSmsAsync(string phoneNumber, string message, CancellationToken cancellationToken = default)
    {
        logger.LogInformation("SMS (stand-in gateway, not delivered) to {PhoneNumber}: {Message}", phoneNumber, message);
        return Task.CompletedTask;
    }

    public Task SendWhatsAppAsync(string phoneNumber, string message, CancellationToken cancellationToken = default)
    {
        logger.LogInformation("WhatsApp (stand-in gateway, not delivered) to {PhoneNumber}: {Message}", phoneNumber, message);
        return Task.CompletedTask;
    }
}
