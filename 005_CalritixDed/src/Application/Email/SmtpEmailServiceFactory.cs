/*
 * Adapts the application's single-recipient message to the platform email sender, and builds that
 * sender from the activation SMTP settings. The factory turns sending on, fixes the display name
 * and pairs the options with a new MailKit sender. On each send, the service copies subject, body,
 * HTML flag and recipient into the platform message type.
 */
using Calritix.Ded.Domain.Settings;
using Calritix.Platform.Common.Email;

namespace Calritix.Ded.Application.Email;

/// <summary>Uygulama ayarlarındaki SMTP değerleriyle platformun MailKit göndericisini kullanır.</summary>
public sealed class SmtpEmailService
{
    private readonly EmailOptions _options;
    private readonly IEmailSender _sender;

    public SmtpEmailService(EmailOptions options, IEmailSender sender)
    {
        _options = options;
        _sender = sender;
    }

    /// <summary>
    /// The recipient list holds only the one To address, and the cancellation token is passed
    /// straight to the sender.
    /// </summary>
    public Task SendAsync(EmailMessage message, CancellationToken cancellationToken = default)
        => _sender.SendAsync(_options, new Calritix.Platform.Common.Email.EmailMessage
        {
            Subject = message.Subject,
            Body = message.Body,
            IsBodyHtml = message.IsHtml,
            Recipients = [new EmailRecipient(message.To)]
        }, cancellationToken);
}

public static class SmtpEmailServiceFactory
{
    /// <summary>
    /// Port 465 always gets SSL on connect, whatever the SSL flag says. On other ports the flag
    /// picks STARTTLS or no encryption, so port 587 with the flag off sends unencrypted. A blank
    /// user name turns authentication off.
    /// </summary>
    public static SmtpEmailService CreateFromSettings(ApplicationSettings settings)
        => new(new EmailOptions
        {
            IsEnabled = true,
            FromAddress = settings.ActivationSmtpFrom,
            FromDisplayName = "Calritix Kesinti Takip",
            Smtp = new SmtpEmailSettings
            {
                Host = settings.ActivationSmtpHost,
                Port = settings.ActivationSmtpPort,
                SecurityMode = settings.ActivationSmtpPort == 465
                    ? EmailSecurityMode.SslOnConnect
                    : settings.ActivationSmtpUseSsl ? EmailSecurityMode.StartTls : EmailSecurityMode.None,
                AuthenticationMode = string.IsNullOrWhiteSpace(settings.ActivationSmtpUsername)
                    ? EmailAuthenticationMode.None
                    : EmailAuthenticationMode.Password,
                UserName = settings.ActivationSmtpUsername,
                Password = settings.ActivationSmtpPassword
            }
        }, new MailKitEmailSender());
}
