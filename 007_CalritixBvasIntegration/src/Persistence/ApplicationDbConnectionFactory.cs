using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Settings;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration.Persistence;

/// <summary>
/// Opens connections to the application's own SQL Server database described by the settings'
/// <see cref="ApplicationSettings.Database"/>; the settings are read on every call, so a saved change
/// applies to the next connection.
/// </summary>
public sealed class ApplicationDbConnectionFactory : IApplicationDbConnectionFactory
{
    private readonly IApplicationSettingsStore _settingsStore;

    public ApplicationDbConnectionFactory(IApplicationSettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    public async Task<SqlConnection> CreateOpenConnectionAsync(CancellationToken ct = default)
    {
        var connection = new SqlConnection(BuildConnectionString(_settingsStore.Read().Database));
        try
        {
            await connection.OpenAsync(ct);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// SQL Server only. The port is appended as "server,port" unless it is empty or the default 1433.
    /// </summary>
    internal static string BuildConnectionString(DatabaseConnectionSettings settings, string? databaseName = null)
    {
        if (settings.Provider != DatabaseProvider.SqlServer)
        {
            throw new NotSupportedException($"Uygulama veritabanı için yalnızca MS SQL Server desteklenir (seçili: {settings.Provider}).");
        }

        var port = settings.Port?.Trim();
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = string.IsNullOrEmpty(port) || port == "1433" ? settings.ServerName : $"{settings.ServerName},{port}",
            InitialCatalog = databaseName ?? settings.DatabaseName,
            TrustServerCertificate = settings.TrustServerCertificate,
            Encrypt = settings.Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
        };

        if (settings.UseIntegratedSecurity)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = settings.UserName;
            builder.Password = settings.Password;
        }

        return builder.ConnectionString;
    }
}
