// Stand-in for dbup-mysql (DbUp's MySQL provider), which is not served here.
// Built on dbup-core's own extension points over MySqlConnector.
using DbUp.Builder;
using DbUp.Engine.Transactions;
using DbUp.MySql;

/// <summary>Configures DbUp to upgrade a MySQL / MariaDB database.</summary>
public static class MySqlExtensions
{
    /// <summary>Upgrades the database the connection string names; the journal is the <c>schemaversions</c> table.</summary>
    public static UpgradeEngineBuilder MySqlDatabase(this SupportedDatabases supported, string connectionString)
        => MySqlDatabase(new MySqlConnectionManager(connectionString), null);

    private static UpgradeEngineBuilder MySqlDatabase(IConnectionManager connectionManager, string? schema)
    {
        var builder = new UpgradeEngineBuilder();
        builder.Configure(c => c.ConnectionManager = connectionManager);
        builder.Configure(c => c.ScriptExecutor = new MySqlScriptExecutor(
            () => c.ConnectionManager, () => c.Log, schema, () => c.VariablesEnabled, c.ScriptPreprocessors, () => c.Journal));
        builder.Configure(c => c.Journal = new MySqlTableJournal(() => c.ConnectionManager, () => c.Log, schema, "schemaversions"));
        return builder;
    }
}
