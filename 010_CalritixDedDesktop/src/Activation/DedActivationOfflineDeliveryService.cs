using Calritix.Ded.Desktop.Security;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Email;

namespace Calritix.Ded.Desktop.Activation;

/// <summary>
/// Offline activation delivery with the SMTP settings and recipient stored in the application
/// settings.
/// </summary>
public sealed class DedActivationOfflineDeliveryService : SmtpActivationOfflineDeliveryService
{
    private readonly ApplicationSettingsStore _settingsStore;

    public DedActivationOfflineDeliveryService(IEmailSender emailSender, ApplicationSettingsStore settingsStore)
        : base(emailSender)
    {
        _settingsStore = settingsStore;
    }

    /// <summary>
    /// The recipient defaults to the sender address when no dedicated recipient is set. Sending
    /// also needs both a host and a from address, otherwise nothing is configured.
    /// </summary>
    protected override (EmailOptions Options, string Recipient)? ResolveMailSettings()
    {
        var settings = _settingsStore.Read();
        var recipient = !string.IsNullOrWhiteSpace(settings.ActivationRequestRecipient)
            ? settings.ActivationRequestRecipient
            : settings.ActivationSmtpFrom;
        if (string.IsNullOrWhiteSpace(settings.ActivationSmtpHost)
            || string.IsNullOrWhiteSpace(settings.ActivationSmtpFrom)
            || string.IsNullOrWhiteSpace(recipient))
            return null;

        var options = new EmailOptions
        {
            IsEnabled = true,
            FromAddress = settings.ActivationSmtpFrom,
            FromDisplayName = "Calritix Kesinti Takip Aktivasyon",
            Smtp = BuildSmtpSettings(settings.ActivationSmtpHost, settings.ActivationSmtpPort, settings.ActivationSmtpUseSsl,
                settings.ActivationSmtpUsername, settings.ActivationSmtpPassword),
        };
        return (options, recipient);
    }
}
