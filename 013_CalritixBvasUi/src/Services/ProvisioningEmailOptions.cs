/*
 * Settings for sending provisioning email over SMTP. By default it is enabled and uses port 587
 * with SSL, and the host, credentials and sender are empty.
 */
namespace Calritix.Bvas.Ui.Services;

public sealed class ProvisioningEmailOptions
{
    public bool Enabled { get; set; } = true;
    public string Provider { get; set; } = "Standard";
    public string SmtpHost { get; set; } = string.Empty;
    public int SmtpPort { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
}
