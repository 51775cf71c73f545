/*
 * Holds the connection details for an ERP source in two bindable shapes. SqlErpConnectionSettings
 * covers a direct database link: provider, server, port, database, authentication and TLS flags.
 * WebServiceErpConnectionSettings covers an HTTP service: base URL, company code, user
 * credentials, API key and secret, token URL and scope. Both classes only store values. Every
 * setter goes through the inherited SetProperty, so a change raises PropertyChanged, and assigning
 * the current value again raises nothing.
 */
using System.Text.Json.Serialization;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Settings;

namespace Calritix.Bvas.Core.Erp;

public sealed class SqlErpConnectionSettings : ObservableSettingsBase
{
    /// <summary>
    /// No initializer, so a new instance starts at the enum's zero member, whereas
    /// DatabaseConnectionSettings picks SqlServer explicitly.
    /// </summary>
    private DatabaseProvider _databaseProvider;
    private string _serverName = ".";
    /// <summary>
    /// Kept as text rather than a number, so whatever is entered is stored unchanged; 1433 is the
    /// usual SQL Server port.
    /// </summary>
    private string _port = "1433";
    private string _databaseName = "PER9";
    private bool _useIntegratedSecurity = true;
    private bool _trustServerCertificate = true;
    private bool _encrypt;
    private string _userName = string.Empty;
    private string _password = string.Empty;

    /// <summary>
    /// Written to and read from JSON by member name instead of by integer value, so stored files
    /// survive reordering of the enum but not renaming of a member.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DatabaseProvider DatabaseProvider
    {
        get => _databaseProvider;
        set => SetProperty(ref _databaseProvider, value);
    }

    public string ServerName
    {
        get => _serverName;
        set => SetProperty(ref _serverName, value);
    }

    public string Port
    {
        get => _port;
        set => SetProperty(ref _port, value);
    }

    public string DatabaseName
    {
        get => _databaseName;
        set => SetProperty(ref _databaseName, value);
    }

    public bool UseIntegratedSecurity
    {
        get => _useIntegratedSecurity;
        set => SetProperty(ref _useIntegratedSecurity, value);
    }

    public bool TrustServerCertificate
    {
        get => _trustServerCertificate;
        set => SetProperty(ref _trustServerCertificate, value);
    }

    public bool Encrypt
    {
        get => _encrypt;
        set => SetProperty(ref _encrypt, value);
    }

    public string UserName
    {
        get => _userName;
        set => SetProperty(ref _userName, value);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }
}

public sealed class WebServiceErpConnectionSettings : ObservableSettingsBase
{
    /// <summary>
    /// Every web-service field starts empty, so a fresh instance describes no endpoint until each
    /// value is filled in.
    /// </summary>
    private string _baseUrl = string.Empty;
    private string _companyCode = string.Empty;
    private string _userName = string.Empty;
    private string _password = string.Empty;
    private string _apiKey = string.Empty;
    private string _apiSecret = string.Empty;
    private string _tokenUrl = string.Empty;
    private string _scope = string.Empty;

    public string BaseUrl
    {
        get => _baseUrl;
        set => SetProperty(ref _baseUrl, value);
    }

    public string CompanyCode
    {
        get => _companyCode;
        set => SetProperty(ref _companyCode, value);
    }

    public string UserName
    {
        get => _userName;
        set => SetProperty(ref _userName, value);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string ApiKey
    {
        get => _apiKey;
        set => SetProperty(ref _apiKey, value);
    }

    public string ApiSecret
    {
        get => _apiSecret;
        set => SetProperty(ref _apiSecret, value);
    }

    public string TokenUrl
    {
        get => _tokenUrl;
        set => SetProperty(ref _tokenUrl, value);
    }

    public string Scope
    {
        get => _scope;
        set => SetProperty(ref _scope, value);
    }
}
