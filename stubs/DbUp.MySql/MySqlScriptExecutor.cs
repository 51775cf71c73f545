// Stand-in for dbup-mysql (DbUp's MySQL provider), which is not served here.
using DbUp.Builder;
using DbUp.Engine;
using DbUp.Support;
using MySqlConnector;

namespace DbUp.MySql;

/// <summary>Runs the scripts of one upgrade against MySQL; a failing command is logged with the server's error before it is rethrown.</summary>
public class MySqlScriptExecutor : ScriptExecutor
{
    public MySqlScriptExecutor(UpgradeConfiguration configuration)
        : base(() => configuration.ConnectionManager, new MySqlObjectParser(), () => configuration.Log, null,
            () => configuration.VariablesEnabled, configuration.ScriptPreprocessors, () => configuration.Journal)
    {
    }

    protected override string GetVerifySchemaSql(string schema)
        => $"CREATE DATABASE IF NOT EXISTS {QuoteSqlObjectName(schema)}";

    protected override void ExecuteCommandsWithinExceptionHandler(int index, SqlScript script, Action executeCommand)
    {
        try
        {
            executeCommand();
        }
        catch (MySqlException exception)
        {
            Log().LogError("{0}: command {1} refused by the MySQL server (error {2}, SQLSTATE {3}): {4}",
                script.Name, index, exception.ErrorCode, exception.SqlState ?? "-", exception.Message);
            throw;
        }
    }
}
