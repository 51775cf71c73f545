/*
 * Stores, for each fiscal year, which ERP type and connection mode to use. It also holds the
 * settings for either a direct database connection or a web service connection. Flags mark the
 * active fiscal year and whether the setting itself is active.
 */
using Calritix.Bvas.Core.Enums;

namespace Calritix.Bvas.Core.Entities
{
    public sealed class FiscalYearErpSetting
    {
        public int Id { get; set; }
        public int FiscalYear { get; set; }
        public bool IsActiveFiscalYear { get; set; }
        public ErpType ErpType { get; set; }
        public ErpConnectionMode ErpConnectionMode { get; set; }
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// SqlServer is the default provider. Port is kept as a string, and every connection field
        /// defaults to an empty string.
        /// </summary>
        public DatabaseProvider DatabaseProvider { get; set; } = DatabaseProvider.SqlServer;
        public string ServerName { get; set; } = string.Empty;
        public string Port { get; set; } = string.Empty;
        public string DatabaseName { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public bool UseIntegratedSecurity { get; set; }
        public bool Encrypt { get; set; }
        /// <summary>
        /// Defaults to true while Encrypt defaults to false, so a new setting requests no
        /// encryption but accepts the server certificate if encryption is used.
        /// </summary>
        public bool TrustServerCertificate { get; set; } = true;
        /// <summary>
        /// The web service fields cover a base URL, a company code, user credentials, an API key
        /// and secret, and a token URL with its scope.
        /// </summary>
        public string WebServiceBaseUrl { get; set; } = string.Empty;
        public string WebServiceCompanyCode { get; set; } = string.Empty;
        public string WebServiceUserName { get; set; } = string.Empty;
        public string WebServicePassword { get; set; } = string.Empty;
        public string WebServiceApiKey { get; set; } = string.Empty;
        public string WebServiceApiSecret { get; set; } = string.Empty;
        public string WebServiceTokenUrl { get; set; } = string.Empty;
        public string WebServiceScope { get; set; } = string.Empty;
    }
}
