/*
 * Holds one plain-text or HTML message for a single recipient; every text property starts empty,
 * never null.
 */
namespace Calritix.Ded.Application.Email;

/// <summary>Tek alıcılı e-posta; SmtpEmailService ile gönderilir.</summary>
public sealed class EmailMessage
{
    public string To { get; set; } = string.Empty;

    public string Subject { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;

    public bool IsHtml { get; set; }
}
