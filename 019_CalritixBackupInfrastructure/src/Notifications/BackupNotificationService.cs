using System.Net;
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Notifications;
using Calritix.Backup.Shared.Configuration;
using Calritix.Platform.Common.Email;

namespace Calritix.Backup.Infrastructure.Notifications;

/// <summary>Reports database-list changes on every channel whose NotifyOnDatabaseListChange is on.</summary>
public sealed class BackupNotificationService : IBackupNotificationService
{
    private readonly IEmailSender emailSender;
    private readonly ISmsGateway smsGateway;
    private readonly IWhatsAppGateway whatsAppGateway;

    public BackupNotificationService(IEmailSender emailSender, ISmsGateway smsGateway, IWhatsAppGateway whatsAppGateway)
    {
        this.emailSender = emailSender;
        this.smsGateway = smsGateway;
        this.whatsAppGateway = whatsAppGateway;
    }

    public async Task NotifyDatabaseListChangedAsync(
        BackupConfiguration configuration,
        string sourceName,
        IReadOnlyList<string> newDatabaseNames,
        IReadOnlyList<string> missingDatabaseNames,
        IReadOnlyList<string> affectedJobNames,
        CancellationToken cancellationToken = default)
    {
        // If both lists are empty, the message is still built and sent, with nothing after the
        // dash.
        var parts = new List<string>();
        if (newDatabaseNames.Count > 0)
        {
            parts.Add("yeni veritabanları (yedeklenmiyor): " + string.Join(", ", newDatabaseNames));
        }

        if (missingDatabaseNames.Count > 0)
        {
            parts.Add("yedeklenmesi seçili ama sunucuda bulunamayanlar: " + string.Join(", ", missingDatabaseNames)
                      + (affectedJobNames.Count > 0 ? " (etkilenen işler: " + string.Join(", ", affectedJobNames) + ")" : string.Empty));
        }

        // Every channel gets this same text; only the e-mail copy is HTML-encoded.
        var text = $"{configuration.Email.ProductDisplayName}: \"{sourceName}\" kaynağında veritabanı listesi değişti - {string.Join("; ", parts)}.";
        var email = configuration.Email;
        // E-mail is skipped when there are no recipients. SMS and WhatsApp skip blank numbers one
        // by one instead.
        if (email.IsEnabled && email.NotifyOnDatabaseListChange && email.DefaultRecipients.Count > 0)
        {
            await emailSender.SendAsync(email, new EmailMessage
            {
                Subject = $"{email.ProductDisplayName} - Veritabanı listesi değişti ({sourceName})",
                Body = $"<html><body><p>{WebUtility.HtmlEncode(text)}</p></body></html>",
                IsBodyHtml = true,
                Recipients = email.DefaultRecipients.ToList(),
            }, cancellationToken).ConfigureAwait(false);
        }

        // Sends run one after another. An exception from any sender stops the remaining recipients
        // and channels and reaches the caller.
        if (configuration.Sms.IsEnabled && configuration.Sms.NotifyOnDatabaseListChange)
        {
            foreach (var number in configuration.Sms.DefaultRecipients.Where(item => !string.IsNullOrWhiteSpace(item)))
            {
                await smsGateway.SendSmsAsync(number.Trim(), text, cancellationToken).ConfigureAwait(false);
            }
        }

        if (configuration.WhatsApp.IsEnabled && configuration.WhatsApp.NotifyOnDatabaseListChange)
        {
            foreach (var number in configuration.WhatsApp.DefaultRecipients.Where(item => !string.IsNullOrWhiteSpace(item)))
            {
                await whatsAppGateway.SendWhatsAppAsync(number.Trim(), text, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}

/// <summary>E-mails the details of an unhandled error to the configured recipients when e-mail notifications are on.</summary>
public sealed class CrashNotificationService : ICrashNotificationService
{
    private readonly IBackupConfigurationStore configurationStore;
    private readonly IEmailSender emailSender;

    public CrashNotificationService(IBackupConfigurationStore configurationStore, IEmailSender emailSender)
    {
        this.configurationStore = configurationStore;
        this.emailSender = emailSender;
    }

    /// <summary>
    /// Never fails: the crash is already logged, and a failing report (settings unreachable, mail
    /// refused) must not come back as another unobserved exception.
    /// </summary>
    public async Task NotifyCrashAsync(string applicationName, Exception exception, CancellationToken cancellationToken = default)
    {
        // Cancellation is swallowed as well.
        try
        {
            // Settings are loaded at report time, so the recipients in effect when the crash
            // happens are used.
            var email = (await configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false)).Email;
            if (!email.IsEnabled || !email.NotifyOnFailure || email.DefaultRecipients.Count == 0)
            {
                return;
            }

            // exception.ToString() includes the stack trace and inner exceptions. It is
            // HTML-encoded so angle brackets in messages cannot break the markup.
            await emailSender.SendAsync(email, new EmailMessage
            {
                Subject = $"{email.ProductDisplayName} - Beklenmeyen hata ({applicationName})",
                Body = $"<html><body><h3>{WebUtility.HtmlEncode(applicationName)} beklenmeyen bir hatayla karşılaştı</h3><p>Makine: {WebUtility.HtmlEncode(Environment.MachineName)}<br/>Zaman: {DateTimeOffset.Now:dd.MM.yyyy HH:mm:ss}</p><pre>{WebUtility.HtmlEncode(exception.ToString())}</pre></body></html>",
                IsBodyHtml = true,
                Recipients = email.DefaultRecipients.ToList(),
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }
}
