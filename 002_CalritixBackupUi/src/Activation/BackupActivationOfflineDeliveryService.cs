using Calritix.Backup.Application.Provisioning;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Email;

namespace Calritix.Backup.Ui.Activation;

/// <summary>
/// Offline activation delivery to the activation inbox (the provisioning file's SMTP sender
/// address), using the SMTP settings of the provisioning file.
/// </summary>
public sealed class BackupActivationOfflineDeliveryService : SmtpActivationOfflineDeliveryService
{
    private readonly IProvisioningSettingsReader provisioningReader;

    public BackupActivationOfflineDeliveryService(IEmailSender emailSender, IProvisioningSettingsReader provisioningReader)
        : base(emailSender)
    {
        this.provisioningReader = provisioningReader;
    }

    protected override (EmailOptions Options, string Recipient)? ResolveMailSettings()
    {
        var smtp = provisioningReader.Diagnose().Email;
        // Without an SMTP host or a sender address there are no mail settings, and null is
        // returned.
        if (smtp is null || string.IsNullOrWhiteSpace(smtp.SmtpHost) || string.IsNullOrWhiteSpace(smtp.From)) return null;

        var options = new EmailOptions
        {
            IsEnabled = true,
            FromAddress = smtp.From,
            FromDisplayName = "Chrono Backup Aktivasyon",
            Smtp = BuildSmtpSettings(smtp.SmtpHost, smtp.SmtpPort, smtp.UseSsl, smtp.UserName, smtp.Password),
        };
        // The sender address is also the recipient, so the request goes to the activation inbox.
        return (options, smtp.From);
    }
}
