/*
 * SMTP connection settings. Defaults are port 587 with required STARTTLS, password login and a
 * 30-second timeout, but Host starts empty and must be set.
 */
namespace Calritix.Platform.Common.Email;

public sealed class SmtpEmailSettings
{
    public string Host { get; set; } = string.Empty;

    public int Port { get; set; } = 587;

    public EmailSecurityMode SecurityMode { get; set; } = EmailSecurityMode.StartTls;

    public EmailAuthenticationMode AuthenticationMode { get; set; } =
        EmailAuthenticationMode.Password;

    public string? UserName { get; set; }

    public string? Password { get; set; }

    public int TimeoutSeconds { get; set; } = 30;
}
