/*
 * Implements the e-mail, SMS and WhatsApp completion channels on one pattern. Each reads its own
 * channel settings from the configuration and returns quietly when the channel is disabled or its
 * NotifyOn switches exclude the run's status. Otherwise it builds the message with
 * BackupNotificationMessages and hands it to its sender or gateway. E-mail sends one HTML report
 * to all recipients at once, while the phone channels send the same short text number by number.
 * None of them catches errors, so a failed send reaches the caller.
 */
using Calritix.Backup.Application.Backup;
using Calritix.Backup.Shared.Configuration;
using Calritix.Platform.Common.Email;

namespace Calritix.Backup.Application.Notifications;

/// <summary>Sends the HTML run report to the configured e-mail recipients.</summary>
public sealed class EmailBackupNotificationService : IBackupCompletionNotifier
{
    private readonly IEmailSender emailSender;

    public EmailBackupNotificationService(IEmailSender emailSender)
    {
        this.emailSender = emailSender;
    }

    public async Task NotifyBackupCompletedAsync(BackupConfiguration configuration, BackupRunResult result, CancellationToken cancellationToken = default)
    {
        var email = configuration.Email;
        // Disabled is checked first; ShouldNotify then maps the status to the matching switch, and
        // a Running status never notifies.
        if (!email.IsEnabled || !BackupNotificationMessages.ShouldNotify(result.Status, email.NotifyOnSuccess, email.NotifyOnPartialSuccess, email.NotifyOnFailure))
        {
            return;
        }

        // Reached only when a report is due, so an empty recipient list raises an error instead of
        // dropping a report the settings ask for; a disabled channel with no recipients stays
        // quiet.
        if (email.DefaultRecipients.Count == 0)
        {
            throw new InvalidOperationException("E-posta bildirimi için alıcı tanımlı değil.");
        }

        // The body is an HTML report, so IsBodyHtml has to stay true; all recipients share the one
        // message.
        await emailSender.SendAsync(email, new EmailMessage
        {
            Subject = $"{email.ProductDisplayName} - Yedekleme {BackupNotificationMessages.DescribeStatus(result.Status)}",
            Body = BackupNotificationMessages.HtmlReport(email.ProductDisplayName, email.CompanyDisplayName, result),
            IsBodyHtml = true,
            Recipients = email.DefaultRecipients.ToList(),
        }, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>Sends a short run summary by SMS to each configured number.</summary>
public sealed class SmsBackupNotificationService : IBackupCompletionNotifier
{
    private readonly ISmsGateway gateway;

    public SmsBackupNotificationService(ISmsGateway gateway)
    {
        this.gateway = gateway;
    }

    public async Task NotifyBackupCompletedAsync(BackupConfiguration configuration, BackupRunResult result, CancellationToken cancellationToken = default)
    {
        var sms = configuration.Sms;
        if (!sms.IsEnabled || !BackupNotificationMessages.ShouldNotify(result.Status, sms.NotifyOnSuccess, sms.NotifyOnPartialSuccess, sms.NotifyOnFailure))
        {
            return;
        }

        // The product name comes from the e-mail settings, so it appears in the SMS text even when
        // e-mail is disabled.
        var text = BackupNotificationMessages.ShortText(configuration.Email.ProductDisplayName, result);
        // Blank numbers are skipped and the rest trimmed. Sends run one at a time, and an
        // exception from the gateway ends the loop, leaving later numbers unsent. An empty list
        // sends nothing and raises no error, unlike e-mail.
        foreach (var recipient in sms.DefaultRecipients.Where(number => !string.IsNullOrWhiteSpace(number)))
        {
            await gateway.SendSmsAsync(recipient.Trim(), text, cancellationToken).ConfigureAwait(false);
        }
    }
}

/// <summary>Sends a short run summary by WhatsApp to each configured number.</summary>
public sealed class WhatsAppBackupNotificationService : IBackupCompletionNotifier
{
    private readonly IWhatsAppGateway gateway;

    public WhatsAppBackupNotificationService(IWhatsAppGateway gateway)
    {
        this.gateway = gateway;
    }

    public async Task NotifyBackupCompletedAsync(BackupConfiguration configuration, BackupRunResult result, CancellationToken cancellationToken = default)
    {
        var whatsApp = configuration.WhatsApp;
        if (!whatsApp.IsEnabled || !BackupNotificationMessages.ShouldNotify(result.Status, whatsApp.NotifyOnSuccess, whatsApp.NotifyOnPartialSuccess, whatsApp.NotifyOnFailure))
        {
            return;
        }

        // Same text as the SMS channel, with the product name taken from the e-mail settings.
        var text = BackupNotificationMessages.ShortText(configuration.Email.ProductDisplayName, result);
        foreach (var recipient in whatsApp.DefaultRecipients.Where(number => !string.IsNullOrWhiteSpace(number)))
        {
            await gateway.SendWhatsAppAsync(recipient.Trim(), text, cancellationToken).ConfigureAwait(false);
        }
    }
}

/// <summary>Delivers SMS messages; the code names no provider.</summary>
public interface ISmsGateway
{
    Task SendSmsAsync(string phoneNumber, string message, CancellationToken cancellationToken = default);
}

/// <summary>Delivers WhatsApp messages; the code names no provider.</summary>
public interface IWhatsAppGateway
{
    Task SendWhatsAppAsync(string phoneNumber, string message, CancellationToken cancellationToken = default);
}
