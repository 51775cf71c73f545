/*
 * Sends activation requests and verification codes by e-mail, each as an HTML summary with a JSON
 * attachment. Both public send methods build a subject, a body and an attachment and pass them to
 * TrySendMailAsync. TrySendMailAsync asks the subclass for settings through ResolveMailSettings on
 * every send and reports the handled failures as false instead of throwing. BuildSmtpSettings is a
 * static helper that hosts can call to build their SMTP settings.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Calritix.Platform.Common.Email;

namespace Calritix.Platform.ActivationClient;

/// <summary>
/// Fallback used when the licensing service cannot be reached: e-mails activation requests and
/// verification codes to the activation inbox. Each host supplies its SMTP settings and recipient.
/// </summary>
public abstract class SmtpActivationOfflineDeliveryService : IActivationOfflineDeliveryService
{
    /// <summary>
    /// Web defaults write camelCase property names; indentation keeps the attachment readable. One
    /// static instance is shared by every send.
    /// </summary>
    private static readonly JsonSerializerOptions AttachmentJsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly IEmailSender emailSender;

    protected SmtpActivationOfflineDeliveryService(IEmailSender emailSender)
    {
        this.emailSender = emailSender;
    }

    /// <summary>
    /// The SMTP options and the inbox to send to, or null when the host has no SMTP configured.
    /// </summary>
    protected abstract (EmailOptions Options, string Recipient)? ResolveMailSettings();

    public Task<bool> TrySendAsync(ActivationRequestSubmission submission, CancellationToken cancellationToken = default)
    {
        // Falls back to UserEmail when the company name is blank. A null UserEmail interpolates as
        // empty text, leaving the subject with nothing after the dash.
        var subjectLabel = string.IsNullOrWhiteSpace(submission.CompanyName) ? submission.UserEmail : submission.CompanyName;
        return TrySendMailAsync(
            $"Yeni Aktivasyon Talebi - {subjectLabel}",
            BuildHtmlBody(submission),
            $"aktivasyon-talebi-{DateTimeOffset.Now:yyyy-MM-dd-HHmmss}.json",
            JsonSerializer.Serialize(submission, AttachmentJsonOptions),
            cancellationToken);
    }

    /// <summary>
    /// Sends the verification code both in the body and as a JSON attachment holding RequestId and
    /// Code, so the matching request can be verified by importing it. A blank display label falls
    /// back to the request id.
    /// </summary>
    public Task<bool> TrySendOtpVerificationAsync(Guid requestId, string code, string displayLabel, CancellationToken cancellationToken = default)
    {
        var label = string.IsNullOrWhiteSpace(displayLabel) ? requestId.ToString() : displayLabel;
        return TrySendMailAsync(
            $"Aktivasyon Doğrulama Kodu - {label}",
            BuildOtpVerificationHtmlBody(requestId, code, label),
            $"aktivasyon-otp-{DateTimeOffset.Now:yyyy-MM-dd-HHmmss}.json",
            JsonSerializer.Serialize(new { RequestId = requestId, Code = code }, AttachmentJsonOptions),
            cancellationToken);
    }

    private async Task<bool> TrySendMailAsync(string subject, string htmlBody, string attachmentName, string attachmentJson, CancellationToken cancellationToken)
    {
        try
        {
            // Settings are resolved on every send. Null returns false without any attempt to send,
            // so callers cannot tell "not configured" from a failed send.
            if (ResolveMailSettings() is not { } mail) return false;

            var message = new EmailMessage
            {
                Subject = subject,
                Body = htmlBody,
                IsBodyHtml = true,
                Recipients = new List<EmailRecipient> { new EmailRecipient(mail.Recipient) },
                Attachments = new List<EmailAttachment>
                {
                    new EmailAttachment(attachmentName, "application/json", Content: Encoding.UTF8.GetBytes(attachmentJson)),
                },
            };

            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context.
            await emailSender.SendAsync(mail.Options, message, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or TimeoutException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// SMTP settings as every host maps them: port 465 is implicit TLS, otherwise the SSL flag asks
    /// for STARTTLS; a blank user name means no authentication.
    /// </summary>
    public static SmtpEmailSettings BuildSmtpSettings(string host, int port, bool useSsl, string? userName, string? password) => new()
    {
        Host = host,
        Port = port,
        SecurityMode = port == 465
            ? EmailSecurityMode.SslOnConnect
            : useSsl ? EmailSecurityMode.StartTls : EmailSecurityMode.None,
        AuthenticationMode = string.IsNullOrWhiteSpace(userName) ? EmailAuthenticationMode.None : EmailAuthenticationMode.Password,
        UserName = userName,
        Password = password,
    };

    /// <summary>
    /// requestId is inserted without encoding because a Guid's text holds only hex digits and
    /// hyphens.
    /// </summary>
    private static string BuildOtpVerificationHtmlBody(Guid requestId, string code, string label)
    {
        var builder = new StringBuilder();
        builder.AppendLine("<!doctype html>");
        builder.AppendLine("<html lang=\"tr\"><body style=\"font-family:Segoe UI,Arial,sans-serif;color:#242424;\">");
        builder.AppendLine("<h2>Aktivasyon Doğrulama Kodu</h2>");
        // The label and the code come from callers and are HTML-encoded. The fixed text uses &gt;
        // literally because it is already markup.
        builder.AppendLine("<p>İstemci platform API'sine ulaşamadığı için doğrulama kodunu e-posta ile iletti. Ekteki JSON dosyasını Platform Kullanıcıları &gt; Aktivasyon Talepleri üzerinden ilgili talebi seçip içeri aktararak doğrulayabilirsiniz.</p>");
        builder.AppendLine("<table cellpadding=\"6\" style=\"border-collapse:collapse;font-size:14px;\">");
        builder.AppendLine($"<tr><td style=\"color:#616161;\">Talep</td><td style=\"font-weight:600;\">{WebUtility.HtmlEncode(label)}</td></tr>");
        builder.AppendLine($"<tr><td style=\"color:#616161;\">RequestId</td><td style=\"font-weight:600;\">{requestId}</td></tr>");
        builder.AppendLine($"<tr><td style=\"color:#616161;\">Doğrulama Kodu</td><td style=\"font-weight:600;font-family:Consolas,monospace;\">{WebUtility.HtmlEncode(code)}</td></tr>");
        builder.AppendLine("</table>");
        builder.AppendLine("</body></html>");
        return builder.ToString();
    }

    /// <summary>
    /// Fields go through AppendRow, which drops blank values. The billing rows appear only when
    /// billing differs from the contact address. MachineFingerprint, SubscriptionId and
    /// SubscriptionKey are not shown in the body; they reach the recipient only in the attachment.
    /// </summary>
    private static string BuildHtmlBody(ActivationRequestSubmission submission)
    {
        var builder = new StringBuilder();
        builder.AppendLine("<!doctype html>");
        builder.AppendLine("<html lang=\"tr\"><body style=\"font-family:Segoe UI,Arial,sans-serif;color:#242424;\">");
        builder.AppendLine("<h2>Yeni Aktivasyon Talebi</h2>");
        builder.AppendLine("<p>Platform API'ye şu anda ulaşılamadığı için bu talep otomatik olarak e-posta ile iletildi. Ekteki JSON dosyasını Platform Kullanıcıları &gt; Aktivasyon &gt; \"Talebi İçe Aktar\" ile içeri aktarabilirsiniz.</p>");
        builder.AppendLine("<table cellpadding=\"6\" style=\"border-collapse:collapse;font-size:14px;\">");

        AppendRow(builder, "Ürün Kodu", submission.ProductCode);
        AppendRow(builder, "Şirket", submission.CompanyName);
        AppendRow(builder, "İletişim E-postası", submission.ContactEmail);
        AppendRow(builder, "Aktivasyon Anahtarı", submission.ActivationKey);
        AppendRow(builder, "Kullanıcı", submission.UserFullName);
        AppendRow(builder, "Kullanıcı E-postası", submission.UserEmail);
        AppendRow(builder, "Telefon", submission.UserPhone);
        AppendRow(builder, "Makine", submission.MachineName);
        AppendRow(builder, "Yasal Unvan", submission.LegalName);
        AppendRow(builder, "Kurum Türü", submission.EntityType);
        AppendRow(builder, "Vergi/TC Kimlik No", submission.TaxOrNationalId);
        AppendRow(builder, "Vergi Dairesi", submission.TaxOffice);
        AppendRow(builder, "İletişim Kişisi", submission.ContactPersonName);
        AppendRow(builder, "İletişim Telefonu", submission.ContactPhone);
        AppendRow(builder, "Tercih Edilen İletişim Yöntemi", submission.PreferredContactMethod);
        AppendRow(builder, "Ülke", submission.CountryIso2Code);
        AppendRow(builder, "İl", submission.ProvinceName);
        AppendRow(builder, "İlçe", submission.DistrictName);
        AppendRow(builder, "Posta Kodu", submission.PostalCode);
        AppendRow(builder, "Açık Adres", submission.AddressLine);
        // This row is always present, because the mapped yes/no text is never blank.
        AppendRow(builder, "Fatura Adresi İletişim Adresiyle Aynı", submission.BillingSameAsContactAddress ? "Evet" : "Hayır");
        if (!submission.BillingSameAsContactAddress)
        {
            AppendRow(builder, "Fatura Ülkesi", submission.BillingCountryIso2Code);
            AppendRow(builder, "Fatura İli", submission.BillingProvinceName);
            AppendRow(builder, "Fatura İlçesi", submission.BillingDistrictName);
            AppendRow(builder, "Fatura Posta Kodu", submission.BillingPostalCode);
            AppendRow(builder, "Fatura Açık Adres", submission.BillingAddressLine);
        }

        builder.AppendLine("</table>");
        builder.AppendLine("</body></html>");
        return builder.ToString();
    }

    /// <summary>
    /// Both label and value are HTML-encoded. A null, empty or whitespace-only value omits the
    /// whole row rather than printing an empty cell.
    /// </summary>
    private static void AppendRow(StringBuilder builder, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        builder.AppendLine($"<tr><td style=\"color:#616161;\">{WebUtility.HtmlEncode(label)}</td><td style=\"font-weight:600;\">{WebUtility.HtmlEncode(value)}</td></tr>");
    }
}
