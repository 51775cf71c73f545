/*
 * Configures email sending: sender identity, SMTP connection settings, per-event notification
 * switches and fallback recipients. The sender refuses to send unless IsEnabled is set,
 * FromAddress is non-blank and the SMTP host and port are valid.
 */
namespace Calritix.Platform.Common.Email;

public sealed class EmailOptions
{
    public bool IsEnabled { get; set; }

    public EmailProviderKind Provider { get; set; }

    public string FromAddress { get; set; } = string.Empty;

    public string FromDisplayName { get; set; } = string.Empty;

    public string ProductDisplayName { get; set; } = "Chrono Backup";

    public string CompanyDisplayName { get; set; } = "Calritix Sistem Araçları";

    public string? ReplyToAddress { get; set; }

    public string? BrandLogoFilePath { get; set; }


    public bool NotifyOnSuccess { get; set; } = true;

    public bool NotifyOnPartialSuccess { get; set; } = true;

    public bool NotifyOnFailure { get; set; } = true;

    public bool NotifyOnConfigurationChange { get; set; } = true;

    public bool NotifyOnDatabaseListChange { get; set; } = true;

    public SmtpEmailSettings Smtp { get; set; } = new();

    /// <summary>
    /// Used only when a message carries no recipients of its own.
    /// </summary>
    public List<EmailRecipient> DefaultRecipients { get; set; } = new();
}
