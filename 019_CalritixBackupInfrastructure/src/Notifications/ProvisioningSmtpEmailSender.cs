using System.Text.Json;
using Calritix.Backup.Application.Provisioning;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Email;

namespace Calritix.Backup.Infrastructure.Notifications;

/// <summary>
/// The backup e-mails' sender for the service and the UI: the settings screen has no SMTP fields,
/// so the SMTP connection (host, port, SSL, user, password) is the provisioning file's e-mail
/// block; the sender address, recipients and texts stay the settings' own. The caller's options
/// are not changed, so the provisioning credentials never reach the saved settings.
/// </summary>
public sealed class ProvisioningSmtpEmailSender : IEmailSender
{
    private readonly MailKitEmailSender sender = new();
    private readonly IProvisioningSettingsReader provisioningReader;

    public ProvisioningSmtpEmailSender(IProvisioningSettingsReader provisioningReader)
    {
        this.provisioningReader = provisioningReader;
    }

    public Task SendAsync(EmailOptions options, EmailMessage message, CancellationToken cancellationToken = default)
        => sender.SendAsync(WithProvisioningSmtp(options), message, cancellationToken);

    public Task TestAsync(EmailOptions options, CancellationToken cancellationToken = default)
        => sender.TestAsync(WithProvisioningSmtp(options), cancellationToken);

    /// <summary>Without an e-mail block the options go on as given (and fail for their empty SMTP host).</summary>
    private EmailOptions WithProvisioningSmtp(EmailOptions options)
    {
        if (provisioningReader.Diagnose().Email is not { } smtp)
        {
            return options;
        }

        var copy = JsonSerializer.Deserialize<EmailOptions>(JsonSerializer.Serialize(options))!;
        copy.Smtp = SmtpActivationOfflineDeliveryService.BuildSmtpSettings(smtp.SmtpHost, smtp.SmtpPort, smtp.UseSsl, smtp.UserName, smtp.Password);
        return copy;
    }
}
