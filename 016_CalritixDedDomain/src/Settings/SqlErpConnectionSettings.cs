/*
 * Connection details for an ERP reached over SQL; the defaults point to server "." on port 1433,
 * database PER9, with integrated security, a trusted certificate and no encryption.
 */
namespace Calritix.Ded.Domain.Settings;

public sealed class SqlErpConnectionSettings
{
    public string ServerName { get; set; } = ".";

    /// <summary>
    /// Held as a string, like KestakipPort, not as a number.
    /// </summary>
    public string Port { get; set; } = "1433";

    public string DatabaseName { get; set; } = "PER9";

    public bool UseIntegratedSecurity { get; set; } = true;

    public bool TrustServerCertificate { get; set; } = true;

    public bool Encrypt { get; set; }

    public string UserName { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}
