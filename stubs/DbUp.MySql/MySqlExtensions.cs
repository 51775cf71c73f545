// Stand-in for dbup-mysql (DbUp's MySQL provider), which is not served here.
// Built on dbup-core's own extension points over MySqlConnector.
using DbUp.Builder;
using DbUp.MySql;

/// <summary>Configures DbUp to upgrade a MySQL / MariaDB database.</summary>
public static class MySqlExtensions
{
    /// <summary>Upgrades the database the connection string names; applied scripts are kept in its <c>schemaversions</c> table.</summary>
    public static UpgradeEngineBuilder MySqlDatabase(this SupportedDatabases supported, string connectionString)
    {
        var builder = new UpgradeEngineBuilder();
        builder.Configure(configuration =>
        {
            configuration.ConnectionManager = new MySqlConnectionManager(connectionString);
            configuration.Journal = new MySqlTableJournal(configuration);
            configuration.ScriptExecutor = new MySqlScriptExecutor(configuration);
        });
        return builder;
    }
}
