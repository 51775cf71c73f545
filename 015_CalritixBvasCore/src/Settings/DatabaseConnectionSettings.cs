/*
 * Describes how the application reaches its own database. It stores the provider, server, database
 * name and port, integrated security or a user name and password, TLS options, and two startup
 * switches for creating the database and applying migrations. Each setter raises PropertyChanged
 * through SetProperty when the value changes. ApplicationSettings embeds an instance as its
 * Database property.
 */
using System.Text.Json.Serialization;
using Calritix.Bvas.Core.Enums;

namespace Calritix.Bvas.Core.Settings;

public sealed class DatabaseConnectionSettings : ObservableSettingsBase
{
    /// <summary>
    /// Set explicitly, so a fresh instance targets SQL Server on the local server "." with database
    /// CALRITIX_BVAS on port 1433.
    /// </summary>
    private DatabaseProvider _provider = DatabaseProvider.SqlServer;
    private string _serverName = ".";
    private string _databaseName = "CALRITIX_BVAS";
    private string _port = "1433";
    private bool _useIntegratedSecurity = true;
    /// <summary>
    /// Integrated security defaults to true with empty credentials, so a new instance carries no
    /// user name or password.
    /// </summary>
    private string _userName = string.Empty;
    private string _password = string.Empty;
    private bool _trustServerCertificate = true;
    private bool _encrypt = false;
    /// <summary>
    /// These two switches are only kept here; nothing in this class acts on them.
    /// </summary>
    private bool _createDatabaseIfNotExists = true;
    private bool _applyMigrationsOnStartup = true;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DatabaseProvider Provider
    {
        get => _provider;
        set => SetProperty(ref _provider, value);
    }

    public string ServerName
    {
        get => _serverName;
        set => SetProperty(ref _serverName, value);
    }

    public string DatabaseName
    {
        get => _databaseName;
        set => SetProperty(ref _databaseName, value);
    }

    public string Port
    {
        get => _port;
        set => SetProperty(ref _port, value);
    }

    public bool UseIntegratedSecurity
    {
        get => _useIntegratedSecurity;
        set => SetProperty(ref _useIntegratedSecurity, value);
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

    public bool CreateDatabaseIfNotExists
    {
        get => _createDatabaseIfNotExists;
        set => SetProperty(ref _createDatabaseIfNotExists, value);
    }

    public bool ApplyMigrationsOnStartup
    {
        get => _applyMigrationsOnStartup;
        set => SetProperty(ref _applyMigrationsOnStartup, value);
    }
}
