/*
 * Sends activation requests and OTP verification codes by email when the platform API is
 * unreachable, using SMTP settings read from the application settings store. Each public method
 * reads the settings, resolves a recipient, builds EmailOptions, and sends an HTML summary with
 * the same data attached as indented JSON. The body text tells the reader to import that
 * attachment. Invalid-operation, I/O, timeout and cancellation failures become a false return;
 * exceptions of other types still propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Email;

namespace Calritix.Bvas.Ui.Activation;

public sealed class BvsaActivationOfflineDeliveryService : IActivationOfflineDeliveryService
{
	private readonly IEmailSender _emailSender;
	private readonly IApplicationSettingsStore _settingsStore;

	public BvsaActivationOfflineDeliveryService(IEmailSender emailSender, IApplicationSettingsStore settingsStore)
	{
		_emailSender = emailSender;
		_settingsStore = settingsStore;
	}

	/// <summary>
	/// Returns false without sending when the SMTP host, the sender or the recipient is blank. It
	/// returns true only after SendAsync completes without throwing.
	/// </summary>
	public async Task<bool> TrySendAsync(ActivationRequestSubmission submission, CancellationToken cancellationToken = default)
	{
		try
		{
			var settings = _settingsStore.Read();
			if (!TryResolveRecipient(settings, out var recipient)) return false;

			var options = BuildOptions(settings);

			// JsonSerializerDefaults.Web writes camelCase property names. The attachment carries
			// the whole submission, including fields that the HTML body drops when they are blank.
			var json = JsonSerializer.Serialize(submission, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
			var attachmentBytes = Encoding.UTF8.GetBytes(json);
			// When CompanyName is blank or whitespace, the subject uses the user email instead.
			// For example, an empty company gives "Yeni Aktivasyon Talebi - " followed by the
			// user's email.
			var subjectLabel = string.IsNullOrWhiteSpace(submission.CompanyName) ? submission.UserEmail : submission.CompanyName;
			// The attachment name uses local time to the second, so two sends within the same
			// second produce identical file names.
			var message = new EmailMessage
			{
				Subject = $"Yeni Aktivasyon Talebi - {subjectLabel}",
				Body = BuildHtmlBody(submission),
				IsBodyHtml = true,
				Recipients = new List<EmailRecipient> { new EmailRecipient(recipient) },
				Attachments = new List<EmailAttachment>
				{
					new EmailAttachment($"aktivasyon-talebi-{DateTimeOffset.Now:yyyy-MM-dd-HHmmss}.json", "application/json", Content: attachmentBytes),
				},
			};

			await _emailSender.SendAsync(options, message, cancellationToken).ConfigureAwait(false);
			return true;
		}
		catch (Exception exception) when (exception is InvalidOperationException or System.IO.IOException or TimeoutException or OperationCanceledException)
		{
			// Cancellation through the token also ends here, so callers see false instead of an
			// OperationCanceledException.
			return false;
		}
	}

	/// <summary>
	/// Follows the same flow as TrySendAsync, but the attachment holds only the request id and the
	/// code. They are serialized from an anonymous object as requestId and code.
	/// </summary>
	public async Task<bool> TrySendOtpVerificationAsync(Guid requestId, string code, string displayLabel, CancellationToken cancellationToken = default)
	{
		try
		{
			var settings = _settingsStore.Read();
			if (!TryResolveRecipient(settings, out var recipient)) return false;

			var options = BuildOptions(settings);

			var payload = new { RequestId = requestId, Code = code };
			var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
			var attachmentBytes = Encoding.UTF8.GetBytes(json);
			// A blank display label falls back to the GUID's default hyphenated string. That value
			// then serves as both the subject suffix and the "Talep" row.
			var label = string.IsNullOrWhiteSpace(displayLabel) ? requestId.ToString() : displayLabel;
			var htmlBody = BuildOtpVerificationHtmlBody(requestId, code, label);

			var message = new EmailMessage
			{
				Subject = $"Aktivasyon Doğrulama Kodu - {label}",
				Body = htmlBody,
				IsBodyHtml = true,
				Recipients = new List<EmailRecipient> { new EmailRecipient(recipient) },
				Attachments = new List<EmailAttachment>
				{
					new EmailAttachment($"aktivasyon-otp-{DateTimeOffset.Now:yyyy-MM-dd-HHmmss}.json", "application/json", Content: attachmentBytes),
				},
			};

			await _emailSender.SendAsync(options, message, cancellationToken).ConfigureAwait(false);
			return true;
		}
		catch (Exception exception) when (exception is InvalidOperationException or System.IO.IOException or TimeoutException or OperationCanceledException)
		{
			return false;
		}
	}

	/// <summary>
	/// The recipient is ActivationRequestRecipient when it is set, otherwise the SMTP sender
	/// address. The out value is assigned even when the method returns false, and sending still
	/// needs both host and sender whatever the recipient is.
	/// </summary>
	private static bool TryResolveRecipient(Calritix.Bvas.Core.Settings.ApplicationSettings settings, out string recipient)
	{
		recipient = !string.IsNullOrWhiteSpace(settings.ActivationRequestRecipient)
			? settings.ActivationRequestRecipient
			: settings.ActivationSmtpFrom;

		return !string.IsNullOrWhiteSpace(settings.ActivationSmtpHost)
			   && !string.IsNullOrWhiteSpace(settings.ActivationSmtpFrom)
			   && !string.IsNullOrWhiteSpace(recipient);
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
		// A Guid prints only as hex digits and hyphens, so it goes into the markup unencoded.
		builder.AppendLine($"<tr><td style=\"color:#616161;\">RequestId</td><td style=\"font-weight:600;\">{requestId}</td></tr>");
		builder.AppendLine($"<tr><td style=\"color:#616161;\">Doğrulama Kodu</td><td style=\"font-weight:600;font-family:Consolas,monospace;\">{WebUtility.HtmlEncode(code)}</td></tr>");
		builder.AppendLine("</table>");
		builder.AppendLine("</body></html>");
		return builder.ToString();
	}

	private static EmailOptions BuildOptions(Calritix.Bvas.Core.Settings.ApplicationSettings settings)
	{
		// Port 465 forces SSL on connect whatever ActivationSmtpUseSsl says; on any other port the
		// flag picks STARTTLS or no encryption. For example, 587 with the flag true gives
		// StartTls, and 25 with it false gives None. A blank username turns authentication off,
		// though UserName and Password are still copied across.
		return new EmailOptions
		{
			IsEnabled = true,
			FromAddress = settings.ActivationSmtpFrom,
			FromDisplayName = "Calritix BVAS Aktivasyon",
			Smtp = new SmtpEmailSettings
			{
				Host = settings.ActivationSmtpHost,
				Port = settings.ActivationSmtpPort,
				SecurityMode = settings.ActivationSmtpPort == 465
					? EmailSecurityMode.SslOnConnect
					: settings.ActivationSmtpUseSsl ? EmailSecurityMode.StartTls : EmailSecurityMode.None,
				AuthenticationMode = string.IsNullOrWhiteSpace(settings.ActivationSmtpUsername) ? EmailAuthenticationMode.None : EmailAuthenticationMode.Password,
				UserName = settings.ActivationSmtpUsername,
				Password = settings.ActivationSmtpPassword,
			},
		};
	}

	/// <summary>
	/// Rows follow a fixed order, and AppendRow skips blank values. The table therefore shows only
	/// the fields that were filled in.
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
		// This row always appears because its value is never blank. The five billing rows follow
		// only when the billing address differs from the contact address.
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
	/// Both label and value are HTML-encoded. A null, empty or whitespace value adds no row at all.
	/// </summary>
	private static void AppendRow(StringBuilder builder, string label, string value)
	{
		if (string.IsNullOrWhiteSpace(value)) return;
		builder.AppendLine($"<tr><td style=\"color:#616161;\">{WebUtility.HtmlEncode(label)}</td><td style=\"font-weight:600;\">{WebUtility.HtmlEncode(value)}</td></tr>");
	}
}
