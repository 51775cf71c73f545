/*
 * Sends plain-text error reports and support requests by SMTP to the support recipient stored in
 * the application settings. Each public sender first calls CanSend and returns without sending
 * when the SMTP host or recipient is blank. It then builds a subject and body and passes them to
 * SendEmailAsync. Failures from the SMTP service are not caught here and reach the caller.
 */
using Calritix.Ded.Application.Email;
using Calritix.Ded.Desktop.Services;
using Calritix.Ded.Domain.Settings;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Calritix.Ded.Desktop;

public static class SupportEmailService
{
    public static async Task SendErrorReportAsync(ApplicationSettings settings, Exception ex)
    {
        if (!CanSend(settings))
        {
            return;
        }

        // The machine name in the subject tells reports from different workstations apart; support
        // requests carry the company name instead.
        var subject = $"Calritix Kesinti Takip - Uygulama Hatası [{Environment.MachineName}]";
        var body = BuildErrorBody(ex, settings);
        await SendEmailAsync(settings, subject, body).ConfigureAwait(true);
    }

    public static async Task SendSupportRequestAsync(ApplicationSettings settings, string message)
    {
        if (!CanSend(settings))
        {
            return;
        }

        var subject = $"Calritix Kesinti Takip - Destek Talebi [{settings.ActivationCompanyName}]";
        var body = BuildSupportBody(message, settings);
        await SendEmailAsync(settings, subject, body).ConfigureAwait(true);
    }

    /// <summary>
    /// Only the host and recipient are checked; any other SMTP settings are left to the factory.
    /// </summary>
    public static bool CanSend(ApplicationSettings settings) =>
        !string.IsNullOrWhiteSpace(settings.ActivationSmtpHost) &&
        !string.IsNullOrWhiteSpace(settings.ActivationSupportRecipient);

    private static async Task SendEmailAsync(ApplicationSettings settings, string subject, string body)
    {
        // A new SMTP service is built from the settings for each message, so changed settings
        // apply to the next send. CancellationToken.None means a send cannot be cancelled.
        var smtpService = SmtpEmailServiceFactory.CreateFromSettings(settings);
        var emailMessage = new EmailMessage
        {
            To = settings.ActivationSupportRecipient,
            Subject = subject,
            Body = body
        };

        await smtpService.SendAsync(emailMessage, CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Only the first inner exception is included, with its message and stack trace; that line is
    /// empty when there is none. The timestamp uses local time.
    /// </summary>
    private static string BuildErrorBody(Exception ex, ApplicationSettings s) => $"""
        Calritix Kesinti Takip - Uygulama Hata Raporu
        ============================================
        Firma         : {s.ActivationCompanyName}
        Makine        : {Environment.MachineName}
        Kullanıcı     : {Environment.UserName}
        Tarih         : {DateTimeOffset.Now:dd.MM.yyyy HH:mm:ss}

        Hata          : {ex.GetType().Name}
        Mesaj         : {ex.Message}

        Stack Trace:
        {ex.StackTrace}

        {(ex.InnerException is not null ? $"Inner Exception:\n{ex.InnerException.Message}\n{ex.InnerException.StackTrace}" : string.Empty)}
        """;

    private static string BuildSupportBody(string message, ApplicationSettings s) => $"""
        Calritix Kesinti Takip - Destek Talebi
        =====================================
        Firma         : {s.ActivationCompanyName}
        Yetkili       : {s.ActivationAuthorizedPerson}
        Telefon       : {s.ActivationPhone}
        E-Posta       : {s.ActivationEmail}
        Makine        : {Environment.MachineName}
        Tarih         : {DateTimeOffset.Now:dd.MM.yyyy HH:mm:ss}

        Mesaj:
        {message}
        """;
}
