using System.Net;
using System.Text;
using System.Text.Json;
using Calritix.Backup.Application.Provisioning;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Email;

namespace Calritix.Backup.Ui.Activation;

/// <summary>
/// Fallback used when the licensing service cannot be reached. It emails activation requests and
/// verification codes to the activation inbox (the provisioning file's SMTP sender address), using
/// the SMTP settings of the provisioning file.
/// </summary>
public sealed class BackupActivationOfflineDeliveryService : IActivationOfflineDeliveryService
{
    private static readonly JsonSerializerOptions AttachmentJsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly IEmailSender emailSender;
    private readonly IProvisioningSettingsReader provisioningReader;

    public BackupActivationOfflineDeliveryService(IEmailSender emailSender, IProvisioningSettingsReader provisioningReader)
    {
        this.emailSender = emailSender;
        this.provisioningReader = provisioningReader;
    }

    /// <summary>False, rather than an exception, when SMTP is not provisioned or sending fails.</summary>
    public Task<bool> TrySendAsync(ActivationRequestSubmission submission, CancellationToken cancellationToken = default)
    {
        var subjectLabel = string.IsNullOrWhiteSpace(submission.CompanyName) ? submission.UserEmail : submission.CompanyName;
        return TrySendMailAsync(
            $"Yeni Aktivasyon Talebi - {subjectLabel}",
            BuildHtmlBody(submission),
            $"aktivasyon-talebi-{DateTimeOffset.Now:yyyy-MM-dd-HHmmss}.json",
            JsonSerializer.Serialize(submission, AttachmentJsonOptions),
            cancellationToken);
    }

    /// <summary>The code goes in the body and as a JSON attachment holding RequestId and Code.</summary>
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
            var smtp = provisioningReader.Diagnose().Email;
            if (smtp is null || string.IsNullOrWhiteSpace(smtp.SmtpHost) || string.IsNullOrWhiteSpace(smtp.From)) return false;

            var options = new EmailOptions
            {
                IsEnabled = true,
                FromAddress = smtp.From,
                FromDisplayName = "Chrono Backup Aktivasyon",
                Smtp = new SmtpEmailSettings
                {
                    Host = smtp.SmtpHost,
                    Port = smtp.SmtpPort,
                    SecurityMode = smtp.SmtpPort == 465
                        ? EmailSecurityMode.SslOnConnect
                        : smtp.UseSsl ? EmailSecurityMode.StartTls : EmailSecurityMode.None,
                    AuthenticationMode = string.IsNullOrWhiteSpace(smtp.UserName) ? EmailAuthenticationMode.None : EmailAuthenticationMode.Password,
                    UserName = smtp.UserName,
                    Password = smtp.Password,
                },
            };
            var message = new EmailMessage
            {
                Subject = subject,
                Body = htmlBody,
                IsBodyHtml = true,
                Recipients = new List<EmailRecipient> { new EmailRecipient(smtp.From) },
                Attachments = new List<EmailAttachment>
                {
                    new EmailAttachment(attachmentName, "application/json", Content: Encoding.UTF8.GetBytes(attachmentJson)),
                },
            };

            await emailSender.SendAsync(options, message, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or TimeoutException or OperationCanceledException)
        {
            return false;
        }
    }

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
        AppendRow(builder, "Fatura Adresi İletişim Adresiyle Aynı", submission.BillingSameAsContactAddress ? "Evet" : "Hayır");
        // Billing rows appear only when the billing address differs from the contact address.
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

    private static void AppendRow(StringBuilder builder, string label, string? value)
    {
        // Empty or whitespace values are skipped, so optional fields leave no blank rows.
        if (string.IsNullOrWhiteSpace(value)) return;
        builder.AppendLine($"<tr><td style=\"color:#616161;\">{WebUtility.HtmlEncode(label)}</td><td style=\"font-weight:600;\">{WebUtility.HtmlEncode(value)}</td></tr>");
    }
}
